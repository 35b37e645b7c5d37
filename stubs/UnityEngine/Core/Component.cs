// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        // Lifecycle state: Awake called, OnEnable called (and no OnDisable since), waiting in a batch.
        [NonSerialized] internal bool m_Awoken, m_EnableCalled, m_Pending;

        // AddComponent constructs inside Lifecycle.Attach, which sets s_Constructing, so a
        // constructor can already reach gameObject and transform.
        public Component() { m_GameObject = Lifecycle.s_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        internal override string GetName() => m_GameObject is null ? base.GetName() : m_GameObject.GetName();
        internal override void SetName(string value)
        {
            if (m_GameObject is null) base.SetName(value);
            else m_GameObject.SetName(value);
        }

        // Engine-side lifecycle hooks (other areas override; MonoBehaviour messages are separate).
        internal virtual void OnEnableInternal() { }
        internal virtual void OnDisableInternal() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Alive || m_Pending || !m_GameObject.activeInHierarchy) return;
                if (value)
                {
                    if (!m_Awoken) Lifecycle.Awake(this);
                    if (m_Alive && m_Enabled && !m_EnableCalled && m_GameObject.activeInHierarchy) Lifecycle.Enable(this);
                }
                else Lifecycle.Disable(this);
            }
        }

        public bool isActiveAndEnabled => m_Alive && m_EnableCalled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal readonly List<Coroutine> m_Coroutines = new();

        /// <summary>
        /// Unity also offers StartCoroutine by method name, and StopCoroutine by IEnumerator or by
        /// method name; this stub has only the IEnumerator start and the Coroutine-handle stop.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_Alive || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) Coroutines.Stop(routine);
        }

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Unity also has CreateInstance(Type) and CreateInstance(string className); this stub has
        /// only the generic form.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            if (typeof(T).IsAbstract)
            {
                Debug.LogError($"Instance of {typeof(T)} couldn't be created because it is not a ScriptableObject or is abstract.");
                return null;
            }
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.ScriptableAwake(so);
            return so;
        }
    }
}
