// Stand-in for the Input System's PlayerInput: holds an actions asset and enables its current action map.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] string m_DefaultActionMap;
        [System.NonSerialized] InputActionMap m_CurrentActionMap;
        [System.NonSerialized] bool m_InputActive;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value) return;
                currentActionMap = null;
                m_Actions = value;
                if (m_InputActive) ActivateDefault();
            }
        }

        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }

        // Setting it disables the previous map and enables the new one.
        public InputActionMap currentActionMap
        {
            get => m_CurrentActionMap;
            set
            {
                var old = m_CurrentActionMap;
                m_CurrentActionMap = null;
                old?.Disable();
                m_CurrentActionMap = value;
                value?.Enable();
            }
        }

        public IReadOnlyList<InputDevice> devices => m_Actions?.devices ?? InputSystem.devices;

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            if (!m_InputActive) { Debug.LogError($"Cannot switch to actions '{mapNameOrId}'; input is not enabled"); return; }
            if (m_Actions == null) { Debug.LogError($"Cannot switch to actions '{mapNameOrId}'; no actions set on PlayerInput"); return; }
            var map = m_Actions.FindActionMap(mapNameOrId);
            if (map == null) { Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions '{m_Actions}'"); return; }
            currentActionMap = map;
        }

        void ActivateDefault()
        {
            if (m_Actions == null) return;
            if (m_CurrentActionMap != null) m_CurrentActionMap.Enable();
            else if (!string.IsNullOrEmpty(m_DefaultActionMap)) SwitchCurrentActionMap(m_DefaultActionMap);
        }

        void OnEnable()
        {
            m_InputActive = true;
            ActivateDefault();
        }

        void OnDisable()
        {
            m_InputActive = false;
            m_CurrentActionMap?.Disable();
        }
    }
}
