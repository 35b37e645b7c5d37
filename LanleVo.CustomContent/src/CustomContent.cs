/*
 * Gives placed obstacles behaviours that act on cars: launching them, lowering gravity in a box,
 * sending the owner back to spawn, pushing them away on contact, and spraying simulated oil drops
 * behind cars that drive through. Each zone finds its parent Obstacle in Start and does nothing
 * until CarLookup.IsPlaced accepts it. Some zones also fire a TriggerBus channel after acting.
 * OilSurface and ReverseSurface build recoloured copies of SurfaceManager's default surface.
 * Harmony patches register the Reverse copy when SurfaceManager wakes, add it to single-target
 * surface swaps, and negate the Steer and AirSteer getters while the local player's car is on it.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using World;
using Obstacles;
using Obstacles.ObstacleGameModifiers;
using Player;
using Game;

namespace LanleVo.CustomContent
{
    // Launches cars that drive into it.
    internal sealed class LaunchZone : MonoBehaviour
    {
        /// <summary>
        /// Given in this object's local space and turned into world space on every launch, so
        /// rotating the zone re-aims it; unrotated, the default throws the car straight up at 20
        /// units/s.
        /// </summary>
        public Vector3 localVelocity = new Vector3(0f, 20f, 0f);
        /// <summary>
        /// True replaces the car's velocity outright; false adds the same vector as an instant
        /// velocity change, so existing momentum is kept.
        /// </summary>
        public bool setVelocity = true;
        /// <summary>
        /// Seconds to wait before launching; 0.01 or less launches at once.
        /// </summary>
        public float delay;
        public float cooldown = 1f;
        /// <summary>
        /// Negative disables TriggerBus firing; the value is also read once in Start to decide
        /// single-use behaviour, so later changes do not update _singleUse.
        /// </summary>
        public int channel = -1;

        private Obstacle _obstacle;
        /// <summary>
        /// Last accepted entry time per car; entries are never removed.
        /// </summary>
        private readonly Dictionary<SphereCarController, float> _lastLaunch = new Dictionary<SphereCarController, float>();
        private bool _singleUse;

        private void Start()
        {
            _obstacle = GetComponentInParent<Obstacle>();
            _singleUse = BurstEffect.ConsumesOn(_obstacle, channel);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!CarLookup.IsPlaced(_obstacle) || !CarLookup.TryGetOwnedCar(other, out _, out SphereCarController car)) return;
            // A single-use zone only acts while CarLookup.IsRacing reports true.
            if (_singleUse && !CarLookup.IsRacing()) return;

            // Example with cooldown 1: entry at t=5.0 is accepted, re-entry at 5.6 is ignored, at
            // 6.0 accepted. The time is stored on entry, even when the launch itself is delayed.
            if (_lastLaunch.TryGetValue(car, out float last) && Time.time - last < cooldown) return;
            _lastLaunch[car] = Time.time;

            if (delay > 0.01f) StartCoroutine(LaunchLater(car));
            else Launch(car);
        }

        private IEnumerator LaunchLater(SphereCarController car)
        {
            yield return new WaitForSeconds(delay);
            // The car can be destroyed during the wait; Unity's bool check skips it then.
            if (car) Launch(car);
        }

        private void Launch(SphereCarController car)
        {
            Rigidbody rb = car.sphereRigidbody;
            // TransformDirection applies rotation only, not scale.
            Vector3 velocity = transform.TransformDirection(localVelocity);
            if (setVelocity) rb.velocity = velocity;
            else rb.AddForce(velocity, ForceMode.VelocityChange);
            if (channel >= 0 && _obstacle) TriggerBus.Fire(_obstacle, channel);
        }
    }

    // Box where gravity is scaled down.
    internal sealed class LowGravityShape : GravityShape
    {
        /// <summary>
        /// Tested through its world bounds, which are axis-aligned, so a rotated box covers its
        /// enclosing axis-aligned volume.
        /// </summary>
        public BoxCollider area;
        public float factor = 0.7f;
        public float planeGravity = 40f;

        private Obstacle _obstacle;

        private void Start() => _obstacle = GetComponentInParent<Obstacle>();

        public override Vector3 GetGravityAtPoint(Vector3 position)
        {
            if (!area || !CarLookup.IsPlaced(_obstacle) || !area.bounds.Contains(position)) return Vector3.zero;
            // Returns an upward vector of planeGravity × factor, 40 × 0.7 = 28 with the defaults.
            return Vector3.up * planeGravity * factor;
        }
    }

    // Teleports the owner's car back to the start line.
    internal sealed class SpawnZone : MonoBehaviour
    {
        public float cooldown = 1.5f;
        public int channel = -1;

        private Obstacle _obstacle;
        /// <summary>
        /// Starts far in the past so the first entry is never blocked by the cooldown.
        /// </summary>
        private float _last = -100f;

        private void Start() => _obstacle = GetComponentInParent<Obstacle>();

        private void OnTriggerEnter(Collider other)
        {
            // Unlike LaunchZone, one cooldown is shared by every car.
            if (!CarLookup.IsPlaced(_obstacle) || Time.time - _last < cooldown) return;
            if (!CarLookup.TryGetOwnedCar(other, out _, out SphereCarController car) || !car.player || !GameManager.instance) return;

            if (!CarLookup.IsRacing()) return;

            // Set only after every check passes, so a rejected car does not start the cooldown.
            _last = Time.time;
            GameManager.instance.PlacePlayerAtSpawn(car.player, false);
            Plugin.Log.LogInfo($"Teleport: sent {car.player.DisplayNameRaw} back to the start");
            // The position is read after PlacePlayerAtSpawn has been called.
            if (channel >= 0 && _obstacle) TriggerBus.Fire(_obstacle, channel, car.sphereRigidbody.position);
        }
    }

    // Oil splash for cars that slide across it.
    internal sealed class OilSplash : MonoBehaviour
    {
        /// <summary>
        /// Material for most drops; shine, when assigned, is picked about one time in five.
        /// </summary>
        public Material oil;
        public Material shine;
        /// <summary>
        /// Height above the obstacle's Y (or this object's, with no obstacle) that counts as the
        /// oil surface.
        /// </summary>
        public float surfaceHeight = 0.06f;

        /// <summary>
        /// Most drop objects kept at once; past that, slots are reused in round-robin order even if
        /// still in flight.
        /// </summary>
        private const int PoolSize = 90;
        private const float Gravity = 26f;

        private sealed class Drop
        {
            public Transform transform;
            public Renderer renderer;
            public Vector3 velocity;
            public float size;
            public float born;
            public float life;
            public bool alive;
        }

        /// <summary>
        /// Drops are created as root objects, never parented here, so OnDestroy removes them
        /// explicitly.
        /// </summary>
        private readonly List<Drop> _pool = new List<Drop>();
        /// <summary>
        /// Filled by OnTriggerStay and pruned in Update once a car stops being reported.
        /// </summary>
        private readonly Dictionary<SphereCarController, Tracked> _cars = new Dictionary<SphereCarController, Tracked>();
        /// <summary>
        /// Scratch list for removals, because removing from _cars while enumerating it throws.
        /// </summary>
        private readonly List<SphereCarController> _gone = new List<SphereCarController>();
        private Obstacle _obstacle;
        private int _next;

        private sealed class Tracked
        {
            public Vector3 lastPosition;
            public float lastSeen;
            /// <summary>
            /// Makes the crown burst happen at most once per tracked stay; a car pruned and seen
            /// again gets a fresh entry and can crown again.
            /// </summary>
            public bool splashed;
            /// <summary>
            /// Fractional drops carried between frames so low rates still emit over time.
            /// </summary>
            public float emitDebt;
            public bool hasPosition;
        }

        private void Start() => _obstacle = GetComponentInParent<Obstacle>();

        private void OnDestroy()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i].transform) Destroy(_pool[i].transform.gameObject);
            }
        }

        private void OnTriggerStay(Collider other)
        {
            // Uses TryGetAnyCar, so every car splashes, not only owned ones.
            if (!CarLookup.IsPlaced(_obstacle) || !CarLookup.TryGetAnyCar(other, out SphereCarController car) || !car.sphereRigidbody) return;
            if (!_cars.TryGetValue(car, out Tracked t)) _cars[car] = t = new Tracked();
            t.lastSeen = Time.time;
        }

        private void Update()
        {
            float now = Time.time;
            _gone.Clear();

            foreach (KeyValuePair<SphereCarController, Tracked> pair in _cars)
            {
                SphereCarController car = pair.Key;
                Tracked t = pair.Value;
                // A destroyed car, or one not reported for over 0.25 s, is queued for removal.
                if (!car || now - t.lastSeen > 0.25f) { _gone.Add(car); continue; }

                Vector3 pos = car.sphereRigidbody.position;
                // The first sample only stores a position, since velocity needs two; a zero delta
                // time is also skipped to avoid dividing by it.
                if (!t.hasPosition || Time.deltaTime <= 0f) { t.lastPosition = pos; t.hasPosition = true; continue; }
                // Example: moving 0.5 units in a 0.02 s frame gives 25 units/s.
                Vector3 velocity = (pos - t.lastPosition) / Time.deltaTime;
                t.lastPosition = pos;

                Vector3 flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
                float speed = flat.magnitude;
                float surface = (_obstacle ? _obstacle.transform.position.y : transform.position.y) + surfaceHeight;
                // A car whose sphere centre is more than its radius plus 0.9 above the surface is
                // treated as airborne and emits nothing.
                if (pos.y - surface > car.SphereRadius + 0.9f) continue;

                Vector3 at = new Vector3(pos.x, surface, pos.z);
                if (!t.splashed)
                {
                    t.splashed = true;
                    // The crown is only spawned if the first near-surface frame is faster than 10
                    // units/s; slower cars use up their one chance silently.
                    if (speed > 10f) Crown(at, speed);
                }
                if (speed < 3f) continue;

                Vector3 back = speed > 0.01f ? -flat / speed : Vector3.zero;
                Vector3 side = Vector3.Cross(Vector3.up, back);
                // Rate is speed × 1.4 drops/s, capped at 40; at 20 units/s that is 28/s, about
                // 0.47 per frame at 60 fps, so roughly one drop every other frame.
                t.emitDebt += Mathf.Min(40f, speed * 1.4f) * Time.deltaTime;
                while (t.emitDebt >= 1f)
                {
                    t.emitDebt -= 1f;
                    float sign = Random.value < 0.5f ? -1f : 1f;
                    // Drops start 1.1 behind the car and 0.6 to 1.0 to a randomly chosen side.
                    Vector3 position = at + back * 1.1f + side * (sign * Random.Range(0.6f, 1.0f));
                    // Velocity mixes a backward share of car speed, a sideways push to the same
                    // side and an upward kick that grows with speed.
                    Vector3 v = back * (speed * Random.Range(0.15f, 0.35f))
                              + side * (sign * Random.Range(0.5f, 2.5f))
                              + Vector3.up * Random.Range(2.5f, 4.5f + speed * 0.12f);
                    Emit(position, v, Random.Range(0.12f, 0.26f), Random.Range(0.45f, 0.80f));
                }
            }

            for (int i = 0; i < _gone.Count; i++) _cars.Remove(_gone[i]);
            Animate(now);
        }

        private void Crown(Vector3 at, float speed)
        {
            int n = 18;
            // Upward speed is speed × 0.3 clamped to 5..11: 20 units/s gives 6, 50 units/s gives
            // 11.
            float up = Mathf.Clamp(speed * 0.3f, 5f, 11f);
            for (int i = 0; i < n; i++)
            {
                // 18 drops evenly spaced 20 degrees apart on a ring of radius 1.2, each angle
                // jittered by up to 0.15 radians.
                float angle = i * (Mathf.PI * 2f / n) + Random.Range(-0.15f, 0.15f);
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Emit(at + dir * 1.2f, dir * Random.Range(2.5f, 5f) + Vector3.up * Random.Range(up * 0.7f, up),
                     Random.Range(0.18f, 0.38f), Random.Range(0.6f, 0.95f));
            }
        }

        private void Emit(Vector3 position, Vector3 velocity, float size, float life)
        {
            Drop d;
            if (_pool.Count < PoolSize)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so drops have no physical contact with cars or track.
                Destroy(go.GetComponent<Collider>());
                go.name = "GoodCards_OilDrop";
                d = new Drop { transform = go.transform, renderer = go.GetComponent<MeshRenderer>() };
                _pool.Add(d);
            }
            else
            {
                // Once the pool is full the next slot is overwritten, cutting short whatever drop
                // it held.
                d = _pool[_next];
                _next = (_next + 1) % PoolSize;
            }

            // The && binds before ?:, so shine is chosen 20% of the time only when assigned; with
            // no material at all the renderer keeps its previous one.
            Material m = Random.value < 0.2f && shine ? shine : oil;
            if (m) d.renderer.sharedMaterial = m;
            d.transform.position = position;
            d.velocity = velocity;
            d.size = size;
            d.born = Time.time;
            d.life = life;
            d.alive = true;
            d.transform.gameObject.SetActive(true);
        }

        private void Animate(float now)
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < _pool.Count; i++)
            {
                Drop d = _pool[i];
                if (!d.alive) continue;
                // Normalised age: 0 at spawn, 1 at end of life.
                float age = (now - d.born) / d.life;
                // Expired drops, or ones whose object was destroyed, are retired and hidden until
                // reused.
                if (age >= 1f || !d.transform) { d.alive = false; if (d.transform) d.transform.gameObject.SetActive(false); continue; }
                d.velocity += Vector3.down * (Gravity * dt);
                d.transform.position += d.velocity * dt;

                // Full size until 75% of life, then shrinking linearly to zero; at age 0.875 the
                // scale is half.
                float s = d.size * (age < 0.75f ? 1f : 1f - (age - 0.75f) / 0.25f);
                // Stretch grows with speed, 1.6 at 10 units/s and capped at 2.5 from 25 units/s.
                float stretch = 1f + Mathf.Min(1.5f, d.velocity.magnitude * 0.06f);
                // LookRotation points local Z along the velocity, so the Z-only stretch lies along
                // the motion.
                d.transform.rotation = d.velocity.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.velocity) : Quaternion.identity;
                d.transform.localScale = new Vector3(s, s, s * stretch);
            }
        }
    }

    // Oil surface: low friction.
    internal static class OilSurface
    {
        /// <summary>
        /// Keyed on exact float and colour values, so any differing input makes a separate surface
        /// copy.
        /// </summary>
        private static readonly Dictionary<(float, float, float, Color32), Surface> Cache = new Dictionary<(float, float, float, Color32), Surface>();

        internal static Surface Get(float grip, float steer, float engine, Color32 tint)
        {
            var key = (grip, steer, engine, tint);
            // A cached copy that Unity has destroyed fails the bool check and is rebuilt.
            if (Cache.TryGetValue(key, out Surface cached) && cached) return cached;

            Surface template = SurfaceManager.instance ? SurfaceManager.instance.defaultSurface : null;
            if (!template)
            {
                Plugin.Log.LogWarning("Slick: no default surface to copy; it will drive like plain road");
                // Nothing is cached on failure, so later calls try again.
                return null;
            }
            Surface s = UnityEngine.Object.Instantiate(template);
            s.name = "GoodCards_Oil";
            // Keeps the runtime copy from being unloaded as an unused asset.
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The three inputs multiply the template's values; grip 0.3 on a friction of 2 gives
            // 0.6.
            s.friction = template.friction * grip;
            s.stickyness = template.stickyness * steer;
            s.accelerationModifier = template.accelerationModifier * engine;
            s.skidMarkColor = new Color32(tint.r, tint.g, tint.b, 120);
            s.wetness = 1f;
            Surface.SurfaceEffects e = s.effects;
            if (e != null)
            {
                Color resolved = tint;
                e.mainColor = resolved;
                e.lightColor = Color.Lerp(resolved, Color.white, 0.6f);
                // Color × float scales all four channels, alpha included.
                e.darkColor = resolved * 0.8f;
                // Particle caps are raised to at least 90 and never lowered.
                e.driftParticlesMax = Mathf.Max(e.driftParticlesMax, 90);
                e.slipParticlesMax = Mathf.Max(e.slipParticlesMax, 90);
            }
            Cache[key] = s;
            Plugin.Log.LogInfo($"Slick: #{tint.r:X2}{tint.g:X2}{tint.b:X2} surface friction {s.friction:0.###}, steering {s.stickyness:0.###}, engine {s.accelerationModifier:0.###}");
            return s;
        }
    }

    // Throws cars away from it when hit.
    internal sealed class PushZone : MonoBehaviour
    {
        public float speed = 18f;
        public float up = 5f;
        public float cooldown = 0.4f;

        /// <summary>
        /// Last push time per car; entries are never removed.
        /// </summary>
        private readonly Dictionary<SphereCarController, float> _last = new Dictionary<SphereCarController, float>();
        private Obstacle _obstacle;

        private void Start() => _obstacle = GetComponentInParent<Obstacle>();

        /// <summary>
        /// Driven by collisions, not triggers, so it needs a solid collider.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (!CarLookup.IsPlaced(_obstacle) || !CarLookup.TryGetOwnedCar(collision.collider, out _, out SphereCarController car)) return;
            if (_last.TryGetValue(car, out float last) && Time.time - last < cooldown) return;
            _last[car] = Time.time;

            Rigidbody body = car.sphereRigidbody;
            // Horizontal direction from the zone's centre to the car.
            Vector3 away = Vector3.ProjectOnPlane(body.position - transform.position, Vector3.up);
            // If the car sits almost on the centre, push it against its own horizontal motion; if
            // it is also still, along the zone's forward axis.
            if (away.sqrMagnitude < 0.01f) away = -Vector3.ProjectOnPlane(body.velocity, Vector3.up);
            if (away.sqrMagnitude < 0.01f) away = transform.forward;

            // Replaces the velocity: 18 units/s horizontally plus 5 upward with defaults.
            body.velocity = away.normalized * speed + Vector3.up * up;
        }
    }

    // Reverse as a track material: flips the steering while the car is on it.
    internal static class ReverseSurface
    {
        /// <summary>
        /// One-entry per-frame cache; both steering getters can ask about the same car in one
        /// frame, and a query for another car overwrites it.
        /// </summary>
        private static int _cachedFrame = -1;
        private static SphereCarController _cachedCar;
        private static bool _cachedResult;

        internal static Surface Instance { get; private set; }

        internal static void Register(SurfaceManager manager)
        {
            // Built only once; later managers get the same instance.
            if (!Instance) Instance = Create(manager.defaultSurface);
            // The Contains check keeps a repeated Register call from adding it twice.
            if (!Instance || manager.surfaces.Contains(Instance)) return;
            // Arrays are fixed size, so a new one is built with Reverse as the last index.
            manager.surfaces = manager.surfaces.Append(Instance).ToArray();
            Plugin.Log.LogInfo($"Surfaces: added Reverse at index {manager.surfaces.Length - 1}");
        }

        private static Surface Create(Surface template)
        {
            // The template must carry an effects material because the copy clones it.
            if (!template || template.effects == null || !template.effects.material)
            {
                Plugin.Log.LogWarning("Surfaces: no default surface to copy; Reverse surface unavailable");
                return null;
            }

            Surface s = UnityEngine.Object.Instantiate(template);
            s.name = "CustomContent_Reverse";
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s.skidMarkColor = new Color32(150, 60, 220, 255);

            // A fresh material per surface so the shader shows the colour it was given.
            Material mat = new Material(template.effects.material);
            mat.name = template.effects.material.name;
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            mat.SetColor("_Color", new Color(0.42f, 0.16f, 0.72f));
            mat.SetColor("_ColorSecondary", new Color(0.78f, 0.36f, 1.0f));
            s.effects.material = mat;
            s.effects.mainColor = new Color(0.62f, 0.28f, 0.95f);
            s.effects.lightColor = new Color(0.85f, 0.6f, 1.0f);
            s.effects.darkColor = new Color(0.3f, 0.1f, 0.5f);
            return s;
        }

        // True when this is the local player's own car and the wheels are on the Reverse surface.
        internal static bool IsReversed(SphereCarController car)
        {
            // Only the owning player's car is ever reversed.
            if (!Instance || !car || !car.player || !car.player.IsOwner) return false;
            if (_cachedFrame == Time.frameCount && ReferenceEquals(_cachedCar, car)) return _cachedResult;

            // On the ground the current surface decides; in the air a ray cast up to 60 units down
            // on the floor mask, ignoring triggers, checks the SurfaceInfo below, so air steering
            // also flips over Reverse ground.
            bool result = car.OnGround
                ? ReferenceEquals(car.CurrentSurface, Instance)
                : car.sphereRigidbody && Physics.Raycast(car.sphereRigidbody.position, Vector3.down,
                    out RaycastHit hit, 60f, (int)car.floorLayerMask, QueryTriggerInteraction.Ignore)
                  && hit.collider.TryGetComponent(out SurfaceInfo info) && ReferenceEquals(info.surface, Instance);

            _cachedFrame = Time.frameCount;
            _cachedCar = car;
            _cachedResult = result;
            return result;
        }
    }

    /// <summary>
    /// Registers only when the manager that woke is the current singleton; Priority.First runs this
    /// before other postfixes on Awake.
    /// </summary>
    [HarmonyPatch(typeof(SurfaceManager), "Awake")]
    internal static class SurfaceManagerAwakePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(SurfaceManager __instance) => Guard.Run("Surfaces", () =>
        {
            if (ReferenceEquals(SurfaceManager.instance, __instance)) ReverseSurface.Register(__instance);
        });
    }

    // Offers Reverse alongside the track surface a track swap chose.
    [HarmonyPatch(typeof(ObstacleGameModifierSurfacesSwap), "ApplyModifier")]
    internal static class ReverseSurfacesSwapPatch
    {
        /// <summary>
        /// Runs as a prefix so the added pair is already in the list when ApplyModifier reads it.
        /// </summary>
        private static void Prefix(ObstacleGameModifierSurfacesSwap __instance) => Guard.Run("Surfaces", () => AddReverse(__instance));

        private static void AddReverse(ObstacleGameModifierSurfacesSwap swap)
        {
            List<ObstacleGameModifierSurfacesSwap.SurfaceSwapTuple> swaps = swap.surfaceSwaps;
            Surface reverse = ReverseSurface.Instance;
            if (!reverse || swaps == null || swaps.Count == 0) return;

            Surface to = swaps[0].to;
            // Adds nothing unless every swap targets one surface other than Reverse and Reverse is
            // not yet a source, which also stops repeat calls from adding duplicates.
            if (!to || ReferenceEquals(to, reverse) || swaps.Any(s => !ReferenceEquals(s.to, to))
                || swaps.Any(s => ReferenceEquals(s.from, reverse))) return;

            // Makes Reverse patches turn into the same surface the rest of the track turned into.
            swaps.Add(new ObstacleGameModifierSurfacesSwap.SurfaceSwapTuple { from = reverse, to = to });
        }
    }

    [HarmonyPatch(typeof(SphereCarController), "Steer", MethodType.Getter)]
    internal static class ReverseSteerPatch
    {
        private static void Postfix(SphereCarController __instance, ref float __result)
        {
            // On an exception the error is reported and the original steering value stays
            // unchanged.
            try { if (ReverseSurface.IsReversed(__instance)) __result = -__result; }
            catch (System.Exception e) { Guard.Report("ReverseSteer", e); }
        }
    }

    [HarmonyPatch(typeof(SphereCarController), "AirSteer", MethodType.Getter)]
    internal static class ReverseAirSteerPatch
    {
        private static void Postfix(SphereCarController __instance, ref float __result)
        {
            // Same negation for the airborne steering value, so Reverse affects both.
            try { if (ReverseSurface.IsReversed(__instance)) __result = -__result; }
            catch (System.Exception e) { Guard.Report("ReverseSteer", e); }
        }
    }
}
