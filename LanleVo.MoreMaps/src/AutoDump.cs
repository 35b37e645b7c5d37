/*
 * When the main menu loads with any dump setting on, a coroutine on the host object runs the
 * requested passes in a fixed order: probe, gallery entries, snapshot specs, kit dumps and biome
 * dumps of the levels with no route, then previews of the routed levels. Each level pass loads
 * that level's scene through Load, finds its LevelDefinition, and hands it to the other tools,
 * mostly inside Guard.Run. Afterwards the settings are switched off, and the game either quits or
 * goes back to the main menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Game.Levels;
using World;

namespace LanleVo.MoreMaps;

/// <summary>
/// Per-scene dumps triggered from the main menu by the dump settings: the kit dump of
/// every level we don't replace, the environment biome dump, the probe, the gallery and
/// snapshot runs, and the previews of our own routes. The settings are switched off once
/// the pass is done; with the quit setting on the game exits afterwards (for headless runs).
/// </summary>
internal static class AutoDump
{
    /// <summary>
    /// Set once and never cleared, so the pass runs at most once per session, even though going
    /// back to MainMenu at the end calls OnSceneLoaded again.
    /// </summary>
    private static bool _started;

    internal static void OnSceneLoaded(string scene, MonoBehaviour host)
    {
        if (_started || scene != "MainMenu") return;
        // With every flag false and both lists blank, nothing starts and _started stays false, so
        // a later menu load can still start the pass.
        if (!Plugin.DumpAllTracks.Value && !Plugin.PreviewRoutes.Value && !Plugin.RunProbe.Value
            && string.IsNullOrWhiteSpace(Plugin.Gallery.Value) && string.IsNullOrWhiteSpace(Plugin.Snapshot.Value)
            && !Plugin.DumpBiomes.Value)
            return;
        _started = true;
        host.StartCoroutine(Routine());
    }

    private static IEnumerator Routine()
    {
        // Gives the menu three seconds before LevelManager.instance is read; without a manager the
        // whole pass stops and the settings are left as they were.
        yield return new WaitForSeconds(3f);
        var levels = LevelManager.instance ? LevelManager.instance.levels : null;
        if (levels == null) { Plugin.Log.LogError("AutoDump: no LevelManager"); yield break; }

        if (Plugin.RunProbe.Value) Guard.Run("Probe", Probe.Run);
        // Gallery is comma-separated, with entries trimmed and blanks dropped, so "a, ,b" runs a
        // and then b, each to completion before the next.
        if (Plugin.Gallery.Value is { Length: > 0 })
            foreach (var name in Plugin.Gallery.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray())
                yield return Probe.Gallery(name);
        // Snapshot specs are separated by '|', and a spec without a ':' is dropped.
        if (Plugin.Snapshot.Value is { Length: > 0 })
            foreach (var spec in Plugin.Snapshot.Value.Split('|').Select(x => x.Trim()).Where(x => x.Contains(":")).ToArray())
                yield return Probe.Snapshot(spec);

        if (Plugin.DumpAllTracks.Value)
        {
            // the levels we don't replace (they stay vanilla).
            var vanilla = levels.Where(l => l && CustomLevels.RouteFor(l) == null).ToArray();
            for (int i = 0; i < vanilla.Length; i++)
            {
                var level = vanilla[i];
                yield return Load(level.sceneName);
                // LoadSceneAsync in its default single mode has replaced the previous scene, so
                // the definition found here belongs to this level.
                var def = UnityEngine.Object.FindObjectOfType<LevelDefinition>();
                if (def) Guard.Run("AutoDump", () => KitDump.Run(def, level.name));
                else Plugin.Log.LogWarning($"AutoDump: {level.sceneName} has no LevelDefinition");
            }
        }
        if (Plugin.DumpBiomes.Value)
        {
            // just the environment biome trees of the vanilla levels.
            var vanilla = levels.Where(l => l && CustomLevels.RouteFor(l) == null).ToArray();
            for (int i = 0; i < vanilla.Length; i++)
            {
                var level = vanilla[i];
                yield return Load(level.sceneName);
                var def = UnityEngine.Object.FindObjectOfType<LevelDefinition>();
                if (def)
                {
                    // Turns on the main biome's root first, then dumps every biome of the level.
                    ShowScenery(def);
                    Guard.Run("AutoDump", () => BiomeDump.Run(def, level.sceneName));
                }
            }
        }

        if (Plugin.PreviewRoutes.Value)
        {
            var ours = levels.Where(l => l && CustomLevels.RouteFor(l) != null).ToArray();
            for (int i = 0; i < ours.Length; i++)
            {
                var level = ours[i];
                // The kit is harvested before the level's own scene loads.
                yield return KitLibrary.Harvest(CustomLevels.RouteFor(level));
                yield return Load(level.sceneName);
                var def = UnityEngine.Object.FindObjectOfType<LevelDefinition>();
                var route = CustomLevels.RouteFor(level);
                if (def)
                {
                    if (Plugin.DumpKit.Value)
                        Guard.Run("AutoDump", () => KitDump.Run(def, level.name));
                    // Build leaves its result in TrackBuilder.LastBuild, and SceneFit and Scenery
                    // read it next, so these steps must stay in this order.
                    Guard.Run("AutoDump", () => TrackBuilder.Build(def, route));
                    ShowScenery(def);
                    Guard.Run("SceneFit", () => SceneFit.Apply(def, TrackBuilder.LastBuild));
                    Guard.Run("Scenery", () => Scenery.Place(def, route, TrackBuilder.LastBuild));
                    yield return null;
                    // Waits one frame after the build and scenery steps, then prepares and renders
                    // the level-select preview before the report and capture.
                    LevelSelectInfo.Prepare();
                    yield return LevelSelectInfo.RenderPreviewMesh(level);
                    Guard.Run("AutoDump", () => TrackPreview.Report(def, route));
                    yield return TrackPreview.Capture(def, route);
                }
            }
        }

        // Switching the settings off makes the start check in OnSceneLoaded find nothing to do on
        // later menu loads.
        Plugin.DumpAllTracks.Value = Plugin.PreviewRoutes.Value = Plugin.RunProbe.Value = false;
        Plugin.Gallery.Value = ""; Plugin.Snapshot.Value = "";
        Plugin.DumpBiomes.Value = false;
        Plugin.Log.LogInfo("AutoDump: done");
        // With quit on, the pass ends without loading the menu; otherwise MainMenu reloads, and
        // _started keeps it from starting again.
        if (Plugin.QuitAfterDump.Value) { Application.Quit(); yield break; }
        yield return Load("MainMenu");
    }

    /// The loaded scenes keep the biome visuals hidden outside a match: count the
    /// tile surfaces and switch on the visibility root of the biome that belongs to
    /// the surface most tiles have.
    internal static void ShowScenery(LevelDefinition def)
    {
        // Init is expected to throw outside a match; that is logged at info level and the
        // reflection step still runs.
        try { def.Init(); }
        catch (Exception e) { Plugin.Log.LogInfo($"AutoDump: LevelDefinition.Init stopped outside a match ({e.GetType().Name}), as expected"); }
        try
        {
            var traverse = HarmonyLib.Traverse.Create(def);
            // The private surface count runs before _maxSurfaceTileCount is read.
            traverse.Method("CountTilesSurfaces").GetValue();
            var surface = traverse.Field("_maxSurfaceTileCount").GetValue<Surface>();
            var biomes = traverse.Field("_environmentBiomes").GetValue<System.Collections.IDictionary>();
            if (surface && biomes != null && biomes.Contains(surface))
            {
                var biome = biomes[surface];
                // Each biome value is a tuple whose Item2 is taken as the GameObject root.
                var root = (GameObject)biome.GetType().GetField("Item2").GetValue(biome);
                root.SetActive(true);
                Plugin.Log.LogInfo($"AutoDump: showing the {surface.name} scenery");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"AutoDump: couldn't show the scenery: {e.GetType().Name} {e.Message}"); }
    }

    internal static IEnumerator Load(string scene)
    {
        Plugin.Log.LogInfo($"AutoDump: loading {scene}");
        // A single-mode load that replaces the current scene; the loop then waits frame by frame
        // until it is done.
        var op = SceneManager.LoadSceneAsync(scene);
        while (!op.isDone) yield return null;
        yield return null; yield return null; // let Start()s run
    }
}
