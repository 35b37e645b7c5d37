using HarmonyLib;
using Game.Levels;
using UnityEngine;
using LanleVo.MapKit.SDK;

namespace LanleVo.MapKit.Loader
{
    // Registers the custom maps with the level manager once it wakes.
    [HarmonyPatch(typeof(LevelManager), "Awake")]
    internal static class LevelManagerAwakePatch
    {
        static void Postfix(LevelManager __instance)
        {
            // Only the canonical instance takes the maps.
            if (LevelManager.instance == __instance) LevelRegistry.Inject(__instance);
        }
    }

    // Which map is coming, whichever entry point reaches the level load.
    [HarmonyPatch(typeof(Game.SceneManager), "LoadLevel", new System.Type[] { typeof(Level) })]
    internal static class LoadLevelPatch
    {
        static void Prefix(Level selectedLevel)
        {
            // Set on every load, so a stock level clears a previously pending custom map to null.
            MapBuilder.Pending = MapCatalog.FromLevel(selectedLevel);
        }
    }

    // Stock pieces missing from the pending map are harvested from their donor
    // scenes before the scene loads, and a scene already active for another map
    // is loaded afresh.
    [HarmonyPatch(typeof(Game.SceneManager), "LoadAsyncScene")]
    internal static class LoadAsyncScenePatch
    {
        static bool Prefix(Game.SceneManager __instance, string sceneName, System.Action onComplete)
        {
            var missing = StockPieces.MissingDonors(MapBuilder.Pending);
            // The same scene already active for a different map must be reloaded, since the built
            // map would otherwise remain.
            bool rebuild = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == sceneName &&
                           !ReferenceEquals(MapBuilder.BuiltFor, MapBuilder.Pending);
            if (missing.Count == 0 && !rebuild) return true;
            __instance.StartCoroutine(Reload(sceneName, onComplete, missing));
            // Returning false skips the game's own load; onComplete is then called by Reload.
            return false;
        }

        static System.Collections.IEnumerator Reload(string sceneName, System.Action onComplete,
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<KitStockPiece>> donors)
        {
            // Donor pieces must be collected before the target scene replaces what is loaded.
            if (donors.Count > 0) yield return StockPieces.Harvest(donors);
            var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName);
            while (!op.isDone) yield return null;
            if (onComplete != null) onComplete();
        }
    }
}
