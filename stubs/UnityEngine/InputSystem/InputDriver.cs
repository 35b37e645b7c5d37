// Stand-in only (not a Unity API): presses and releases controls for the tests and the example; each change takes effect at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputDriver
    {
        // (frames to wait, button, value); applied in order by the frame they are due.
        static readonly List<(int wait, ButtonControl button, float value)> s_Queue = new List<(int, ButtonControl, float)>();

        static InputDriver() => FrameDriver.FrameStarted += Flush;

        public static void Press(Key key) => Press(Keyboard.current[key]);
        public static void Release(Key key) => Release(Keyboard.current[key]);
        public static void Tap(Key key) => Tap(Keyboard.current[key]);

        public static void Press(ButtonControl button) => s_Queue.Add((0, button, 1f));
        public static void Release(ButtonControl button) => s_Queue.Add((0, button, 0f));

        // Pressed for the next frame, released at the start of the one after.
        public static void Tap(ButtonControl button)
        {
            Press(button);
            s_Queue.Add((1, button, 0f));
        }

        // Taps a keyboard key ("F8", "q", "Escape", "LeftArrow"), a gamepad control ("buttonSouth", "dpad/up", "start")
        // or a control path ("<Gamepad>/buttonEast"); returns it.
        public static ButtonControl Tap(string control)
        {
            var found = control.StartsWith("<") ? InputSystem.FindControl(control)
                : InputSystem.FindControl("<Keyboard>/" + control) ?? InputSystem.FindControl("<Gamepad>/" + control);
            if (found is not ButtonControl button) throw new ArgumentException($"No button '{control}' on the connected devices.");
            Tap(button);
            return button;
        }

        static void Flush()
        {
            var due = s_Queue.FindAll(e => e.wait == 0);
            s_Queue.RemoveAll(e => e.wait == 0);
            for (int i = 0; i < s_Queue.Count; i++) s_Queue[i] = (s_Queue[i].wait - 1, s_Queue[i].button, s_Queue[i].value);
            foreach (var e in due)
            {
                e.button.Set(e.value);
                InputSystem.Changed(e.button);
            }
        }
    }
}
