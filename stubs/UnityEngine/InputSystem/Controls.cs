// Stand-in for the Input System's controls: a tree of named controls holding the state the driver sets.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal InputControl m_Parent;
        internal InputDevice m_Device;

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public IReadOnlyList<InputControl> children => m_Children;
        public string path => m_Parent == null ? "/" + name : m_Parent.path + "/" + name;
        public virtual float EvaluateMagnitude() => 0f;
        internal virtual object ReadValueAsObject() => null;
        public override string ToString() => $"{GetType().Name}:{path}";

        internal T Add<T>(T control, string name, string displayName = null) where T : InputControl
        {
            control.name = name;
            control.displayName = displayName ?? name;
            control.m_Parent = this;
            m_Children.Add(control);
            control.SetDevice(m_Device);
            return control;
        }

        void SetDevice(InputDevice d)
        {
            m_Device = d;
            foreach (var c in m_Children) c.SetDevice(d);
        }

        internal InputControl Child(string name) => m_Children.Find(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        internal override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal const float PressPoint = 0.5f;
        internal float m_Value;
        internal int m_PressFrame = -1, m_ReleaseFrame = -1;

        public bool isPressed => m_Value >= PressPoint;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;
        public override float ReadValue() => m_Value;
        public override float EvaluateMagnitude() => m_Value;

        internal void Set(float value)
        {
            bool was = isPressed;
            m_Value = value;
            if (!was && isPressed) m_PressFrame = Time.frameCount;
            if (was && !isPressed) m_ReleaseFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public abstract class Vector2Control : InputControl<Vector2>
    {
        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    public class DpadControl : Vector2Control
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
        public override Vector2 ReadValue() =>
            new Vector2(right.m_Value - left.m_Value, up.m_Value - down.m_Value) is var v && v.sqrMagnitude > 1f ? v.normalized : v;
    }

    public class StickControl : Vector2Control
    {
        internal Vector2 m_Value;
        public override Vector2 ReadValue() => m_Value;
    }
}
