using System;
using System.Collections.Generic;
using Game.Levels;
using HarmonyLib;
using LanleVo.MapKit.SDK;
using UnityEngine;
using World;

namespace LanleVo.MapKit.Loader;

// Builds this level's rock spires and mountains from the environment's own meshed pieces, anchored by
// KitDecor spots. Every collider on a copied piece is destroyed, so the instance is render-only.
internal static class DecorBuilder
{
    public static void Apply(LevelDefinition def)
    {
        if (MapBuilder.BuiltFor == null || def == null)
        {
            return;
        }

        // Passing true also finds spots on inactive objects.
        var spots = UnityEngine.Object.FindObjectsOfType<KitDecor>(true);
        if (spots.Length == 0)
        {
            return;
        }

        // Where the playable area sits - pieces stand on this level, wherever their own origin was.
        var plane = def.fogPlane != null ? def.fogPlane.transform.position.y : float.NaN;

        // All three environments get the same dressing: it is the level's horizon, seen or not.
        var roots = new List<GameObject>();
        var biomes = Traverse.Create(def).Field("_environmentBiomes").GetValue<Dictionary<Surface, (LevelEnvironmentBiome biome, GameObject gameObject)>>();
        if (biomes != null)
        {
            foreach (var entry in biomes.Values)
            {
                if (entry.gameObject != null)
                {
                    roots.Add(entry.gameObject);
                }
            }
        }
        // Rush's environment is held in its own private field, so reach it directly.
        var rushEnvironment = Traverse.Create(def).Field("_rushModeEnvironmentBiome").GetValue<Component>();
        if (rushEnvironment != null)
        {
            roots.Add(rushEnvironment.gameObject);
        }

        var placed = 0;
        foreach (var root in roots)
        {
            var pieces = Candidates(root);
            if (pieces.Count == 0)
            {
                continue;
            }
            for (var i = 0; i < spots.Length; i++)
            {
                // Spot indices restart at 0 for each root, so all environments get identical
                // choices at each spot.
                if (Place(pieces, spots[i], root.transform, i, plane))
                {
                    placed++;
                }
            }
        }

        LoaderPlugin.Log.LogInfo($"Decoration: {spots.Length} spot(s) across {roots.Count} environment(s), {placed} piece(s), standing on y={plane:0.#}.");
    }

    // The meshed children of a source root, with their footprint - a horizontal extent that reads as
    // width and a vertical extent that reads as height. Children without a mesh and renderer are skipped.
    private static List<Piece> Candidates(GameObject root)
    {
        var list = new List<Piece>();
        foreach (Transform child in root.transform)
        {
            var filter = child.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || child.GetComponent<MeshRenderer>() == null)
            {
                continue;
            }
            // Only rotation and lossy scale go into the matrix, so the size comes out in world
            // units no matter where the child sits.
            var bounds = MapBuilder.TransformBounds(filter.sharedMesh.bounds, Matrix4x4.TRS(Vector3.zero, child.rotation, child.lossyScale));
            var p = new Piece
            {
                Filter = filter,
                Width = Mathf.Max(bounds.size.x, bounds.size.z),
                Height = bounds.size.y
            };
            // Pieces under 1 unit or flatter than MinAspect are dropped, which keeps Aspect and
            // the scale division away from tiny or near-zero sizes.
            if (p.Width < 1f || p.Height < 1f || p.Aspect < MinAspect)
            {
                continue;
            }
            list.Add(p);
        }
        return list;
    }

    // Stands one piece, scaled to reach from the sea up to the spot's own height, rotated pseudo-
    // randomly, with its base just under the playable plane and its centre on the spot.
    // It keeps its own proportions: a spire is tall and thin, a mountain is broad with a low top, and
    // each is taken at the size that reaches the needed height without exceeding the spot's footprint.
    // A spot that demands something taller than any piece is fed the tallest-proportioned pieces.
    private static bool Place(List<Piece> pieces, KitDecor spot, Transform parent, int index, float sea)
    {
        Vector3 want = spot.transform.position;
        if (float.IsNaN(sea))
        {
            // Without a fog plane the base goes 40 units under the spot, so every spot still gets
            // something to stand on.
            sea = want.y - 40f;
        }
        // Height to cover, from the sea up to the spot plus half its size. Spot at y=30, sea at 0,
        // size 20: need = 40, footprint = 40, so pieces need an aspect of at least 1.
        var need = want.y - sea + spot.size * 0.5f;
        var footprint = spot.size * 2f;

        var pool = pieces;
        if (!string.IsNullOrEmpty(spot.prefer))
        {
            var favoured = pieces.FindAll(p => p.Filter.name.IndexOf(spot.prefer, StringComparison.OrdinalIgnoreCase) >= 0);
            if (favoured.Count > 0)
            {
                // The name filter only narrows the pool when it matches something. Otherwise every
                // piece stays eligible.
                pool = favoured;
            }
        }
        var needAspect = need / footprint;
        var fit = pool.FindAll(p => p.Aspect >= needAspect);
        if (fit.Count == 0)
        {
            fit = new List<Piece>(pool);
            fit.Sort((a, b) => b.Aspect.CompareTo(a.Aspect));
            // When no piece is tall enough, pick among the three most upright pieces, or fewer if
            // the pool is smaller.
            fit = fit.GetRange(0, Mathf.Min(3, fit.Count));
        }
        // Salt 7 picks the piece and salt 13 picks the turn, so the two choices vary independently
        // for the same index.
        var chosen = fit[Hash(index, 7) % fit.Count];
        // A piece is scaled uniformly, so its own proportions survive: a spire only as wide as its
        // footprint, a mountain only as tall as the height it has been given.
        var scale = Mathf.Min(need / chosen.Height, footprint / chosen.Width);

        var src = chosen.Filter.transform;
        var go = UnityEngine.Object.Instantiate(src.gameObject, parent);
        go.name = "MapKitDecor_" + src.name;

        // Every collider in the copy goes, so the piece is render-only.
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(col);
        }

        var t = go.transform;
        t.rotation = Quaternion.Euler(0f, Hash(index, 13) % 360, 0f) * src.rotation;
        t.localScale = src.localScale * scale;
        t.position = want;

        // Grounding needs the piece's real extremes for its actual scale and lean, read back from the
        // placed transform; the centring then rests the centre on the footprint and the base on the sea.
        var placed = MapBuilder.TransformBounds(chosen.Filter.sharedMesh.bounds, t.localToWorldMatrix);
        // Shifts x and z so the bounds centre lands on the spot, and y so the lowest point sits 2
        // units below the sea and the base stays hidden under the plane.
        t.position += new Vector3(want.x - placed.center.x, sea - 2f - placed.min.y, want.z - placed.center.z);
        return true;
    }

    private sealed class Piece
    {
        public MeshFilter Filter;
        public float Width;
        public float Height;
        public float Aspect => Height / Width;
    }

    // A per-spot pseudo-random value that is stable across runs, so the same level always decorates
    // the same way.
    private static int Hash(int index, int salt)
    {
        // The mask clears the sign bit, so the modulo in Place never gives a negative index.
        return (index * 73856093 ^ salt * 19349663) & int.MaxValue;
    }

    private const float MinAspect = 0.12f;
}

// Runs at the end of every level load, once the level's environments are in place.
[HarmonyPatch(typeof(LevelManager), "InitLevel")]
internal static class DecorAfterInitLevelPatch
{
    private static void Postfix()
    {
        try
        {
            var def = LevelManager.instance != null ? LevelManager.instance.levelDefinition : null;
            // EnvironmentFit runs first. Both calls share one try, so an exception in it skips the
            // decoration as well.
            EnvironmentFit.Apply(def);
            DecorBuilder.Apply(def);
        }
        catch (Exception ex)
        {
            LoaderPlugin.Log.LogError($"Decoration failed: {ex}");
        }
    }
}
