// Stand-in for UnityEngine's Physics: each fixed step moves bodies by their velocity and sends the
// trigger/collision messages of overlapping colliders; ray queries test world bounds (spheres as spheres).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        /// <summary>
        /// Unity's enum also has Collide (2), which forces trigger hits; this stub has only these
        /// two values.
        /// </summary>
        Ignore = 1
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Only point, distance and collider are kept; Unity's RaycastHit also gives normal,
        /// transform, rigidbody and more, which this stub lacks.
        /// </summary>
        internal Vector3 m_Point;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        static readonly HashSet<(Collider, Collider)> s_Ignored = new();
        // Touching pairs after the last step (lower instance id first) and whether they touch as triggers.
        static HashSet<(Collider, Collider, bool)> s_Contacts = new();

        static Physics() { FrameDriver.FixedStepped += Step; }
        internal static void Init() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Nearest first.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) s_Ignored.Add(Key(collider1, collider2));
            else s_Ignored.Remove(Key(collider1, collider2));
        }

        static (Collider, Collider) Key(Collider a, Collider b) => a.m_InstanceID < b.m_InstanceID ? (a, b) : (b, a);

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f) return hits;
            Vector3 d = direction / length;
            foreach (var c in Object.LiveObjects<Collider>())
            {
                // UseGlobal follows Physics.queriesHitTriggers, true by default.
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                if (Intersect(c, origin, d, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { m_Point = origin + d * t, m_Distance = t, m_Collider = c });
            }
            // Unity's RaycastAll returns hits in no defined order; here both queries see them
            // sorted nearest first.
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        // Entry distance along a unit ray; a ray starting inside a collider does not hit it, as in Unity.
        static bool Intersect(Collider c, Vector3 o, Vector3 d, out float t)
        {
            t = 0f;
            if (c.WorldSphere(out Vector3 center, out float r))
            {
                Vector3 oc = o - center;
                float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
                if (cc <= 0f || disc < 0f) return false;
                t = -b - (float)Math.Sqrt(disc);
                return t >= 0f;
            }
            Bounds box = c.WorldBounds();
            if (c is MeshCollider { convex: false } mesh) return box.IntersectRay(new Ray(o, d)) && IntersectMesh(mesh, o, d, out t);
            // Boxes, capsules and convex meshes are tested as their world axis-aligned bounds
            // here, where Unity tests the rotated box, the capsule and the convex hull.
            return !box.Contains(o) && box.IntersectRay(new Ray(o, d), out t);
        }

        // Nearest front face of the mesh's triangles (Unity's queries skip back faces), tested in the
        // mesh's own space, where the ray parameter is still the world distance.
        static bool IntersectMesh(MeshCollider c, Vector3 o, Vector3 d, out float t)
        {
            t = float.PositiveInfinity;
            Matrix4x4 inv = c.transform.localToWorldMatrix.inverse;
            Vector3 lo = inv.MultiplyPoint3x4(o), ld = inv.MultiplyVector(d);
            Vector3[] v = c.m_Mesh.m_Vertices;
            foreach (int[] tris in c.m_Mesh.m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a, p = Vector3.Cross(ld, e2);
                    float det = Vector3.Dot(e1, p);
                    if (det < 1e-12f) continue;
                    Vector3 s = lo - a, q = Vector3.Cross(s, e1);
                    float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(ld, q) / det, tt = Vector3.Dot(e2, q) / det;
                    if (u < 0f || w < 0f || u + w > 1f || tt < 0f || tt >= t) continue;
                    t = tt;
                }
            return t < float.PositiveInfinity;
        }

        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var size = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z) * 2f;
            return new Bounds(m.MultiplyPoint3x4(b.center), size);
        }

        // --- The fixed step ---

        static void Step(float dt)
        {
            // Bodies move by velocity alone: there is no gravity, and overlaps below only send
            // messages, with none of Unity's contact response that pushes solid colliders apart.
            foreach (var body in Object.LiveObjects<Rigidbody>())
                if (body.m_Alive && body.gameObject.activeInHierarchy) body.Integrate(dt);

            var live = new List<(Collider c, Bounds b, Rigidbody body)>();
            foreach (var c in Object.LiveObjects<Collider>())
                if (c.Live) live.Add((c, c.WorldBounds(), c.attachedRigidbody));
            s_Ignored.RemoveWhere(p => !p.Item1 || !p.Item2);

            // Pairs where at least one side has a body (not both on the same body); solid pairs need a
            // body that is not kinematic, as in Unity.
            var now = new HashSet<(Collider, Collider, bool)>();
            for (int i = 0; i < live.Count; i++)
            {
                var a = live[i];
                if (a.body is null) continue;
                for (int j = 0; j < live.Count; j++)
                {
                    var b = live[j];
                    if (j == i || (b.body is not null && j < i) || ReferenceEquals(a.body, b.body)) continue;
                    bool trigger = a.c.isTrigger || b.c.isTrigger;
                    if (!trigger && a.body.isKinematic && (b.body is null || b.body.isKinematic)) continue;
                    var key = Key(a.c, b.c);
                    if (s_Ignored.Contains(key) || !Overlap(a.c, a.b, b.c, b.b)) continue;
                    now.Add((key.Item1, key.Item2, trigger));
                }
            }

            var before = s_Contacts;
            s_Contacts = now;
            // Pairs gone since the last step (moved apart, or a side disabled, deactivated or destroyed).
            foreach (var p in before) if (!now.Contains(p)) Notify(p.Item1, p.Item2, p.Item3, "Exit");
            foreach (var p in now) Notify(p.Item1, p.Item2, p.Item3, before.Contains(p) ? "Stay" : "Enter");
        }

        static bool Overlap(Collider a, Bounds ba, Collider b, Bounds bb)
        {
            if (!ba.Intersects(bb)) return false;
            bool sa = a.WorldSphere(out Vector3 ca, out float ra), sb = b.WorldSphere(out Vector3 cb, out float rb);
            if (sa && sb) return (ca - cb).sqrMagnitude <= (ra + rb) * (ra + rb);
            if (sa) return bb.SqrDistance(ca) <= ra * ra;
            if (sb) return ba.SqrDistance(cb) <= rb * rb;
            // Pairs without a sphere overlap whenever their world bounds do; Unity uses the actual
            // shapes.
            return true;
        }

        static void Notify(Collider a, Collider b, bool trigger, string phase)
        {
            if (trigger)
            {
                Send(a, "OnTrigger" + phase, b);
                Send(b, "OnTrigger" + phase, a);
                return;
            }
            Vector3 va = Velocity(a), vb = Velocity(b);
            // Unity's Collision also reports contact points, impulse and the other rigidbody; this
            // stub fills only the other collider and the relative velocity.
            Send(a, "OnCollision" + phase, new Collision { m_Collider = b, m_RelativeVelocity = vb - va });
            Send(b, "OnCollision" + phase, new Collision { m_Collider = a, m_RelativeVelocity = va - vb });
        }

        static Vector3 Velocity(Collider c) => c.attachedRigidbody is { } body && body ? body.velocity : Vector3.zero;

        // To the collider's GameObject and, when it sits below its body, to the body's GameObject.
        static void Send(Collider c, string message, object arg)
        {
            GameObject go = c.gameObject;
            if (go is null || !go.m_Alive || !go.activeInHierarchy) return;
            Messages.Send(go, message, arg);
            GameObject owner = c.attachedRigidbody?.gameObject;
            if (owner is not null && owner != go && owner.activeInHierarchy) Messages.Send(owner, message, arg);
        }
    }
}
