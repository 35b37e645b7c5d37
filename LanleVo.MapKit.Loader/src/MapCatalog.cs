/*
 * Finds map folders by their manifest and parses each into a KitMapEntry, then loads each map's
 * AssetBundle and counts its tiles. The static Maps list is the shared record of usable maps.
 * Discover must run before LoadBundles, because LoadBundles walks the entries Discover added and
 * drops any whose bundle or prefab fails. Entries whose Level has been set are later matched by
 * FromLevel and IsCustomLevelName. An optional OBJ preview is turned into a Unity mesh during
 * discovery, with one submesh per named group.
 */
using BepInEx;
using Game.Levels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using LanleVo.MapKit.SDK;
using Newtonsoft.Json.Linq;

namespace LanleVo.MapKit.Loader
{
    internal static class MapCatalog
    {
        public const string ManifestName = "mapkit.json";
        public static readonly List<KitMapEntry> Maps = new List<KitMapEntry>();

        // Map folders live anywhere under CustomMaps or the plugins folder, so
        // map authors ship a folder and users drop it in.
        public static void Discover()
        {
            // Ids compare case-insensitively, so "Canyon" and "canyon" collide. Roots are scanned
            // in order, so a map under CustomMaps wins over one with the same id under the plugins
            // folder, and the later one is skipped with a warning.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] roots = { Path.Combine(Paths.BepInExRootPath, "CustomMaps"), Paths.PluginPath };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var manifest in Directory.GetFiles(root, ManifestName, SearchOption.AllDirectories))
                {
                    // A manifest that can't be read or parsed is logged and skipped, so one broken
                    // map does not stop the rest of the scan.
                    try
                    {
                        var entry = Load(manifest);
                        // Load has already logged its own error when it returns null.
                        if (entry == null) continue;
                        if (!seen.Add(entry.Id))
                        {
                            LoaderPlugin.Log.LogWarning("Skipping duplicate map '" + entry.Id + "' in " + entry.Folder + ".");

                            continue;
                        }
                        Maps.Add(entry);
                        LoaderPlugin.Log.LogInfo("Found map " + entry + ".");
                    }
                    catch (Exception e)
                    {
                        LoaderPlugin.Log.LogError("Could not load map from " + manifest + ": " + e.Message);
                    }
                }
            }
        }

        private static KitMapEntry Load(string manifestPath)
        {
            var folder = Path.GetDirectoryName(manifestPath);
            var json = JObject.Parse(File.ReadAllText(manifestPath));
            var entry = new KitMapEntry { Folder = folder, Id = (string)json["id"], Name = (string)json["name"] };
            entry.Host = (string)json["host"] ?? "";
            // A missing difficulty falls back to 1, the same as the field default, and a missing
            // isReversible means false.
            entry.Difficulty = (int?)json["difficulty"] ?? 1;
            entry.Reversible = (bool?)json["isReversible"] ?? false;
            // Resolve gives null both when the key is absent and when the named file does not
            // exist, so these fields hold either an existing path or null.
            entry.ThumbnailFile = Resolve(folder, (string)json["thumbnail"]);
            entry.PreviewFile = Resolve(folder, (string)json["preview"]);
            entry.PreviewModelFile = Resolve(folder, (string)json["previewModel"]);
            if (string.IsNullOrEmpty(entry.Id) || string.IsNullOrEmpty(entry.Name))
            {
                LoaderPlugin.Log.LogError(manifestPath + ": 'id' and 'name' are required.");
                return null;
            }
            // Maps are bundles; the manifest names which one to load.
            entry.BundlePath = Resolve(folder, (string)json["bundle"]);
            if (entry.BundlePath == null)
            {
                LoaderPlugin.Log.LogError(entry + ": bundle not found.");
                return null;
            }
            // The preview mesh is built during discovery, and PreviewGroups is filled in submesh
            // order at the same time.
            if (entry.PreviewModelFile != null) entry.PreviewMesh = LoadPreviewModel(entry.PreviewModelFile, entry.PreviewGroups);
            return entry;
        }

        // Load the scene content off disk. Each map gets its own AssetBundle,
        // kept resident so its prefab can be instantiated later.
        public static IEnumerator LoadBundles()
        {
            // The loop iterates a copy because failed maps are removed from Maps inside it, and
            // changing a List while enumerating it throws.
            foreach (var map in Maps.ToArray())
            {
                var create = AssetBundle.LoadFromFileAsync(map.BundlePath);
                yield return create;
                var bundle = create.assetBundle;
                if (bundle == null)
                {
                    LoaderPlugin.Log.LogError(map + ": " + Path.GetFileName(map.BundlePath) +
                        " is not a valid bundle (built with Unity 2022.3?).");
                    Maps.Remove(map);
                    continue;
                }
                var assets = bundle.LoadAllAssetsAsync<GameObject>();
                yield return assets;
                foreach (var asset in assets.allAssets)
                {
                    var go = asset as GameObject;
                    // Only the first GameObject carrying a KitMap becomes the prefab, and any
                    // others in the bundle are ignored.
                    if (go != null && go.GetComponent<KitMap>() != null) { map.Prefab = go; break; }
                }
                if (map.Prefab == null)
                {
                    LoaderPlugin.Log.LogError(map + ": the bundle has no prefab with a KitMap component.");
                    // A rejected bundle is unloaded together with its loaded assets. Bundles that
                    // succeed stay loaded, so Prefab remains usable.
                    bundle.Unload(true);
                    Maps.Remove(map);
                    continue;
                }
                var content = map.Prefab.GetComponent<KitMap>();
                map.Seasonal = content.seasonalBiomes;
                foreach (var road in map.Prefab.GetComponentsInChildren<KitRoad>(true))
                {
                    // Road and Border pieces both count as tiles. Border pieces named "Wall…" or
                    // "Roof…" are not counted as border tiles. For example, 10 roads plus 4
                    // borders, one of them named "Wall1", gives TileCount 14 and BorderTiles 3.
                    if (road.kind == KitRoadKind.Road || road.kind == KitRoadKind.Border) map.TileCount++;
                    if (road.kind == KitRoadKind.Border && !road.name.StartsWith("Wall") &&
                        !road.name.StartsWith("Roof")) map.BorderTiles++;
                    if (road.kind == KitRoadKind.Road)
                    {
                        // A road with no surface is grouped under the empty-string key.
                        var surface = road.surface ?? "";
                        // A surface's first sighting appends it to SurfaceOrder; a miss leaves
                        // count at 0, so the count starts at 1.
                        if (!map.RoadTiles.TryGetValue(surface, out var count))
                            map.SurfaceOrder.Add(surface);
                        map.RoadTiles[surface] = count + 1;
                    }
                }
                // This count of stock pieces is only used in the log line below.
                int authored = 0;
                foreach (var sp in map.Prefab.GetComponentsInChildren<KitStockPiece>(true))
                {
                    authored++;
                    // A border stock piece adds one tile to both totals and no surface entry. Any
                    // other stock piece is playable and is counted per surface, like a road.
                    if (StockPieces.IsBorderTile(sp.piece))
                    {
                        map.TileCount++;
                        map.BorderTiles++;
                    }
                    else
                    {
                        // The playable tile plus the border tiles it pulls in.
                        int ringTiles = StockBorders(sp);
                        map.TileCount += 1 + ringTiles;
                        map.BorderTiles += ringTiles;
                        var surface = sp.surface ?? "";
                        if (!map.RoadTiles.TryGetValue(surface, out var count))
                            map.SurfaceOrder.Add(surface);
                        map.RoadTiles[surface] = count + 1;
                    }
                }
                LoaderPlugin.Log.LogInfo("Loaded " + map + ": " + map.TileCount + " tiles" +
                    (authored > 0 ? " (" + authored + " stock pieces)" : "") + ".");
            }
        }

        // Border tiles a stock piece pulls in: one per digit after the 'B' in
        // its name, less the parts it leaves out.
        private static int StockBorders(KitStockPiece piece)
        {
            var name = piece.piece ?? "";
            // Only the first 'B' counts. Each digit from 1 to 9 after it is one side, and '0' or
            // letters add nothing. For example, "XB12" with withoutParts "a" gives 2 sides less 1
            // withheld, so it returns 1. With withoutParts "a,,b,c" it returns 0, because the
            // empty entry is dropped and the negative result is clamped.
            int bIndex = name.IndexOf('B');
            int sides = 0;
            if (bIndex >= 0)
            {
                var borders = name.Substring(bIndex + 1);
                for (int c = 0; c < borders.Length; c++)
                    if (borders[c] >= '1' && borders[c] <= '9') sides++;
            }
            int withheld = (piece.withoutParts ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
            return Math.Max(0, sides - withheld);
        }

        // The map registered as this level, if any.
        public static KitMapEntry FromLevel(Level level)
        {
            if (level == null) return null;
            // Levels are compared by reference, and the first map holding that Level is returned.
            foreach (var map in Maps) if (map.Level == level) return map;
            return null;
        }

        // True for a level registered by this plugin.
        public static bool IsCustomLevelName(string name)
        {
            foreach (var map in Maps)
                if (map.Level != null && string.Equals(map.Level.name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string Resolve(string folder, string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            var full = Path.Combine(folder, file);
            return File.Exists(full) ? full : null;
        }

        // Minimal OBJ reader for the builder's preview geometry: vertices, one
        // submesh per group, triangles. Groups map to materials in order.
        private static Mesh LoadPreviewModel(string path, List<string> groupNames)
        {
            var vertices = new List<Vector3>();
            // Starts with one group named "road", so faces that appear before any "g" line go into
            // it.
            var groups = new List<List<int>> { new List<int>() };
            groupNames.Clear();
            groupNames.Add("road");
            var invariant = CultureInfo.InvariantCulture;
            foreach (var line in File.ReadLines(path))
            {
                if (line.StartsWith("v "))
                {
                    // Coordinates are parsed with the invariant culture, so "1.5" reads the same
                    // whatever the system locale.
                    var p = line.Split(' ');
                    vertices.Add(new Vector3(
                        float.Parse(p[1], invariant), float.Parse(p[2], invariant), float.Parse(p[3], invariant)));
                }
                else if (line.StartsWith("f "))
                {
                    var p = line.Split(' ');
                    var list = groups[groups.Count - 1];
                    // OBJ indices start at 1, hence the -1. Only the first three indices of a face
                    // are read, so every face is taken as a triangle.
                    for (int i = 1; i <= 3; i++) list.Add(int.Parse(p[i], invariant) - 1);
                }
                else if (line.StartsWith("g "))
                {
                    // A "g" line seen while the current group is still empty renames that group
                    // instead of adding an empty submesh. So a file opening with "g terrain"
                    // renames "road", and "g a", faces, "g b", faces yields the groups a and b.
                    if (groups[groups.Count - 1].Count > 0)
                    {
                        groups.Add(new List<int>());
                        groupNames.Add(line.Substring(2).Trim());
                    }
                    else groupNames[groupNames.Count - 1] = line.Substring(2).Trim();
                }
            }
            var mesh = new Mesh { name = Path.GetFileName(Path.GetDirectoryName(path)) + "_Preview", indexFormat = IndexFormat.UInt32 };  // 32-bit indices: a preview mesh may pass the 16-bit ceiling of 65,535 vertices.
            mesh.SetVertices(vertices);
            mesh.subMeshCount = groups.Count;
            // Submesh g lines up with groupNames[g], which is how groups are matched to materials
            // in order.
            for (int g = 0; g < groups.Count; g++) mesh.SetTriangles(groups[g], g);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // This keeps Resources.UnloadUnusedAssets from freeing the mesh while nothing in a
            // scene references it.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }
    }
}
