using System.Collections.Generic;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.CustomContent;

/// <summary>
/// Toilet and Sewer Exit are halves of a pipe, matched by a shared pair key. A placed
/// Toilet creates its own exit; while the turn can be handed over, the owner keeps
/// placing so the exit can be positioned before the turn ends.
/// </summary>
internal static class ToiletPairing
{
    /// <summary>
    /// Reflection access to the manager's private flag showing it has already handled the placement
    /// timer this turn.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameManager, bool> TimerHandled =
        AccessTools.FieldRefAccess<GameManager, bool>("_hasHandledObstaclePlacementTimer");
    /// <summary>
    /// Players who placed a Toilet and have not yet received its exit, with the time they started
    /// waiting.
    /// </summary>
    private static readonly Dictionary<PlayerData, float> AwaitingExit = new();

    private const float ExitWaitSeconds = 6f;
    /// <summary>
    /// Pair keys cycle through 1..SpawnMarker.MaxPair and never produce 0, which means unpaired. The random start
    /// makes it unlikely that separate sessions reuse keys.
    /// </summary>
    private static int _nextPair = new System.Random().Next(1, SpawnMarker.MaxPair);
    /// <summary>
    /// Set only while OnPlaced spawns an exit, so that spawn picks up the Toilet's key.
    /// </summary>
    private static int _pendingPartnerPair;

    internal static bool IsToilet(Obstacle obstacle, out CustomObstacle entry)
    {
        entry = null;
        var tag = obstacle ? obstacle.GetComponent<CustomObstacleTag>() : null;
        if (!tag) return false;
        entry = CardRegistry.Get(tag.Slot);
        return entry != null && !string.IsNullOrEmpty(entry.PartnerId);
    }

    internal static bool IsExit(Obstacle obstacle)
    {
        var tag = obstacle ? obstacle.GetComponent<CustomObstacleTag>() : null;
        return tag && CardRegistry.Get(tag.Slot) is { IsPartnerOnly: true };
    }

    internal static int PairKeyForSpawn(CustomObstacle entry)
    {
        if (entry == null) return 0;
        if (!string.IsNullOrEmpty(entry.PartnerId))
        {
            int pair = _nextPair;
            // Wraps to 1 after MaxPair: for example 999 % 999 + 1 = 1.
            _nextPair = _nextPair % SpawnMarker.MaxPair + 1;
            return pair;
        }

        if (entry.IsPartnerOnly)
        {
            // The pending key is used once and then cleared, so a later exit spawn gets 0.
            int pair = _pendingPartnerPair;
            _pendingPartnerPair = 0;
            return pair;
        }

        return 0;
    }

    private static bool CanHandOver()
    {
        var gm = GameManager.instance;
        if (!gm || !gm.networkVariables || gm.networkVariables.state.Value != GameManager.GameState.ObstaclePlacement)
            return false;

        // With the round timer, ending turns has another path (the manager ruling
        // after spawning); ours would race it and could double-advance the queue.
        return gm.networkVariables.currentGameRules.Value.obstaclePlacementTimerSec == 0UL || !TimerHandled(gm);
    }

    /// <summary>
    /// On the server, a placed Toilet without an exit creates one: handed to its owner
    /// to place when the turn allows it, otherwise dropped already placed ahead of it.
    /// </summary>
    internal static void OnPlaced(Obstacle toilet, bool inScene)
    {
        // Only the server creates exits, and an existing pair is never duplicated.
        if (!toilet.IsServer || !IsToilet(toilet, out var entry)) return;
        if (FindExit(toilet)) return;

        var exitDescription = CardRegistry.DescriptionOf(entry.PartnerId);
        var owner = toilet.playerInfos;
        if (!exitDescription || !owner) return;

        var forward = Vector3.ProjectOnPlane(toilet.transform.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;

        // Opposite orientation so the two opening faces meet head on.
        var rotation = Quaternion.LookRotation(-forward);
        // Must be set before Spawn, which reads it through PairKeyForSpawn. The finally block
        // clears it even if Spawn throws.
        _pendingPartnerPair = PairOf(toilet);

        try
        {
            if (!inScene && CanHandOver())
            {
                // Spawned unplaced, 10 ahead and 3 up, for the owner to carry and place.
                exitDescription.Spawn(owner,
                    toilet.transform.position + Vector3.up * 3f + forward * 10f,
                    rotation, Vector3.one, false, -1);
                Plugin.Log.LogInfo($"Toilet: handed {owner.DisplayNameRaw} a Sewer Exit to place");
                return;
            }

            var position = toilet.transform.position + forward * 18f;
            // Otherwise it drops onto the first non-trigger surface within 200 below a point 50
            // above and 18 ahead; if nothing is hit, the raw point is used.
            if (Physics.Raycast(position + Vector3.up * 50f, Vector3.down, out var hit, 200f, ~0, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
            }

            exitDescription.Spawn(owner, position, rotation, Vector3.one, true, -1);
            Plugin.Log.LogInfo($"Toilet: dropped a placed Sewer Exit for {owner.DisplayNameRaw}");
        }
        finally
        {
            _pendingPartnerPair = 0;
        }
    }

    /// <summary>
    /// Returning true keeps the owner in placement mode. Everything here only fires
    /// for the locally simulated owner, so exactly one of the two clients acts.
    /// </summary>
    internal static bool TryKeepPlacing(PlayerData player, Obstacle obstacle, bool inScene)
    {
        // Skipping the original PlaceObstacle (by returning true) leaves the turn open, so the
        // work it would do is repeated here by hand.
        if (inScene || !player.IsOwner || !IsToilet(obstacle, out _)) return false;
        if (!CanHandOver()) return false;

        // Record the placed Toilet, then free the owner to place its exit.
        player.currentRoundSaveData.placedObstacle = obstacle.description;
        player.lastObstaclePosition.Value = obstacle.transform.position;
        player.isLastObstaclePositionSet.Value = true;
        player.UnBindFromObstacle();
        if (player.inputs) player.inputs.SwitchCurrentActionMap("ObstaclePlacement");
        // The time recorded here starts the ExitWaitSeconds timeout that Update checks.
        AwaitingExit[player] = Time.time;
        Plugin.Log.LogInfo($"Toilet: {player.DisplayNameRaw} placed a Toilet, waiting for its Sewer Exit");
        return true;
    }

    internal static void OnExitSpawned(Obstacle exit)
    {
        var owner = exit.playerInfos;
        if (!IsExit(exit) || !owner) return;

        // The dummy hand holding a toilet hides when the toilet binds; the exit
        // arrives unbound and never triggered that hide, so the hand stayed over
        // the camera for the rest of the turn.
        if (!owner.IsOwner && exit.state != Obstacle.ObstacleState.Placed
            && owner.playerObstacleHandNetworking && owner.playerObstacleHandNetworking.IsHandVisible)
        {
            owner.playerObstacleHandNetworking.Hide();
        }

        // Only the owner that is waiting for this exit continues past here. Remove also ensures
        // that owner reacts once.
        if (!owner.IsOwner || !AwaitingExit.Remove(owner)) return;

        if (exit.state == Obstacle.ObstacleState.Placed)
        {
            // An exit that arrived already placed ends the turn straight away.
            owner.placedObstacle.Value = true;
        }
        else if (!CanHandOver())
        {
            // If the turn can no longer be handed over, the exit is placed where it is.
            exit.ForcePlaceObstacle();
        }
        else if (owner.currentObstacle == exit)
        {
            // The owner now holds the exit; switch the camera to placement view.
            CameraUtils.CameraManager.EnableObstaclePlacementView(true);
            Plugin.Log.LogInfo($"Toilet: camera moved to {owner.DisplayNameRaw}'s Sewer Exit");
        }
    }

    /// <summary>Safety net: if no exit arrives, the Toilet ends the turn itself.</summary>
    internal static void Update()
    {
        if (AwaitingExit.Count == 0) return;
        List<PlayerData> expired = null;
        foreach (var kv in AwaitingExit)
        {
            // Entries are dropped when the player is gone, after 6 s, or when the phase no longer
            // allows a handover.
            if (!kv.Key || Time.time - kv.Value > ExitWaitSeconds || !CanHandOver())
                (expired ??= new()).Add(kv.Key);
        }

        if (expired == null) return;
        foreach (var player in expired)
        {
            AwaitingExit.Remove(player);
            // The turn is ended only if the player is not holding an obstacle, so the exit still
            // in hand is never cut short.
            if (player && player.IsOwner && !player.currentObstacle)
            {
                Plugin.Log.LogWarning($"Toilet: no Sewer Exit arrived for {player.DisplayNameRaw}; ending their turn");
                player.placedObstacle.Value = true;
            }
        }
    }

    private static int PairOf(Obstacle obstacle)
    {
        var tag = obstacle ? obstacle.GetComponent<CustomObstacleTag>() : null;
        return tag ? tag.Pair : 0;
    }

    internal static Obstacle FindExit(Obstacle toilet)
    {
        int pair = PairOf(toilet);
        // Key 0 means unpaired and never matches.
        if (pair == 0) return null;
        foreach (var candidate in ObstacleManager.AllObstacles)
        {
            // Returns the first exit with the same key; the search is linear over every obstacle.
            if (candidate && IsExit(candidate) && PairOf(candidate) == pair) return candidate;
        }
        return null;
    }
}

/// <summary>Lets a freshly spawned Sewer Exit resume its owner's placement turn.</summary>
[HarmonyPatch(typeof(Obstacle), "OnNetworkSpawn")]
internal static class ExitSpawnedPatch
{
    private static void Postfix(Obstacle __instance)
    {
        // Runs for every network spawn; OnExitSpawned filters down to exits.
        Guard.Run("Toilet", () => ToiletPairing.OnExitSpawned(__instance));
    }
}

[HarmonyPatch(typeof(Obstacle), "OnPlace")]
internal static class ToiletPlacedPatch
{
    private static void Postfix(Obstacle __instance, bool inScene)
    {
        Guard.Run("Toilet", () => ToiletPairing.OnPlaced(__instance, inScene));
    }
}

[HarmonyPatch(typeof(PlayerData), "PlaceObstacle")]
internal static class ToiletPlayerPlacedPatch
{
    private static bool Prefix(PlayerData __instance, Obstacle obstacle, bool inScene)
    {
        // A true result from TryKeepPlacing makes the prefix return false, which skips the game's
        // PlaceObstacle.
        return Guard.Prefix("Toilet", () => !ToiletPairing.TryKeepPlacing(__instance, obstacle, inScene));
    }
}
