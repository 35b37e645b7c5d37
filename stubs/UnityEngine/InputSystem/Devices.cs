// Stand-in for the Input System's devices (Keyboard, Gamepad), the Key enum and InputSystem's device list and path lookup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Unity's values for the keys kept here.
    public enum Key
    {
        Space = 1, Enter = 2, E = 19, H = 22, Q = 31, R = 32,
        Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow, F6 = 99, F7, F8
    }

    public class InputDevice : InputControl
    {
        public InputDevice() => name = GetType().Name;
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, ButtonControl> m_Keys = new Dictionary<Key, ButtonControl>();

        // The last one connected.
        public static Keyboard current => InputSystem.s_Devices.OfType<Keyboard>().LastOrDefault();

        public Keyboard()
        {
            // Only the keys of this Key enum get controls, far fewer than Unity's keyboard has.
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                string n = k.ToString(), control = char.ToLowerInvariant(n[0]) + n.Substring(1);
                m_Keys[k] = Add(new ButtonControl(), control, InputSystem.Words(control));
            }
        }

        public ButtonControl this[Key key] => m_Keys[key];
        public ButtonControl enterKey => m_Keys[Key.Enter];
        public ButtonControl escapeKey => m_Keys[Key.Escape];
        public ButtonControl leftArrowKey => m_Keys[Key.LeftArrow];
        public ButtonControl rightArrowKey => m_Keys[Key.RightArrow];
        public ButtonControl upArrowKey => m_Keys[Key.UpArrow];
        public ButtonControl downArrowKey => m_Keys[Key.DownArrow];
        public ButtonControl f6Key => m_Keys[Key.F6];
        public ButtonControl f7Key => m_Keys[Key.F7];
        public ButtonControl f8Key => m_Keys[Key.F8];
    }

    public class Gamepad : InputDevice
    {
        // The last one connected.
        public static Gamepad current => InputSystem.s_Devices.OfType<Gamepad>().LastOrDefault();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }

        public Gamepad()
        {
            buttonSouth = Button("buttonSouth");
            buttonEast = Button("buttonEast");
            buttonNorth = Button("buttonNorth");
            leftShoulder = Button("leftShoulder");
            rightShoulder = Button("rightShoulder");
            startButton = Button("start");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick");
        }

        ButtonControl Button(string control) => Add(new ButtonControl(), control, InputSystem.Words(control));
    }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> s_Devices = new List<InputDevice>();

        // The stand-in starts with a keyboard and a gamepad connected.
        static InputSystem()
        {
            AddDevice<Keyboard>();
            AddDevice<Gamepad>();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            if (name != null) d.name = name;
            s_Devices.Add(d);
            return d;
        }

        internal static InputControl FindControl(string path) => FindControls(path, s_Devices).FirstOrDefault();

        // "<Layout>/a/b", the layout being the device's type.
        internal static List<InputControl> FindControls(string path, IEnumerable<InputDevice> devices)
        {
            var m = Regex.Match(path, "^<([^>]+)>/(.+)$");
            if (!m.Success) return new List<InputControl>();
            // The layout part matches only a device's exact type name, ignoring case, and each
            // later part must name a child in turn; Unity also matches devices whose layout
            // derives from the named one and understands wildcards and usages in paths, which this
            // lookup does not.
            return devices.Where(d => string.Equals(d.GetType().Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Select(d => m.Groups[2].Value.Split('/').Aggregate((InputControl)d, (c, part) => c?.Child(part)))
                .Where(c => c != null).ToList();
        }

        // "leftArrow" -> "Left Arrow"
        internal static string Words(string name) => char.ToUpperInvariant(name[0]) + Regex.Replace(name.Substring(1), "([A-Z])", " $1");

        // A control changed state: every enabled action bound to it hears of it.
        internal static void Changed(ButtonControl control)
        {
            foreach (var action in InputAction.s_Enabled.ToArray())
                if (action.enabled) action.ControlChanged(control);
        }
    }
}
