/*
 * Replaces the current level's road with tiles placed from a route plan. Build first checks for a
 * start line, finish line, spawner and the start cap tile. It plans the pieces from a point
 * derived from that tile and the first spawn's heading, then resolves one template per kit and
 * code. All checks and lookups run before any scene object is touched, so every early return
 * leaves the vanilla track as it was. After that it lifts the start block, hides the vanilla
 * roots, rebuilds the level's tile list and spawns clones plus collider-only copies through Spawn,
 * Paint and CollisionCopy. Finally it moves the finish line. Tile ids come from HashGuid, so the
 * same route and indices always give the same ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Game;
using Game.Levels;
using HarmonyLib;
using Utils;
using Utils.Networking;
using World;
using Obstacles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UObj = UnityEngine.Object;

namespace LanleVo.MoreMaps
{
    /// <summary>
    /// Replaces the track of the current level with one planned from a route definition:
    /// clones the tiles to the planned positions along with collider copies, registers the new
    /// tiles with the level, removes the in-scene obstacles and moves the finish line.
    /// </summary>
    internal static class TrackBuilder
    {
        /// <summary>the route built for the current level</summary>
        internal static RouteData BuiltRoute;
        /// <summary>
        /// Reset to an empty list at the start of every Build and set to the full plan, gaps
        /// included, only when a build succeeds, so a failed build leaves it empty.
        /// </summary>
        internal static List<RoutePlanner.Placed> LastBuild = new List<RoutePlanner.Placed>();

        /// <summary>
        /// Bound once when the class is first used; the delegate takes a tile, a surface and a
        /// flag, and Paint always passes false.
        /// </summary>
        private static readonly Action<LevelTileObject, Surface, bool> SwapSurfaceLocal =
            AccessTools.MethodDelegate<Action<LevelTileObject, Surface, bool>>(
                AccessTools.Method(typeof(LevelManager), "SwapSurfaceLocal"));

        internal static void Build(LevelDefinition def, RouteData route)
        {
            LastBuild = new List<RoutePlanner.Placed>();
            var scene = def.gameObject.scene;
            var roots = scene.GetRootGameObjects();
            // The level definition's own references win; the scene-wide search runs only when they
            // are unset.
            var startLine = def.startLine ? def.startLine : UObj.FindObjectOfType<StartLine>();
            var finish = def.finishLine ? def.finishLine : UObj.FindObjectOfType<FinishLine>();
            var spawner = UObj.FindObjectOfType<RandomPositionPlayerSpawner>();
            // A spawner with no spawns is rejected here because GetSpawnPoint(0) below needs at
            // least one.
            if (!startLine || !finish || !spawner || spawner.SpawnCount == 0)
            {
                Plugin.Log.LogError($"TrackBuilder: '{route.name}': missing start line, finish line or spawns; keeping the vanilla track");
                return;
            }
            // Of all root tiles whose KitDump code is R000B101, the one nearest the start line (by
            // squared distance) is kept, and it must lie within 1 unit of it.
            var firstTile = roots.Where(g => g.GetComponent<LevelTileObject>() && KitDump.Code(g.name) == "R000B101")
                .OrderBy(g => (g.transform.position - startLine.transform.position).sqrMagnitude).FirstOrDefault();
            if (!firstTile || (firstTile.transform.position - startLine.transform.position).magnitude > 1f)
            {
                Plugin.Log.LogError($"TrackBuilder: '{route.name}': no R000B101 cap under the start line; keeping the vanilla track");
                return;
            }
            Vector3 heading = RoutePlanner.Flat(spawner.GetSpawnPoint(0).forward);
            // Example: a tile at the origin with identity rotation, heading (0,0,1) and startRise
            // 0 gives (-5,5,5) before RoadKit.Round; a startRise of 2 raises it by 2, matching the
            // lift applied to the start block below.
            Vector3 firstExit = RoadKit.Round(firstTile.transform.position
                + firstTile.transform.rotation * new Vector3(-5f, 5f, 0f)
                + heading * 5f + Vector3.up * route.startRise);
            // Plan may return null or an empty list; a null error is reported as "no pieces".
            var planned = RoutePlanner.Plan(route, firstExit, heading, out var error);
            if (planned == null || planned.Count == 0)
            {
                Plugin.Log.LogError($"TrackBuilder: '{route.name}': {error ?? "no pieces"}; keeping the vanilla track");
                return;
            }
            // Gaps stay in the plan for logging, the fog check and LastBuild, but get no tile;
            // only the pieces in placed are spawned.
            var placed = planned.Where(p => !p.IsGap).ToList();
            // one template per (kit, type); gaps get none
            var templates = new Dictionary<string, GameObject>();
            // A glued piece contributes each of its parts' (From, Code) pairs, and any other piece
            // contributes its single (from, type) pair.
            foreach (var p in placed)
                foreach (var (from, code) in p.Parts != null
                    ? p.Parts.Select(part => (part.From, part.Code))
                    : new[] { (p.Data.from, p.Data.type) })
                {
                    var key = TemplateKey(from, code);
                    if (templates.ContainsKey(key)) continue;
                    // An empty kit name, or a kit whose donor scene is this scene, is looked up
                    // among this scene's roots; any other kit is looked up through KitLibrary.
                    var template = string.IsNullOrEmpty(from) || KitLibrary.DonorScene(from) == scene.name
                        ? FindTemplate(roots, code) : KitLibrary.Get(from, code);
                    if (!template)
                    { 
                        // The list of tile codes present in the scene is appended only when from
                        // is null.
                        Plugin.Log.LogError($"TrackBuilder: '{route.name}': no '{code}' tile in "
                            + (from ?? scene.name) + "; keeping the vanilla track. " + (from == null
                                ? "Types here: " + string.Join(" ", roots.Select(g => KitDump.Code(g.name)).Where(c => c != null).Distinct().OrderBy(c => c))
                                : ""));
                        // Returning from inside the loop is harmless here, because nothing has
                        // been moved, hidden or destroyed yet.
                        return;
                    }
                    templates[key] = template;
                }
            // lift the whole start block (start strip + first cap tile) to the route's starting
            // height; nothing else may move before the plan, which is in scene coordinates
            if (route.startRise != 0f)
            {
                // Recorded before the lift so the zone search below matches zones near the
                // original start position.
                var oldStart = startLine.transform.position;
                var lift = Vector3.up * route.startRise;
                startLine.transform.position += lift;
                firstTile.transform.position += lift;
                // The lifted start tiles go through Unbatch, so they get their own non-batched
                // mesh renderer like the spawned clones.
                foreach (var start in firstTile.GetComponentsInChildren<LevelTileObject>(true)) Unbatch(start);
                // move the obstacle-free zones near the start line along with the start block
                var defn = UObj.FindObjectOfType<ObstacleLevelDefinition>();
                // Only zones within 10 units of the old start position are raised, by the same
                // amount as the start block.
                if (defn && defn.forbiddenObstacleZones != null)
                    foreach (var zone in defn.forbiddenObstacleZones.Where(z => z
                        && (z.transform.position - oldStart).magnitude < 10f))
                        zone.transform.position += lift;
            }
            // hide the rest of the vanilla road, walls and collision meshes (first cap tile excluded)
            int hidden = 0;
            // A root is hidden if it has a LevelTileObject anywhere below it, inactive children
            // included, or if it is a collider-only "CollisionMesh" root. The hidden count feeds
            // the summary log.
            foreach (var root in roots)
            {
                if (root == firstTile) continue;
                var tile = root.GetComponentInChildren<LevelTileObject>(true);
                var collision = root.name == "CollisionMesh" && root.GetComponent<MeshCollider>()
                    && !root.GetComponent<Renderer>();
                if (!tile && !collision) continue;
                // Same-scene templates are among the roots deactivated here, which is why Spawn
                // activates each clone itself.
                root.SetActive(false);
                hidden++;
            }
            // the level keeps only the first cap tile; the in-scene obstacles go
            var startTiles = firstTile.GetComponentsInChildren<LevelTileObject>(true);
            // The tile list restarts with the start tiles, and each Spawn call appends its clone's
            // tiles after them.
            def.tiles.Clear();
            def.tiles.AddRange(startTiles);
            // Null or destroyed entries are skipped when destroying, but the count taken below
            // still includes them.
            foreach (var obstacle in def.inSceneObstacles.Where(o => o))
                UObj.Destroy(obstacle.gameObject);
            int removedObstacles = def.inSceneObstacles.Count;
            def.inSceneObstacles.Clear();
            // NameToLayer returns -1 when no such layer exists; then no collider copies are made,
            // and Spawn returns a null Collision.
            int roadCombined = LayerMask.NameToLayer("RoadCombined");
            foreach (var p in placed)
            {
                if (p.Parts != null)
                {
                    // glued placement: instantiate each part at its slot
                    for (int i = 0; i < p.Parts.Count; i++)
                    {
                        var part = p.Parts[i];
                        // A painted part falls back to the route's surface and borders when the
                        // piece leaves them null. An unpainted part uses only the piece's own
                        // values, so a null there leaves the template's surfaces unchanged.
                        var spawnedPart = Spawn(def, templates[TemplateKey(part.From, part.Code)],
                            part.Position, part.Yaw, $"{part.Code}_MoreMaps{p.Index:D3}_{i:D2}",
                            $"{route.name}/{p.Index}/{i}",
                            part.Paint ? (p.Data.surface ?? route.surface) : p.Data.surface,
                            part.Paint ? (p.Data.borders ?? route.borders) : p.Data.borders,
                            roadCombined);
                        part.Clone = spawnedPart.Clone;
                        part.Collision = spawnedPart.Collision;
                    }
                    // Cannon pieces also get an extra object from Cannon.Build, added to p.Extra;
                    // continue skips the single-template path below.
                    if (p.IsCannon)
                        p.Extra.Add(Cannon.Build(p.Data, p.Entry, p.EntryHeading,
                            $"Cannon_MoreMaps{p.Index:D3}"));
                    continue;
                }
                // Single-template pieces are named like "<type>_MoreMaps007" for index 7, with id
                // key "<route>/7".
                var spawned = Spawn(def, templates[TemplateKey(p.Data.from, p.Data.type)],
                    p.Position, p.Yaw, $"{p.Data.type}_MoreMaps{p.Index:D3}",
                    $"{route.name}/{p.Index}",
                    p.Data.surface ?? route.surface, p.Data.borders ?? route.borders, roadCombined);
                p.Clone = spawned.Clone;
                p.Collision = spawned.Collision;
            }
            // The start tile is kept rather than cloned, so it gets its own collider copy on the
            // combined layer, named with "_Start".
            if (roadCombined >= 0)
                CollisionCopy(firstTile, firstTile.transform.position, firstTile.transform.rotation,
                    roadCombined, firstTile.name + "_Start");
            // move the finish line onto the finish piece (or the last piece)
            var last = placed.LastOrDefault(p => p.Data.finish) ?? placed.Last();
            var oldFinish = finish.transform.position;
            // The finish sits 5 units along the piece's entry heading from its entry point, raised
            // 1.5 units.
            var newFinish = last.Entry + last.EntryHeading * 5f + Vector3.up * 1.5f;
            // 90° steps: a 45° box clips the first straight's side wall and ends the lap there
            finish.transform.SetPositionAndRotation(newFinish,
                Quaternion.Euler(0f, RoadKit.Snap(RoadKit.Yaw(last.EntryHeading), 90f), 0f));
            // AI zones (barriers) live where the track was; move the ones that were on the finish line
            var track = UObj.FindObjectOfType<ObstacleLevelDefinition>();
            // Zones within 5 units of the old finish keep their offset from it; for example, a
            // zone 2 units left of the old finish ends up 2 units left of the new one.
            if (track && track.forbiddenObstacleZones != null)
                foreach (var zone in track.forbiddenObstacleZones.Where(z => z))
                    if ((zone.transform.position - oldFinish).magnitude < 5f)
                        zone.transform.position = newFinish + (zone.transform.position - oldFinish);
            // With no fog plane the threshold is negative infinity, so the warning below never
            // fires.
            float fogY = def.fogPlane ? def.fogPlane.transform.position.y : float.NegativeInfinity;
            // Gap entries and exits count too. Example: fog at -20 and a lowest point of -16 gives
            // -16 < -15, so the warning fires.
            float minY = planned.Min(p => Mathf.Min(p.Entry.y, p.Exit.y));
            if (minY < fogY + 5f)
                Plugin.Log.LogWarning($"TrackBuilder: '{route.name}': road goes down to {minY:F1}, close to the fog plane at {fogY:F1} (cars die 3.5 m below it)");
            // Both are assigned only here, after every step of the build has run.
            LastBuild = planned;
            BuiltRoute = route;
            Plugin.Log.LogInfo($"TrackBuilder: '{route.name}' on {scene.name}: {placed.Count} pieces, {planned.Count - placed.Count} gaps, "
                    + $"{def.tiles.Count} tiles registered, hid {hidden} vanilla roots, removed {removedObstacles} in-scene obstacles, "
                    + $"finish at {newFinish:F1}, fog at {fogY:F1}");
            foreach (var p in planned)
                Plugin.Log.LogInfo($"TrackBuilder:   #{p.Index} {p.Data.type}{(p.IsGap ? $" drop {p.Data.drop}" : " " + (p.Data.surface ?? route.surface ?? ""))} "
                    + $"at {p.Position:F1} yaw {p.Yaw:F0}, exit {p.Exit:F1} heading {p.ExitHeading:F0}");
        }

        /// <summary>kit sections roll their own, so they need their own templates</summary>
        private static string TemplateKey(string from, string code) => from + "|" + code;

        /// <summary>
        /// The 270° X rotation matches the orientation FindTemplate requires of scene templates.
        /// The collider copy is made from the template, not from the painted clone, so it carries
        /// the template's colliders at the same pose.
        /// </summary>
        private static (GameObject Clone, GameObject Collision) Spawn(LevelDefinition def, GameObject template,
            Vector3 position, float yaw, string name, string idKey, string road, string borders, int roadCombined)
        {
            var rotation = Quaternion.Euler(270f, yaw, 0f);
            var clone = UObj.Instantiate(template);
            clone.name = name;
            clone.transform.SetPositionAndRotation(position, rotation);
            var tiles = clone.GetComponentsInChildren<LevelTileObject>(true);
            // Tile ids are deterministic: with id key "R/3", the clone's tiles get "R/3/0",
            // "R/3/1" and so on, each hashed by HashGuid.
            for (int i = 0; i < tiles.Length; i++) SetUpTile(tiles[i], idKey + "/" + i);
            Paint(clone, tiles, road, borders);
            clone.SetActive(true);
            def.tiles.AddRange(tiles);
            // the collider copy goes on the combined road layer
            var collision = roadCombined >= 0 ? CollisionCopy(template, position, rotation, roadCombined, name) : null;
            return (clone, collision);
        }

        /// <summary>
        /// a flat, 100-wide tile of the given type code from the level's own scene
        /// </summary>
        internal static GameObject FindTemplate(GameObject[] roots, string code)
        {
            // A candidate is a root named exactly as the code, with a LevelTileObject, X rotation
            // within 1° of 270, Z rotation within 1° of 0 and X scale within 0.5 of 100.
            var candidates = roots.Where(g => g.name == code && g.GetComponent<LevelTileObject>())
                .Where(g =>
                {
                    var r = g.transform.eulerAngles;
                    return Mathf.Abs(Mathf.DeltaAngle(r.x, 270f)) < 1f
                        && Mathf.Abs(Mathf.DeltaAngle(r.z, 0f)) < 1f
                        && Mathf.Abs(g.transform.localScale.x - 100f) < 0.5f;
                }).ToList();
            // among the candidates with the most tiles, group by their surface setup
            string Surfaces(GameObject g) => string.Join(",", g.GetComponentsInChildren<SurfaceInfo>(true)
                .Select(s => s.surface ? s.surface.name : "-"));
            // An empty result returns null, which Build reports as a missing tile before changing
            // anything.
            if (candidates.Count == 0) return null;
            int mostTiles = candidates.Max(g => g.GetComponentsInChildren<LevelTileObject>(true).Length);
            // Only the candidates with the most tile components are kept. They are grouped by
            // their surface list, and the largest group wins, ties broken by ordinal key. Within
            // that group the lowest x, then lowest z, position wins, so the choice does not depend
            // on root order.
            var template = candidates.Where(g => g.GetComponentsInChildren<LevelTileObject>(true).Length == mostTiles)
                .GroupBy(Surfaces)
                .OrderByDescending(gr => gr.Count()).ThenBy(gr => gr.Key, StringComparer.Ordinal)
                .First()             // most common surface setup, then stable order
                .OrderBy(g => g.transform.position.x).ThenBy(g => g.transform.position.z).First();
            // This check only logs and never changes the returned template.
            if (mostTiles == 1 && code.Length >= 8 && code.Substring(5).Contains("1"))
                Plugin.Log.LogInfo($"TrackBuilder: this track only has '{code}' without borders");
            return template;
        }

        internal static void SetUpTile(LevelTileObject tile, string idKey)
        {
            // The same key always hashes to the same GUID, so rebuilding a route yields identical
            // tile ids.
            tile.id = new SerializableGuid(HashGuid(idKey));
            Unbatch(tile);
        }

        /// <summary>
        /// switch the tile to its non-batched mesh with a fresh renderer, then refresh the
        /// tile's surface info and renderers
        /// </summary>
        private static void Unbatch(LevelTileObject tile)
        {
            var go = tile.gameObject;
            var filter = go.GetComponent<MeshFilter>();
            var renderer = go.GetComponent<MeshRenderer>();
            // The swap runs only when the tile has a mesh filter, a mesh renderer and a
            // non-batched mesh. Shared materials are captured before the old renderer is
            // destroyed. DestroyImmediate removes it at once, so the new MeshRenderer can be added
            // to the same object in the same call.
            if (filter && renderer && tile.nonBatchedMesh)
            {
                var materials = renderer.sharedMaterials;
                UObj.DestroyImmediate(renderer);
                filter.sharedMesh = tile.nonBatchedMesh;
                var own = go.AddComponent<MeshRenderer>();
                own.materials = materials;
                own.renderingLayerMask = 3;
            }
            // The tile's SurfaceInfo and Renderers properties are refreshed even when no mesh swap
            // happened, so they point at the object's current components.
            var traverse = Traverse.Create(tile);
            traverse.Property("SurfaceInfo").SetValue(go.GetComponent<SurfaceInfo>());
            traverse.Property("Renderers").SetValue(go.GetComponents<MeshRenderer>());
        }

        /// <summary>
        /// a copy of the template stripped down to its mesh colliders, all on the given layer
        /// </summary>
        private static GameObject CollisionCopy(GameObject template, Vector3 position, Quaternion rotation,
            int layer, string name)
        {
            var clone = UObj.Instantiate(template);
            clone.name = name + "_Collision";
            clone.transform.SetPositionAndRotation(position, rotation);
            // Every component except Transform and MeshCollider is removed from the copy and all
            // its children, and each child is moved to the given layer before activation.
            foreach (var c in clone.GetComponentsInChildren<Component>(true))
                if (!(c is Transform) && !(c is MeshCollider))
                    UObj.DestroyImmediate(c);
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            clone.SetActive(true);
            return clone;
        }

        /// <summary>the road surface on the root tile, the border surface on the others</summary>
        private static void Paint(GameObject clone, LevelTileObject[] tiles, string road, string borders)
        {
            foreach (var tile in tiles)
            {
                // A road or border name that is empty, or that Surfaces.Find does not resolve,
                // leaves that tile's surface as cloned.
                var name = tile.gameObject == clone ? road : borders;
                if (string.IsNullOrEmpty(name)) continue;
                var surface = Surfaces.Find(name);
                if (surface) SwapSurfaceLocal.Invoke(tile, surface, false);
            }
        }

        internal static Guid HashGuid(string key)
        {
            using var md5 = MD5.Create();
            // MD5 yields 16 bytes, exactly the length the Guid byte constructor takes. The fixed
            // prefix keeps these ids apart from GUIDs hashed from the bare key.
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("LanleVo.MoreMaps/" + key)));
        }
    }
}
