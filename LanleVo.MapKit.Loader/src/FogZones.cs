/*
 * FogZones gathers box-shaped fog zones from the map and, each frame, sets the fog distances of
 * the zone nearest the player's car in the shared MapFog fields, fading the weight in and out.
 * ForceZoneDriver pushes car bodies that enter or stay in its trigger along its forward axis,
 * switching on and off on a gust cycle and showing an optional object while it blows. Both read
 * the race state through RaceClock, and FogZones only writes MapFog values that MapFog.Apply later
 * turns into render settings.
 */
using System.Collections.Generic;
using Player;
using LanleVo.MapKit.SDK;
using UnityEngine;

namespace LanleVo.MapKit.Loader
{
    // Fog overrides for areas of the map, weighted by where the player's car is.
    internal sealed class FogZones : MonoBehaviour
    {
        /// <summary>
        /// Each entry keeps the box's center and half size in the zone's local space, so the box
        /// can be tested in that space.
        /// </summary>
        readonly List<(Transform transform, Vector3 center, Vector3 half, KitFogZone zone)> _zones =
            new List<(Transform, Vector3, Vector3, KitFogZone)>();

        float _weight;

        public static int Build(GameObject mapGo)
        {
            var specs = mapGo.GetComponentsInChildren<KitFogZone>(true);
            if (specs.Length == 0)
            {
                return 0;
            }

            var holder = mapGo.AddComponent<FogZones>();
            foreach (var spec in specs)
            {
                var collider = spec.GetComponent<BoxCollider>();
                if (collider == null)
                {
                    LoaderPlugin.Log.LogWarning($"Fog zone '{spec.name}' has no BoxCollider; skipped.");
                    continue;
                }

                holder._zones.Add((spec.transform, collider.center, collider.size * 0.5f, spec));
                // The collider is only used for its shape and is switched off; Update computes the
                // distances itself.
                collider.isTrigger = true;
                collider.enabled = false;
            }

            return holder._zones.Count;
        }

        void Update()
        {
            var weight = 0f;
            var targetStart = 0f;
            var targetEnd = 0f;

            var car = RaceClock.CarOnScreen();
            if (car != null && car.controller != null && car.controller.sphereRigidbody != null)
            {
                var position = car.controller.sphereRigidbody.position;
                foreach (var (transform, center, half, zone) in _zones)
                {
                    if (transform == null)
                    {
                        continue;
                    }

                    // Clamping the car's local position into the box gives the nearest point on or
                    // in it; turning that back into world space makes the distance include the
                    // zone's scale and rotation.
                    var local = transform.InverseTransformPoint(position) - center;
                    var closest = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                    var distance = (transform.TransformPoint(closest + center) - position).magnitude;
                    // With blend 10 and the car 4 m outside, w = 1 - 0.4 = 0.6; inside the box the
                    // distance is 0 and w = 1. A zone with no blend is all or nothing, with 1 cm
                    // of slack.
                    var w = zone.blend > 0f ? 1f - Mathf.Clamp01(distance / zone.blend) : distance <= 0.01f ? 1f : 0f;
                    // The strongest zone wins; on a tie the earlier zone is kept.
                    if (w > weight)
                    {
                        weight = w;
                        targetStart = zone.fogStart;
                        targetEnd = zone.fogEnd;
                    }
                }
            }

            var rate = Time.unscaledDeltaTime;
            // The weight moves toward the target by one unit per second of unscaled time, so a
            // full fade takes one second even while time is slowed; from 0.2 with a frame of 0.016
            // s it goes to 0.216.
            _weight = _weight < weight ? Mathf.Min(weight, _weight + rate) : Mathf.Max(weight, _weight - rate);
            // When no zone is near, the last zone's distances stay in place, so the fade-out
            // blends from them rather than from zero.
            if (weight > 0f)
            {
                MapFog.ZoneStart = targetStart;
                MapFog.ZoneEnd = targetEnd;
            }

            MapFog.ZoneWeight = _weight;
        }

        void OnDisable()
        {
            // Turning this off drops any zone fog at once.
            MapFog.ZoneWeight = 0f;
        }
    }

    internal sealed class ForceZoneDriver : MonoBehaviour
    {
        KitForceZone _zone;

        public void Init(KitForceZone zone)
        {
            _zone = zone;
            _on = Blowing();
            if (_zone.showWhenOn != null)
            {
                _zone.showWhenOn.SetActive(_on);
            }
        }

        bool Blowing()
        {
            // A zone with no gust period always blows; otherwise it blows while RaceClock.Cycle
            // for its period and phase is below gustOn.
            return _zone.gustPeriod <= 0f || RaceClock.Cycle(_zone.gustPeriod, _zone.phase) < _zone.gustOn;
        }

        void Update()
        {
            if (_zone == null)
            {
                return;
            }

            var blowing = Blowing();
            // The shown object is only toggled when the blowing state changes.
            if (blowing == _on)
            {
                return;
            }

            _on = blowing;
            if (_zone.showWhenOn != null)
            {
                _zone.showWhenOn.SetActive(blowing);
            }
        }

        bool _on = true;
        readonly HashSet<Rigidbody> _pushed = new HashSet<Rigidbody>();

        void FixedUpdate()
        {
            // Cleared every physics step, so a car with several colliders in the trigger still
            // gets the push only once per step.
            _pushed.Clear();
        }

        static Rigidbody CarBody(Collider other)
        {
            var rigidbody = other.attachedRigidbody;
            // Kinematic bodies and colliders without a body are ignored.
            if (rigidbody == null || rigidbody.isKinematic)
            {
                return null;
            }

            // Only bodies that belong to a SphereCarController count as cars.
            return rigidbody.GetComponentInParent<SphereCarController>() != null ? rigidbody : null;
        }

        void OnTriggerEnter(Collider other)
        {
            if (!_on || _zone.launchSpeed <= 0f)
            {
                return;
            }

            var rigidbody = CarBody(other);
            if (rigidbody == null)
            {
                return;
            }

            var forward = transform.forward;
            // Only the speed along the zone's forward axis is raised to launchSpeed: at
            // launchSpeed 30 and 12 along, 18 is added; a car already at or above 30 is left
            // alone, and its sideways speed is never touched.
            var along = Vector3.Dot(rigidbody.velocity, forward);
            if (along < _zone.launchSpeed)
            {
                rigidbody.AddForce(forward * (_zone.launchSpeed - along), ForceMode.VelocityChange);
            }
        }

        void OnTriggerStay(Collider other)
        {
            if (!_on || _zone.acceleration == 0f)
            {
                return;
            }

            var rigidbody = CarBody(other);
            if (rigidbody == null || !_pushed.Add(rigidbody))
            {
                return;
            }

            rigidbody.AddForce(transform.forward * _zone.acceleration, ForceMode.Acceleration);
        }
    }
}
