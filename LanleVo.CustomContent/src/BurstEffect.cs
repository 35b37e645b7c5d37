/*
 * Plays a pick-up's visual burst from an object under an obstacle. When Play is called,
 * BurstEffect spawns EffectBurst flashes at its own position: a shock flash, or an implosion plus
 * an appearance at the target when the target is not near the origin. A consuming effect then
 * marks itself used and hides every renderer and collider under its obstacle, and on the server it
 * deletes the obstacle 0.2 seconds later. Each EffectBurst builds its flash from collider-less
 * primitives parented to a new object. Its Update rescales each primitive from that primitive's
 * curve of normalized age, spins the discs and jitters the bolts, and destroys the object when the
 * age reaches 1.
 */
using System;
using System.Collections;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.CustomContent
{
    // A pick-up's visual burst: a shock flash, or a teleport that implodes here and appears at
    // the target. A consuming one hides its obstacle once played and the server deletes it
    // shortly after.

    internal sealed class BurstEffect : MonoBehaviour
    {
        public enum Kind { Shock, Teleport }
        /// <summary>
        /// Only ConsumesOn reads this; Play ignores it.
        /// </summary>
        public int channel;
        public Kind kind;
        public bool consume;

        /// <summary>
        /// Found in Start and may be null; UseUp then only marks the effect used.
        /// </summary>
        Obstacle _obstacle;
        /// <summary>
        /// Set only by UseUp, so only a consuming effect ever stops replaying.
        /// </summary>
        bool _used;

        void Start()
        {
            _obstacle = GetComponentInParent<Obstacle>();
        }

        /// <summary>
        /// False for a missing obstacle or a negative channel. Inactive effects count too, because
        /// of the true argument. Example: an obstacle with one consuming effect on channel 2 gives
        /// true for channel 2 and false for channel 3.
        /// </summary>
        internal static bool ConsumesOn(Obstacle obstacle, int channel)
        {
            return obstacle && channel >= 0
                && Array.Exists(obstacle.GetComponentsInChildren<BurstEffect>(true),
                                e => e.consume && e.channel == channel);
        }

        internal void Play(Vector3 target)
        {
            if (_used)
            {
                return;
            }
            Vector3 position = transform.position;
            if (kind == Kind.Shock)
            {
                EffectBurst.Shock(position);
            }
            else
            {
                EffectBurst.Implode(position);
                // 0.01 is 0.1 squared, so a target within 0.1 units of the world origin counts as
                // no target. A zero vector therefore skips the appear flash.
                if (target.sqrMagnitude > 0.01f)
                {
                    EffectBurst.Appear(target);
                }
            }
            if (consume)
            {
                UseUp();
            }
        }

        void UseUp()
        {
            // This is set before the obstacle check, so later plays are skipped even when there is
            // no obstacle to hide.
            _used = true;
            if (!_obstacle)
            {
                return;
            }
            Plugin.Log.LogInfo($"BurstEffect: {_obstacle.name} ({_obstacle.NetworkObjectId}) used up at {transform.position}");
            foreach (Renderer r in _obstacle.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Collider collider in _obstacle.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            // Clients and offline play without a NetworkManager only hide the obstacle; only a
            // running server deletes it.
            if (NetworkManager.Singleton && NetworkManager.Singleton.IsServer)
            {
                // The coroutine runs on the obstacle's component rather than on this one.
                _obstacle.StartCoroutine(DespawnSoon(_obstacle));
            }
        }

        static IEnumerator DespawnSoon(Obstacle obstacle)
        {
            yield return new WaitForSeconds(0.2f);
            ObstacleManager.Delete(obstacle);
        }
    }

    // The flashes are built in code: primitives with glowing materials, each scaled over the
    // burst's life by its own curve; the object destroys itself when the life runs out.

    internal sealed class EffectBurst : MonoBehaviour
    {
        /// <summary>
        /// Each flash part below maps normalized age t (0 to 1, over a 0.55 s life) to a local
        /// scale.
        /// </summary>
        internal static void Shock(Vector3 position)
        {
            // A white flash, a ring widening over the floor, a shrinking column and eight
            // flickering bolts.
            EffectBurst burst = Create("CustomContent_ShockFx", position, 0.55f);
            Material cyan = MaterialLibrary.Resolve("glow:#4FD3FF", null);
            Material white = MaterialLibrary.Resolve("glow:#E8FBFF", null);
            // The sphere grows from 0.4 to 5 over the first 30% of the life, then shrinks to 0.
            // Example: t=0.15 gives 2.7, and t=0.65 gives (0.35/0.7)=0.5 of the way down, which is
            // 2.5.
            burst.Add(PrimitiveType.Sphere, white, Vector3.up * 0.6f,
                      t => Vector3.one * (t < 0.3f ? Mathf.Lerp(0.4f, 5f, t / 0.3f) : Mathf.Lerp(5f, 0f, (t - 0.3f) / 0.7f)));
            // The ring widens from 1 to 12 across while its height thins from 0.15 to 0.01.
            burst.Add(PrimitiveType.Cylinder, cyan, Vector3.up * 0.15f,
                      t => new Vector3(Mathf.Lerp(1f, 12f, t), Mathf.Lerp(0.15f, 0.01f, t), Mathf.Lerp(1f, 12f, t)));
            // The column narrows from 1.2 to 0 while its height grows from 3 to 6.
            burst.Add(PrimitiveType.Cylinder, cyan, Vector3.up * 3f,
                      t => new Vector3(Mathf.Lerp(1.2f, 0f, t), Mathf.Lerp(3f, 6f, t), Mathf.Lerp(1.2f, 0f, t)));
            for (int i = 0; i < 8; i++)
            {
                // Bolts are also kept in _bolts so Update can re-aim them. Their length shrinks
                // from 3.5 to 0, and the colours alternate by index.
                burst._bolts.Add(burst.Add(PrimitiveType.Cube, i % 2 == 0 ? cyan : white, Vector3.up * 0.8f,
                                           t => new Vector3(0.12f, 0.12f, 3.5f * (1f - t))).transform);
            }
        }

        internal static void Implode(Vector3 position)
        {
            // A white core collapsing, with three spinning magenta discs shrinking in behind it.
            EffectBurst burst = Create("CustomContent_TeleportFx", position, 0.6f);
            Material magenta = MaterialLibrary.Resolve("glow:#A64DFF", null);
            Material white = MaterialLibrary.Resolve("glow:#F0B8FF", null);
            // Squaring t makes the collapse slow at first and fast at the end. Example: t=0.5
            // gives 3.2*(1-0.25)=2.4.
            burst.Add(PrimitiveType.Sphere, white, Vector3.up * 0.8f,
                      t => Vector3.one * Mathf.Lerp(3.2f, 0f, t * t));
            for (int i = 0; i < 3; i++)
            {
                // Each disc starts shrinking at its own delay and still reaches 0 at t=1. Example:
                // disc 2 has delay 0.24, and at t=0.62 u=0.38/0.76=0.5, giving a width of 2.5.
                float delay = i * 0.12f;
                Part disc = burst.Add(PrimitiveType.Cylinder, magenta, Vector3.up * (0.4f + i * 0.6f),
                                      t =>
                                      {
                                          float u = Mathf.Clamp01((t - delay) / (1f - delay));
                                          return new Vector3(Mathf.Lerp(5f, 0f, u), 0.04f, Mathf.Lerp(5f, 0f, u));
                                      });
                // Discs spin at 540 degrees per second, alternating direction by index.
                disc.spin = 540f * (i % 2 == 0 ? 1f : -1f);
            }
        }

        internal static void Appear(Vector3 position)
        {
            // New position: a column shooting up out of the floor first, then the white flash
            // growing and fading.
            EffectBurst burst = Create("CustomContent_AppearFx", position, 0.7f);
            Material magenta = MaterialLibrary.Resolve("glow:#A64DFF", null);
            Material white = MaterialLibrary.Resolve("glow:#F0B8FF", null);
            // The height rises from 0 to 4 in the first 20% of the life and then holds, while the
            // width shrinks from 2.4 to 0.
            burst.Add(PrimitiveType.Cylinder, magenta, Vector3.up * 4f,
                      t => new Vector3(Mathf.Lerp(2.4f, 0f, t),
                                       t < 0.2f ? Mathf.Lerp(0f, 4f, t / 0.2f) : 4f,
                                       Mathf.Lerp(2.4f, 0f, t)));
            // The sphere grows from 0 to 3.5 over the first quarter of the life, then shrinks back
            // to 0.
            burst.Add(PrimitiveType.Sphere, white, Vector3.up * 1f,
                      t => Vector3.one * (t < 0.25f ? Mathf.Lerp(0f, 3.5f, t / 0.25f) : Mathf.Lerp(3.5f, 0f, (t - 0.25f) / 0.75f)));
        }

        /// <summary>
        /// One animated primitive: its transform, its scale curve over normalized age, and its spin
        /// in degrees per second (0 means no spin).
        /// </summary>
        sealed class Part
        {
            public Transform transform;
            public Func<float, Vector3> scale;
            public float spin;
        }

        readonly System.Collections.Generic.List<Part> _parts = new System.Collections.Generic.List<Part>();
        readonly System.Collections.Generic.List<Transform> _bolts = new System.Collections.Generic.List<Transform>();
        /// <summary>
        /// _nextFlicker starts at 0, so the bolts get their first jitter on the first Update.
        /// </summary>
        float _born, _life, _nextFlicker;
        System.Random _rnd;

        /// <summary>
        /// The position is set before AddComponent, so Configure seeds its random generator from
        /// the final position.
        /// </summary>
        static EffectBurst Create(string name, Vector3 position, float life) =>
            new GameObject(name) { transform = { position = position } }
            .AddComponent<EffectBurst>().Configure(life);

        EffectBurst Configure(float life)
        {
            _born = Time.time;
            _life = life;
            // The seed mixes the name's hash with x*31+z*17, truncated to int.
            _rnd = new System.Random(name.GetHashCode() ^ (int)(transform.position.x * 31f + transform.position.z * 17f));
            return this;
        }

        Part Add(PrimitiveType type, Material material, Vector3 offset, Func<float, Vector3> scale)
        {
            GameObject piece = GameObject.CreatePrimitive(type);
            // Removes the primitive's collider so the flash has no physics presence.
            UnityEngine.Object.Destroy(piece.GetComponent<Collider>());
            // Passing false keeps the offset and scale relative to the burst object.
            piece.transform.SetParent(transform, false);
            piece.transform.localPosition = offset;
            // A null material leaves the primitive's default material.
            if (material)
            {
                piece.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
            Part part = new Part { transform = piece.transform, scale = scale };
            _parts.Add(part);
            // Applies the starting scale now, so no unit-sized primitive shows before the first
            // Update.
            part.transform.localScale = scale(0f);
            return part;
        }

        void Update()
        {
            // Normalized age: 0 at creation and 1 when the life has passed.
            float t = (Time.time - _born) / _life;
            if (t >= 1f)
            {
                // Destroying the root also removes every part under it.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            foreach (Part part in _parts)
            {
                part.transform.localScale = part.scale(t);
                if (part.spin != 0f)
                {
                    part.transform.Rotate(Vector3.up, part.spin * Time.deltaTime, Space.Self);
                }
            }
            // Only Shock adds bolts. They are re-aimed every 0.045 s rather than every frame.
            if (_bolts.Count > 0 && Time.time >= _nextFlicker)
            {
                // The bolts flicker: a fresh jitter every couple of frames while they pull in
                // towards the centre over the life.
                _nextFlicker = Time.time + 0.045f;
                foreach (Transform bolt in _bolts)
                {
                    // x and z fall in -0.5..0.5 and y in 0..0.6, so after normalizing each bolt
                    // points sideways and upward.
                    Vector3 dir = new Vector3((float)_rnd.NextDouble() - 0.5f,
                                              (float)_rnd.NextDouble() * 0.6f,
                                              (float)_rnd.NextDouble() - 0.5f).normalized;
                    bolt.localRotation = Quaternion.LookRotation(dir);
                    // Each bolt sits 1.6*(1-t) out from a point 0.8 above the centre. Example: at
                    // t=0.5 it is 0.8 out.
                    bolt.localPosition = Vector3.up * 0.8f + dir * 1.6f * (1f - t);
                }
            }
        }
    }
}
