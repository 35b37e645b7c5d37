// Stand-in only (not a Unity API): presses and releases controls for the tests and the example; each change takes effect at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputDriver
    {
        // (frames to wait, control, change); applied in order by the frame they are due.
        static readonly List<(int wait, InputControl control, Action apply)> s_Queue = new List<(int, InputControl, Action)>();

        static InputDriver() => FrameDriver.FrameStarted += Flush;

        public static void Press(Key key) => Press(KeyOf(key));
        public static void Release(Key key) => Release(KeyOf(key));
        public static void Tap(Key key) => Tap(KeyOf(key));

        public static void Press(ButtonControl button) => Queue(0, button, () => button.Set(1f));
        public static void Release(ButtonControl button) => Queue(0, button, () => button.Set(0f));

        // Pressed for the next frame, released at the start of the one after.
        public static void Tap(ButtonControl button)
        {
            Press(button);
            Queue(1, button, () => button.Set(0f));
        }

        public static void SetStick(StickControl stick, Vector2 value) => Queue(0, stick, () => stick.m_Value = value);

        // Taps a button named by a key ("F8", "q", "Escape", "LeftArrow"), a gamepad control ("buttonSouth",
        // "dpad/up", "start") or a control path ("<Gamepad>/buttonEast"); returns it.
        public static ButtonControl Tap(string control)
        {
            var found = control.StartsWith("<") || control.StartsWith("/") ? InputSystem.FindControl(control)
                : !char.IsDigit(control[0]) && Enum.TryParse<Key>(control, true, out var key) && key != Key.None && Keyboard.current != null ? Keyboard.current[key]
                : InputSystem.FindControl("<Keyboard>/" + control) as ButtonControl ?? InputSystem.FindControl("<Gamepad>/" + control);
            if (found is not ButtonControl button) throw new ArgumentException($"No button '{control}' on the connected devices.");
            Tap(button);
            return button;
        }

        static KeyControl KeyOf(Key key) => (Keyboard.current ?? throw new InvalidOperationException("No keyboard is connected."))[key];

        static void Queue(int wait, InputControl control, Action apply) => s_Queue.Add((wait, control, apply));

        static void Flush()
        {
            var due = s_Queue.FindAll(e => e.wait == 0);
            s_Queue.RemoveAll(e => e.wait == 0);
            for (int i = 0; i < s_Queue.Count; i++) s_Queue[i] = (s_Queue[i].wait - 1, s_Queue[i].control, s_Queue[i].apply);
            foreach (var e in due)
            {
                e.apply();
                InputSystem.Changed(e.control);
            }
        }
    }
}
