/*
 * Checks and photographs the track most recently built into TrackBuilder.LastBuild. Report samples
 * each non-gap cell's centre-lines with downward raycasts, sweeps between the road points it finds
 * and across gap cells for anything in the way, and has TraceCannon step each cannon's flight
 * until it strikes something; every finding goes to Plugin.Log. Hits supplies the raycast
 * filtering that both share. Capture is a coroutine that moves one disabled camera above and along
 * the track and hands each view to Render, which draws it into a render texture, reads it back and
 * writes a PNG into Plugin.Dir.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Levels;
using Obstacles;
using UnityEngine;
using World;
using Object = UnityEngine.Object;

namespace LanleVo.MoreMaps;

internal static class TrackPreview
{
    // Walks the road down the centre-lines and reports what it hits: anything that
    // isn't our own road, has the wrong surface or sits at the wrong height is
    // printed, as is anything in the way along the road. Also traces every cannon
    // launch to find where it lands.
    internal static void Report(LevelDefinition def, RouteData route)
    {
        int samples = 0;
        int problems = 0;
        // A hit counts as our road only when its collider's root is in own, built from every
        // cell's Objects().
        var own = new HashSet<GameObject>(TrackBuilder.LastBuild.SelectMany(p => p.Objects()));
        // Hits drops any collider whose root is in this set, so cell extras never show up as hits
        // at all; the Where skips destroyed or null entries through Unity's bool conversion.
        var ours = new HashSet<GameObject>(TrackBuilder.LastBuild.SelectMany(p => p.Extra).Where(g => g));

        foreach (var cell in TrackBuilder.LastBuild.Where(p => !p.IsGap))
            foreach (var centreLine in RoutePlanner.Lines(cell))
            {
                string surface = cell.Data.surface ?? route.surface;
                var upper = new List<Vector3>();
                // Cells with a Path get 40 segments (41 samples), plain cells 8 (9 samples).
                int steps = cell.Path != null ? 40 : 8;
                for (int i = 0; i <= steps; i++)
                {
                    // The ends of each line, where cells meet, are left out; with 8 steps, i = 4
                    // gives t = 0.5 and i = 8 gives t = 0.98.
                    float t = Mathf.Lerp(0.02f, 0.98f, i / (float)steps);
                    var point = centreLine(t);
                    samples++;
                    float roadY = point.y;
                    // The ray starts 8 m above the centre-line and runs 20 m, so it covers from 8
                    // m above to 12 m below.
                    var hits = Hits(point + Vector3.up * 8f, Vector3.down, 20f, ours);
                    // On a near-vertical part the centre-line itself slides over the
                    // collider's silhouette, reading as a miss.
                    foreach (var offset in new[] { new Vector3(0.05f, 0, 0.05f), new Vector3(-0.05f, 0, -0.05f) })
                        if (hits.Count == 0) hits = Hits(point + offset + Vector3.up * 8f, Vector3.down, 20f, ours);
                    // A sample with nothing under it adds no point to upper, so the blocking sweep
                    // below joins its neighbours directly.
                    if (hits.Count == 0)
                    {
                        problems++;
                        Plugin.Log.LogWarning($"Preview: #{cell.Index} {cell.Data.type} t={t:F2}: nothing under {point:F1}");
                        continue;
                    }
                    // Hits are sorted nearest first, so hits[0] is the highest surface under the
                    // point.
                    upper.Add(hits[0].point);
                    bool fromUs = own.Contains(hits[0].collider.transform.root.gameObject);
                    var surfaceHere = hits[0].collider.GetComponent<SurfaceInfo>();
                    // Surface is judged only when the top hit is the cell's own Clone; a missing
                    // SurfaceInfo or an empty surface reference counts as wrong.
                    bool wrongSurface = surface != null &&
                        hits[0].collider.gameObject == cell.Clone &&
                        (!surfaceHere || !surfaceHere.surface || !Surfaces.Matches(surfaceHere.surface.name, surface));
                    // Height is flagged beyond 2.5 m: with road y 10, a hit at 12.6 is reported
                    // and 12.4 passes.
                    if (!fromUs || wrongSurface || Mathf.Abs(hits[0].point.y - roadY) > 2.5f)
                    {
                        problems++;
                        Plugin.Log.LogWarning($"Preview: #{cell.Index} {cell.Data.type} t={t:F2}: hit {KitDump.Path(hits[0].collider.transform)} " +
                            $"(layer {LayerMask.LayerToName(hits[0].collider.gameObject.layer)}) at y={hits[0].point.y:F2}, expected ~{roadY:F2}, " +
                            $"ours={fromUs}, surface={(surfaceHere && surfaceHere.surface ? surfaceHere.surface.name : "-")}");
                    }
                }
                // Each leg between consecutive road points, raised 1.2 m, is swept; anything whose
                // path does not start with "ObstacleDefinition/" counts as a blocker.
                for (int i = 0; i + 1 < upper.Count; i++)
                {
                    Vector3 a = upper[i] + Vector3.up * 1.2f, b = upper[i + 1] + Vector3.up * 1.2f;
                    foreach (var hit in Hits(a, b - a, (b - a).magnitude, ours))
                        if (!KitDump.Path(hit.collider.transform).StartsWith("ObstacleDefinition/"))
                        {
                            problems++;
                            Plugin.Log.LogWarning($"Preview: #{cell.Index} {cell.Data.type}: blocked at {hit.point:F1} by {KitDump.Path(hit.collider.transform)}");
                        }
                }
            }

        foreach (var cell in TrackBuilder.LastBuild.Where(p => p.IsGap))
        {
            // Gap cells have no road under them, so only the straight line from entry to exit, 0.5
            // m up, is swept.
            var a = cell.Entry + Vector3.up * 0.5f;
            var b = cell.Exit + Vector3.up * 0.5f;
            foreach (var hit in Hits(a, b - a, (b - a).magnitude, ours))
                if (!KitDump.Path(hit.collider.transform).StartsWith("ObstacleDefinition/"))
                {
                    problems++;
                    Plugin.Log.LogWarning($"Preview: #{cell.Index} gap: {KitDump.Path(hit.collider.transform)} in the way at {hit.point:F1}");
                }
        }

        foreach (var cannon in TrackBuilder.LastBuild.Where(p => p.IsCannon))
            TraceCannon(cannon);

        Plugin.Log.LogInfo($"Preview: '{route.name}': {samples} centre-line samples, {problems} problems, " +
            $"length {Length(TrackBuilder.LastBuild):F0} m");
    }

    // Steps the cannon's flight in small time steps and raycasts each leg to find
    // where it lands.
    static void TraceCannon(RoutePlanner.Placed placed)
    {
        // The first CannonLaunch under any of the cell's extras is traced; with none, nothing is
        // logged for this cell.
        var cannon = placed.Extra.SelectMany(g => g.GetComponentsInChildren<CannonLaunch>()).FirstOrDefault();
        if (!cannon) return;
        // Falls back to 40 when no GravityShapeInfinitePlane is found.
        var gravity = Object.FindObjectOfType<GravityShapeInfinitePlane>()?.gravity ?? 40f;
        var position = cannon.transform.position;
        var velocity = cannon.velocity;
        var own = new HashSet<GameObject>(placed.Objects());
        bool passed = false;
        const float step = 0.01f;
        // Explicit Euler at 0.01 s, for at most 6 s of flight, which is 600 legs.
        for (float t = 0; t < 6f; t += step)
        {
            var next = position + velocity * step;
            // Logged once, the first time the descending path comes within 0.5 m above the entry
            // height. Cross(up, heading) points to the heading's right, so a positive value is
            // right of the road's line.
            if (!passed && velocity.y < 0 && next.y <= placed.Entry.y + 0.5f)
            {
                passed = true;
                Plugin.Log.LogInfo($"Preview: cannon #{placed.Index}: back down at road height " +
                    $"after {t:F2} s, {Vector3.Dot(next - placed.Entry, placed.EntryHeading):F0} m along, " +
                    $"{Vector3.Dot(next - placed.Entry, Vector3.Cross(Vector3.up, placed.EntryHeading)):F1} m to the right of the road's line");
            }
            // Velocity changes after next was taken, so each leg uses the velocity from the start
            // of that step.
            velocity += Vector3.down * gravity * step;
            // Colliders rooted in the cell's own objects are skipped, so the cannon cell itself
            // cannot stop the flight.
            var hit = Physics.RaycastAll(position, next - position, (next - position).magnitude, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !own.Contains(h.collider.transform.root.gameObject))
                .OrderBy(h => h.distance)
                .FirstOrDefault();
            if (hit.collider)
            {
                float along = Vector3.Dot(hit.point - placed.Entry, placed.EntryHeading);
                float side = Vector3.Dot(hit.point - placed.Entry, Vector3.Cross(Vector3.up, placed.EntryHeading));
                Plugin.Log.LogInfo($"Preview: cannon #{placed.Index}: lands on {KitDump.Path(hit.collider.transform)} after " +
                    $"{t:F2} s, {along:F0} m along the road from the cannon, {side:F1} m to the {(side >= 0 ? "right" : "left")}, " +
                    $"{hit.point.y - placed.Entry.y:F1} m below the cannon's road");
                return;
            }
            position = next;
            // Tracing stops once the path is 60 m below the cannon's road.
            if (position.y < placed.Entry.y - 60f) break;
        }
        float endAlong = Vector3.Dot(position - placed.Entry, placed.EntryHeading);
        float endSide = Vector3.Dot(position - placed.Entry, Vector3.Cross(Vector3.up, placed.EntryHeading));
        Plugin.Log.LogInfo($"Preview: cannon #{placed.Index}: hits nothing and falls " +
            $"(passing {endAlong:F0} m along, {endSide:F1} m to the side)");
    }

    /// <summary>
    /// Casts against all layers, ignores triggers, drops colliders whose root is in skip and
    /// returns the rest nearest first.
    /// </summary>
    static List<RaycastHit> Hits(Vector3 from, Vector3 direction, float distance, HashSet<GameObject> skip) =>
        Physics.RaycastAll(from, direction, distance, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => !skip.Contains(h.collider.transform.root.gameObject))
            .OrderBy(h => h.distance)
            .ToList();

    /// <summary>
    /// Each cell, gaps included, is approximated by 16 chords from t = 0 to 1, and the chord
    /// lengths are summed.
    /// </summary>
    internal static float Length(List<RoutePlanner.Placed> plan)
    {
        float length = 0;
        foreach (var cell in plan)
            for (int i = 0; i < 16; i++)
                length += (RoutePlanner.CentreLine(cell, (i + 1) / 16f) - RoutePlanner.CentreLine(cell, i / 16f)).magnitude;
        return length;
    }

    // Leaves obstacle placement mode, then renders a top-down view of the whole
    // track and views along the road to PNG files in the plugin's folder.
    internal static IEnumerator Capture(LevelDefinition def, RouteData route)
    {
        var build = TrackBuilder.LastBuild;
        if (build.Count == 0) yield break;
        var placement = Object.FindObjectOfType<ObstacleLevelDefinition>();
        if (placement) placement.DisableObstaclePlacementMode();

        // Bounding box of every entry and exit point.
        Vector3 min = build.Select(p => p.Entry).Aggregate(Vector3.Min);
        Vector3 max = build.Select(p => p.Entry).Aggregate(Vector3.Max);
        foreach (var p in build) { min = Vector3.Min(min, p.Exit); max = Vector3.Max(max, p.Exit); }
        var centre = (min + max) / 2f;
        // Half the larger horizontal extent plus a 30 m margin, because orthographicSize is half
        // the view height and the image is square; extents of 200 by 120 give 130.
        float span = Mathf.Max(max.x - min.x, max.z - min.z) / 2f + 30;

        var go = new GameObject("MoreMapsPreviewCamera");
        var camera = go.AddComponent<Camera>();
        // Off, so it draws only when Render calls it and not over the game view meanwhile.
        camera.enabled = false;
        camera.farClipPlane = 3000f;
        camera.orthographic = true;
        camera.orthographicSize = span;
        // 300 m above the centre, pitched 90° to look straight down.
        go.transform.SetPositionAndRotation(centre + Vector3.up * 300f, Quaternion.Euler(90f, 0f, 0f));
        yield return Render(camera, 1280, 1280, Path.Combine(Plugin.Dir, $"preview-{route.name}-top.png"));

        // Road views switch to a 60° perspective.
        camera.orthographic = false;
        camera.fieldOfView = 60f;
        // The end view uses build[Count - 3], or the first cell when there are fewer than three.
        foreach (var (cell, label) in new[] { (build[0], "start"), (build[build.Count / 3], "third"), (build[2 * build.Count / 3], "twothirds"), (build[Mathf.Max(0, build.Count - 3)], "end") })
        {
            // 25 m behind and 14 m above the cell's entry, looking at a point 30 m ahead of it.
            go.transform.position = cell.Entry - cell.EntryHeading * 25f + Vector3.up * 14f;
            go.transform.rotation = Quaternion.LookRotation(cell.Entry + cell.EntryHeading * 30f - go.transform.position);
            yield return Render(camera, 960, 960, Path.Combine(Plugin.Dir, $"preview-{route.name}-{label}.png"));
        }
        // Looks back over the start from 15 m ahead of it and 9 m up.
        go.transform.position = build[0].Entry + build[0].EntryHeading * 15f + Vector3.up * 9f;
        go.transform.rotation = Quaternion.LookRotation(build[0].Entry - build[0].EntryHeading * 18f - go.transform.position);
        yield return Render(camera, 960, 960, Path.Combine(Plugin.Dir, $"preview-{route.name}-startback.png"));
        foreach (var cell in build.Where(p => p.IsCannon))
        {
            // Behind, 18 m above and 20 m to the left of each cannon's entry, looking 60 m down
            // the road to take in the flight.
            go.transform.position = cell.Entry - cell.EntryHeading * 30f + Vector3.up * 18f - Vector3.Cross(Vector3.up, cell.EntryHeading) * 20f;
            go.transform.rotation = Quaternion.LookRotation(cell.Entry + cell.EntryHeading * 60f - go.transform.position);
            yield return Render(camera, 960, 960, Path.Combine(Plugin.Dir, $"preview-{route.name}-cannon{cell.Index}.png"));
        }
        // Destroys the camera once every view has been written.
        Object.Destroy(go);
    }

    static IEnumerator Render(Camera camera, int width, int height, string path)
    {
        // Each render waits for the end of the frame before drawing.
        yield return new WaitForEndOfFrame();
        // The 24 gives the render texture a depth buffer, needed for correct 3D occlusion.
        var texture = new RenderTexture(width, height, 24);
        camera.targetTexture = texture;
        camera.Render();
        // ReadPixels reads from the active render texture, so it is set here and the previous one
        // restored right after.
        var previous = RenderTexture.active;
        RenderTexture.active = texture;
        var image = new Texture2D(width, height, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        image.Apply();
        RenderTexture.active = previous;
        camera.targetTexture = null;
        // File.WriteAllBytes overwrites any earlier preview of the same name; the image and render
        // texture are destroyed afterwards to free them.
        File.WriteAllBytes(path, Png.Encode(image.GetPixels32(), width, height, false));
        Object.Destroy(image);
        Object.Destroy(texture);
        Plugin.Log.LogInfo($"Preview: wrote {path}");
    }
}
