// Stand-in for Unity's serializer as Instantiate and JsonUtility use it: which fields are
// serialized, deep copies of them, and cloning of objects and GameObject trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();
        static readonly Dictionary<Type, bool> s_Serializable = new();
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static bool IsCoreType(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(GameObject) || typeof(Transform).IsAssignableFrom(t);

        // Unity's rules: instance fields that are public or [SerializeField], not [NonSerialized],
        // readonly or const, of a serializable type; base classes included. Fields declared in the
        // engine stand-in itself (built-in components' state) count whether public, private or
        // readonly; dictionaries there are copied too.
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && !IsCoreType(t); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (var f in t.GetFields(Flags))
                {
                    if ((f.IsInitOnly && !engine) || f.IsLiteral || ((int)f.Attributes & 0x80) != 0 /* NotSerialized */ || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (IsSerializable(f.FieldType) || (engine && typeof(IDictionary).IsAssignableFrom(f.FieldType))) list.Add(f);
                }
            }
            return s_Fields[type] = list.ToArray();
        }

        internal static bool IsSerializable(Type t)
        {
            if (s_Serializable.TryGetValue(t, out bool known)) return known;
            bool result;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) result = true;
            else if (t.IsArray) result = t.GetArrayRank() == 1 && IsElement(t.GetElementType());
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) result = IsElement(t.GetGenericArguments()[0]);
            else if (t.IsInterface || t.IsAbstract || t.IsPointer || t.Namespace == "System" || (t.Namespace ?? "").StartsWith("System.")) result = false;
            else if (t.IsValueType && t.Assembly == s_Engine) result = true;
            else result = t.IsDefined(typeof(SerializableAttribute), false);
            return s_Serializable[t] = result;
        }

        static bool IsElement(Type t) =>
            !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(t);

        internal static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(type)) f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
        }

        // A deep copy of a serialized value; UnityEngine.Object references are remapped into the clone.
        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // Null stays null here; Unity's serializer gives a null field of a [Serializable]
            // class a new default instance, and a null array or List an empty one.
            if (value == null) return null;
            if (value is Object o) return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
            // Copies by the runtime type; Unity serializes a plain class field by its declared
            // type, so a subclass instance comes back as the base class.
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (depth > 10) return null;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            if (value is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) copy[e.Key] = CopyValue(e.Value, map, depth + 1);
                return copy;
            }
            if (t.IsValueType && t.Assembly == s_Engine) return value;
            object result = t.IsValueType ? value : New(t);
            CopyFields(value, result, t, map, depth + 1);
            return result;
        }

        // Runs the parameterless constructor when there is one (field initialisers included).
        static object New(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        // --- Instantiate ---

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || !original.m_Alive) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.m_GameObject;
            if (go is null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            Lifecycle.BeginBatch();
            try
            {
                GameObject clone = CloneTree(go, null, map, pairs);
                foreach (var (from, to) in pairs)
                {
                    if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
                    to.CopyFrom(from, map);
                }
                Transform ct = clone.m_Transform, ot = go.m_Transform;
                ct.CopyPose(ot);
                clone.SetName(go.GetName() + "(Clone)");
                if (position.HasValue)
                {
                    if (parent is not null) ct.SetParent(parent, false);
                    ct.SetPositionAndRotation(position.Value, rotation.Value);
                }
                else if (parent is not null)
                {
                    if (worldPositionStays)
                    {
                        ct.localPosition = ot.position;
                        ct.localRotation = ot.rotation;
                    }
                    ct.SetParent(parent, worldPositionStays);
                }
                else
                {
                    ct.localPosition = ot.position;
                    ct.localRotation = ot.rotation;
                }
            }
            finally
            {
                Lifecycle.EndBatch();
            }
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var clone = GameObject.CreateRaw(source.GetName(), source.m_Transform is RectTransform);
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.isStatic = source.isStatic;
            map[source] = clone;
            map[source.m_Transform] = clone.m_Transform;
            if (parent is not null)
            {
                clone.m_Scene.roots.Remove(clone);
                clone.m_Transform.m_Parent = parent;
                parent.m_Children.Add(clone.m_Transform);
                clone.m_Transform.CopyPose(source.m_Transform);
            }
            foreach (var c in source.m_Components)
            {
                if (c is Transform) continue;
                var nc = Lifecycle.Attach(clone, c.GetType());
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in source.m_Transform.m_Children)
                CloneTree(child.m_GameObject, clone.m_Transform, map, pairs);
            return clone;
        }

        static Object CloneAsset(Object original)
        {
            Type t = original.GetType();
            var clone = (Object)New(t);
            clone.InitObject();
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [original] = clone };
            clone.CopyFrom(original, map);
            clone.SetName(original.GetName() + "(Clone)");
            if (clone is ScriptableObject so) Lifecycle.ScriptableAwake(so);
            return clone;
        }
    }
}
