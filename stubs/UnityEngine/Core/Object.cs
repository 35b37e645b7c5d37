// Stand-in for UnityEngine's Object: identity, destroyed-equals-null, Instantiate, Destroy, Find, and the live-object registry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

[assembly: InternalsVisibleTo("UnityEngine.AudioModule")]

namespace UnityEngine
{
    /// <summary>
    /// Only the three combined or high values are named here. Unity also names None, and the single
    /// flags HideInHierarchy, HideInInspector, DontSaveInEditor, NotEditable and DontSaveInBuild,
    /// whose bits make up DontSave (52) and HideAndDontSave (61).
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public partial class Object
    {
        static int s_NextId;
        // Live objects by exact runtime type, ordered by instance id (creation order).
        static readonly Dictionary<Type, SortedDictionary<int, Object>> s_Live = new();
        static readonly Dictionary<Type, List<Type>> s_Matching = new();

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Alive;
        [NonSerialized] string m_Name = "";
        [NonSerialized] HideFlags m_HideFlags;

        public Object() { InitObject(); }

        // Also called by the cloner for objects made without running a constructor.
        internal void InitObject()
        {
            if (m_InstanceID != 0) return;
            m_InstanceID = ++s_NextId;
            m_Alive = true;
            m_Name ??= "";
            Type t = GetType();
            if (!s_Live.TryGetValue(t, out var set))
            {
                s_Live[t] = set = new SortedDictionary<int, Object>();
                s_Matching.Clear();
            }
            set[m_InstanceID] = this;
        }

        // Marks the object destroyed and drops it from the registry; no messages.
        internal void Kill()
        {
            if (!m_Alive) return;
            m_Alive = false;
            if (s_Live.TryGetValue(GetType(), out var set)) set.Remove(m_InstanceID);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) { m_Name = value; }

        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? CompareBaseObjects(this, o) : other == null && !m_Alive;
        public override string ToString() => m_Alive ? $"{name} ({GetType().FullName})" : "null";

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lNull = lhs is null, rNull = rhs is null;
            if (lNull && rNull) return true;
            if (rNull) return !lhs.m_Alive;
            if (lNull) return !rhs.m_Alive;
            return lhs.m_InstanceID == rhs.m_InstanceID;
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => exists is not null && exists.m_Alive;

        // Hooks for other areas of the engine stand-in.
        // Called once when the object is destroyed, after the OnDisable/OnDestroy messages.
        internal virtual void OnDestroyInternal() { }
        // Copies this object's state from the original while cloning; map sends originals in the
        // cloned tree to their clones. Default: the serialization rules of Serialization.CopyFields.
        internal virtual void CopyFrom(Object source, Dictionary<Object, Object> map)
        {
            Serialization.CopyFields(source, this, GetType(), map, 0);
        }

        // Every live object of the given type (subclasses and interfaces included), in creation order.
        internal static List<Object> LiveObjects(Type type)
        {
            if (!s_Matching.TryGetValue(type, out var keys))
            {
                keys = new List<Type>();
                foreach (var k in s_Live.Keys) if (type.IsAssignableFrom(k)) keys.Add(k);
                s_Matching[type] = keys;
            }
            var result = new List<Object>();
            foreach (var k in keys) result.AddRange(s_Live[k].Values);
            if (keys.Count > 1) result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result;
        }

        internal static List<T> LiveObjects<T>() where T : class
        {
            var list = LiveObjects(typeof(T));
            var result = new List<T>(list.Count);
            foreach (var o in list) result.Add(o as T);
            return result;
        }

        // --- Instantiate ---

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Serialization.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Serialization.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Serialization.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Serialization.Instantiate(original, null, true, position, rotation);

        // --- Destroy ---

        public static void Destroy(Object obj, float t = 0f) => Lifecycle.QueueDestroy(obj, t);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub. Unity refuses to destroy an asset unless
        /// this argument is true, and logs an error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Lifecycle.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null || !go.m_Alive || go.SceneData == SceneManager.s_Assets) return;
            if (go.m_Transform.m_Parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneManager.MoveRoot(go, SceneManager.s_DontDestroy);
        }

        // --- Find ---

        // Unity leaves out assets (prefabs outside any scene), objects flagged DontSave and, unless
        // asked, components and GameObjects that are not active in the hierarchy.
        internal static bool Findable(Object o, bool includeInactive)
        {
            if (!o.m_Alive || (o.m_HideFlags & HideFlags.DontSave) != 0) return false;
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            if (go is null) return true;
            if ((go.m_HideFlags & HideFlags.DontSave) != 0 || go.SceneData == SceneManager.s_Assets) return false;
            return includeInactive || go.activeInHierarchy;
        }

        public static Object FindObjectOfType(Type type) => FindAll(type, false, true) is { Count: > 0 } l ? l[0] : null;
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindAll(typeof(T), includeInactive).ConvertAll(o => (T)o).ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        static List<Object> FindAll(Type type, bool includeInactive, bool first = false)
        {
            var result = new List<Object>();
            foreach (var o in LiveObjects(type))
            {
                if (!Findable(o, includeInactive)) continue;
                result.Add(o);
                if (first) break;
            }
            return result;
        }
    }
}
