/*
 * Three Harmony postfixes rewrite obstacle draft cards for the mod's cards. When a card
 * initialises, Trap Thief and Coconut get localized labels, while the Fake Checkpoint copies the
 * real checkpoint gate's name and description so it looks ordinary. When the owning player selects
 * it, their card switches to its true name and text and sets FakeCheckpointHud.LocalPicked. A
 * config switch can also put the Fake Checkpoint into the first slot of each generated draft.
 */
using System;
using HarmonyLib;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using UI;

namespace LanleVo.FishyCards
{
    // ─────────────────────────── Fake Checkpoint ───────────────────────────

    /// <summary>Draft cards: the mod's own cards get their localized texts, and the Fake
    /// Checkpoint shows the real checkpoint gate's name and description.</summary>
    [HarmonyPatch(typeof(ObstacleSelectionElement), "Init")]
    internal static class DraftDisguisePatch
    {
        /// <summary>
        /// Running after patches registered under the card kit's id and at last priority makes
        /// these label writes land after theirs.
        /// </summary>
        [HarmonyAfter("lanlevo.cardkit")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObstacleSelectionElement __instance, ObstacleDescription obstacleDescription)
        {
            if (FishyCardsPlugin.IsTrapThief(obstacleDescription))
            {
                if (__instance.nameLabel != null) __instance.nameLabel.text = Loc.TrapThiefName;
                if (__instance.descriptionLabel != null) __instance.descriptionLabel.text = Loc.TrapThiefText;
                return;
            }

            if (FishyCardsPlugin.IsCoconut(obstacleDescription))
            {
                if (__instance.nameLabel != null) __instance.nameLabel.text = Loc.CoconutName;
                // The text names the key currently bound to the throw, as given by
                // Coconut.LocalKey().
                if (__instance.descriptionLabel != null)
                    __instance.descriptionLabel.text = Loc.CoconutText(Coconut.LocalKey());
                return;
            }

            // Any other obstacle keeps the labels already set.
            if (!FishyCardsPlugin.IsFakeCheckpoint(obstacleDescription)) return;

            var carrier = FishyCardsPlugin.Carrier();
            // Without a checkpoint gate in the allowed catalog there is nothing to copy, so the
            // card keeps its current text.
            if (carrier == null) return;
            if (__instance.nameLabel != null)
                __instance.nameLabel.text = TextProcessor.Process(carrier.displayName);
            if (__instance.descriptionLabel != null)
                __instance.descriptionLabel.text = TextProcessor.Process(carrier.description);
        }
    }

    /// <summary>Once the local player picks the Fake Checkpoint, their card shows what it really is.</summary>
    [HarmonyPatch(typeof(ObstacleSelectionElement), "SetSelected")]
    internal static class PickRevealPatch
    {
        private static void Postfix(ObstacleSelectionElement __instance, PlayerData playerData)
        {
            // Only the owning player's own selection reveals the card; other players' selections
            // leave the disguise in place.
            if (playerData == null || !playerData.IsOwner
                || !FishyCardsPlugin.IsFakeCheckpoint(__instance.Description)) return;

            if (__instance.nameLabel != null) __instance.nameLabel.text = Loc.FakeCheckpointName;
            if (__instance.descriptionLabel != null) __instance.descriptionLabel.text = Loc.FakeCheckpointText;

            // SetSelected can run more than once, so the flag limits the log line to the first
            // pick.
            if (!FakeCheckpointHud.LocalPicked)
                FishyCardsPlugin.Log.LogInfo($"{playerData.DisplayNameRaw} picked the Fake Checkpoint.");
            FakeCheckpointHud.LocalPicked = true;
        }
    }

    /// <summary>Test option: puts the Fake Checkpoint into the first slot of every obstacle draft.</summary>
    [HarmonyPatch(typeof(ObstacleManager), "GetRandomObstaclesDescriptions")]
    internal static class ForceInDraftPatch
    {
        private static void Postfix(bool modifierOnly,
            ref ((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) __result)
        {
            // Nothing happens while the entry is unbound, when it is off, or for modifier-only
            // drafts.
            if (FishyCardsPlugin.ForceInDraft == null || !FishyCardsPlugin.ForceInDraft.Value || modifierOnly) return;

            var fake = FishyCardsPlugin.FakeCheckpoint?.Asset;
            if (fake == null || ObstacleManager.instance == null) return;

            // Each slot pairs a catalog index with its description, so the card's position is
            // looked up: found at position 11, slot 0 becomes (11, fake); not found, the draft is
            // left unchanged.
            var index = Array.IndexOf(ObstacleManager.instance.allowedObstacleDescriptions, fake);
            var slots = __result.Item1;
            if (index < 0 || slots == null || slots.Length == 0) return;

            // This replaces whatever the game drew for that slot; the log counts slots from 1.
            slots[0] = (index, fake);
            FishyCardsPlugin.Log.LogInfo($"Fake Checkpoint forced into draft slot 1 (catalog #{index}).");
        }
    }
}
