// Stand-in for UnityEngine's Transform: hierarchy and local/world pose with real math.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only Self is defined here; Unity's Space also has World, with value 0, so no call in this
    /// stub can rotate about the world axes.
    /// </summary>
    public enum Space
    {
        Self = 1
    }

    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Vector3 m_LocalPosition;
        [NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new();

        protected Transform() { }

        // RectTransform derives x/y of its local position from anchors.
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        /// <summary>
        /// Read-only in this stub; Unity's localEulerAngles can also be set.
        /// </summary>
        public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;

        public Vector3 position
        {
            get => m_Parent is null ? LocalPos : m_Parent.TransformPoint(LocalPos);
            set => LocalPos = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>
        /// Read-only here, while Unity's eulerAngles also has a setter that sets the world
        /// rotation.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        // Scale of the world matrix with the world rotation taken out, as Unity computes it.
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent is null) return m_LocalScale;
                Quaternion inv = Quaternion.Inverse(rotation);
                return new Vector3((inv * TransformVector(Vector3.right)).x, (inv * TransformVector(Vector3.up)).y,
                    (inv * TransformVector(Vector3.forward)).z);
            }
        }

        /// <summary>
        /// These three have no setters here; in Unity, assigning right, up or forward rotates the
        /// transform so that axis points along the given vector.
        /// </summary>
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(LocalPos, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                position = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, position) + t.LocalPos;
            return position;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_Parent is not null) position = m_Parent.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(m_LocalRotation) * (position - LocalPos), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                vector = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, vector);
            return vector;
        }

        static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        // Self, the only Space: about the local axes.
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => localRotation = m_LocalRotation * Quaternion.Euler(eulers);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);

        // --- Hierarchy ---

        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent is not null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError($"Cannot set the parent of '{name}' to one of its own children.");
                return;
            }
            GameObject go = m_GameObject;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SceneData scene = go.SceneData;
            if (m_Parent is not null) m_Parent.m_Children.Remove(this);
            else scene.roots.Remove(go);
            m_Parent = parent;
            if (parent is not null) parent.m_Children.Add(this);
            else
            {
                go.m_Scene = scene;
                scene.roots.Add(go);
            }
            if (worldPositionStays)
            {
                rotation = wr;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                localScale = Unscale(ws, ps);
                position = wp;
            }
            if (this is RectTransform rt) rt.RectMaybeChanged();
            Lifecycle.ActiveChanged(go, was);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // Siblings of a root are the roots of its scene.
        List<Transform> Siblings()
        {
            if (m_Parent is not null) return m_Parent.m_Children;
            return m_GameObject.m_Scene.roots.ConvertAll(g => g.m_Transform);
        }

        public int GetSiblingIndex() => Siblings().IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent is not null)
            {
                var list = m_Parent.m_Children;
                list.Remove(this);
                list.Insert(Math.Clamp(index, 0, list.Count), this);
            }
            else
            {
                var roots = m_GameObject.m_Scene.roots;
                roots.Remove(m_GameObject);
                roots.Insert(Math.Clamp(index, 0, roots.Count), m_GameObject);
            }
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        // Index-based like Unity's: children moved away during the loop shift the rest.
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }

        // Copies the local pose of another transform (Instantiate).
        internal virtual void CopyPose(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
