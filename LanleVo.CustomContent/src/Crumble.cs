/*
 * Breaks a wall into flying pieces and stands it back up on a new round. In Start, every direct
 * child with a mesh below it becomes a piece, its rest pose is recorded, and each non-trigger
 * collider gets a CrumbleHit. That hit reports a hard enough impact by the local car through
 * TriggerBus. Knock moves Standing to Falling and runs Fall, which launches each piece with a box
 * collider that ignores the cars. After settling, the host locks the pieces and sends
 * CapturePoses. ApplyPoses locks and snaps the pieces on receipt. LateUpdate keeps the wall's
 * solids off and calls Restore once the round index differs from the one recorded at knock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.CustomContent
{
    // A wall that breaks apart when a car hits it hard enough: each piece gets a box collider
    // and a rigidbody and flies off, ignoring the cars. After the settle time the host locks the
    // pieces and sends their poses to everyone; a client that hears nothing locks on its own.
    // A new round puts the wall back up.

    internal sealed class Crumble : MonoBehaviour
    {
        /// <summary>
        /// Sent with each hit to TriggerBus.Fire.
        /// </summary>
        public int channel;
        /// <summary>
        /// The threshold on the collision's relative speed in CrumbleHit.
        /// </summary>
        public float minSpeed = 8f;
        /// <summary>
        /// Scales the forward launch by 0.6 to 1.2 times and the sideways launch by up to plus or
        /// minus 0.25 times.
        /// </summary>
        public float speed = 12f;
        public float stagger;           // seconds between one piece falling and the next
        /// <summary>
        /// Seconds after the last piece is launched before the host locks.
        /// </summary>
        public float settleTime = 3f;

        enum State { Standing, Falling, Locked }

        /// <summary>
        /// A client therefore waits settleTime plus 4 seconds after the last launch.
        /// </summary>
        const float ClientLockTimeout = 4f; // past the snapshot coming, then the client settles alone
        /// <summary>
        /// These three lists run in parallel by piece index. The same index is used in the pose
        /// lists, so instances need the same child order.
        /// </summary>
        readonly List<Transform> _pieces = new List<Transform>();
        readonly List<Vector3> _restPositions = new List<Vector3>();
        readonly List<Quaternion> _restRotations = new List<Quaternion>();
        readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        readonly List<BoxCollider> _debris = new List<BoxCollider>();
        /// <summary>
        /// Debris and car collider pairs with collision turned off; Lock turns collision back on
        /// for them.
        /// </summary>
        readonly List<(Collider, Collider)> _ignored = new List<(Collider, Collider)>();
        Collider[] _solids = new Collider[0];
        Obstacle _obstacle;
        State _state = State.Standing;
        /// <summary>
        /// The round index at knock time, compared against the current round in LateUpdate.
        /// </summary>
        int _round;

        internal Obstacle Obstacle => _obstacle;
        internal int PieceCount => _pieces.Count;

        /// <summary>
        /// Children with no MeshRenderer anywhere below them are not pieces and never move.
        /// </summary>
        void Start()
        {
            _obstacle = GetComponentInParent<Obstacle>();
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child.GetComponentInChildren<MeshRenderer>(true))
                {
                    _pieces.Add(child);
                    _restPositions.Add(child.localPosition);
                    _restRotations.Add(child.localRotation);
                }
            }
            List<Collider> solids = new List<Collider>();
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (!collider.isTrigger)
                {
                    solids.Add(collider);
                    // Only colliders present at Start are solids; debris boxes added later are
                    // not.
                    collider.gameObject.AddComponent<CrumbleHit>().owner = this;
                }
            }
            _solids = solids.ToArray();
        }

        // Starts the fall; a wall only falls once until it is restored.
        internal void Knock(Vector3 direction)
        {
            if (_state != State.Standing)
            {
                return;
            }
            _state = State.Falling;
            _round = CurrentRound();
            // A direction shorter than 0.1 falls back to the wall's forward axis.
            StartCoroutine(Fall(direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward));
        }

        IEnumerator Fall(Vector3 direction)
        {
            // Car colliders are gathered once, when the fall starts.
            List<Collider> carColliders = new List<Collider>();
            foreach (PlayerData data in GameManager.Players)
            {
                if (data && data.playerNetworking)
                {
                    carColliders.AddRange(data.playerNetworking.GetComponentsInChildren<Collider>(true));
                }
            }
            // A horizontal axis across the push direction, used for the sideways scatter and as
            // the spin axis.
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            for (int i = 0; i < _pieces.Count; i++)
            {
                if (stagger > 0f && i > 0)
                {
                    yield return new WaitForSeconds(stagger);
                }
                Transform piece = _pieces[i];
                if (!piece)
                {
                    continue;
                }
                // The seed depends only on the piece index (piece 0 uses 17, piece 1 uses 7936),
                // so each piece's random values do not change between falls.
                System.Random rnd = new System.Random(i * 7919 + 17);
                float twist = (float)rnd.NextDouble();
                BoxCollider debris = piece.gameObject.AddComponent<BoxCollider>();
                Bounds b = LocalBounds(piece);
                debris.center = b.center;
                debris.size = b.size;
                _debris.Add(debris);
                foreach (Collider car in carColliders)
                {
                    if (car)
                    {
                        Physics.IgnoreCollision(debris, car);
                        _ignored.Add((debris, car));
                    }
                }
                Rigidbody body = piece.gameObject.AddComponent<Rigidbody>();
                // Example with speed 12 and twist 0.5: 10.8 forward, 2 to 6 upward, and up to 3
                // sideways.
                body.velocity = direction * speed * (0.6f + 0.6f * twist)
                    + Vector3.up * (2f + 4f * (float)rnd.NextDouble())
                    + side * (float)(rnd.NextDouble() - 0.5) * speed * 0.5f;
                // Tumbles about the side axis at 3 to 7 radians per second.
                body.angularVelocity = side * (3f + 4f * twist);
                _bodies.Add(body);
            }
            yield return new WaitForSeconds(settleTime);
            // With no NetworkManager IsHost is true, so offline play locks at once.
            if (IsHost())
            {
                Lock();
                TriggerBus.SendPoses(this, CapturePoses());
            }
            else
            {
                yield return new WaitForSeconds(ClientLockTimeout); // the snapshot may have arrived
                // Skips the lock if ApplyPoses has already locked.
                if (_state == State.Falling)
                {
                    Lock();
                }
            }
        }

        // The host's settled poses, applied on this instance.
        internal void ApplyPoses(List<(Vector3, Quaternion)> poses)
        {
            // A snapshot for a wall that has not fallen here is dropped.
            if (_state == State.Standing)
            {
                return;
            }
            if (_state == State.Falling)
            {
                // Stops Fall so its own timeout lock cannot run afterwards.
                StopAllCoroutines();
                Lock();
            }
            // Extra entries on either side are ignored.
            for (int i = 0; i < poses.Count && i < _pieces.Count; i++)
            {
                if (_pieces[i])
                {
                    _pieces[i].localPosition = poses[i].Item1;
                    _pieces[i].localRotation = poses[i].Item2;
                }
            }
        }

        // Wall-relative, per piece.
        internal List<(Vector3, Quaternion)> CapturePoses()
        {
            List<(Vector3, Quaternion)> poses = new List<(Vector3, Quaternion)>(_pieces.Count);
            foreach (Transform piece in _pieces)
            {
                // Missing pieces get a placeholder so the indexes stay aligned.
                poses.Add(piece ? (piece.localPosition, piece.localRotation)
                                : (Vector3.zero, Quaternion.identity));
            }
            return poses;
        }

        void Lock()
        {
            foreach (Rigidbody body in _bodies)
            {
                if (body)
                {
                    // Destroy takes effect at the end of the frame; setting isKinematic first
                    // stops the simulation from moving the body before then.
                    body.isKinematic = true;   // frozen where they lie
                    UnityEngine.Object.Destroy(body);
                }
            }
            _bodies.Clear();
            foreach ((Collider a, Collider b) in _ignored)
            {
                if (a && b)
                {
                    // Once locked, cars collide with the debris again.
                    Physics.IgnoreCollision(a, b, false);
                }
            }
            _ignored.Clear();
            _state = State.Locked;
        }

        // Once knocked, the wall's own solid colliders stay off; a new round restores it.
        void LateUpdate()
        {
            // Only a knocked wall needs its solids off or can be restored.
            if (_state == State.Standing)
            {
                return;
            }
            foreach (Collider collider in _solids)
            {
                if (collider)
                {
                    collider.enabled = false;
                }
            }
            // When there is no game state, CurrentRound is always 0, so the wall never restores.
            if (CurrentRound() != _round)
            {
                Restore();
            }
        }

        void Restore()
        {
            StopAllCoroutines();
            foreach (Rigidbody body in _bodies)
            {
                if (body)
                {
                    UnityEngine.Object.Destroy(body);
                }
            }
            foreach (BoxCollider debris in _debris)
            {
                if (debris)
                {
                    UnityEngine.Object.Destroy(debris);
                }
            }
            _bodies.Clear();
            _debris.Clear();
            _ignored.Clear();
            // Returns each piece to the pose recorded in Start.
            for (int i = 0; i < _pieces.Count; i++)
            {
                if (_pieces[i])
                {
                    _pieces[i].localPosition = _restPositions[i];
                    _pieces[i].localRotation = _restRotations[i];
                }
            }
            foreach (Collider collider in _solids)
            {
                if (collider)
                {
                    collider.enabled = true;
                }
            }
            _state = State.Standing;
        }

        static int CurrentRound() =>
            GameManager.instance && GameManager.instance.networkVariables
            ? GameManager.instance.networkVariables.roundIndex.Value : 0;

        static bool IsHost() =>
            !NetworkManager.Singleton || NetworkManager.Singleton.IsServer;

        // The union of a piece's meshes measured in the piece's own frame, so the physics box
        // sits on the visual even with off-center pivots.
        static Bounds LocalBounds(Transform piece)
        {
            // If no mesh is found, the result is a 0.2 cube at the piece origin.
            bool seeded = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 0.2f);
            foreach (MeshFilter filter in piece.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh)
                {
                    continue;
                }
                Bounds b = filter.sharedMesh.bounds;
                // Bit 0 of i picks x, bit 1 picks y, and bit 2 picks z. Example: i=5 gives max x,
                // min y, max z.
                for (int i = 0; i < 8; i++) // because transformed bounds aren't axis-aligned
                {
                    Vector3 corner = new Vector3(i % 2 == 0 ? b.min.x : b.max.x,
                                                 (i / 2) % 2 == 0 ? b.min.y : b.max.y,
                                                 i / 4 == 0 ? b.min.z : b.max.z);
                    // Converts from the mesh's own space through world space into the piece's
                    // space.
                    Vector3 local = piece.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!seeded)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        seeded = true;
                    }
                    else
                    {
                        bounds.Encapsulate(local);
                    }
                }
            }
            return bounds;
        }
    }

    // Reports a hard enough hit by the local player's car on the wall's channel.
    internal sealed class CrumbleHit : MonoBehaviour
    {
        /// <summary>
        /// Set by Crumble.Start when it adds this component.
        /// </summary>
        public Crumble owner;

        void OnCollisionEnter(Collision collision)
        {
            // Hits only count while the wall's obstacle exists and is placed.
            if (!owner || !owner.Obstacle
                || !CarLookup.IsPlaced(owner.Obstacle))
            {
                return;
            }
            // Only the locally owned car reports, so each machine reports its own hits.
            if (!CarLookup.TryGetOwnedCar(collision.collider, out _, out SphereCarController car))
            {
                return;
            }
            if (collision.relativeVelocity.magnitude < owner.minSpeed)
            {
                return;
            }
            // The direction runs from the car to the hit collider, flattened onto the horizontal
            // plane.
            Vector3 direction = Vector3.ProjectOnPlane(
                transform.position - car.sphereRigidbody.position, Vector3.up);
            TriggerBus.Fire(owner.Obstacle, owner.channel, direction);
        }
    }
}
