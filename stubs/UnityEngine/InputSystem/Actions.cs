// Stand-in for the Input System's actions: button InputActions, maps, assets and bindings resolved against the stand-in's devices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The Input System's enum also has PassThrough; this stub has only Value and Button, and its
    /// actions behave as buttons whatever the type.
    /// </summary>
    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        public string path { get; set; }
        // Control scheme groups, ';'-separated ("Keyboard&Mouse", "Gamepad").
        public string groups { get; set; }

        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        // A mask with a group matches a binding in that group; a mask without one matches all.
        internal bool Matches(InputBinding mask) =>
            string.IsNullOrEmpty(mask.groups) || (groups ?? "").Split(';').Contains(mask.groups, StringComparer.OrdinalIgnoreCase);
    }

    // Every action here is a button: performed when a bound control is pressed, canceled when the last is released.
    public sealed class InputAction
    {
        internal static readonly List<InputAction> s_Enabled = new List<InputAction>();

        internal string m_Name;
        internal InputActionType m_Type;
        // Unity keeps the id as a string (a part sets it through Traverse).
        internal string m_Id;
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        internal InputActionMap m_ActionMap;
        bool m_Enabled, m_Down;
        int m_PressFrame = -1;

        public string name => m_Name;
        public Guid id => new Guid(m_Id ??= Guid.NewGuid().ToString());
        public bool enabled => m_Enabled;

        public event Action<CallbackContext> performed, canceled;

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            m_Down = false;
            s_Enabled.Add(this);
        }

        public void Disable()
        {
            if (!m_Enabled) return;
            if (m_Down) Fire(canceled, false);
            m_Enabled = false;
            s_Enabled.Remove(this);
        }

        public bool WasPressedThisFrame() => m_Enabled && m_PressFrame == Time.frameCount;

        // The controls the bindings resolve to among the devices in use (the asset's, or all).
        internal void ControlChanged(ButtonControl changed)
        {
            var devices = m_ActionMap?.m_Asset?.devices ?? InputSystem.s_Devices;
            var controls = m_Bindings.SelectMany(b => InputSystem.FindControls(b.path, devices)).ToList();
            if (!controls.Contains(changed)) return;
            bool down = controls.Exists(c => c is ButtonControl b && b.isPressed);
            if (down == m_Down) return;
            m_Down = down;
            if (down) m_PressFrame = Time.frameCount;
            Fire(down ? performed : canceled, down);
        }

        static void Fire(Action<CallbackContext> handlers, bool performed)
        {
            var context = new CallbackContext(performed);
            foreach (Action<CallbackContext> h in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { h(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Carries only the two phase flags; the Input System's context also gives the action, the
        /// control and ReadValue, which handlers here cannot reach.
        /// </summary>
        public struct CallbackContext
        {
            internal CallbackContext(bool performed)
            {
                this.performed = performed;
                canceled = !performed;
            }

            public bool performed { get; }
            public bool canceled { get; }
        }
    }

    public sealed class InputActionMap
    {
        internal string m_Name;
        internal InputActionAsset m_Asset;
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        public string name => m_Name;
        public bool enabled => m_Actions.Exists(a => a.enabled);

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }

        /// <summary>
        /// Matches by name only, ignoring case. The Input System's FindAction also accepts an
        /// action id, and it throws ArgumentException when throwIfNotFound is true and nothing
        /// matches. This stub ignores that flag and returns null.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            m_Actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
    }

    public class InputActionAsset : ScriptableObject
    {
        internal List<InputActionMap> m_ActionMaps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_ActionMaps;
        // The devices the bindings resolve against; null means every device.
        public IReadOnlyList<InputDevice> devices { get; set; }

        public void Enable() { foreach (var m in m_ActionMaps) m.Enable(); }
        public void Disable() { foreach (var m in m_ActionMaps) m.Disable(); }

        /// <summary>
        /// Name only here, and throwIfNotFound is ignored, so a missing map gives null; the Input
        /// System also finds maps by id and throws ArgumentException when asked to.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            m_ActionMaps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));

        // "Map/Action", or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            return slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : m_ActionMaps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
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
                foreach (var a in m.m_Actions)
                {
                    var action = copy.AddAction(a.name, a.m_Type);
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
            var map = new InputActionMap { m_Name = name, m_Asset = asset };
            asset.m_ActionMaps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type, string binding = null)
        {
            if (map.enabled) throw new InvalidOperationException($"Cannot add action '{name}' to map '{map.name}' while the map is enabled");
            var action = new InputAction { m_Name = name, m_Type = type, m_ActionMap = map };
            map.m_Actions.Add(action);
            if (binding != null) action.AddBinding(binding);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            action.m_Bindings.Add(new InputBinding { path = path });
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
            string.Join(" | ", action.m_Bindings.Where(b => b.Matches(bindingMask)).Select(b => InputSystem.FindControl(b.path)?.displayName).Where(s => s != null));
    }
}
