// Stand-in for the Input System's UI input module: its Submit and Cancel actions go to the selected UI object.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        [SerializeField] InputActionAsset m_ActionsAsset;
        [NonSerialized] InputAction m_Submit, m_Cancel;

        public InputActionAsset actionsAsset
        {
            get => m_ActionsAsset;
            set
            {
                if (isActiveAndEnabled && m_ActionsAsset != null) m_ActionsAsset.Disable();
                m_ActionsAsset = value;
                m_Submit = value != null ? value.FindAction("UI/Submit") : null;
                m_Cancel = value != null ? value.FindAction("UI/Cancel") : null;
                if (isActiveAndEnabled && value != null) value.Enable();
            }
        }

        // Unity's default UI actions, as far as the stand-in's devices go (no pointer, no navigation).
        public void AssignDefaultActions()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "DefaultInputActions";
            var ui = asset.AddActionMap("UI");
            ui.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter").AddBinding("<Gamepad>/buttonSouth");
            ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape").AddBinding("<Gamepad>/buttonEast");
            actionsAsset = asset;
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
            if (selected == null) return;
            if (m_Submit != null && m_Submit.WasPressedThisFrame()) ExecuteEvents.Execute(selected, new BaseEventData(events), ExecuteEvents.submitHandler);
            if (m_Cancel != null && m_Cancel.WasPressedThisFrame()) ExecuteEvents.Execute(selected, new BaseEventData(events), ExecuteEvents.cancelHandler);
        }
    }
}
