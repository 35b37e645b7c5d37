// Stand-in for the game's card affixes (ObstacleAffixManager, ObstacleAffixDescription and their callbacks) and game-modifier cards.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using UnityEngine;
using World;

namespace Obstacles.ObstacleAffixes
{
    // What an affix does to the obstacle it lands on.
    public class ObstacleAffixCallbacks : ScriptableObject
    {
        public float scaleFactor = 1f;

        public virtual void Apply(Obstacle obstacle) => obstacle.transform.localScale *= scaleFactor;
    }

    public class ObstacleAffixDescription : ScriptableObject
    {
        public ObstacleAffixCallbacks callbacks;

        public bool IsValid => callbacks != null;
    }

    // Index 0 is "no affix"; the others index `affixes`.
    public class ObstacleAffixManager : MonoBehaviour
    {
        public static ObstacleAffixManager instance;
        public List<ObstacleAffixDescription> affixes = new List<ObstacleAffixDescription>();

        private void Awake() => instance = this;

        public static ObstacleAffixDescription GetAffixByIndex(int index) =>
            instance && index >= 0 && index < instance.affixes.Count ? instance.affixes[index] : null;

        public static int IndexOf(ObstacleAffixDescription affix) => instance ? Math.Max(0, instance.affixes.IndexOf(affix)) : 0;
    }
}

namespace Obstacles.ObstacleGameModifiers
{
    // A card that changes the game's rules for the rest of the game once placed.
    public abstract class ObstacleGameModifier : Obstacle
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            ApplyModifier();
        }

        protected abstract void ApplyModifier();
    }

    // Every car gets `increase` more dashes.
    public class ObstacleGameModifierDashCount : ObstacleGameModifier
    {
        public int increase = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ApplyModifier()
        {
            foreach (var p in GameManager.Players)
                if (p && p.controller) p.controller.dashCount += increase;
        }
    }

    // Every road tile of one surface turns into another.
    public class ObstacleGameModifierSurfacesSwap : ObstacleGameModifier
    {
        [Serializable]
        public class SurfaceSwapTuple
        {
            public Surface from, to;
        }

        public List<SurfaceSwapTuple> surfaceSwaps = new List<SurfaceSwapTuple>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ApplyModifier()
        {
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (!level) return;
            foreach (var tile in level.tiles)
            {
                var info = tile ? tile.SurfaceInfo : null;
                var swap = info ? surfaceSwaps.Find(s => s.from == info.surface) : null;
                if (swap != null && swap.to) LevelManager.SwapSurfaceLocal(tile, swap.to, true);
            }
        }
    }
}
