/*
 * Plugin entry point: on load it binds a test setting, registers three cards with the card kit,
 * each built on an existing game obstacle, applies the mod's Harmony patch classes, and creates a
 * persistent object for the HUD and coconut driver. The Is helpers match a description against a
 * registered card's asset by reference, and Carrier finds the real checkpoint gate in the allowed
 * catalog. Loc supplies English or French text from the selected locale.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using HarmonyLib;
using Player;
using Obstacles;
using Game;
using Unity.Netcode;
using UnityEngine;
using LanleVo.CardKit;
using Material = UnityEngine.Material;
using Menus.UI;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using UI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace LanleVo.FishyCards
{
    [BepInPlugin(Guid, "Slip & Skid - Fishy Cards", "1.2.0")]
    [BepInDependency("lanlevo.cardkit")]
    public sealed class FishyCardsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id when the patches are applied.
        /// </summary>
        public const string Guid = "lanlevo.fishycards";
        public const string FakeCheckpointGuid = "a7c3e901-4b2d-4f8a-9c1e-0d5f6a7b8c9d";
        public const string TrapThiefGuid = "c4e1f2a8-6b3d-4e9a-8f17-2d5c9b0a1e36";
        public const string CoconutGuid = "e2a7d4c9-3f1b-4b8e-a6c5-9d0e7f2b4a18";
        /// <summary>
        /// Used both as the Fake Checkpoint's carrier and as the asset name Carrier() searches for,
        /// so the fake and the gate whose labels it borrows are the same obstacle.
        /// </summary>
        internal const string CarrierName = "CheckpointGate";

        internal static ManualLogSource Log;
        /// <summary>
        /// The Is helpers treat a null Asset on these cards as no match.
        /// </summary>
        internal static Card FakeCheckpoint;
        internal static Card TrapThiefCard;
        internal static Card CoconutCard;

        internal static ConfigEntry<bool> ForceInDraft;

        private void Awake()
        {
            Log = Logger;

            // Defaults to off; ForceInDraftPatch reads it each time draft options are generated.
            ForceInDraft = Config.Bind("FakeCheckpoint", "ForceInDraft", false,
                "TEST only: the host always puts Fake Checkpoint in the first draft slot. Keep it off for normal play.");

            FakeCheckpoint = new Card
            {
                Guid = FakeCheckpointGuid,
                Name = "Fake Checkpoint",
                Description = "Looks like a checkpoint to everyone else. Driving through it sends you back to spawn.",
                Kind = CardKind.Trap,
                Rarity = CardRarity.Unique,
                MaxQuantity = 1,
                Carrier = CarrierName,
                OnSpawn = (obstacle, ctx) =>
                {
                    // The check keeps a single mark if spawn handling runs again on the same
                    // object.
                    if (obstacle.GetComponent<FakeCheckpointMark>() == null)
                        obstacle.gameObject.AddComponent<FakeCheckpointMark>();
                    // Unregister runs whether the mark was just added or already present.
                    FakeCheckpointMark.Unregister(obstacle);
                },
            };
            CardKitApi.Register(FakeCheckpoint);

            TrapThiefCard = new Card
            {
                Guid = TrapThiefGuid,
                Name = "Trap Thief",
                Description = "Place it on another player's trap: it becomes yours, in your colours, and its kills score for you.",
                Kind = CardKind.Trap,
                Rarity = CardRarity.Legendary,
                MaxQuantity = 1,
                Carrier = "DeleteSmall",
                ThumbnailPng = CardKitApi.EmbeddedPng("TrapThief.png"),
                OnSpawn = (obstacle, ctx) =>
                {
                    // TrapThiefTargetPatch and TrapThiefPlacePatch act only on delete cards
                    // carrying this mark.
                    if (obstacle.GetComponent<TrapThiefMark>() == null)
                        obstacle.gameObject.AddComponent<TrapThiefMark>();
                },
            };
            CardKitApi.Register(TrapThiefCard);

            CoconutCard = new Card
            {
                Guid = CoconutGuid,
                Name = "Coconut",
                Description = Loc.CoconutTextEn,
                Kind = CardKind.GameModifier,
                Rarity = CardRarity.Legendary,
                MaxQuantity = -1,
                Carrier = "GameModifier_DashCountIncrease",
                ThumbnailPng = CardKitApi.EmbeddedPng("Coconut.png"),
                FullArtNormalPng = CardKitApi.EmbeddedPng("CoconutNormal.png"),
                OnSpawn = (obstacle, ctx) => Coconut.Hide(obstacle),
                OnApply = ctx => Coconut.Grant(ctx.Owner, ctx.Obstacle),
            };
            CardKitApi.Register(CoconutCard);

            var harmony = new Harmony(Guid);
            foreach (var patchType in new[]
            {
                typeof(SkipCheckpointRegisterPatch), typeof(TrapTriggerPatch), typeof(ResetFakesPatch),
                typeof(DraftDisguisePatch), typeof(PickRevealPatch), typeof(ForceInDraftPatch),
                typeof(TrapThiefTargetPatch), typeof(TrapThiefPlacePatch), typeof(OwnerSyncPatch),
                typeof(FakeCheckpointSlotsPatch), typeof(FakeCheckpointFinishPatch),
                typeof(CoconutActionPatch), typeof(CoconutActionNamePatch), typeof(CoconutRebindRowPatch), typeof(CoconutKeepPatch),
            })
            {
                // Each class is patched on its own, so one failing target is logged and the
                // remaining patches still apply.
                try { harmony.CreateClassProcessor(patchType).Patch(); }
                catch (Exception e) { Logger.LogError($"Patch {patchType.Name} failed: {e.Message}"); }
            }

            var hud = new GameObject("FishyCards_Hud");
            // Hidden and not saved, and with DontDestroyOnLoad it outlives scene changes, so the
            // HUD and coconut driver run for the whole session.
            hud.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(hud);
            hud.AddComponent<FakeCheckpointHud>();
            hud.AddComponent<CoconutDriver>();

            Logger.LogInfo("Fishy cards registered.");
        }

        /// <summary>
        /// A reference comparison: false for a null description or while the card has no asset.
        /// </summary>
        internal static bool IsTrapThief(ObstacleDescription d) =>
            d != null && TrapThiefCard?.Asset != null && d == TrapThiefCard.Asset;

        internal static bool IsCoconut(ObstacleDescription d) =>
            d != null && CoconutCard?.Asset != null && d == CoconutCard.Asset;

        internal static bool IsFakeCheckpoint(ObstacleDescription d) =>
            d != null && FakeCheckpoint?.Asset != null && d == FakeCheckpoint.Asset;

        /// <summary>
        /// Scans the allowed catalog for the first non-null entry named CheckpointGate; returns
        /// null if the manager or catalog is missing or nothing matches.
        /// </summary>
        internal static ObstacleDescription Carrier()
        {
            var all = ObstacleManager.instance != null
                ? ObstacleManager.instance.allowedObstacleDescriptions : null;
            if (all == null) return null;
            foreach (var d in all)
                if (d != null && d.name == CarrierName) return d;
            return null;
        }
    }

    /// <summary>
    /// Minimal English/French strings, picked by the code of the selected locale.
    /// English is used for every locale that is not French.
    /// </summary>
    internal static class Loc
    {
        internal const string TrapThiefNameEn =
            "Trap Thief";
        internal const string TrapThiefTextEn =
            "Place it on another player's trap: it becomes yours, in your colours, and its kills score for you.";
        internal const string CoconutNameEn =
            "Coconut";
        internal const string CoconutTextEn =
            "This race: press your Throw coconut key, it chases the car in front and destroys it. It turns badly – dodge it!";

        /// <summary>
        /// Picks French when the selected locale's code starts with fr, so fr-CA counts as French;
        /// any other code, or none, gives English.
        /// </summary>
        internal static string T(string en, string fr) => IsFrench() ? fr : en;

        private static bool IsFrench()
        {
            // An exception while reading the locale settings is treated as not French, so text
            // falls back to English.
            try
            {
                var locale = LocalizationSettings.SelectedLocale;
                var code = locale != null ? locale.Identifier.Code : null;
                return code != null && code.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static string BannerTitle => T("FAKE CHECKPOINT", "FAUX CHECKPOINT");
        internal static string BannerText => T(
            "Only you can see this. To everyone else it's a normal checkpoint: whoever drives through it goes back to spawn.",
            "Toi seul le vois. Pour les autres c'est un checkpoint normal : celui qui passe dedans retourne au spawn.");
        internal static string Tag => T("FAKE", "FAUX");
        internal static string FakeCheckpointName => T("Fake Checkpoint", "Faux Checkpoint");
        internal static string TrapThiefName => T(TrapThiefNameEn, "Voleur de piège");
        internal static string TrapThiefText => T(TrapThiefTextEn,
            "Pose-le sur le piège d’un autre : il devient le tien, à tes couleurs, et ses kills marquent pour toi.");
        internal static string CoconutName => T(CoconutNameEn, "Noix de coco");
        /// <summary>
        /// The key's display text is spliced into both languages, matching what the draft card and
        /// HUD show.
        /// </summary>
        internal static string CoconutText(string key) => T(
            "This race: press " + key + ", it chases the car in front and destroys it. It turns badly – dodge it!",
            "Cette course : appuie sur " + key + ", elle poursuit la voiture devant et la détruit. Elle tourne mal – esquive-la !");
        internal static string CoconutAction => T("Throw coconut", "Lancer la noix de coco");
        internal static string CoconutHud(string key) => T("Press " + key + " to throw the coconut!", "Appuie sur " + key + " pour lancer la noix de coco !");
        internal static string CoconutIncoming => T("COCONUT INCOMING!", "NOIX DE COCO EN APPROCHE !");
        internal static string FakeCheckpointText => T("Trap: whoever drives through it goes back to spawn.",
            "Piège : celui qui passe dedans retourne au spawn.");
    }
}
