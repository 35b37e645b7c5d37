using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using Player;
using UnityEngine;

namespace LanleVo.FishyCards
{
    internal sealed class TrapThiefMark : MonoBehaviour
    {
        internal bool Resolving;
        internal bool Done;
    }

    /// <summary>
    /// The Trap Thief logic. Targeting is filtered by owner and by what counts as a TRAP
    /// (see TrapThiefTargetPatch); stealing hands the trap to the thief and repaints it
    /// in the thief's colours.
    /// </summary>
    internal static class TrapThief
    {
        /// <summary>The delete's own candidate list (other players' finished obstacles, minus
        /// deleters, modifiers and checkpoints), narrowed to things that can kill, nearest first.</summary>
        internal static Obstacle PickTarget(ObstacleDelete card, IEnumerable<Obstacle> around) =>
            around.Where(o => o != null && o != card && o.state == Obstacle.ObstacleState.Finished)
                .Where(o => o.playerInfos != null && card.playerInfos != null
                    && o.playerInfos != card.playerInfos)
                .Where(o => !(o is ObstacleDelete) && !(o is ObstacleGameModifier))
                .Where(o => o.description == null
                    || (o.description.type != ObstacleType.RACING_CHECKPOINT
                        && o.description.type != ObstacleType.COORDINATE_CHECKPOINT))
                .Where(CanKill)
                .OrderBy(o => (o.transform.position - card.triggerSphere.transform.TransformPoint(card.triggerSphere.center))
                    .sqrMagnitude)
                .FirstOrDefault();

        /// <summary>A trap kills either through kill zones or through kill rays.</summary>
        internal static bool CanKill(Obstacle o) =>
            o.GetComponentsInChildren<KillZone>(true).Length > 0
            || o.GetComponentsInChildren<KillRay>(true).Length > 0;

        /// <summary>Hands the trap to the thief and repaints it in the thief's colours.</summary>
        internal static void Steal(Obstacle trap, PlayerData thief)
        {
            var victim = trap.playerInfos?.DisplayNameRaw ?? "?";
            trap.playerInfos = thief;
            trap.playerInfosIndex.Value = thief.playerIndex.Value;
            Recolour(trap, thief);

            FishyCardsPlugin.Log.LogInfo(
                $"Trap Thief: {thief.DisplayNameRaw} stole {trap.name} from {victim}.");
        }

        internal static void Recolour(Obstacle trap, PlayerData owner) =>
            trap.SetObstacleColors(owner.primaryColor.Value, owner.secondaryColor.Value);
    }

    /// <summary>Narrows a Trap Thief's neighbour list to the one trap it will steal. Once the
    /// steal is done, or on a non-owner outside the resolve, the card targets nothing.</summary>
    [HarmonyPatch(typeof(ObstacleDelete), nameof(ObstacleDelete.GetNeighbours))]
    internal static class TrapThiefTargetPatch
    {
        private static void Postfix(ObstacleDelete __instance)
        {
            var mark = __instance.GetComponent<TrapThiefMark>();
            if (mark == null) return;
            var list = __instance.neighboursObstacles;

            if (mark.Done || (!__instance.IsOwner && !mark.Resolving))
            {
                list.Clear();
                return;
            }

            var pick = TrapThief.PickTarget(__instance, list.ToList());
            list.Clear();
            if (pick != null) list.Add(pick);
        }
    }

    /// <summary>Resolves the steal on the server just before the delete card is placed,
    /// once per card.</summary>
    [HarmonyPatch(typeof(ObstacleDelete), nameof(ObstacleDelete.OnPlace))]
    internal static class TrapThiefPlacePatch
    {
        private static void Prefix(ObstacleDelete __instance)
        {
            var mark = __instance.GetComponent<TrapThiefMark>();
            if (mark == null || mark.Done || !__instance.IsServer) return;
            try
            {
                mark.Resolving = true;
                __instance.GetNeighbours(); // delegates to ours: resolving=true keeps the target
                var target = __instance.neighboursObstacles.FirstOrDefault();
                if (target != null && __instance.playerInfos != null)
                    TrapThief.Steal(target, __instance.playerInfos);
                else
                    FishyCardsPlugin.Log.LogInfo("Trap Thief: nothing to steal here.");
            }
            finally
            {
                mark.Resolving = false;
                mark.Done = true;
            }
        }
    }

    /// <summary>When an obstacle's player index changes over the network, every client sets
    /// its owner to the matching player and repaints it in that player's colours.</summary>
    [HarmonyPatch(typeof(Obstacle), nameof(Obstacle.OnNetworkSpawn))]
    internal static class OwnerSyncPatch
    {
        private static void Postfix(Obstacle __instance)
        {
            var trap = __instance;
            trap.playerInfosIndex.OnValueChanged += (previous, current) =>
            {
                if (previous == current || trap == null) return;
                var owner = Game.GameManager.Players?.FirstOrDefault(
                    p => p != null && p.playerIndex.Value == current);
                if (owner == null) return;
                trap.playerInfos = owner;
                TrapThief.Recolour(trap, owner);
            };
        }
    }
}
