using System;
using Game;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.CustomContent
{
    // One definition of "whose car is this" for every carrier here.

    internal static class CarLookup
    {
        /// <summary>
        /// Only the locally owned car counts, and it needs its sphere rigidbody, so each hit is
        /// handled once, on the driver's own machine.
        /// </summary>
        internal static bool TryGetOwnedCar(Collider other, out PlayerNetworking player, out SphereCarController car)
        {
            player = other.GetComponentInParent<PlayerNetworking>();
            car = player ? player.carController : null;
            return player && player.IsOwner
                && car && car.sphereRigidbody;
        }

        // Any car's collider, owned locally or not.
        internal static bool TryGetAnyCar(Collider other, out SphereCarController car)
        {
            PlayerNetworking player = other.GetComponentInParent<PlayerNetworking>();
            car = player ? player.carController : null;
            return car;
        }

        // No obstacle at all, or one in the PLACED state.
        internal static bool IsPlaced(Obstacle obstacle)
        {
            // An absent obstacle counts as placed, so carriers work outside the obstacle system as
            // well.
            return !obstacle || obstacle.state == Obstacle.ObstacleState.PLACED;
        }

        // The race is running, or there is no game state to ask.
        internal static bool IsRacing()
        {
            GameManager game = GameManager.instance;
            // Missing game state counts as racing, so effects are never blocked when there is
            // nothing to ask.
            return !game || !game.networkVariables
                || game.networkVariables.state.Value == GameManager.GameState.Racing;
        }
    }
}
