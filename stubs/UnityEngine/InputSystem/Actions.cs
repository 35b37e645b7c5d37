// Stand-in for the Input System's actions: InputAction, maps, assets and bindings resolved against the stand-in's devices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public InputBinding(string path, string action = null, string groups = null)
        {
            this.path = path;
            this.action = action;
            this.groups = groups;
            name = overridePath = null;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        // Control scheme groups, ';'-separated ("Keyboard&Mouse", "Gamepad").
        public string groups { get; set; }
        public string action { get; set; }

        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        // A mask with groups matches a binding sharing one of them; a mask without groups matches all.
        internal bool Matches(InputBinding mask) =>
            string.IsNullOrEmpty(mask.groups) || Split(mask.groups).Intersect(Split(groups), StringComparer.OrdinalIgnoreCase).Any();

        static string[] Split(string s) => (s ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        public override string ToString() => $"{action}:{effectivePath}";
    }

    public sealed class InputAction
    {
        internal static readonly List<InputAction> s_Enabled = new List<InputAction>();

        internal string m_Name;
        internal InputActionType m_Type;
        // Unity keeps the id as a string (a part sets it through Traverse).
        internal string m_Id;
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        internal InputActionMap m_ActionMap;
        List<InputControl> m_Controls;
        int m_ControlsVersion = -1;
        bool m_Enabled, m_Down;
        InputActionPhase m_Phase = InputActionPhase.Waiting;
        int m_PressFrame = -1, m_ReleaseFrame = -1, m_PerformFrame = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            m_Name = name;
            m_Type = type;
            if (binding != null) this.AddBinding(binding);
        }

        public string name => m_Name;
        public InputActionType type => m_Type;
        public Guid id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id)) m_Id = Guid.NewGuid().ToString();
                return new Guid(m_Id);
            }
        }
        public InputActionMap actionMap => m_ActionMap;
        public bool enabled => m_Enabled;
        public InputActionPhase phase => m_Enabled ? m_Phase : InputActionPhase.Disabled;
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public bool triggered => WasPerformedThisFrame();

        public event Action<CallbackContext> started, performed, canceled;

        // The controls the bindings resolve to among the devices in use (the asset's, or all).
        public IReadOnlyList<InputControl> controls
        {
            get
            {
                if (m_Controls == null || m_ControlsVersion != InputSystem.s_Version)
                {
                    var devices = m_ActionMap?.m_Asset?.devices ?? InputSystem.s_Devices;
                    m_Controls = m_Bindings.SelectMany(b => InputSystem.FindControls(b.effectivePath, devices)).Distinct().ToList();
                    m_ControlsVersion = InputSystem.s_Version;
                }
                return m_Controls;
            }
        }

        internal void BindingsChanged() => m_Controls = null;

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            m_Down = false;
            m_Phase = InputActionPhase.Waiting;
            s_Enabled.Add(this);
        }

        public void Disable()
        {
            if (!m_Enabled) return;
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed) Fire(InputActionPhase.Canceled, null);
            m_Enabled = false;
            s_Enabled.Remove(this);
        }

        public bool IsPressed() => m_Enabled && Actuation(out _) >= ButtonControl.PressPoint;
        public bool WasPressedThisFrame() => m_Enabled && m_PressFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => m_Enabled && m_ReleaseFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => m_Enabled && m_PerformFrame == Time.frameCount;

        // The value of the most actuated bound control (Unity's conflict resolution), or default.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled || Actuation(out var control) <= 0f) return default;
            object value = control.ReadValueAsObject();
            if (value is TValue v) return v;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from control '{control.path}' bound to action '{this}' (control is a '{control.GetType().Name}' with value type '{value?.GetType().Name}')");
        }

        float Actuation(out InputControl best)
        {
            best = null;
            float max = 0f;
            foreach (var c in controls)
            {
                float m = c.EvaluateMagnitude();
                if (m > max) { max = m; best = c; }
            }
            return max;
        }

        internal void ControlChanged(InputControl changed)
        {
            bool bound = false;
            for (var c = changed; c != null && !bound; c = c.parent) bound = controls.Contains(c);
            if (!bound) return;
            float actuation = Actuation(out var control);
            control ??= changed;
            bool down = actuation >= ButtonControl.PressPoint;
            if (down != m_Down)
            {
                m_Down = down;
                if (down) m_PressFrame = Time.frameCount;
                else m_ReleaseFrame = Time.frameCount;
            }
            switch (m_Type)
            {
                case InputActionType.Button:
                    if (m_Phase == InputActionPhase.Waiting && actuation > 0f) Fire(InputActionPhase.Started, control);
                    if (m_Phase == InputActionPhase.Started && down) Fire(InputActionPhase.Performed, control);
                    else if ((m_Phase == InputActionPhase.Performed && !down) || (m_Phase == InputActionPhase.Started && actuation <= 0f)) Fire(InputActionPhase.Canceled, control);
                    break;
                case InputActionType.Value:
                    if (actuation > 0f)
                    {
                        if (m_Phase == InputActionPhase.Waiting) Fire(InputActionPhase.Started, control);
                        Fire(InputActionPhase.Performed, control);
                    }
                    else if (m_Phase != InputActionPhase.Waiting) Fire(InputActionPhase.Canceled, control);
                    break;
                default:
                    Fire(InputActionPhase.Performed, control);
                    break;
            }
        }

        void Fire(InputActionPhase phase, InputControl control)
        {
            m_Phase = phase;
            if (phase == InputActionPhase.Performed) m_PerformFrame = Time.frameCount;
            var handlers = phase == InputActionPhase.Started ? started : phase == InputActionPhase.Performed ? performed : canceled;
            var context = new CallbackContext(this, control, phase);
            foreach (Action<CallbackContext> h in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { h(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (phase == InputActionPhase.Canceled) m_Phase = InputActionPhase.Waiting;
        }

        public override string ToString() => m_ActionMap != null ? $"{m_ActionMap.name}/{m_Name}" : m_Name;

        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputControl m_Control;
            readonly InputActionPhase m_Phase;

            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase)
            {
                m_Action = action;
                m_Control = control;
                m_Phase = phase;
            }

            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => m_Action == null ? default : m_Action.ReadValue<TValue>();
            public bool ReadValueAsButton() => m_Action != null && m_Action.IsPressed();
        }
    }

    public sealed class InputActionMap
    {
        internal string m_Name, m_Id;
        internal InputActionAsset m_Asset;
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) => m_Name = name;

        public string name => m_Name;
        public Guid id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id)) m_Id = Guid.NewGuid().ToString();
                return new Guid(m_Id);
            }
        }
        public InputActionAsset asset => m_Asset;
        public IReadOnlyList<InputAction> actions => m_Actions;
        public IReadOnlyList<InputBinding> bindings => m_Actions.SelectMany(a => a.m_Bindings).ToList();
        public bool enabled => m_Actions.Exists(a => a.enabled);

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = m_Actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || (Guid.TryParse(actionNameOrId, out var g) && a.id == g));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action named '{actionNameOrId}' in action map '{this}'", nameof(actionNameOrId));
            return found;
        }

        public override string ToString() => m_Asset != null ? $"{m_Asset.name}:{m_Name}" : m_Name;
    }

    public class InputActionAsset : ScriptableObject
    {
        internal List<InputActionMap> m_ActionMaps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_ActionMaps;
        // The devices the bindings resolve against; null means every device.
        public IReadOnlyList<InputDevice> devices { get => m_Devices; set { m_Devices = value; InputSystem.s_Version++; } }
        IReadOnlyList<InputDevice> m_Devices;
        public bool enabled => m_ActionMaps.Exists(m => m.enabled);

        public void Enable() { foreach (var m in m_ActionMaps) m.Enable(); }
        public void Disable() { foreach (var m in m_ActionMaps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = m_ActionMaps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase) || (Guid.TryParse(nameOrId, out var g) && m.id == g));
            if (found == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return found;
        }

        // "Map/Action", or an action name or id searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            var found = slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : m_ActionMaps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return found;
        }

        // Instantiate copies the maps, actions and bindings (ids kept), nothing enabled.
        internal override void CopyFrom(Object source, Dictionary<Object, Object> map)
        {
            var from = (InputActionAsset)source;
            m_ActionMaps = new List<InputActionMap>();
            devices = from.devices;
            foreach (var m in from.m_ActionMaps)
            {
                var copy = this.AddActionMap(m.name);
                copy.m_Id = m.m_Id;
                foreach (var a in m.m_Actions)
                {
                    var action = copy.AddAction(a.name, a.type);
                    action.m_Id = a.m_Id;
                    action.m_Bindings.AddRange(a.m_Bindings);
                }
            }
        }
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset.FindActionMap(name) != null) throw new InvalidOperationException($"An action map called '{name}' already exists in the asset");
            var map = new InputActionMap(name) { m_Asset = asset };
            asset.m_ActionMaps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (map.enabled) throw new InvalidOperationException($"Cannot add action '{name}' to map '{map}' while the map is enabled");
            if (map.FindAction(name) != null) throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{map.name}'");
            var action = new InputAction(name, type, binding) { m_ActionMap = map };
            map.m_Actions.Add(action);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string groups = null)
        {
            action.m_Bindings.Add(new InputBinding(path, action.name, groups));
            action.BindingsChanged();
            return new BindingSyntax(action, action.m_Bindings.Count - 1);
        }

        public struct BindingSyntax
        {
            readonly InputAction m_Action;
            readonly int m_Index;

            internal BindingSyntax(InputAction action, int index)
            {
                m_Action = action;
                m_Index = index;
            }

            public BindingSyntax WithGroup(string group)
            {
                var b = m_Action.m_Bindings[m_Index];
                b.groups = string.IsNullOrEmpty(b.groups) ? group : b.groups + ";" + group;
                m_Action.m_Bindings[m_Index] = b;
                return this;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static string GetBindingDisplayString(this InputAction action) => action.GetBindingDisplayString(default(InputBinding));

        // The display names of the matching bindings' controls ("Q", "D-Pad Up"), joined with " | ".
        public static string GetBindingDisplayString(this InputAction action, InputBinding bindingMask) =>
            string.Join(" | ", action.m_Bindings.Where(b => b.Matches(bindingMask)).Select(b => DisplayName(b.effectivePath)).Where(s => s.Length > 0));

        // A binding to a device not connected is named from a template of its layout.
        static readonly InputDevice[] s_Templates = { new Keyboard(), new Gamepad() };

        static string DisplayName(string path)
        {
            var control = InputSystem.FindControls(path, InputSystem.s_Devices).FirstOrDefault() ?? InputSystem.FindControls(path, s_Templates).FirstOrDefault();
            return control?.displayName ?? path?.Substring(path.LastIndexOf('/') + 1) ?? "";
        }
    }
}
