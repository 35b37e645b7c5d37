using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LanleVo.MoreMaps;

/// Scenery and the top-down trails camera belong to a place, not to the road laid
/// out in it. Scenery meshes that lie on the laid road are switched off, and the
/// trails camera's area widens to cover the chain. Objects on the combined road
/// layer are left out of the area that is checked.
internal static class SceneFit
{
    /// Horizontal padding on each side of a road renderer's bounds.
    private const float Pad = 6f;

    /// How far above a road renderer's bounds scenery counts as on the road. The
    /// same margin is added to the trails camera's size.
    private const float Above = 20f;

    /// How far below a road renderer's bounds scenery counts as on the road.
    private const float Below = 1f;

    internal static void Apply(Game.Levels.LevelDefinition def, List<RoutePlanner.Placed> build)
    {
        // Nothing is hidden and the camera is not moved unless there is a definition and a
        // non-empty build.
        if (!def || build == null || build.Count == 0) return;

        var pad = new List<Bounds>();
        foreach (var placed in build)
        foreach (var r in placed.Objects()
             .Where(o => o.layer != LayerMask.NameToLayer("RoadCombined"))
             .SelectMany(o => o.GetComponentsInChildren<Renderer>()))
        {
            var b = r.bounds;
            // Each pad reaches Above (20) over a renderer's top and Below (1) under its bottom:
            // the centre rises 9.5 and the height grows by 21. Pad is added on both sides.
            pad.Add(new Bounds(b.center + Vector3.up * (Above - Below) / 2f, b.size + new Vector3(2 * Pad, Above + Below, 2 * Pad)));
        }
        // Without at least one pad, pad[0] below would not exist.
        if (pad.Count == 0) return;

        var dressing = 0;
        foreach (var root in BiomeRoots(def))
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            // Meshes already switched off are skipped, so each one is hidden and counted once. A
            // mesh under an inactive parent can still be switched off.
            if (!mf.sharedMesh || !mf.gameObject.activeSelf) continue;
            var world = WorldBounds(mf.sharedMesh.bounds, mf.transform.localToWorldMatrix);
            if (!pad.Any(r => Overlaps(r, world))) continue;
            mf.gameObject.SetActive(false);
            dressing++;
        }

        // The cover starts from a real pad rather than an empty bounds at the origin, which would
        // drag the area towards zero.
        var cover = pad[0];
        foreach (var b in pad) cover.Encapsulate(b);

        var assigner = Object.FindObjectOfType<Effects.TrailCameraShaderValuesAssigner>();
        if (assigner && assigner.trailCamera)
        {
            var cam = assigner.trailCamera;
            // The camera is kept at least 50 units above the highest pad and is never lowered.
            var y = Mathf.Max(cam.transform.position.y, cover.max.y + 50f);
            cam.transform.position = new Vector3(cover.center.x, y, cover.center.z);
            // The size and the far plane only ever grow, so the area the level already covered
            // stays covered.
            cam.orthographicSize = Mathf.Max(cam.orthographicSize, Mathf.Max(cover.extents.x, cover.extents.z) + Above);
            cam.farClipPlane = Mathf.Max(cam.farClipPlane, y - cover.min.y + 100f);
            // Trail shaders read these globals, so they are pushed again after the camera changes.
            Shader.SetGlobalVector("_TrailsOrthoCamPosition", cam.transform.position);
            Shader.SetGlobalFloat("_TrailsOrthoCam", cam.orthographicSize);
        }

        Plugin.Log.LogInfo($"SceneFit: hid {dressing} scenery meshes on the road; trails camera " +
            (assigner && assigner.trailCamera
                ? $"at {assigner.trailCamera.transform.position:F0}, size {assigner.trailCamera.orthographicSize:F0}"
                : "not found"));
    }

    /// The level definition's environment biomes, plus the one that rush mode uses.
    internal static IEnumerable<GameObject> BiomeRoots(Game.Levels.LevelDefinition def)
    {
        var t = Traverse.Create(def);
        if (t.Field("_environmentBiomes").GetValue() is System.Collections.IDictionary biomes)
            foreach (var entry in biomes.Values)
                if (entry.GetType().GetField("Item2")?.GetValue(entry) is GameObject g && g)
                    yield return g;
        if (t.Field("_rushModeEnvironmentBiome").GetValue() is Component rush && rush)
            yield return rush.gameObject;
    }

    private static bool Overlaps(Bounds a, Bounds b) =>
        a.min.x <= b.max.x && a.max.x >= b.min.x &&
        a.min.y <= b.max.y && a.max.y >= b.min.y &&
        a.min.z <= b.max.z && a.max.z >= b.min.z;

    private static Bounds WorldBounds(Bounds b, Matrix4x4 m)
    {
        var center = m.MultiplyPoint3x4(b.center);
        var e = b.extents;
        // The box's extents are turned into world space. Adding the absolute parts of the three
        // axes gives the smallest axis-aligned box that holds the turned box.
        var dx = m.MultiplyVector(new Vector3(e.x, 0, 0));
        var dy = m.MultiplyVector(new Vector3(0, e.y, 0));
        var dz = m.MultiplyVector(new Vector3(0, 0, e.z));
        var extents = new Vector3(
            Mathf.Abs(dx.x) + Mathf.Abs(dy.x) + Mathf.Abs(dz.x),
            Mathf.Abs(dx.y) + Mathf.Abs(dy.y) + Mathf.Abs(dz.y),
            Mathf.Abs(dx.z) + Mathf.Abs(dy.z) + Mathf.Abs(dz.z));
        return new Bounds(center, extents * 2);
    }
}
