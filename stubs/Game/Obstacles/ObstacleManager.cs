// Stand-in for the game's card catalogue: ObstacleDescription (a card: prefab, kind, rarity, texts, art) and ObstacleManager (the deck, the draft roll, spawning and deleting).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obstacles.ObstacleAffixes;
using Player;
using UnityEngine;
using UnityEngine.Localization;
using Utils;

namespace Obstacles
{
    public class ObstacleDescription : ScriptableObject
    {
        public enum ObstacleRarity { Common, Uncommon, Rare, UltraRare, Legendary, Unique }

        public SerializableGuid id = new SerializableGuid(Guid.Empty);
        public Obstacle prefab;
        public ObstacleType type;
        public ObstacleBodyType bodyBodyType;
        public string movementType = "Static", rotationType = "Free";
        public ObstacleRarity rarity;
        public int maxQuantity = -1;
        public ObstacleAffixDescription[] allowedAffixes = new ObstacleAffixDescription[0];
        public LocalizedString displayName = new LocalizedString(), description = new LocalizedString();
        public Texture2D thumbnail;
        public bool isFullArt;
        public Material overrideBackGroundMaterial, overrideNameFontMaterial;
        public Sprite overrideBackGroundMaterialTexture;
        public Texture2D overrideBackGroundMaterialNormalMap;
        public bool overrideShineColor;
        public Color shineColor = Color.white;

        static readonly int[] Weights = { 100, 60, 30, 15, 6, 2 };
        public int RarityWeight => Weights[Mathf.Clamp((int)rarity, 0, Weights.Length - 1)];

        public bool IsContextValid((int slotIndex, ObstacleDescription)[] currentList) => prefab != null && maxQuantity != 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Obstacle Spawn(PlayerData playerData, Vector3 position, Quaternion rotation, Vector3 scale, bool inScene = true, int affixIndex = 0)
        {
            var o = Instantiate(prefab, position, rotation);
            o.name = prefab.name;
            o.transform.localScale = Vector3.Scale(prefab.transform.localScale, scale);
            o.description = this;
            o.playerInfos = playerData;
            o.playerInfosIndex.Value = playerData ? playerData.playerIndex.Value : -1;
            o.affixIndex.Value = affixIndex;
            if (!inScene && playerData) playerData.BindToObstacle(o);
            o.NetworkObject.Spawn();
            if (inScene) o.OnPlace(true);
            return o;
        }

        // A weighted pick among the cards still allowed: maxQuantity counts what this draft and earlier ones drew.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ObstacleDescription GetRandomWeightedObstacleDescription(ObstacleDescription[] descriptions, Dictionary<ObstacleDescription, int> selectionHistory,
            (int slotIndex, ObstacleDescription)[] currentList, int currentCount)
        {
            int Weight(ObstacleDescription d)
            {
                if (!d || !d.IsContextValid(currentList)) return 0;
                if (d.maxQuantity < 0) return d.RarityWeight;
                int drawn = currentList.Take(currentCount).Count(c => c.Item2 == d) + (selectionHistory.TryGetValue(d, out var h) ? h : 0);
                return drawn >= d.maxQuantity ? 0 : d.RarityWeight;
            }
            var weights = descriptions.Select(Weight).ToArray();
            int total = weights.Sum();
            if (total <= 0) return null;
            int roll = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < descriptions.Length; i++)
                if ((roll -= weights[i]) < 0) return descriptions[i];
            return null;
        }
    }

    public class ObstacleManager : MonoBehaviour
    {
        public static ObstacleManager instance;
        public ObstacleDescription[] allowedObstacleDescriptions = new ObstacleDescription[0];
        public ObstacleDescription[] hiddenObstacleDescriptions = new ObstacleDescription[0];
        public float affixChance = 0.25f;
        readonly Dictionary<ObstacleDescription, int> selectionHistory = new Dictionary<ObstacleDescription, int>();

        public static IEnumerable<Obstacle> AllObstacles => FindObjectsOfType<Obstacle>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instance = this;
        }

        public static int GetIndexFromDescription(ObstacleDescription description, bool hidden)
        {
            if (!instance) return -1;
            return Array.IndexOf(hidden ? instance.hiddenObstacleDescriptions : instance.allowedObstacleDescriptions, description);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Delete(Obstacle obstacle)
        {
            if (!obstacle) return;
            if (obstacle.NetworkObject && obstacle.NetworkObject.IsSpawned) obstacle.NetworkObject.Despawn(false);
            Destroy(obstacle.gameObject);
        }

        // One draft: `count` cards (each as its catalogue index) with an affix roll each.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) GetRandomObstaclesDescriptions(bool modifierOnly, int count)
        {
            var pool = allowedObstacleDescriptions.Where(d => d && (!modifierOnly || d.type == ObstacleType.GameModifier)).ToArray();
            var cards = new (int, ObstacleDescription)[count];
            var affixes = new (int, ObstacleAffixDescription)[count];
            for (int i = 0; i < count; i++)
            {
                var d = ObstacleDescription.GetRandomWeightedObstacleDescription(pool, selectionHistory, cards, i);
                cards[i] = (Array.IndexOf(allowedObstacleDescriptions, d), d);
                int affix = d && d.allowedAffixes.Length > 0 && UnityEngine.Random.value < affixChance
                    ? ObstacleAffixManager.IndexOf(d.allowedAffixes[UnityEngine.Random.Range(0, d.allowedAffixes.Length)]) : 0;
                affixes[i] = (affix, ObstacleAffixManager.GetAffixByIndex(affix));
            }
            foreach (var (_, d) in cards)
                if (d) selectionHistory[d] = selectionHistory.TryGetValue(d, out var n) ? n + 1 : 1;
            return (cards, affixes);
        }
    }
}
