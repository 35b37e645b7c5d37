// Stand-in for Unity's EventSystems: UIBehaviour, EventSystem, the input module base, event data, handlers and ExecuteEvents.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        [NonSerialized] GameObject m_CurrentSelected;

        // The first enabled EventSystem.
        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool sendNavigationEvents { get; set; } = true;

        internal override void OnEnableInternal() => s_Systems.Add(this);
        internal override void OnDisableInternal() => s_Systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => m_CurrentSelected = selected;

        // Each frame the current EventSystem's first active module processes input.
        void Update()
        {
            if (current != this) return;
            foreach (var m in GetComponents<BaseInputModule>())
                if (m.IsActive())
                {
                    m.Process();
                    return;
                }
        }

        // --- Stand-in only (not Unity API): a left click the tests drive. ---

        // A click at a screen position (pixels, origin bottom-left) on the topmost raycast target
        // there (higher sorting order, then drawn later): the selection is dropped unless it is
        // what was hit, then pointer down and click go up its hierarchy. True when a click
        // handler took it.
        public bool Click(Vector2 screenPosition)
        {
            GameObject target = null;
            int order = int.MinValue, depth = 0;
            foreach (var r in Object.LiveObjects<GraphicRaycaster>())
            {
                if (!r.IsActive() || r.Raycast(screenPosition, out int d) is not { } hit) continue;
                int o = r.GetComponent<Canvas>().rootCanvas.sortingOrder;
                if (o > order || o == order && d > depth) (target, order, depth) = (hit, o, d);
            }
            if (!target) return false;
            var data = new PointerEventData(this);
            if (target.GetComponentInParent<Selectable>() is not { } s || s.gameObject != m_CurrentSelected) SetSelectedGameObject(null);
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            return ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler) != null;
        }

        // The screen position (pixels, origin bottom-left) of a rect's centre on a screen-space canvas.
        public static Vector2 ScreenPosition(RectTransform rect)
        {
            Transform root = rect;
            while (root.parent is RectTransform p) root = p;
            var r = (RectTransform)root;
            return (Vector2)r.InverseTransformPoint(rect.TransformPoint(rect.rect.center)) - r.rect.min;
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
        public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);

        // The handlers are the components of the type that are active and enabled (any other
        // component counts); one that throws is logged and the others still run.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = new List<T>();
            if (target && target.activeInHierarchy)
                foreach (var c in target.GetComponents<Component>())
                    if (c is T h && (c is not Behaviour b || b.isActiveAndEnabled)) handlers.Add(h);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root ? root.transform : null; t; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
    }

    // Holds no entries: nothing here adds any (a part only finds and destroys these).
    public class EventTrigger : MonoBehaviour { }
}
