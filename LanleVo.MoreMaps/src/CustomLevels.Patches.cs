using System;
using System.Collections;
using Game;
using Game.Levels;
using HarmonyLib;
using Player;
using UnityEngine;

namespace LanleVo.MoreMaps;

// Registers the custom levels with the live LevelManager, remembers which level is about to be loaded, builds
// a custom route's road into its scene, keeps custom levels away from the ghost code, and fits the scene and
// places the scenery once the level is initialised.
[HarmonyPatch(typeof(LevelManager), "Awake")]
internal static class LevelManagerAwakePatch
{
    /// <summary>
    /// Only the live singleton registers, so a second LevelManager that wakes while another one is
    /// current adds nothing.
    /// </summary>
    private static void Postfix(LevelManager __instance) => Guard.Run("Levels",
        () => { if (LevelManager.instance == __instance) CustomLevels.Register(__instance); });
}

// Remember which level is about to be loaded, for the Init patch below.
[HarmonyPatch(typeof(SceneManager), "LoadLevel", typeof(Level))]
internal static class SceneManagerLoadLevelPatch
{
    /// <summary>
    /// This runs before LoadLevel starts, so Pending is set before the scene's LevelDefinition.Init
    /// reads it. A null level is still stored and logged with empty names.
    /// </summary>
    private static void Prefix(Level selectedLevel) => Guard.Run("Levels", () =>
    {
        CustomLevels.Pending = selectedLevel;
        Plugin.Log.LogInfo($"Levels: loading '{selectedLevel?.name}' (scene {selectedLevel?.sceneName})");
    });
}

// Build a custom level's road into the scene as its LevelDefinition initialises.
[HarmonyPatch(typeof(LevelDefinition), nameof(LevelDefinition.Init))]
internal static class LevelDefinitionInitPatch
{
    private static void Prefix(LevelDefinition __instance)
    {
        // Pending is consumed once and cleared, so a later Init from another load cannot pick up a
        // stale level.
        var level = CustomLevels.Pending;
        CustomLevels.Pending = null;
        // Only trust the pending level when it is for this scene.
        if (level && level.sceneName != __instance.gameObject.scene.name)
            level = null;
        var route = CustomLevels.RouteFor(level);

        // The per-scene road-kit dump covers every load, for research.
        if (Plugin.DumpKit.Value)
            Guard.Run("KitDump", () => KitDump.Run(__instance, level ? level.name : "?"));

        if (route != null)
            Guard.Run("TrackBuilder", () => TrackBuilder.Build(__instance, route));
    }
}

// Prepare the level select screen's custom level details before the screen is built.
[HarmonyPatch(typeof(Menus.LevelSelect), "BuildUI")]
internal static class LevelSelectBuildUIPatch
{
    private static void Prefix() => Guard.Run("LevelSelect", LevelSelectInfo.Prepare);
}

// When a custom route needs pieces from other tracks, or the active scene is loaded again while a route is
// pending or built, load the scene through our own coroutine instead: harvest the donor pieces first, then
// load the scene and report completion.
[HarmonyPatch(typeof(SceneManager), nameof(SceneManager.LoadAsyncScene))]
internal static class LoadAsyncScenePatch
{
    /// <summary>
    /// Returning false skips the game's LoadAsyncScene. Any exception falls back to the game's own
    /// loading.
    /// </summary>
    private static bool Prefix(SceneManager __instance, string sceneName, Action onComplete)
    {
        try
        {
            var route = CustomLevels.RouteFor(CustomLevels.Pending);
            var borrowed = route != null && !KitLibrary.HasAll(route);
            bool restage = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == sceneName
                && (route != null || TrackBuilder.BuiltRoute != null);
            if (!borrowed && !restage)
                return true;
            Plugin.Log.LogInfo($"Levels: loading {sceneName}"
                + (borrowed ? " after borrowing pieces from other tracks" : " afresh"));
            // The route is passed on only when pieces are missing, so a plain reload harvests
            // nothing.
            __instance.StartCoroutine(Reload(borrowed ? route : null, sceneName, onComplete));
            return false;
        }
        catch (Exception ex) { Guard.Report("Levels", ex); return true; }
    }

    private static IEnumerator Reload(RouteData donorsFor, string sceneName, Action onComplete)
    {
        // Harvesting finishes before the scene load begins, so the donor pieces already exist when
        // TrackBuilder runs during Init.
        if (donorsFor != null)
            yield return KitLibrary.Harvest(donorsFor);
        var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName);
        while (!op.isDone)
            yield return null;
        // The caller is told only once the load is done. A null callback is allowed.
        onComplete?.Invoke();
    }
}

// A custom level has no ghost of its own.
[HarmonyPatch(typeof(PlayerGhostUtils), nameof(PlayerGhostUtils.LoadGameGhost), typeof(string), typeof(Action<(bool, PlayerGhostUtils.PlayerGhost)>))]
internal static class GameGhostPatch
{
    private static bool Prefix(string levelName, Action<(bool, PlayerGhostUtils.PlayerGhost)> loadedCallBack)
    {
        try
        {
            if (!CustomLevels.IsCustomName(levelName))
                return true;
            // The callback runs at once with (false, default), so the caller learns that no ghost
            // exists and the game's loader never runs.
            loadedCallBack?.Invoke((false, default));
            return false;
        }
        catch (Exception ex) { Guard.Report("Levels", ex); return true; }
    }
}

// Once the level is initialised on a built road, fit the scene to it and place the route's scenery.
[HarmonyPatch(typeof(LevelManager), nameof(LevelManager.InitLevel))]
internal static class InitLevelPatch
{
    private static void Postfix()
    {
        Guard.Run("SceneFit", () =>
        {
            if (TrackBuilder.BuiltRoute != null && LevelManager.instance)
                SceneFit.Apply(LevelManager.instance.levelDefinition, TrackBuilder.LastBuild);
        });
        // This is a separate guard, so a failure in SceneFit still lets the scenery be placed.
        Guard.Run("Scenery", () =>
        {
            if (TrackBuilder.BuiltRoute != null && LevelManager.instance)
                Scenery.Place(LevelManager.instance.levelDefinition, TrackBuilder.BuiltRoute, TrackBuilder.LastBuild);
        });
    }
}
