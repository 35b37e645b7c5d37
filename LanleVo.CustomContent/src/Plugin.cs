/*
 * Sets up a BepInEx plugin and keeps the catalog of custom cards. On load it binds settings,
 * applies every Harmony patch in the assembly and logs them; each frame it runs several updaters
 * through Guard.Run. CardRegistry.Register clones one carrier description per entry the first time
 * it runs, caches the clones in _descriptions in the same order as Entries, and appends them to
 * the manager's allowed list. Get, SlotOf, DescriptionOf and TryReadMarker map between slots,
 * descriptions and ids, and find nothing until Register has run. CardText stores each card's text
 * under the exact LocalizedString instances of its clone, which CreateDescription registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using HarmonyLib;
using Obstacles;
using UnityEngine;
using UnityEngine.Localization;
using Utils;
using UI;

namespace LanleVo.CustomContent
{
    /// <summary>
    /// BepInEx will not load this plugin alongside a plugin that has either of the listed GUIDs.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInIncompatibility("jdoe.lanlevo.goodcards")]
    [BepInIncompatibility("jdoe.lanlevo.customcontent")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so GetPatchedMethods below reports only this
        /// plugin's patches.
        /// </summary>
        public const string Guid = "lanlevo.goodcards";
        public const string Name = "Good Cards";
        public const string Version = "0.2.0";

        /// <summary>
        /// Assigned in Awake; the static classes below log through it, so they must not run before
        /// Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Settings are bound before PatchAll, so they exist before any patched method can run.
            CardConfig.Bind(Config);

            var harmony = new Harmony(Guid);
            harmony.PatchAll();
            foreach (var method in harmony.GetPatchedMethods())
                Log.LogInfo($"Patched {method.DeclaringType?.Name}.{method.Name}");

            Log.LogInfo($"{Name} {Version} loaded");
        }

        private void Update()
        {
            // Each updater is passed to Guard.Run separately, with its own label, in a fixed order
            // every frame.
            Guard.Run(nameof(TriggerBus), TriggerBus.Update);
            Guard.Run(nameof(CatalogSync), CatalogSync.Update);
            Guard.Run("Toilet", ToiletPairing.Update);

            // The setting is read every frame, so changing it while the game runs takes effect on
            // the next frame.
            if (CardConfig.DebugKeys.Value)
                Guard.Run(nameof(DebugSpawner), DebugSpawner.Update);
        }
    }

    /// <summary>
    /// The catalog: which cards exist, and which vanilla ObstacleDescription each one rides in.
    /// Each entry gets a clone of its carrier's description under its own id, and that clone is
    /// added to ObstacleManager.allowedObstacleDescriptions.
    /// </summary>
    internal static class CardRegistry
    {
        /// <summary>
        /// An entry's slot is its position in this array, and _descriptions uses the same order.
        /// Inserting or reordering entries therefore changes the slot that later entries' markers
        /// decode to.
        /// </summary>
        internal static readonly CustomObstacle[] Entries =
        {
            new BumperPillar(),
            new DataObstacle("JengaTower",       "9853880f-a011-48d1-8b38-62e5f2ddcbc8", false),
            new DataObstacle("BookStack",        "314c5b58-1e69-4aaf-8ebc-2634ce8bf6e3", false),
            new DataObstacle("Baguette",         "d8a6a063-356d-43db-960e-5b963c4f405b", false),
            new DataObstacle("RubberDuck",       "f6c94350-1a16-4014-ab6b-90e88f9cdc2b", false),
            new DataObstacle("DominoLine",       "6d8e8286-9859-49d3-940f-3b14daf2501c", true),
            new DataObstacle("Sponge",           "b5af8a6b-09fd-4981-83be-4c5bdfe6e58e", false),
            new DataObstacle("TinCanPyramid",    "8c5903a6-b322-4516-8452-c892dadd0237", true),
            new DataObstacle("Mattress",         "94cd60b7-8434-4f06-b306-3d91f8b9e4c1", false),
            new DataObstacle("WhoopeeCushion",   "7c5b4e20-e012-4b9e-9764-4aa688695be3", false),
            new DataObstacle("HotSaucePuddle",   "5dd0ef9a-2167-481a-9170-a505929b9053", false),
            new DataObstacle("Skateboard",       "2e359e20-bb9a-440f-882f-0ba6721142c5", false),
            new DataObstacle("LegoBrick",        "2ce887f1-33e2-4664-a62b-3e1bc82c50b8", false),
            new DataObstacle("Blender",          "8546b197-ad4a-474b-8e6f-9e2615489ee5", false),
            new DataObstacle("CheeseGrater",     "85fd7abf-565e-46bc-a50a-d4b844366c0d", false),
            new DataObstacle("LavaLamp",         "2493ddf5-74ce-4979-856d-132013c39213", false),
            new DataObstacle("Hairbrush",        "e0438278-709c-4342-b2bc-3fc0d3a8f1b3", false),
            new DataObstacle("RevolvingDoor",    "424ae098-7460-42b1-9579-993650de4574", false),
            new DataObstacle("MiniGolfWindmill", "a171e1b4-5d97-4184-9ef4-e14fe8658bb7", false),
            new DataObstacle("Metronome",        "294ae1b6-24cc-434e-ac06-edb4306f042a", false),
            new DataObstacle("WhackAMole",       "3a9f2919-1829-434f-bf18-4cb7042ac04c", true),
            new DataObstacle("JackInTheBox",     "21d3e9a3-33bd-4ada-b23d-09ab8d32f128", true),
            new DataObstacle("Turntable",        "d2e6d433-5df6-43ba-8a19-94a7ea42e1e6", false),
            new DataObstacle("Toaster",          "c911804a-ac64-4e0e-bee9-d0a0dab793ae", false),
            new DataObstacle("Slingshot",        "f5db2031-d3f3-4156-b537-ae66bac4af63", false),
            new DataObstacle("ShakenSoda",       "bf30a812-8da6-4588-b900-a53c473e9822", false),
            new DataObstacle("Mousetrap",        "0253ebe1-f3bc-4b29-8373-8600f7c765e8", false),
            new DataObstacle("GardenRake",       "65a2e27c-d094-4cee-b85f-7b9719559d9d", true),
            new DataObstacle("PizzaCutter",      "0c1ab705-cee0-43d5-9a5d-d71135b65ac2", true),
            new DataObstacle("MagnifyingGlass",  "21877700-5faf-403b-8845-4a9456a73325", false),
            new DataObstacle("Toilet",           "595a4393-902e-4a8e-b597-f104c2a01812", false),
            new DataObstacle("SewerExit",        "6b146b54-38ff-466b-bddf-3b4ff5d11071", false),
            new TestArena(),
            new DataObstacle("LongRamp",         "8100eea0-9a6a-4238-8889-19b167bc0adc", false),
            new DataObstacle("LongRoad",          "f3ce1038-7403-4d29-95ed-2094fd82cf2f", false),
            new DataObstacle("CurvedRoad",        "ad93f9b0-97e6-4f2c-acb3-ed700de1250e", false),
            new DataObstacle("LowGravityZone",   "35519524-6c8b-406b-ac0b-e606cf330315", false),
            new DataObstacle("Drawbridge",       "d0b4021a-4620-48bf-b4fd-ffcf272949e3", false),
            new DataObstacle("ShockMine",        "b208a31a-bad1-464b-a4be-5bd069e66af6", false),
            new DataObstacle("TeleportGrenade",  "e368c8b9-4faf-41d3-bd3a-df0ffc349883", false),
            new DataObstacle("ShockMinefield",   "26a70780-46d5-4966-a6ba-0b1f30a9da07", false),
            new DataObstacle("GrenadeShower",    "821cc5d4-2da6-4c21-a753-6f0349423121", false),
            new DataObstacle("ReverseRoad",      "e1776ea2-0f52-4fec-ab11-56b9c9342b5d", false),
            new DataObstacle("BabyOil",          "d4e40c99-057f-47ca-bc1f-0fa50a72d5f1", false),
            new DataObstacle("Vacuum",           "6c950de3-9553-429b-884f-23ce4db70022", false),
            new DataObstacle("WindTunnel",       "738dc5b2-10bb-49c9-a8f2-e84c48309ce1", false),
            new DataObstacle("SpeedBump",        "d6de2626-430f-44b2-b15a-31172f08e179", false),
            new DataObstacle("PinballFlipper",   "1a6d772c-9b68-4de5-a03b-ca347b543ec2", false),
        };

        /// <summary>
        /// Null until the first Register. After that it has one element per entry, holding null
        /// where no carrier was found.
        /// </summary>
        private static ObstacleDescription[] _descriptions;
        /// <summary>
        /// Keys already warned about; HashSet.Add returns false for a key already present, which
        /// silences repeats for the rest of the session.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        internal static void BindConfig(ConfigFile config)
        {
            foreach (var entry in Entries)
                entry.BindConfig(config);
        }

        internal static CustomObstacle Get(int slot)
        {
            // Out-of-range slots give null, for example -1 or Entries.Length.
            return slot >= 0 && slot < Entries.Length ? Entries[slot] : null;
        }

        internal static int SlotOf(ObstacleDescription description)
        {
            // Gives -1 before Register and for a null or destroyed description. Otherwise IndexOf
            // finds the clone's position, which equals its entry's slot.
            return _descriptions != null && description
                ? Array.IndexOf(_descriptions, description)
                : -1;
        }

        /// The marker receipt. Returns true when the obstacle carries a readable marker AND its world
        /// really is the entry it claims to be: the slot must be registered HERE, and the obstacle must
        /// share the description of that slot's carrier prefab or carry the prefab's name.
        /// A foreign marker must never be adopted.
        internal static bool TryReadMarker(Obstacle obstacle, out int slot, out int affix, out int pair)
        {
            // Zeroed so every false path leaves defined outputs. After a successful decode, the
            // later false returns keep the decoded slot, so callers must check the return value
            // and not the slot.
            affix = 0;
            pair = 0;
            if (!obstacle || !SpawnMarker.TryDecode(obstacle.affixIndex.Value, out slot, out affix, out pair))
            {
                slot = -1;
                return false;
            }

            var entry = Get(slot);
            var description = _descriptions != null && slot < _descriptions.Length ? _descriptions[slot] : null;
            // A missing entry means the slot is not in Entries; a missing description means
            // Register has not run or the entry had no carrier.
            if (entry == null || !description || !description.prefab)
            {
                // Keyed by slot, so each unknown slot is reported once.
                WarnOnce($"slot{slot}",
                    $"CustomCards: an obstacle carries marker {obstacle.affixIndex.Value} for unknown slot {slot}. " +
                    "Does everyone have the same Good Cards version?");
                return false;
            }

            var prefab = description.prefab;
            // The obstacle passes if it shares the carrier prefab's description or if its name
            // begins with the prefab's name. For example, a prefab "Foo" instantiated by Unity as
            // "Foo(Clone)" passes the name test.
            if (obstacle.description != prefab.description &&
                !obstacle.name.StartsWith(prefab.name, StringComparison.Ordinal))
            {
                // Keyed by obstacle name, so each differently named foreign obstacle is reported
                // once.
                WarnOnce("foreign" + obstacle.name,
                    $"CustomCards: {obstacle.name} has a negative affixIndex ({obstacle.affixIndex.Value}) " +
                    "but isn't " + entry.Id + $"'s carrier ({prefab.name}); another mod's marker? Leaving it alone.");
                return false;
            }

            return true;
        }

        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key))
                Plugin.Log.LogWarning(message);
        }

        internal static ObstacleDescription DescriptionOf(string id)
        {
            if (_descriptions == null) return null;
            // Ids match case-insensitively, so "jengatower" finds JengaTower. The result is null
            // before Register, for an unknown id, or when that entry has no carrier.
            int slot = Array.FindIndex(Entries, e =>
                string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            return slot >= 0 ? _descriptions[slot] : null;
        }

        /// <summary>
        /// One derived description per entry, built once. Same objects next round.
        /// </summary>
        internal static void Register(ObstacleManager manager)
        {
            // Clones are built only on the first call, against the catalog the manager has at that
            // time; later calls reuse the same objects, so references and ids stay stable.
            if (_descriptions == null)
            {
                _descriptions = Entries
                    .Select(e => CreateDescription(e, manager.allowedObstacleDescriptions))
                    .ToArray();
            }

            // The Contains check keeps a second Register on the same manager from adding
            // duplicates, and the truthiness check skips entries that got no clone. The logged
            // index is the clone's position in the new array.
            var catalog = manager.allowedObstacleDescriptions.ToList();
            for (int i = 0; i < Entries.Length; i++)
            {
                var description = _descriptions[i];
                if (description && !catalog.Contains(description))
                {
                    catalog.Add(description);
                    Plugin.Log.LogInfo(
                        $"CustomCards: {Entries[i].Id} at index {catalog.Count - 1} " +
                        $"(carrier {description.prefab.name}, rarity {RarityText(Entries[i])})");
                }
            }

            manager.allowedObstacleDescriptions = catalog.ToArray();
            // Runs after the new array is assigned, over the full combined list.
            CheckForClashes(catalog);
        }

        /// A card is identified by its ObstacleDescription.id, so a clash means two mods' cards get
        /// confused. Names are what players read, so a shared name is worth a warning even when the
        /// ids differ.
        private static void CheckForClashes(List<ObstacleDescription> catalog)
        {
            // Every own clone is compared with every other description. Ids are compared by their
            // string form, and the id warning key names both cards, so each clashing pair is
            // reported once.
            foreach (var own in _descriptions)
            {
                if (!own) continue;
                foreach (var other in catalog)
                {
                    if (!other || other == own) continue;
                    if (other.id.ToString() == own.id.ToString())
                    {
                        WarnOnce("id" + own.name + other.name,
                            $"CustomCards: {other.name} (another mod?) uses the same card id as " +
                            $"{own.name}. Rules menu toggles and lobby sync may mix them up.");
                    }
                    else if (other.name == own.name)
                    {
                        WarnOnce("name" + own.name,
                            $"CustomCards: another card is also named {own.name}");
                    }
                }
            }
        }

        private static string RarityText(CustomObstacle entry)
        {
            // Retired takes precedence over partner only, which takes precedence over the
            // configured rarity.
            if (entry.IsRetired) return "retired";
            if (entry.IsPartnerOnly) return "partner only";
            return entry.Rarity.Value.ToString();
        }

        /// <summary>
        /// A clone of the carrier under our own guid. Everything starts from the carrier; the id,
        /// the rarity, the texts, the thumbnail and, when configured, the full-art look differ.
        /// </summary>
        private static ObstacleDescription CreateDescription(CustomObstacle entry, ObstacleDescription[] catalog)
        {
            var carrier = FindCarrier(entry, catalog);
            // A missing carrier leaves a null in _descriptions at this entry's slot, so slots of
            // later entries do not shift.
            if (!carrier)
            {
                Plugin.Log.LogError(
                    $"CustomCards: no carrier found for {entry.Id}; it will not be registered. " +
                    "Every player must see this same error, or the draft will desync.");
                return null;
            }

            // Instantiate copies the carrier, and the name, hide flags and id are then
            // overwritten. DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing
            // the copy while nothing references it.
            var clone = UnityEngine.Object.Instantiate(carrier);
            clone.name = "CustomContent_" + entry.Id;
            clone.hideFlags = HideFlags.DontUnloadUnusedAsset;
            clone.id = new SerializableGuid(entry.Guid);

            // In the non-drawable branch the clone keeps the carrier's rarity; only its quantity
            // is set to zero.
            if (!entry.IsDraftable || entry.Rarity.Value == CardRarity.Off)
            {
                // Cards that must not be drawn stay in the catalog but with no quantity.
                clone.maxQuantity = 0;
            }
            else
            {
                // The enum values are offset by one: Off is the first CardRarity value, and
                // the lowest drawable value maps to rarity 0.
                clone.rarity = (ObstacleDescription.ObstacleRarity)((int)entry.Rarity.Value - 1);
            }

            // Full art is applied before the text and thumbnail steps, which touch other fields.
            if (!string.IsNullOrEmpty(entry.FullArtFile))
                ApplyFullArt(clone, entry, catalog);

            // CardText matches by reference, so registering a string shared with the carrier would
            // put this entry's text on the carrier as well. In that case neither string is
            // registered, and the clone shows the carrier's text.
            if (ReferenceEquals(clone.displayName, carrier.displayName) ||
                ReferenceEquals(clone.description, carrier.description))
            {
                Plugin.Log.LogWarning(
                    $"CustomCards: {entry.Id} shares LocalizedStrings with its carrier; its text would leak onto the carrier");
            }
            else
            {
                CardText.Register(clone.displayName, entry.DisplayName);
                CardText.Register(clone.description, entry.Description);
            }

            // A card without a thumbnail keeps the carrier's portrait.
            var thumbnail = ThumbnailLoader.Load(entry.ThumbnailFile);
            if (thumbnail) clone.thumbnail = thumbnail;
            return clone;
        }

        /// <summary>
        /// Re-dress the clone from a full-art template: the first loaded description that is full art
        /// and has a background material lends its materials and shine color, and the entry's own
        /// file becomes the background texture.
        /// </summary>
        private static void ApplyFullArt(
            ObstacleDescription clone,
            CustomObstacle entry,
            ObstacleDescription[] catalog)
        {
            // The template is the first match in catalog order. The same template serves every
            // entry that has full art.
            var template = catalog.FirstOrDefault(d =>
                d && d.isFullArt && d.overrideBackGroundMaterial);

            var file = ThumbnailLoader.Load(entry.FullArtFile);
            if (!template || !file)
            {
                Plugin.Log.LogWarning(
                    $"CustomCards: {entry.Id} full art unavailable (template {(bool)template}, art {(bool)file})");
                return;
            }

            // The sprite covers the whole texture, pivots at its center and uses 100 pixels per
            // unit; a 512×512 file gives the rect (0, 0, 512, 512).
            var art = Sprite.Create(file,
                new Rect(0, 0, file.width, file.height), new Vector2(0.5f, 0.5f), 100f);
            art.name = entry.Id + "_FullArt";
            art.hideFlags = HideFlags.DontUnloadUnusedAsset;

            clone.isFullArt = true;
            clone.overrideBackGroundMaterial = template.overrideBackGroundMaterial;
            clone.overrideBackGroundMaterialTexture = art;
            // The carrier's normal map is cleared rather than kept under the new texture.
            clone.overrideBackGroundMaterialNormalMap = null;
            clone.overrideNameFontMaterial = template.overrideNameFontMaterial;
            clone.overrideShineColor = template.overrideShineColor;
            clone.shineColor = template.shineColor;

            Plugin.Log.LogInfo(
                $"CustomCards: {entry.Id} uses full art (style from {template.name})");
        }

        /// The configured carrier by name, else the first loaded description the entry accepts.
        private static ObstacleDescription FindCarrier(CustomObstacle entry, ObstacleDescription[] catalog)
        {
            // A blank or whitespace setting means automatic selection. Names match exactly and
            // case-sensitively; on a miss the code warns and falls back to automatic.
            string wanted = entry.Carrier.Value;
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                var byName = catalog.FirstOrDefault(d => d && d.name == wanted);
                if (byName) return byName;
                Plugin.Log.LogWarning(
                    $"CustomCards: carrier '{wanted}' for {entry.Id} not found, picking one automatically");
            }

            // The fallback is the first description in the manager's order that the entry accepts,
            // so a change in that order can change the carrier.
            return catalog.FirstOrDefault(d => d && entry.IsCarrierCandidate(d));
        }
    }

    /// <summary>
    /// The texts of our cards, keyed by the very LocalizedString instances of their descriptions.
    /// </summary>
    internal static class CardText
    {
        // ReferenceEqualityComparer doesn't exist on .NET Standard 2.1.
        private sealed class ReferenceComparer : IEqualityComparer<LocalizedString>
        {
            /// <summary>
            /// Two LocalizedStrings with the same content still count as different keys; only the
            /// same instance matches.
            /// </summary>
            public bool Equals(LocalizedString a, LocalizedString b) => ReferenceEquals(a, b);
            public int GetHashCode(LocalizedString s) => RuntimeHelpers.GetHashCode(s);
        }

        /// <summary>
        /// Filled by CreateDescription with each clone's displayName and description instances.
        /// </summary>
        private static readonly Dictionary<LocalizedString, string> Texts =
            new Dictionary<LocalizedString, string>(new ReferenceComparer());
        private static bool _loggedVanilla;
        /// <summary>
        /// Set only while LogVanillaOnce is running and reset in its finally block.
        /// </summary>
        private static bool _inLog;  // GetLocalizedString on the prefabs re-enters our prefix

        internal static void Register(LocalizedString key, string text)
        {
            // A null key is ignored, and registering the same instance again replaces its text.
            if (key != null) Texts[key] = text;
        }

        internal static bool TryGet(LocalizedString key, out string text)
        {
            // Dictionary.TryGetValue throws on a null key, so callers must pass a non-null string.
            return Texts.TryGetValue(key, out text);
        }

        /// <summary>
        /// Logs, once, the text tags and the texts of every card that isn't ours, for comparison.
        /// </summary>
        internal static void LogVanillaOnce()
        {
            // Returns without setting the flag when there is no manager yet, so a later call can
            // still log. _loggedVanilla is set before the try, so an exception inside does not
            // cause a retry.
            if (_loggedVanilla || _inLog || !ObstacleManager.instance) return;
            _loggedVanilla = true;
            _inLog = true;
            try
            {
                foreach (var entry in CustomTmpTags.tagToOpenValue)
                {
                    Plugin.Log.LogInfo($"TextTag: <{entry.Key}> opens as <{entry.Value}>");
                }
                foreach (var description in ObstacleManager.instance.allowedObstacleDescriptions)
                {
                    // Descriptions whose description string is a key in Texts are this plugin's
                    // clones and are skipped.
                    if (description && description.description != null && !Texts.ContainsKey(description.description))
                    {
                        Plugin.Log.LogInfo(
                            $"CardText: {description.name} = \"{description.displayName?.GetLocalizedString()}\" / \"{description.description.GetLocalizedString()}\"");
                    }
                }
            }
            finally
            {
                // Cleared in finally, so an exception inside the loop does not leave later calls
                // blocked.
                _inLog = false;
            }
        }
    }
}
