// Stand-in for UnityEngine's GameObject (components, active state, layer/tag, scene) and PrimitiveType.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only four primitives are defined here. Unity's PrimitiveType also has Plane and Quad.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3
    }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true, m_Destroying;
        // The scene of a root object; children follow their root (see SceneData).
        [NonSerialized] internal SceneData m_Scene;

        public GameObject(string name) { Init(name, typeof(Transform)); }
        public GameObject(string name, params Type[] components)
        {
            Type transformType = typeof(Transform);
            foreach (var t in components) if (typeof(RectTransform).IsAssignableFrom(t)) transformType = typeof(RectTransform);
            Init(name, transformType);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // A GameObject with no components but its transform, in the scene new objects go to now.
        internal static GameObject CreateRaw(string name, bool rect) =>
            rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);

        void Init(string name, Type transformType)
        {
            SetName(name);
            m_Scene = SceneManager.TargetForNewObjects;
            m_Scene.roots.Add(this);
            m_Transform = (Transform)Lifecycle.Attach(this, transformType);
        }

        internal SceneData SceneData => m_Transform.root.m_GameObject.m_Scene;

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is stored as the tag here. Unity rejects a tag that is not defined in its tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => SceneData is { } s && s != SceneManager.s_Assets ? new Scene(s.handle) : default;

        public bool activeSelf => m_ActiveSelf;
        // False for prefab assets (objects outside any scene), as in Unity.
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                    if (t.m_Parent is null) return t.m_GameObject.m_Scene != SceneManager.s_Assets;
                }
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (!m_Alive || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Lifecycle.ActiveChanged(this, was);
        }

        // --- Components ---

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Lifecycle.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            Collect(this, typeof(T), result);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Children(this, typeof(T), includeInactive, result, true);
            return result.Count > 0 ? result[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Children(this, typeof(T), includeInactive, result, false);
            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent(typeof(T));
                if (c is not null) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) Collect(t.m_GameObject, typeof(T), result);
            return result.ToArray();
        }

        static void Collect<T>(GameObject go, Type type, List<T> into)
        {
            foreach (var c in go.m_Components) if (type.IsInstanceOfType(c)) into.Add((T)(object)c);
        }

        // Depth first, this object first; inactive subtrees are skipped unless includeInactive.
        static bool Children<T>(GameObject go, Type type, bool includeInactive, List<T> into, bool first)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            Collect(go, type, into);
            if (first && into.Count > 0) return true;
            foreach (var child in go.m_Transform.m_Children)
                if (Children(child.m_GameObject, type, includeInactive, into, first)) return true;
            return false;
        }
    }
}
