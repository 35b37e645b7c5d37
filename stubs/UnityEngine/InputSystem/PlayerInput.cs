// Stand-in for the Input System's PlayerInput: holds an actions asset and enables its current action map.
namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only enables and disables action maps: unlike Unity's PlayerInput, it pairs no devices and
    /// sends no messages or events when actions fire.
    /// </summary>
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
                Use(null);
                m_Actions = value;
                if (m_InputActive) ActivateDefault();
            }
        }

        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            var map = m_InputActive ? m_Actions?.FindActionMap(mapNameOrId) : null;
            if (map == null) Debug.LogError($"Cannot switch to actions '{mapNameOrId}': input is not enabled or has no such map");
            else Use(map);
        }

        // The previous map is disabled, the new one enabled.
        void Use(InputActionMap map)
        {
            m_CurrentActionMap?.Disable();
            m_CurrentActionMap = map;
            map?.Enable();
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
