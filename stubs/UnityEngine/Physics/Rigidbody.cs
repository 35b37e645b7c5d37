// Stand-in for UnityEngine's Rigidbody (velocity, or MovePosition / MoveRotation, moves the body each fixed step), ForceMode,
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
        [NonSerialized] Vector3 m_Push;
        // Where MovePosition / MoveRotation put the body at the next fixed step.
        [NonSerialized] Vector3? m_MoveTo;
        [NonSerialized] Quaternion? m_TurnTo;

        public Rigidbody() { Physics.Init(); }

        [field: NonSerialized] public Vector3 velocity { get; set; }
        // Radians per second.
        [field: NonSerialized] public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        // Held only: the stand-in applies no gravity and no interpolation.
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) m_Push += force;
            else velocity += force;
        }

        public void MovePosition(Vector3 position) => m_MoveTo = position;
        public void MoveRotation(Quaternion rot) => m_TurnTo = rot;

        internal void Integrate(float dt)
        {
            Vector3 pending = m_Push;
            m_Push = Vector3.zero;
            if (m_MoveTo is Vector3 to) transform.position = to;
            if (m_TurnTo is Quaternion turn) transform.rotation = turn;
            m_MoveTo = null;
            m_TurnTo = null;
            if (isKinematic) return;
            velocity += pending * dt;
            Transform t = transform;
            if (velocity != Vector3.zero) t.position += velocity * dt;
            float speed = angularVelocity.magnitude;
            if (speed > 0f) t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, angularVelocity / speed) * t.rotation;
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
