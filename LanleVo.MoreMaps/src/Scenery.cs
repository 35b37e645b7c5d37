/*
 * Scatters collider-free copies of biome props, listed in a route's scenery entries, over the land
 * beside the built course. Place first samples road points from every non-gap piece and seeds a
 * random generator from the route name. For each requested copy it clones the source prop, turns
 * and scales it, and measures its renderer bounds. Spot then picks a flat position clear of both
 * the road and earlier props, and the copy is lowered onto the ground. While the holder object
 * exists, later calls return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Game.Levels;
using UnityEngine;

namespace LanleVo.MoreMaps;

// Stock scenery props dropped onto a route, scattered over the land beside the course. Everything is
// deterministic from the route name; every prop is a collider-free copy of a prop the level's own biomes
// already carry, so it looks like the game built it.
internal static class Scenery
{
    /// <summary>
    /// Distances in metres: Clearance is the minimum flat gap from any road sample to a prop's
    /// edge, Spread the extra random reach beyond it, and Sink how far the footprint's bottom sits
    /// below the ground.
    /// </summary>
    const float Clearance = 30f, Spread = 70f, Sink = 6f;
    static GameObject _holder;

    internal static void Place(LevelDefinition def, RouteData route, List<RoutePlanner.Placed> build)
    {
        if (_holder || route?.scenery == null || route.scenery.Count == 0 || build == null) return;
        // Each line is sampled at t = 0, 0.25, 0.5, 0.75 and 1, giving five points per line; gap
        // pieces add no points, so no clearance is kept from them.
        var road = build.Where(p => !p.IsGap)
            .SelectMany(p => RoutePlanner.Lines(p).SelectMany(line => Enumerable.Range(0, 5).Select(i => line(i / 4f))))
            .ToList();
        if (road.Count == 0) return;

        // The level's fog plane as ground when there is one, 20 m below the lowest road point otherwise.
        float ground = def.fogPlane ? def.fogPlane.transform.position.y : road.Min(p => p.y) - 20f;
        var roots = SceneFit.BiomeRoots(def).ToList();
        // The seed is the first four bytes of a hash of the route name, so the same route and
        // level give the same layout each time.
        var rng = new System.Random(BitConverter.ToInt32(TrackBuilder.HashGuid(route.name + "/scenery").ToByteArray(), 0));
        _holder = new("MoreMaps Scenery");
        var placed = new List<(Vector3 centre, float radius)>();
        var names = new List<string>();
        foreach (var item in route.scenery)
        {
            var source = Find(roots, item.prop);
            if (!source) { Plugin.Log.LogWarning($"Scenery: '{route.name}': no prop '{item.prop}' in the biomes"); continue; }
            for (int i = 0; i < item.count; i++)
            {
                var copy = UnityEngine.Object.Instantiate(source.gameObject, _holder.transform);
                copy.name = $"{source.name}_MoreMaps{placed.Count:D2}";
                foreach (var c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                // The copy is put at the origin so the bounds measured next are relative to it; a
                // random yaw is applied on top of the source's world rotation.
                copy.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0) * source.rotation);
                // lossyScale keeps the source's world size; a scale of zero or below counts as 1.
                copy.transform.localScale = source.lossyScale * (item.scale > 0 ? item.scale : 1f);
                copy.SetActive(true);
                // xz picked clear of the road and of the others, then moved so its footprint starts Sink below the ground.
                var box = Bounds(copy);
                var pivot = new Vector3(box.center.x, 0, box.center.z);
                float radius = Mathf.Max(box.extents.x, box.extents.z);
                var spot = Spot(rng, road, placed, radius);
                if (spot == null) { UnityEngine.Object.Destroy(copy); Plugin.Log.LogWarning($"Scenery: '{route.name}': no room for {item.prop} #{i + 1} (radius {radius:F0} m)"); continue; }
                // Since the bounds were taken at the origin, subtracting pivot puts the bounds
                // centre on the spot; with ground 0 and box.min.y -2, the shift is -4, leaving the
                // lowest point at -6.
                copy.transform.position = spot.Value - pivot + Vector3.up * (ground - Sink - box.min.y);
                placed.Add((spot.Value, radius));
                names.Add($"{source.name} at {spot.Value:F0}");
            }
        }
        Plugin.Log.LogInfo($"Scenery: '{route.name}': {placed.Count} props: {string.Join(", ", names)}");
    }

    static Vector3? Spot(System.Random rng, List<Vector3> road, List<(Vector3 centre, float radius)> placed, float radius)
    {
        for (int n = 0; n < 60; n++)
        {
            var p = road[rng.Next(road.Count)];
            // With radius 10 the distance falls between 40 and 110 m from the chosen road point.
            float angle = (float)rng.NextDouble() * Mathf.PI * 2, distance = Clearance + radius + (float)rng.NextDouble() * Spread;
            var point = new Vector3(p.x + Mathf.Cos(angle) * distance, 0, p.z + Mathf.Sin(angle) * distance);
            // A candidate fails if it is within Clearance plus radius of any road sample, or
            // within both radii plus 10 m of a placed prop.
            if (!road.Any(q => Flat(q - point) < Clearance + radius) && !placed.Any(o => Flat(o.centre - point) < o.radius + radius + 10f)) return point;
        }
        return null;
    }

    // "grass/potterygrass" -> the shallowest descendant named "potterygrass" under the "grassEnvironmentBiomeVisuals..." root.
    static Transform Find(List<GameObject> roots, string prop)
    {
        // Only the first slash splits, so "a/b/c" looks for "b/c" under biome "a".
        var parts = (prop ?? "").Split(new[] { '/' }, 2);
        if (parts.Length != 2) return null;
        var visuals = roots.FirstOrDefault(r => r.name.StartsWith(parts[0] + "EnvironmentBiomeVisuals", StringComparison.OrdinalIgnoreCase));
        return visuals
            ? visuals.GetComponentsInChildren<Transform>(true).Where(t => t.name == parts[1]).OrderBy(Depth).FirstOrDefault()
            : null;
    }

    static int Depth(Transform t) { int n = 0; while (t.parent) { n++; t = t.parent; } return n; }

    static Bounds Bounds(GameObject go)
    {
        var renderers = go.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer or SkinnedMeshRenderer).ToList();
        // Without mesh renderers the box has zero size, giving radius 0.
        if (renderers.Count == 0) return new(go.transform.position, Vector3.zero);
        var b = renderers[0].bounds;
        foreach (var other in renderers) b.Encapsulate(other.bounds);
        return b;
    }

    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
}
