/*
 * Builds a text report of one level's environment biomes in a StringBuilder and writes it in one
 * go, reading the private _environmentBiomes dictionary through Harmony's Traverse. Run lists each
 * biome and its meshes, Tree recurses over each root's children, and Min/Max give the corners of
 * the box around the tile positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Game.Levels;
using World;

namespace LanleVo.MoreMaps;

/// <summary>
/// Dumps a level's environment biomes to biomes-&lt;scene&gt;.txt: where the road lies,
/// each biome root's hierarchy with its bounds, and the meshes it is made of, grouped
/// by mesh name.
/// </summary>
internal static class BiomeDump
{
    internal static void Run(LevelDefinition def, string scene)
    {
        var sb = new StringBuilder();
        // Null or destroyed tiles are skipped; with no tiles the road line is left out.
        var pts = def.tiles.Where(t => t).Select(t => t.transform.position).ToList();
        if (pts.Count > 0)
            sb.AppendLine($"road from {Min(pts):F0} to {Max(pts):F0}");
        // A level with no visual root prints the zero vector.
        sb.AppendLine($"environmentVisualRoot at {(def.environmentVisualRoot ? def.environmentVisualRoot.position : Vector3.zero):F0}");
        var biomes = Traverse.Create(def).Field("_environmentBiomes").GetValue() as System.Collections.IDictionary;
        if (biomes != null)
            foreach (System.Collections.DictionaryEntry entry in biomes)
            {
                // Values with no Item2 field, or whose Item2 isn't a GameObject, are skipped.
                var root = entry.Value.GetType().GetField("Item2")?.GetValue(entry.Value) as GameObject;
                if (!root) continue;
                sb.AppendLine();
                sb.AppendLine($"== {(entry.Key as UnityEngine.Object)?.name} biome: {root.name} at {root.transform.position:F0}");
                // the biome's structure: child hierarchy with each cluster's bounds
                Tree(sb, root.transform, 0);
                sb.AppendLine("-- meshes:");
                // Includes inactive filters and groups them by shared mesh name, largest group
                // first; the size and example path come from the group's first filter.
                foreach (var g in root.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh)
                    .GroupBy(f => f.sharedMesh.name).OrderByDescending(g => g.Count()))
                {
                    var r = g.First().GetComponent<Renderer>();
                    sb.AppendLine($"   {g.Key} x{g.Count()} size {(r is null ? Vector3.zero : r.bounds.size):F0} e.g. " +
                                  KitDump.Path(g.First().transform));
                }
            }
        var path = System.IO.Path.Combine(Plugin.Dir, "biomes-" + scene + ".txt");
        System.IO.File.WriteAllText(path, sb.ToString());
        Plugin.Log.LogInfo($"BiomeDump: wrote {path}");
    }

    // hierarchy tree with each cluster's bounds (down to depth 3, not into nodes with more than 60 children)
    private static void Tree(StringBuilder sb, Transform t, int depth)
    {
        // Includes inactive renderers; a node with no renderer below it is skipped along with its
        // whole subtree.
        var rs = t.GetComponentsInChildren<Renderer>(true);
        if (rs.Length == 0) return;
        // Starting from the first renderer's bounds keeps the origin out of the box, as a default
        // Bounds would add it.
        var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate(r.bounds);
        sb.AppendLine($"{new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " (off)")}: {rs.Length} renderers, " + $"{b.min:F0}..{b.max:F0}");
        // Children are listed only down to depth 3 and not under nodes with more than 60 children,
        // though each printed node's count and bounds still cover everything below it.
        if (depth >= 3 || t.childCount > 60) return;
        foreach (Transform c in t) Tree(sb, c, depth + 1);
    }

    /// <summary>
    /// Per-axis corners: points (0,5,2) and (3,1,4) give (0,1,2) and (3,5,4); only called on a
    /// non-empty list, since Enumerable.Min throws on an empty one.
    /// </summary>
    private static Vector3 Min(List<Vector3> v) => new(v.Min(p => p.x), v.Min(p => p.y), v.Min(p => p.z));
    private static Vector3 Max(List<Vector3> v) => new(v.Max(p => p.x), v.Max(p => p.y), v.Max(p => p.z));
}
