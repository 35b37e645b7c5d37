// Stand-in for UnityEngine's Collider family: shapes held as data, world bounds from the transform.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true, m_IsTrigger;

        public Collider() { Physics.Init(); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Rigidbody attachedRigidbody => m_GameObject is null ? null : m_GameObject.GetComponentInParent<Rigidbody>(true);
        // Empty when the collider is disabled or its GameObject inactive, as in Unity.
        public Bounds bounds => Live ? WorldBounds() : default;

        internal bool Live => m_Alive && m_Enabled && m_GameObject.activeInHierarchy && HasShape;
        internal virtual bool HasShape => true;
        internal virtual Bounds LocalBounds => default;
        internal virtual Bounds WorldBounds() => Physics.Transform(LocalBounds, transform.localToWorldMatrix);
        // World sphere for sphere colliders (used by contacts and queries instead of the box).
        internal virtual bool WorldSphere(out Vector3 center, out float radius)
        {
            center = default;
            radius = 0f;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBounds => new Bounds(m_Center, m_Size);
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override Bounds LocalBounds => new Bounds(m_Center, Vector3.one * (2f * m_Radius));

        internal override bool WorldSphere(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(m_Center);
            r = m_Radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return true;
        }

        internal override Bounds WorldBounds()
        {
            WorldSphere(out var c, out float r);
            return new Bounds(c, Vector3.one * (2f * r));
        }
    }

    // Only made by GameObject.CreatePrimitive (Capsule, Cylinder) here: Unity's default shape, a Y capsule
    // of radius 0.5 and height 2.
    public class CapsuleCollider : Collider
    {
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
    }

    public class MeshCollider : Collider
    {
        bool m_Convex;
        internal Mesh m_Mesh;

        // Added, it takes the MeshFilter's mesh, as in Unity.
        public MeshCollider() { m_Mesh = m_GameObject?.GetComponent<MeshFilter>()?.sharedMesh; }

        public bool convex { get => m_Convex; set => m_Convex = value; }
        internal override bool HasShape => m_Mesh;
        internal override Bounds LocalBounds => m_Mesh ? m_Mesh.bounds : default;
    }
}
