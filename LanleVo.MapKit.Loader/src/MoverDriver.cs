using UnityEngine;
using LanleVo.MapKit.SDK;

namespace LanleVo.MapKit.Loader
{
    // Drives a KitMover on the race clock. Pieces with a collider get a
    // kinematic Rigidbody moved in FixedUpdate, so riders are carried along;
    // the rest are moved in Update.
    internal sealed class MoverDriver : MonoBehaviour
    {
        private KitMover _mover;
        private Vector3 _basePos;
        private Quaternion _baseRot;
        private Rigidbody _body;

        public void Init(KitMover mover)
        {
            _mover = mover;
            // The authored pose is the origin for all motion; Init must run before the piece is
            // moved.
            _basePos = transform.localPosition;
            _baseRot = transform.localRotation;
            // Only pieces you can stand on get a body; decorative ones don't.
            if (GetComponentInChildren<Collider>(true) != null)
            {
                _body = gameObject.AddComponent<Rigidbody>();
                _body.isKinematic = true;
                _body.useGravity = false;
                _body.interpolation = RigidbodyInterpolation.Interpolate;
            }
        }

        public bool Driveable { get { return _body != null; } }

        private void FixedUpdate()
        {
            if (_body == null || _mover == null) return;
            Vector3 p; Quaternion q;
            Pose(RaceClock.Now, out p, out q);
            var parent = transform.parent;
            // A kinematic body is placed in world space, so the local pose is converted through
            // the parent.
            _body.MovePosition(parent != null ? parent.TransformPoint(p) : p);
            _body.MoveRotation(parent != null ? parent.rotation * q : q);
        }

        private void Update()
        {
            // Pieces with a body are moved only in FixedUpdate; moving the transform here as well
            // would fight the physics.
            if (_body != null || _mover == null) return;
            Vector3 p; Quaternion q;
            Pose(RaceClock.Now, out p, out q);
            transform.localPosition = p;
            transform.localRotation = q;
        }

        // Where the piece will be `ahead` seconds from now, in world space.
        public void WorldPoseIn(float ahead, out Vector3 position, out Quaternion rotation)
        {
            // Without a mover the current pose is returned for any look-ahead.
            if (_mover == null) { position = transform.position; rotation = transform.rotation; return; }
            Vector3 p; Quaternion q;
            Pose(RaceClock.Now + ahead, out p, out q);
            var parent = transform.parent;
            position = parent != null ? parent.TransformPoint(p) : p;
            rotation = parent != null ? parent.rotation * q : q;
        }

        private void Pose(double at, out Vector3 local, out Quaternion rot)
        {
            if (_mover.mode == KitMoverMode.Spin)
            {
                local = _basePos;
                rot = _baseRot * Quaternion.Euler(Angle(_mover.rotateBy.x, at), Angle(_mover.rotateBy.y, at), Angle(_mover.rotateBy.z, at));
                return;
            }
            // t travels 0→1 over the motion; PingPong and Loop spend `hold` of
            // the period standing still.
            float t = _mover.mode == KitMoverMode.OnceAfter ? Once(at)
                : _mover.mode == KitMoverMode.Loop ? Loop(at)
                : PingPong(at);
            local = _basePos + _mover.moveBy * t;
            rot = _baseRot * Quaternion.Euler(_mover.rotateBy * t);
        }

        private float Angle(float degreesPerSecond, double now)
        {
            if (degreesPerSecond == 0f) return 0f;
            // Absolute angle from the clock, not accumulated per frame, so it never drifts; phase
            // is a fraction of a turn.
            return (float)((degreesPerSecond * now + _mover.phase * 360.0) % 360.0);
        }

        // 0→1→0 over the period, eased, with `hold` of it spent at the ends.
        private float PingPong(double at)
        {
            float c = RaceClock.Cycle(_mover.period, _mover.phase, at);
            // Triangle wave, e.g. c = 0.25 gives 0.5 and c = 0.75 gives 0.5 on the way back.
            float tri = c < 0.5f ? c * 2f : (1f - c) * 2f;
            // Capped at 0.9 so 1 - hold never reaches zero in the divide below.
            float hold = Mathf.Clamp(_mover.hold, 0f, 0.9f);
            // hold 0.2: tri below 0.1 clamps to 0 and above 0.9 to 1, each end held for a tenth of
            // a swing.
            return Smooth(Mathf.Clamp01((tri - hold / 2f) / (1f - hold)));
        }

        // 0→1 over the first 1-hold of the period, then held at the end until
        // the period restarts.
        private float Loop(double at)
        {
            float c = RaceClock.Cycle(_mover.period, _mover.phase, at);
            // Capped at 0.95 so the moving share stays at least 0.05; e.g. hold 0.25 moves over c
            // < 0.75 then holds.
            float hold = 1f - Mathf.Clamp(_mover.hold, 0f, 0.95f);
            return c < hold ? c / hold : 1f;
        }

        // Parked at the start until the race is `startAfter` old, then one
        // smooth push out over `duration`. With no race on, it stays parked.
        private float Once(double at)
        {
            // NaN start means no race, and -1 stays below any non-negative startAfter, keeping the
            // piece parked.
            float t = double.IsNaN(RaceClock.RaceStart) ? -1f : (float)(at - RaceClock.RaceStart);
            if (t < _mover.startAfter) return 0f;
            // Duration floored at 0.1 s to avoid dividing by zero.
            return Smooth(Mathf.Clamp01((t - _mover.startAfter) / Mathf.Max(0.1f, _mover.duration)));
        }

        /// <summary>
        /// Smoothstep: 0 and 1 map to themselves with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t) { return t * t * (3f - 2f * t); }

        // The whole sweep, for the clearance audit: the swept box in the parent
        // frame, as (frame, box).
        public Bounds Swept(out Transform frame)
        {
            frame = transform.parent;
            var toFrame = frame != null ? frame.worldToLocalMatrix : Matrix4x4.identity;
            var local = new Bounds(); bool any = false;
            foreach (var f in GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                var b = MapBuilder.TransformBounds(f.sharedMesh.bounds, toFrame * f.transform.localToWorldMatrix);
                if (any) local.Encapsulate(b); else { local = b; any = true; }
            }
            // With no meshes the result is an empty box at the origin.
            if (!any) return local;
            if (_mover.mode != KitMoverMode.Spin && _mover.moveBy != Vector3.zero)
                local.Encapsulate(new Bounds(local.center + _mover.moveBy, local.size));
            if (_mover.mode == KitMoverMode.Spin || _mover.rotateBy != Vector3.zero)
            {
                // About the pivot: the box grows to hold the sphere through the farthest corner.
                var pivot = transform.localPosition; float r = 0f;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    r = Mathf.Max(r, (corner - pivot).magnitude);
                }
                // Conservative: a cube around the sphere covers every rotation of the box.
                local.Encapsulate(new Bounds(pivot, Vector3.one * (2f * r)));
            }
            return local;
        }
    }
}
