// Stand-in for uGUI's controls: Selectable (selected on pointer down), Navigation, ColorBlock, Button and ScrollRect.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }

        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;

        // A press selects it unless its navigation is off.
        public void OnPointerDown(PointerEventData eventData)
        {
            if (interactable && navigation.mode != Navigation.Mode.None && EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && interactable) onClick.Invoke();
        }

        public void OnPointerClick(PointerEventData eventData) => Press();
        public void OnSubmit(BaseEventData eventData) => Press();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }

        // Moves the content so that this share of what the view hides of it lies below the view
        // (1: its top at the view's top). Content shorter than the view counts as the view's
        // height around its pivot, as in Unity.
        public float verticalNormalizedPosition
        {
            set
            {
                if (!content) return;
                var view = viewport ? viewport : (RectTransform)transform;
                var corners = new Vector3[4];
                content.GetWorldCorners(corners);
                float min = float.MaxValue, max = float.MinValue, height = view.rect.height;
                foreach (var c in corners)
                {
                    float y = view.InverseTransformPoint(c).y;
                    min = Mathf.Min(min, y);
                    max = Mathf.Max(max, y);
                }
                float size = max - min;
                if (size < height) min -= (height - size) * content.pivot.y;
                float shift = view.rect.yMin - value * Mathf.Max(0f, size - height) - min;
                if (Mathf.Abs(shift) > 0.01f) content.anchoredPosition += new Vector2(0f, shift);
            }
        }
    }
}
