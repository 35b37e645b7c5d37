/*
 * Loads level routes from JSON files in the plugin's routes folder and registers each one as a
 * renamed clone of an existing base level in the LevelManager's list. LoadRoutes must run before
 * Register, which appends the clones and records the route each came from, so RouteFor can later
 * map a level back to its route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Levels;
using Newtonsoft.Json;
using UnityEngine;

namespace LanleVo.MoreMaps
{
    /// <summary>
    /// MoreMaps Levels: one JSON route file per level in the plugin's routes folder, each
    /// registered as a copy of its base level.
    /// </summary>
    internal static class CustomLevels
    {
        internal static readonly List<RouteData> Routes = new List<RouteData>();
        /// <summary>
        /// Keyed by the cloned Level object and filled only by Register.
        /// </summary>
        private static readonly Dictionary<Level, RouteData> RouteOf = new Dictionary<Level, RouteData>();

        internal static Level Pending;

        /// <summary>
        /// Trims the input and ignores case; null gives false.
        /// </summary>
        internal static bool IsCustomName(string name)
            => name != null && Routes.Exists(r => string.Equals(r.name, name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Unity's null check also treats a destroyed level as absent.
        /// </summary>
        internal static RouteData RouteFor(Level level) => level && RouteOf.TryGetValue(level, out var r) ? r : null;

        // ------------------------------------------------------------------ loading

        internal static void LoadRoutes()
        {
            // Clearing first makes a reload start fresh rather than add duplicates.
            Routes.Clear();
            var dir = Path.Combine(Plugin.Dir, "routes");
            if (!Directory.Exists(dir)) { Plugin.Log.LogWarning($"Levels: no routes folder at {dir}"); return; }

            // Sorting by file name in ordinal order makes the registration order, and so the
            // appended indices, the same on every machine.
            foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                try
                {
                    // A bad file, including one that deserialises to null and then fails on the
                    // next line, is logged and skipped.
                    var route = JsonConvert.DeserializeObject<RouteData>(File.ReadAllText(file));
                    route.file = Path.GetFileName(file);
                    Routes.Add(route);
                    Plugin.Log.LogInfo($"Levels: route '{route.name}' ({route.file}) on {route.baseLevel}, {route.pieces?.Count ?? 0} pieces");
                }
                catch (Exception e) { Plugin.Log.LogError($"Levels: can't read {file}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Clone each route's base level into LevelManager.levels — one entry per route,
        /// appended at the END, so every base-game save index keeps its meaning.
        /// </summary>
        internal static void Register(LevelManager manager)
        {
            if (!manager || manager.levels == null) return;
            var all = manager.levels.ToList();

            foreach (var route in Routes)
            {
                // Skipping names that already exist keeps a second Register call, or a repeated
                // route name, from adding a level twice.
                if (all.Any(l => l && l.name == route.name)) continue; // a level of that name already exists
                // The base level can be named by its level name or its scene name.
                var source = all.FirstOrDefault(l => l && (l.name == route.baseLevel || l.sceneName == route.baseLevel));
                if (!source) { Plugin.Log.LogError($"Levels: '{route.name}': no base level '{route.baseLevel}'. Levels: "
                    + string.Join(", ", all.Where(l => l).Select(l => $"{l.name}={l.sceneName}"))); continue; }

                var level = UnityEngine.Object.Instantiate(source);
                level.name = route.name;
                ((UnityEngine.Object)level).name = route.name;
                // The clone starts with no preview meshes, no ghost unlock and no reversing; it
                // keeps the base difficulty unless the route sets one above zero.
                level.previewMeshes = new Level.LevelPreviewMesh[0];
                level.ghostUnlockableContent = default;
                level.inGameStats.isReversible = false;
                if (route.difficulty > 0) level.difficulty = route.difficulty;
                level.hideFlags = HideFlags.DontUnloadUnusedAsset;
                all.Add(level);
                RouteOf[level] = route;
                // With 10 base levels, the first route lands at index 10.
                Plugin.Log.LogInfo($"Levels: registered '{level.name}' (scene {level.sceneName}) at index {all.Count - 1}");
            }

            // The manager's array is replaced once, after all routes are processed.
            manager.levels = all.ToArray();
        }
    }
}
