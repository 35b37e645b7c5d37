/*
 * Debug key handler for custom obstacles. On F6 it finds the test arena, or spawns it when run on
 * the host, and teleports locally owned cars in front of it. On F7 the host lays out every
 * draftable custom card in a grid ahead of the first player with a car. Update only sees a key on
 * the frame it runs, since wasPressedThisFrame is true just for the frame of the press. Both
 * actions take descriptions from CardRegistry and spawn them through Spawn with the chosen
 * player's data.
 */
using BepInEx.Logging;
using Game;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace LanleVo.CustomContent
{
    /// <summary>
    /// Debug tool, not gameplay: F7 spawns every draftable custom card in
    /// rows in front of the host's car; F6 spawns the test arena (host only)
    /// and moves the local car onto it.
    /// </summary>
    internal static class DebugSpawner
    {
        /// <summary>
        /// Used as the gap in metres between both rows and columns of the F7 grid.
        /// </summary>
        private const float Spacing = 16f;
        private const int Columns = 7;

        internal static void Update()
        {
            var keyboard = Keyboard.current;
            // With no keyboard present, both keys are ignored.
            if (keyboard == null) return;

            // The two keys are checked independently, so both can fire on the same frame, F6
            // first.
            if (keyboard.f6Key.wasPressedThisFrame) GoToArena();
            if (keyboard.f7Key.wasPressedThisFrame) SpawnAll();
        }

        // Finds the test arena (the host spawns it if there is none yet)
        // and teleports the locally owned cars in front of it.
        private static void GoToArena()
        {
            var nm = NetworkManager.Singleton;
            // Without a running network session neither the lookup nor the spawn is attempted.
            if (!nm || !nm.IsListening) return;

            var arena = FindArena();
            if (!arena)
            {
                // Only the server may spawn, so a client waits until the host has made the arena.
                if (!nm.IsServer)
                {
                    Plugin.Log.LogInfo("DebugSpawner: no Test Arena yet; the host has to press F6 first");
                    return;
                }

                var data = FirstPlayerWithCar();
                var description = CardRegistry.DescriptionOf("TestArena");
                // A missing car or arena description ends the call without a log line.
                if (!data || !description) return;

                // The arena appears 250 m above the chosen car's sphere body.
                var spot = data.playerNetworking.carController.sphereRigidbody.position + Vector3.up * 250f;
                arena = description.Spawn(data, spot, Quaternion.identity, Vector3.one);
                Plugin.Log.LogInfo($"DebugSpawner: spawned the Test Arena at {spot}");
            }

            // Owned cars side by side, 6 m apart.
            int n = 0;
            foreach (var data in GameManager.Players)
            {
                if (!data || !data.IsOwner || !data.playerNetworking || !data.playerNetworking.carController) continue;

                // Each car lands 2 m above the arena origin and 40 m back along world -Z. Because
                // n counts only owned cars, two owned cars sit at x offsets 0 and 6.
                Vector3 spot = arena.transform.position + Vector3.up * 2f + Vector3.right * (n++ * 6f) - Vector3.forward * 40f;
                data.playerNetworking.carController.Teleport(spot, Quaternion.identity, Vector3.forward, Vector3.zero, Vector3.zero);
            }
        }

        private static Obstacle FindArena()
        {
            foreach (var o in ObstacleManager.AllObstacles)
            {
                // The first obstacle whose tag slot resolves to a TestArena is returned. Null
                // obstacles are skipped.
                var tag = o ? o.GetComponent<CustomObstacleTag>() : null;
                if (tag && CardRegistry.Get(tag.Slot) is TestArena)
                    return o;
            }
            return null;
        }

        private static void SpawnAll()
        {
            if (!NetworkManager.Singleton || !NetworkManager.Singleton.IsServer)
            {
                Plugin.Log.LogInfo("DebugSpawner: F7 only works for the host");
                return;
            }

            var data = FirstPlayerWithCar();
            if (!data)
            {
                Plugin.Log.LogInfo("DebugSpawner: no car to spawn in front of");
                return;
            }

            var car = data.playerNetworking.carController;
            var start = car.sphereRigidbody.position;
            // The car's forward is flattened onto the ground plane. If the car points almost
            // straight up or down, the result is near zero and world forward is used instead.
            var forward = Vector3.ProjectOnPlane(car.car.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            // Cross(up, forward) gives the car's right side, for example (1,0,0) when forward is
            // (0,0,1).
            var across = Vector3.Cross(Vector3.up, forward);
            var rotation = Quaternion.LookRotation(forward, Vector3.up);

            int spawned = 0;
            for (int i = 0; i < CardRegistry.Entries.Length; i++)
            {
                // Only draftable cards are spawned.
                var description = CardRegistry.Entries[i].IsDraftable
                    ? CardRegistry.DescriptionOf(CardRegistry.Entries[i].Id)
                    : null;
                if (!description) continue;

                // Worked case: spawned=9 gives row 1, col 2. The card is placed 25+16=41 m ahead
                // and (2-3)*16=-16 m to the side, so the 7 columns are centred on the car.
                int row = spawned / Columns, col = spawned % Columns;
                var spot = start + forward * (25f + row * Spacing) + across * ((col - (Columns - 1) / 2f) * Spacing);

                // Drop it onto whatever is underneath so everything
                // stands on the same ground.
                if (Physics.Raycast(spot + Vector3.up * 30f, Vector3.down, out var hit, 200f))
                    spot = hit.point;

                description.Spawn(data, spot, rotation, Vector3.one);
                // Only spawned cards advance the count, so skipped entries leave no gaps in the
                // grid.
                spawned++;
            }

            Plugin.Log.LogInfo($"DebugSpawner: spawned {spawned} custom obstacles");
        }

        /// <summary>
        /// Both callers use the default, so any player with a car can be chosen, owned or not. It
        /// yields null when no player qualifies or the list is null.
        /// </summary>
        private static PlayerData FirstPlayerWithCar(bool ownedOnly = false)
            => GameManager.Players?.Find(p =>
                p != null && (!ownedOnly || p.IsOwner) &&
                p.playerNetworking && p.playerNetworking.carController);
    }
}
