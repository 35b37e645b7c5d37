// Stand-in for the Input System's controls: a tree of named controls holding the state the driver sets.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        readonly List<InputControl> m_Children = new List<InputControl>();
        InputControl m_Parent;

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string path => m_Parent == null ? "/" + name : m_Parent.path + "/" + name;

        internal T Add<T>(T control, string name, string displayName) where T : InputControl
        {
            control.name = name;
            control.displayName = displayName;
            control.m_Parent = this;
            m_Children.Add(control);
            return control;
        }

        internal InputControl Child(string name) => m_Children.Find(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        /// <summary>
        /// Fixed at the Input System's default of 0.5; the real control uses its own pressPoint, or
        /// the settings' defaultButtonPressPoint when that is unset.
        /// </summary>
        internal const float PressPoint = 0.5f;
        internal float m_Value;
        int m_PressFrame = -1, m_ReleaseFrame = -1;

        public bool isPressed => m_Value >= PressPoint;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;
        public float ReadValue() => m_Value;

        internal void Set(float value)
        {
            bool was = isPressed;
            m_Value = value;
            if (!was && isPressed) m_PressFrame = Time.frameCount;
            if (was && !isPressed) m_ReleaseFrame = Time.frameCount;
        }
    }

    public class DpadControl : InputControl
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DpadControl()
        {
            up = Add(new ButtonControl(), "up", "D-Pad Up");
            down = Add(new ButtonControl(), "down", "D-Pad Down");
            left = Add(new ButtonControl(), "left", "D-Pad Left");
            right = Add(new ButtonControl(), "right", "D-Pad Right");
        }

        // Unity normalises the diagonals.
        public Vector2 ReadValue() =>
            new Vector2(right.m_Value - left.m_Value, up.m_Value - down.m_Value) is var v && v.sqrMagnitude > 1f ? v.normalized : v;
    }

    // Nothing here moves a stick, so it stays centred.
    public class StickControl : InputControl
    {
        public Vector2 ReadValue() => Vector2.zero;
    }
}
