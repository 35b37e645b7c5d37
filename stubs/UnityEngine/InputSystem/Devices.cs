// Stand-in for the Input System's devices (Keyboard, Gamepad), the Key enum and InputSystem's device list and path lookup.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Unity's values for the keys kept here.
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift = 51, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice : InputControl
    {
        public int deviceId { get; internal set; }
        public bool added => InputSystem.s_Devices.Contains(this);

        public InputDevice()
        {
            m_Device = this;
            name = displayName = GetType().Name;
        }

        internal virtual void MakeCurrent() { }
        internal virtual void Forget() { }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get { InputSystem.Init(); return s_Current; } }

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString(), control = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                m_Keys[k] = Add(new KeyControl { keyCode = k }, control, n.Length == 1 ? n : InputSystem.Words(control));
            }
        }

        public KeyControl this[Key key] => m_Keys[key];
        public KeyControl qKey => m_Keys[Key.Q];
        public KeyControl enterKey => m_Keys[Key.Enter];
        public KeyControl escapeKey => m_Keys[Key.Escape];
        public KeyControl leftArrowKey => m_Keys[Key.LeftArrow];
        public KeyControl rightArrowKey => m_Keys[Key.RightArrow];
        public KeyControl upArrowKey => m_Keys[Key.UpArrow];
        public KeyControl downArrowKey => m_Keys[Key.DownArrow];
        public KeyControl f6Key => m_Keys[Key.F6];
        public KeyControl f7Key => m_Keys[Key.F7];
        public KeyControl f8Key => m_Keys[Key.F8];

        internal override void MakeCurrent() => s_Current = this;
        internal override void Forget() { if (s_Current == this) s_Current = null; }
    }

    public class Gamepad : InputDevice
    {
        static Gamepad s_Current;

        public static Gamepad current { get { InputSystem.Init(); return s_Current; } }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public Gamepad()
        {
            buttonSouth = Button("buttonSouth");
            buttonEast = Button("buttonEast");
            buttonNorth = Button("buttonNorth");
            buttonWest = Button("buttonWest");
            leftShoulder = Button("leftShoulder");
            rightShoulder = Button("rightShoulder");
            startButton = Button("start");
            selectButton = Button("select");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick");
        }

        ButtonControl Button(string control) => Add(new ButtonControl(), control, InputSystem.Words(control));
        internal override void MakeCurrent() => s_Current = this;
        internal override void Forget() { if (s_Current == this) s_Current = null; }
    }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static int s_NextId = 1;
        // Bumped when devices come or go, so actions resolve their bindings again.
        internal static int s_Version;

        // The stand-in starts with a keyboard and a gamepad connected.
        static InputSystem()
        {
            AddDevice<Keyboard>();
            AddDevice<Gamepad>();
        }

        internal static void Init() { }

        public static IReadOnlyList<InputDevice> devices => s_Devices;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice { deviceId = s_NextId++ };
            if (name != null) d.name = name;
            s_Devices.Add(d);
            d.MakeCurrent();
            s_Version++;
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!s_Devices.Remove(device)) return;
            device.Forget();
            s_Version++;
        }

        public static InputControl FindControl(string path) => FindControls(path, s_Devices) is { Count: > 0 } l ? l[0] : null;

        // "<Layout>/a/b" (the layout is the device's type or a base type), "/DeviceName/a/b" or "*/a/b".
        internal static List<InputControl> FindControls(string path, IEnumerable<InputDevice> devices)
        {
            var result = new List<InputControl>();
            if (string.IsNullOrEmpty(path)) return result;
            var m = Regex.Match(path, @"^(?:<([^>]+)>|/?([^/<>]+))(?:/(.*))?$");
            if (!m.Success) return result;
            foreach (var d in devices)
            {
                if (m.Groups[1].Success ? !IsLayout(d, m.Groups[1].Value) : m.Groups[2].Value != "*" && !Same(d.name, m.Groups[2].Value)) continue;
                InputControl c = d;
                foreach (var part in m.Groups[3].Success ? m.Groups[3].Value.Split('/') : Array.Empty<string>())
                    if ((c = c.Child(part)) == null) break;
                if (c != null) result.Add(c);
            }
            return result;
        }

        internal static bool IsLayout(InputDevice d, string layout)
        {
            for (var t = d.GetType(); t != typeof(InputControl); t = t.BaseType)
                if (Same(t.Name, layout)) return true;
            return false;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // "leftArrow" -> "Left Arrow"
        internal static string Words(string name) => char.ToUpperInvariant(name[0]) + Regex.Replace(name.Substring(1), "([A-Z])", " $1");

        // A control changed state: every enabled action bound to it (or to a control above it) hears of it.
        internal static void Changed(InputControl control)
        {
            foreach (var action in InputAction.s_Enabled.ToArray())
                if (action.enabled) action.ControlChanged(control);
        }
    }
}
