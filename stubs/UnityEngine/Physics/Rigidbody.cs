// Stand-in for UnityEngine's Rigidbody (velocity moves the body each fixed step), ForceMode,
// RigidbodyInterpolation and Collision.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        Interpolate = 1
    }

    public class Rigidbody : Component
    {
        // Velocities are runtime state (not copied by Instantiate); pending: velocity change per second
        // from Force/Acceleration, applied at the next fixed step. Mass is Unity's default, 1.
        [NonSerialized] internal Vector3 m_Velocity, m_AngularVelocity, m_Push;
        bool m_IsKinematic, m_UseGravity = true;
        RigidbodyInterpolation m_Interpolate;

        public Rigidbody() { Physics.Init(); }

        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        // Radians per second.
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        // Held only: the stand-in applies no gravity.
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public RigidbodyInterpolation interpolation { get => m_Interpolate; set => m_Interpolate = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) m_Push += force;
            else m_Velocity += force;
        }

        internal void Integrate(float dt)
        {
            Vector3 pending = m_Push;
            m_Push = Vector3.zero;
            if (m_IsKinematic) return;
            m_Velocity += pending * dt;
            Transform t = transform;
            if (m_Velocity != Vector3.zero) t.position += m_Velocity * dt;
            float speed = m_AngularVelocity.magnitude;
            if (speed > 0f) t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, m_AngularVelocity / speed) * t.rotation;
        }
    }

    // What one side of a solid contact learns about the other side.
    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;

        public Collider collider => m_Collider;
        public Vector3 relativeVelocity => m_RelativeVelocity;
    }
}
