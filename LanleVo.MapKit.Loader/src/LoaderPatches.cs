using System;
using HarmonyLib;
using Player;
using Game;
using Game.Levels;
using Unity.Netcode;
using UnityEngine;
using World;
using Menus;

namespace LanleVo.MapKit.Loader
{
    /// Custom maps have no online ghost: the download keyed by the level's
    /// name only exists for the base game's levels, so for a custom level
    /// the callback is answered at once with "no ghost".
    [HarmonyPatch(typeof(PlayerGhostUtils), nameof(PlayerGhostUtils.LoadGameGhost),
        new Type[] { typeof(string), typeof(Action<(bool, PlayerGhostUtils.PlayerGhost)>) })]
    static class SkipGameGhostPatch
    {
        static bool Prefix(string levelName, Action<(bool, PlayerGhostUtils.PlayerGhost)> loadedCallBack)
        {
            // Base-game levels keep the normal online download.
            if (!MapCatalog.IsCustomLevelName(levelName)) return true;
            // The callback still fires, with false, so the caller stops waiting instead of
            // hanging.
            loadedCallBack?.Invoke((false, default(PlayerGhostUtils.PlayerGhost)));
            // Returning false skips the original download entirely.
            return false;
        }
    }

    /// When the level select builds its UI, injects the custom levels into
    /// the level manager and refreshes the surface counts for the surfaces
    /// the menu has entries for.
    [HarmonyPatch(typeof(LevelSelect), nameof(LevelSelect.BuildUI))]
    static class LevelSelectBuildUiPatch
    {
        static void Prefix(LevelSelect __instance)
        {
            // Injected before BuildUI runs, so the custom levels get tiles in the same build.
            if (LevelManager.instance != null)
                LevelRegistry.Inject(LevelManager.instance);
            // Only surfaces the menu has entries for are counted.
            LevelRegistry.RefreshSurfaceCounts(
                s => __instance.levelSelectUiElementValues != null
                    && __instance.levelSelectUiElementValues.ContainsKey(s));
        }
    }

}
