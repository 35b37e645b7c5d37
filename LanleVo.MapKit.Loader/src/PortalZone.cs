/*
 * Moves a car that drives into this trigger out of the Exit transform. OnTriggerEnter finds the
 * car through the collider's rigidbody and acts only when OwnedHere says this side owns it. A
 * shared per-car cooldown then has to pass before the car is teleported.
 */
using HarmonyLib;
using Game;
using Game.Levels;
using Player;
using LanleVo.MapKit.SDK;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.MapKit.Loader
{
    /// A one-way in-world jump: drive through the zone and you leave from the
    /// exit marker, facing along its forward direction.
    internal sealed class PortalZone : MonoBehaviour
    {
        public Transform Exit;
        public float ExitSpeed;  // fixed exit speed, 0 = keep entry speed
        public float MinSpeed;

        private const float CarHeight = 0.7f;
        private const float Cooldown = 1f;

        /// <summary>
        /// Static, so the one-second cooldown is per car across every portal zone: a car dropped
        /// into another zone's trigger is not sent on again within that second.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<SphereCarController, float> LastJump = new System.Collections.Generic.Dictionary<SphereCarController, float>();

        private void OnTriggerEnter(Collider other)
        {
            if (Exit == null) return;
            Rigidbody body = other.attachedRigidbody;
            if (body == null)
                return;
            SphereCarController car = body.GetComponentInParent<SphereCarController>();
            // Only the owning side moves a car.
            if (car == null || !OwnedHere(car))
                return;

            if (LastJump.TryGetValue(car, out float last) && Time.time - last < Cooldown)
                return;
            LastJump[car] = Time.time;

            Vector3 forward = Exit.forward;
            // With ExitSpeed 0 and MinSpeed 20, a car at 12 m/s leaves at 20 and one at 30 m/s
            // leaves at 30. Any positive ExitSpeed is used as it is.
            float speed = ExitSpeed > 0f ? ExitSpeed : Mathf.Max(MinSpeed, body.velocity.magnitude);
            // Placed CarHeight above the exit along its up axis, with velocity along the exit's
            // forward and angular velocity cleared.
            car.Teleport(Exit.position + Exit.up * CarHeight,
                Quaternion.LookRotation(forward, Exit.up),
                forward, forward * speed, Vector3.zero);
        }

        /// <summary>
        /// Matches the car against each player's controller. A car with no matching player counts
        /// as not owned here.
        /// </summary>
        private static bool OwnedHere(SphereCarController car)
        {
            if (GameManager.Players == null) return false;
            foreach (PlayerData player in GameManager.Players)
            {
                if (player != null && player.controller == car)
                    return player.IsOwner;
            }
            return false;
        }
    }
}
