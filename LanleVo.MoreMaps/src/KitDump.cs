/*
 * Writes a JSON snapshot of the currently loaded level scene, plus a short log summary. Run reads
 * the level definition's start, finish, fog, lighting, obstacle and checkpoint data, then looks up
 * the scene's player spawner, obstacle-zone definition and gravity planes. It merges the
 * registered tiles with every tile object found in the scene and builds one record per tile
 * through Tile. Tile also fills a shared dictionary with one MeshInfo entry per mesh name. Pose,
 * Box, V and R turn Unity transforms, bounds and vectors into JSON, rounding each number to three
 * decimals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Game;
using Game.Levels;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obstacles;
using UnityEngine;
using Utils.Networking;
using World;

// Forensics for a level that ships as a Unity scene: the reference
// pieces' world-space poses, geometry extents, spawn/checkpoint/finish data
// and rendered sizes, so a generated level can match them.
namespace LanleVo.MoreMaps
{
    internal static class KitDump
    {
        /// <summary>
        /// Case-insensitive, and the match may sit anywhere in the name, so "floor_r012b003 (1)"
        /// still matches.
        /// </summary>
        private static readonly Regex TileName = new Regex("R([0-9]{3})B([0-9]{3})", RegexOptions.IgnoreCase);

        /// <summary>
        /// Rebuilds the code with uppercase R and B from the first match, so "floor_r012b003 (1)"
        /// gives "R012B003". A name without a match gives null, and a null name is treated as
        /// empty, which also gives null.
        /// </summary>
        internal static string Code(string name)
        {
            var m = TileName.Match(name ?? "");
            return m.Success ? "R" + m.Groups[1].Value + "B" + m.Groups[2].Value : null;
        }

        internal static void Run(LevelDefinition def, string label)
        {
            var scene = def.gameObject.scene.name;
            var root = new JObject { ["scene"] = scene, ["label"] = label };
            // Each optional reference is tested with Unity's bool conversion, so destroyed objects
            // count as absent. A missing piece becomes null in the JSON and does not throw.
            root["levelDefinition"] = new JObject
            {
                ["startLine"] = Pose(def.startLine ? def.startLine.transform : null),
                ["startLineFinishOffset"] = Pose(def.startLine ? def.startLine.finishLineRootOffset : null),
                ["finishLine"] = Pose(def.finishLine ? def.finishLine.transform : null),
                ["finishLineStartOffset"] = Pose(def.finishLine ? def.finishLine.startLineRootOffset : null),
                ["finishSnapshot"] = Pose(def.finishLine ? def.finishLine.snapShotPos : null),
                ["finishColliders"] = def.finishLine ? Colliders(def.finishLine.gameObject) : null,
                ["startLineChildren"] = def.startLine ? Children(def.startLine.transform) : null,
                ["finishLineChildren"] = def.finishLine ? Children(def.finishLine.transform) : null,
                ["endGamePlatform"] = Pose(def.endGamePlatform ? def.endGamePlatform.transform : null),
                ["environmentVisualRoot"] = Pose(def.environmentVisualRoot),
                ["fogPlane"] = Pose(def.fogPlane ? def.fogPlane.transform : null),
                ["fogPlaneBounds"] = def.fogPlane ? Box(def.fogPlane.bounds) : null,
                ["levelLighting"] = Pose(def.levelLighting ? def.levelLighting.transform : null),
                ["environmentBiomes"] = def.environmentBiomes?.Count ?? 0,
                ["reflectionProbes"] = def.reflectionProbes?.Count ?? 0,
                ["inSceneObstacles"] = new JArray(
                    (def.inSceneObstacles ?? new List<Obstacle>()).Where(o => o).Select(o => new JObject
                    {
                        ["name"] = o.name,
                        ["pose"] = Pose(o.transform),
                    })),
                ["checkpoints"] = new JArray(
                    (def.checkpoints ?? new List<CheckPoint>()).Where(c => c).Select(c => new JObject
                    {
                        ["name"] = c.name,
                        ["path"] = Path(c.transform),
                        ["index"] = c.index,
                        ["pose"] = Pose(c.transform),
                        ["colliders"] = Colliders(c.gameObject),
                        ["gates"] = c.splitScreenGates ? Path(c.splitScreenGates.transform) : null,
                    })),
                ["tileCount"] = def.tiles?.Count ?? 0,
            };
            {
                // Only the first spawner found is reported. The JSON has no "spawner" key when the
                // scene has none.
                var sp = (RandomPositionPlayerSpawner)UnityEngine.Object.FindObjectOfType(typeof(RandomPositionPlayerSpawner));
                if (sp)
                {
                    // spawnPositions is read through Harmony's Traverse reflection helper. A null
                    // list is treated as empty, and a missing transform in it becomes null in both
                    // arrays.
                    var spawns = Traverse.Create(sp).Field("spawnPositions").GetValue<List<Transform>>();
                    root["spawner"] = new JObject
                    {
                        ["pose"] = Pose(sp.transform),
                        ["path"] = Path(sp.transform),
                        ["spawns"] = new JArray((spawns ?? new List<Transform>()).Select(t => (JToken)Pose(t))),
                        ["spawnPaths"] = new JArray((spawns ?? new List<Transform>()).Select(t => t ? Path(t) : null)),
                        ["timeTrial"] = Pose(sp.timeTrialSpawn),
                    };
                }
            }
            // Forbidden obstacle zones.
            {
                // The "forbiddenZones" key is only written when an ObstacleLevelDefinition exists
                // in the scene.
                var od = UnityEngine.Object.FindObjectOfType<ObstacleLevelDefinition>();
                if (od)
                {
                    root["forbiddenZones"] = new JArray(
                        (od.forbiddenObstacleZones ?? new BoxCollider[0]).Where(b => b).Select(b => new JObject
                        {
                            ["path"] = Path(b.transform),
                            ["pose"] = Pose(b.transform),
                            ["bounds"] = Box(b.bounds),
                        }));
                }
            }
            // Every gravity plane: pose and gravity.
            root["gravityPlanes"] = new JArray(
                UnityEngine.Object.FindObjectsOfType<GravityShapeInfinitePlane>().Select(g => new JObject
                {
                    ["path"] = Path(g.transform),
                    ["pose"] = Pose(g.transform),
                    ["gravity"] = g.gravity,
                }));
            // The list starts with the registered tiles in definition order. Any other tile in the
            // scene is appended after them, including those on inactive objects because of the
            // true argument. Duplicates already inside def.tiles are kept.
            var seen = new List<LevelTileObject>(def.tiles ?? new List<LevelTileObject>());
            var all = UnityEngine.Object.FindObjectsOfType<LevelTileObject>(true);
            foreach (var t in all)
                if (!seen.Contains(t))
                    seen.Add(t);
            var tiles = new JArray();
            var meshes = new Dictionary<string, JObject>();
            // Destroyed or null entries are skipped here, so tiles.Count can be lower than
            // seen.Count.
            foreach (var t in seen.Where(t => t))
                tiles.Add(Tile(t, def, meshes));
            root["tiles"] = tiles;
            // There is one entry per mesh name. The first tile that uses a name decides its data.
            root["meshes"] = new JObject(meshes.Select(kv => new JProperty(kv.Key, kv.Value)));
            // Node is called with depth 2, so roots, their children and their grandchildren are
            // expanded. Deeper objects only appear as counts.
            root["hierarchy"] = new JArray(
                def.gameObject.scene.GetRootGameObjects().Select(g => Node(g.transform, 2)));

            // The file is named after the scene, so running again on the same scene overwrites the
            // earlier dump.
            var pathOut = System.IO.Path.Combine(Plugin.Dir, "kit-" + scene + ".json");
            File.WriteAllText(pathOut, root.ToString(Formatting.Indented));
            Plugin.Log.LogInfo(
                $"KitDump: {scene} ({label}): {seen.Count} tiles ({(def.tiles?.Count ?? 0)} registered), {(def.checkpoints?.Count ?? 0)} checkpoints, wrote {pathOut}");

            // Mesh sizes per tile code, in code order.
            foreach (var grp in seen.Where(t => t).GroupBy(t => Code(t.name) ?? "(no code)").OrderBy(g => g.Key))
            {
                // The first tile's mesh stands for its whole group. The size logged is the mesh's
                // own bounds, without the transform's scale.
                var mesh = MeshOf(grp.First());
                Plugin.Log.LogInfo(
                    $"KitDump:   {grp.Key} x{grp.Count()} mesh={mesh?.name} size={(mesh ? $"{mesh.bounds.size:F2}" : "-")}");
            }
            Plugin.Log.LogInfo($"KitDump:   start={Fmt(def.startLine?.transform)} finish={Fmt(def.finishLine?.transform)} " +
                               $"fogY={(def.fogPlane ? def.fogPlane.transform.position.y.ToString("F2") : "-")}");
        }

        /// <summary>
        /// Prefers the tile's nonBatchedMesh and falls back to the MeshFilter's shared mesh.
        /// Returns null if neither is present.
        /// </summary>
        internal static Mesh MeshOf(LevelTileObject t)
        {
            if (t.nonBatchedMesh)
                return t.nonBatchedMesh;
            var f = t.GetComponent<MeshFilter>();
            return f ? f.sharedMesh : null;
        }

        /// <summary>
        /// Builds one tile record and, as a side effect, adds the tile's mesh to the shared meshes
        /// dictionary the first time its name is seen.
        /// </summary>
        private static JObject Tile(LevelTileObject t, LevelDefinition def, Dictionary<string, JObject> meshes)
        {
            var f = t.GetComponent<MeshFilter>();
            var r = t.GetComponent<MeshRenderer>();
            var o = new JObject
            {
                ["name"] = t.name,
                ["code"] = Code(t.name),
            };
            o["id"] = t.id?.ToString();
            // Records whether the level definition lists this tile, as opposed to it only being
            // found by the scene search in Run.
            o["registered"] = def.tiles != null && def.tiles.Contains(t);
            // Uses activeInHierarchy, so a tile under an inactive parent reports false even when
            // it is active itself.
            o["active"] = t.gameObject.activeInHierarchy;
            o["static"] = t.gameObject.isStatic;
            o["layer"] = LayerMask.LayerToName(t.gameObject.layer);
            o["path"] = Path(t.transform);
            o["pose"] = Pose(t.transform);
            o["filterMesh"] = f && f.sharedMesh ? f.sharedMesh.name : null;
            o["nonBatchedMesh"] = t.nonBatchedMesh ? t.nonBatchedMesh.name : null;
            o["rendererBounds"] = r ? Box(r.bounds) : null;
            o["materials"] = r ? new JArray(r.sharedMaterials.Select(m => m ? m.name : null)) : null;
            // Writes one entry per SurfaceInfo component. The entry is null where no surface is
            // assigned.
            o["surfaces"] = new JArray(t.GetComponents<SurfaceInfo>().Select(s => s.surface ? s.surface.name : null));
            o["colliders"] = Colliders(t.gameObject);
            o["children"] = Children(t.transform);
            var mesh = MeshOf(t);
            // Meshes are keyed by name, so two different meshes that share a name keep only the
            // first one's data.
            if (mesh && !meshes.ContainsKey(mesh.name))
                meshes[mesh.name] = MeshInfo(mesh);
            return o;
        }

        /// <summary>
        /// Unreadable meshes stop after bounds, vertex count and the readable flag, because their
        /// vertices cannot be read from script.
        /// </summary>
        private static JObject MeshInfo(Mesh mesh)
        {
            var o = new JObject { ["bounds"] = Box(mesh.bounds), ["vertexCount"] = mesh.vertexCount, ["readable"] = mesh.isReadable };
            if (!mesh.isReadable)
                return o;
            // Vertex extents on each side face of the mesh bounds.
            var v = mesh.vertices;
            var b = mesh.bounds;
            var faces = new JObject();
            // Selects the vertices lying within 0.05 of one bounds face on the given axis. For
            // example, with bounds.min.x = -2, a vertex at x = -1.97 is selected and one at -1.94
            // is not. It reports how many were found, their range along the other horizontal axis
            // and their y range. A face with no vertices is left out.
            void Face(string name, Func<Vector3, float> axis, float value, Func<Vector3, float> across)
            {
                var sel = v.Where(p => Mathf.Abs(axis(p) - value) < 0.05f).ToArray();
                if (sel.Length == 0)
                    return;
                faces[name] = new JObject
                {
                    ["count"] = sel.Length,
                    ["across"] = new JArray(R(sel.Min(across)), R(sel.Max(across))),
                    ["y"] = new JArray(R(sel.Min(p => p.y)), R(sel.Max(p => p.y))),
                };
            }
            // Only the four side faces are measured. Top and bottom are not.
            Face("minX", p => p.x, b.min.x, p => p.z);
            Face("maxX", p => p.x, b.max.x, p => p.z);
            Face("minZ", p => p.z, b.min.z, p => p.x);
            Face("maxZ", p => p.z, b.max.z, p => p.x);
            o["faces"] = faces;
            return o;
        }

        /// <summary>
        /// Searches the object and every descendant, inactive ones included. "on" is "." for the
        /// object's own colliders and the child's name otherwise.
        /// </summary>
        private static JArray Colliders(GameObject go)
        {
            return new JArray(go.GetComponentsInChildren<Collider>(true).Select(c =>
            {
                var o = new JObject
                {
                    ["type"] = c.GetType().Name,
                    ["on"] = c.gameObject == go ? "." : c.name,
                    ["trigger"] = c.isTrigger,
                    ["enabled"] = c.enabled,
                    ["layer"] = LayerMask.LayerToName(c.gameObject.layer),
                    ["bounds"] = Box(c.bounds),
                };
                if (c is MeshCollider mc)
                    o["convex"] = mc.convex;
                if (c is BoxCollider bc)
                {
                    // These are local collider values, unlike "bounds" above, which is in world
                    // space.
                    o["center"] = V(bc.center);
                    o["size"] = V(bc.size);
                }
                return (JToken)o;
            }));
        }

        /// <summary>
        /// Covers direct children only, with local pose and euler angles. The x check leaves out
        /// components that Unity reports as null, and Transform is always excluded.
        /// </summary>
        private static JArray Children(Transform t)
        {
            var arr = new JArray();
            foreach (Transform c in t)
                arr.Add(new JObject
                {
                    ["name"] = c.name,
                    ["active"] = c.gameObject.activeSelf,
                    ["local"] = new JArray(V(c.localPosition), V(c.localEulerAngles)),
                    ["components"] = new JArray(
                        c.GetComponents<Component>().Where(x => x && !(x is Transform)).Select(x => x.GetType().Name)),
                });
            return arr;
        }

        /// <summary>
        /// Counts of renderers and tiles include this object and every descendant, inactive ones
        /// too. "kids" appears only while depth is above zero and there are children.
        /// </summary>
        private static JObject Node(Transform t, int depth)
        {
            var o = new JObject
            {
                ["name"] = t.name,
                ["active"] = t.gameObject.activeSelf,
                ["layer"] = LayerMask.LayerToName(t.gameObject.layer),
                ["pos"] = V(t.position),
                ["collider"] = t.GetComponent<Collider>() is Collider col ? Box(col.bounds) : null,
                ["mesh"] = t.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh ? mf.sharedMesh.name : null,
                ["children"] = t.childCount,
                ["renderers"] = t.GetComponentsInChildren<Renderer>(true).Length,
                ["tiles"] = t.GetComponentsInChildren<LevelTileObject>(true).Length,
                ["components"] = new JArray(
                    t.GetComponents<Component>().Where(x => x && !(x is Transform)).Select(x => x.GetType().Name)),
            };
            if (depth > 0 && t.childCount > 0)
            {
                var kids = new JArray();
                foreach (Transform k in t)
                    kids.Add(Node(k, depth - 1));
                o["kids"] = kids;
            }
            return o;
        }

        /// <summary>
        /// Walks up to the scene root and joins the names root first, giving a path like
        /// "Level/Tiles/R001B002". A null transform gives an empty string.
        /// </summary>
        internal static string Path(Transform t)
        {
            var parts = new List<string>();
            for (; t; t = t.parent)
                parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }
        /// <summary>
        /// Returns world position, world euler angles and lossy scale, or null for a missing or
        /// destroyed transform.
        /// </summary>
        private static JObject Pose(Transform t)
        {
            if (!t)
                return null;
            return new JObject { ["pos"] = V(t.position), ["rot"] = V(t.eulerAngles), ["scale"] = V(t.lossyScale) };
        }
        private static JObject Box(Bounds b)
        {
            return new JObject { ["center"] = V(b.center), ["size"] = V(b.size) };
        }
        private static JArray V(Vector3 v)
        {
            return new JArray(R(v.x), R(v.y), R(v.z));
        }
        /// <summary>
        /// Rounds to three decimals: 1.23456 becomes 1234.56, which rounds to 1235 and then becomes
        /// 1.235.
        /// </summary>
        private static float R(float f)
        {
            return Mathf.Round(f * 1000f) / 1000f;
        }
        /// <summary>
        /// Log formatting with one decimal for position and whole degrees for rotation. A missing
        /// transform gives "-".
        /// </summary>
        private static string Fmt(Transform t)
        {
            return t ? $"{t.position:F1} rot {t.eulerAngles:F0}" : "-";
        }
    }
}
