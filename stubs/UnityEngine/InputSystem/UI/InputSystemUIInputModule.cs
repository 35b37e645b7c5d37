// Stand-in for the Input System's UI input module: its Submit and Cancel actions go to the selected UI object.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Unlike Unity's module, Process here handles only Submit and Cancel, sent to the selected
    /// object while sendNavigationEvents is on, and raises no pointer, move or scroll events.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        [SerializeField] InputActionAsset m_ActionsAsset;

        // Unity's default UI actions, as far as the stand-in's devices go (no pointer, no navigation).
        public void AssignDefaultActions()
        {
            m_ActionsAsset = ScriptableObject.CreateInstance<InputActionAsset>();
            m_ActionsAsset.name = "DefaultInputActions";
            var ui = m_ActionsAsset.AddActionMap("UI");
            ui.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter").AddBinding("<Gamepad>/buttonSouth");
            ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape").AddBinding("<Gamepad>/buttonEast");
            if (isActiveAndEnabled) m_ActionsAsset.Enable();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_ActionsAsset != null) m_ActionsAsset.Enable();
        }

        protected override void OnDisable()
        {
            if (m_ActionsAsset != null) m_ActionsAsset.Disable();
            base.OnDisable();
        }

        public override void Process()
        {
            var events = eventSystem;
            var selected = events != null && events.sendNavigationEvents ? events.currentSelectedGameObject : null;
            if (selected == null || m_ActionsAsset == null) return;
            if (m_ActionsAsset.FindAction("UI/Submit").WasPressedThisFrame()) ExecuteEvents.Execute(selected, new BaseEventData(events), ExecuteEvents.submitHandler);
            if (m_ActionsAsset.FindAction("UI/Cancel").WasPressedThisFrame()) ExecuteEvents.Execute(selected, new BaseEventData(events), ExecuteEvents.cancelHandler);
        }
    }
}
