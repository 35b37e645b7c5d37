/*
 * Copies road pieces out of stock levels so that custom routes can reuse them. Needed works out
 * which (scene, code) pairs a route takes from other levels. Harvest loads each of those donor
 * scenes and clones the pieces it finds under one inactive holder that persists across loads. Get
 * looks up the clones, and HasAll reports whether a route's pieces are all cached yet.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Game.Levels;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LanleVo.MoreMaps;

/// <summary>Donor pieces are kept alive offscreen as templates.</summary>
internal static class KitLibrary
{
    /// <summary>
    /// Entries are keyed by Key(scene, code) and kept for the whole session, because the clones
    /// live under _holder.
    /// </summary>
    static readonly Dictionary<string, GameObject> Templates = new();
    static GameObject _holder;
    static string Key(string scene, string code) => scene + "|" + code;

    /// <summary>Resolves a donor, given by level name or by scene name, to the scene of a stock level.</summary>
    internal static string DonorScene(string from)
    {
        // This returns null when there is no LevelManager or the input is empty. Levels that have
        // a custom route are skipped, so only stock levels can act as donors.
        if (string.IsNullOrEmpty(from) || !LevelManager.instance) return null;
        Level donor = LevelManager.instance.levels.FirstOrDefault(l =>
            l && CustomLevels.RouteFor(l) == null &&
            (string.Equals(l.name, from, System.StringComparison.OrdinalIgnoreCase) ||
             string.Equals(l.sceneName, from, System.StringComparison.OrdinalIgnoreCase)));
        return donor ? donor.sceneName : null;
    }

    static IEnumerable<(string scene, string code)> Needed(RouteData route)
    {
        return route.AllPieces()
            .SelectMany(p =>
            {
                var seg = RoadKit.SegmentFor(p.type);
                // A piece with no segment comes from its own from field, and needs nothing if it
                // has no from or is a gap. A segment instead needs every one of its part codes
                // from the segment's donor.
                if (seg == null)
                    return string.IsNullOrEmpty(p.from) || p.type == RoutePlanner.Gap
                        ? Enumerable.Empty<(string scene, string code)>()
                        : new[] { (scene: DonorScene(p.from), code: p.type) };
                return seg.Parts.Select(part => (scene: DonorScene(seg.Donor), code: part.code));
            })
            .Where(x => x.scene != null && x.scene != DonorScene(route.baseLevel)) // base scene supplies its own pieces
            .Distinct();
    }

    /// <summary>True when the given route's donor pieces are all available as templates.</summary>
    internal static bool HasAll(RouteData route)
        => route == null || Needed(route).All(n => Templates.ContainsKey(Key(n.scene, n.code)));

    internal static GameObject Get(string from, string code)
    {
        string scene = DonorScene(from);
        return scene != null && Templates.TryGetValue(Key(scene, code), out var go) ? go : null;
    }

    internal static IEnumerator Harvest(RouteData route)
    {
        if (route == null) yield break;
        if (!_holder)
        {
            _holder = new GameObject("MoreMaps kit library");
            // The inactive parent keeps the clones from rendering or running. DontDestroyOnLoad
            // keeps them alive through the donor loads below.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }

        // Only missing templates are fetched, grouped so that each donor scene loads once.
        foreach (var donor in Needed(route).Where(n => !Templates.ContainsKey(Key(n.scene, n.code)))
            .GroupBy(n => n.scene).ToList())
        {
            Plugin.Log.LogInfo($"KitLibrary: loading {donor.Key} for {string.Join(", ", donor.Select(d => d.code))}");
            // A default single-mode load replaces the current scene, so afterwards the last donor
            // is the active scene.
            var op = SceneManager.LoadSceneAsync(donor.Key);
            while (!op.isDone) yield return null;
            var roots = SceneManager.GetActiveScene().GetRootGameObjects();
            foreach (var (scene, code) in donor)
                Guard.Run("KitLibrary", () =>
                {
                    var go = TrackBuilder.FindTemplate(roots, code);
                    // A missing piece is logged and skipped, so HasAll stays false for this route.
                    if (!go) { Plugin.Log.LogError($"KitLibrary: {scene} has no usable '{code}'"); return; }
                    var t = Object.Instantiate(go, _holder.transform);
                    t.name = go.name;
                    t.transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
                    Templates[Key(scene, code)] = t;
                });
        }
    }
}
