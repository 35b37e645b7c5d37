// Stand-in for UnityEngine's Collider family: shapes held as data, world bounds from the transform.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider() { Physics.Init(); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject is null ? null : m_GameObject.GetComponentInParent<Rigidbody>(true);
        // Empty when the collider is disabled or its GameObject inactive, as in Unity.
        public Bounds bounds => Live ? WorldBounds() : default;

        internal bool Live => m_Alive && enabled && m_GameObject.activeInHierarchy && HasShape;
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
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool WorldSphere(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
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
        internal Mesh m_Mesh;

        // Added, it takes the MeshFilter's mesh, as in Unity.
        public MeshCollider() { m_Mesh = m_GameObject?.GetComponent<MeshFilter>()?.sharedMesh; }

        public bool convex { get; set; }
        internal override bool HasShape => m_Mesh;
        internal override Bounds LocalBounds => m_Mesh ? m_Mesh.bounds : default;
    }
}
