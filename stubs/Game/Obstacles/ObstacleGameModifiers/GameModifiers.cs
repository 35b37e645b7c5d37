// Stand-in for the game's game-modifier cards: ObstacleGameModifier and its dash-count and surfaces-swap kinds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using World;

namespace Obstacles.ObstacleGameModifiers
{
    // A card that changes the game's rules for the rest of the game once placed; the card itself then leaves the board.
    public abstract class ObstacleGameModifier : Obstacle
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            ApplyModifier();
            ObstacleManager.Delete(this);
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
