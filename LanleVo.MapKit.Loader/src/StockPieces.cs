using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Game;
using Game.Levels;
using HarmonyLib;
using LanleVo.MapKit.SDK;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utils;
using World;
using WorldSurface = World.Surface;

namespace LanleVo.MapKit.Loader;

// Stock pieces: borrow a course's art from the stock levels instead of shipping it.
// Each piece is copied once from its home level's scene, cached in a hidden library,
// and instanced per map at scale 100.
internal static class StockPieces
{
    private const float StockScale = 100f;

    private static readonly Quaternion StockTurn = Quaternion.Euler(270f, 0f, 0f);

    // Donated pieces by "scene|piece"; a null value means the host has no such piece.
    private static readonly Dictionary<string, GameObject> Donated =
        new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

    private static GameObject _library;

    /// <summary>
    /// The surfaces are part of the key, so one piece asked for in two surface pairs is donated
    /// twice.
    /// </summary>
    private static string Key(string scene, KitStockPiece m) => scene + "|" + m.piece + "|" + m.surface + "|" + m.borderSurface;

    // Donated pieces are cached for a whole session, so a new map whose stock pieces
    // are all still here must not stall on a stock-scene load for nothing.
    public static Dictionary<string, List<KitStockPiece>> MissingDonors(KitMapEntry map)
    {
        var donors = new Dictionary<string, List<KitStockPiece>>(StringComparer.OrdinalIgnoreCase);
        // Only donor scenes with at least one uncached piece are returned; an empty result means
        // Harvest need not load anything.
        if (map == null || map.Prefab == null) return donors;
        foreach (var m in map.Prefab.GetComponentsInChildren<KitStockPiece>(true))
        {
            var scene = DonorScene(map, m.fromLevel);
            // Pieces from the host scene, or with no usable home level, are found in the host
            // roots at build time instead.
            if (scene == null || Donated.ContainsKey(Key(scene, m))) continue;
            if (!donors.TryGetValue(scene, out var list))
                donors[scene] = list = new List<KitStockPiece>();
            list.Add(m);
        }

        return donors;
    }

    // Pieces that name their home level come from that level's scene; otherwise,
    // or when it is the host's own scene, they come from the host level.
    private static string DonorScene(KitMapEntry map, string level)
    {
        // A null result means "use the host level", not "fail".
        if (string.IsNullOrEmpty(level) || LevelManager.instance == null) return null;
        var home = LevelRegistry.FindStockLevel(LevelManager.instance.levels, level);
        if (home == null)
        {
            LoaderPlugin.Log.LogWarning($"{map}: stock level '{level}' not found; its pieces come from the host level.");
            return null;
        }

        return string.Equals(home.sceneName, map.HostSceneName, StringComparison.OrdinalIgnoreCase) ? null : home.sceneName;
    }

    public static IEnumerator Harvest(Dictionary<string, List<KitStockPiece>> donors)
    {
        // The library is inactive and survives scene loads, so the cached copies stay hidden and
        // alive for the session.
        if (_library == null)
        {
            _library = new GameObject("MapKit stock pieces");
            _library.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_library);
        }

        foreach (var donor in donors)
        {
            LoaderPlugin.Log.LogInfo($"Stock pieces: loading {donor.Key} for {string.Join(", ", donor.Value.Select(m => m.piece).Distinct())}.");
            // Each donor scene replaces the active scene in turn; the host scene has to be loaded
            // again afterwards.
            var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(donor.Key);
            while (!op.isDone)
                yield return null;

            // Roots are read from the active scene, which is the donor just loaded.
            var roots = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
            foreach (var m in donor.Value)
            {
                var key = Key(donor.Key, m);
                if (Donated.ContainsKey(key)) continue;
                var go = FindTemplate(roots, m);
                if (go == null)
                {
                    LoaderPlugin.Log.LogError($"Stock pieces: {donor.Key} has no '{m.piece}'.");
                    // A failed lookup is cached as null, so MissingDonors will not ask for that
                    // scene again for this piece.
                    Donated[key] = null;
                    continue;
                }

                var copy = UnityEngine.Object.Instantiate(go, _library.transform);
                // Instantiate adds "(Clone)"; FindTemplate and Deep match on names, so the
                // original name is kept.
                copy.name = go.name;
                Donated[key] = copy;
            }
        }
    }

    public static Bounds Build(KitMapEntry map, GameObject mapGo, LevelDefinition def,
        GameObject[] hostRoots, out int count)
    {
        count = 0;
        var bounds = default(Bounds);
        var any = false;
        var markers = mapGo.GetComponentsInChildren<KitStockPiece>(true);
        if (markers.Length == 0) return bounds;
        var layer = LayerMask.NameToLayer("RoadCombined");
        // If the named layer is absent, the fixed layer number is used.
        if (layer < 0) layer = MapBuilder.RoadCombinedFallbackLayer;
        var hostCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        var missing = 0;
        foreach (var m in markers)
        {
            GameObject go;
            var donor = DonorScene(map, m.fromLevel);
            if (donor != null)
                Donated.TryGetValue(Key(donor, m), out go);
            else
            {
                // Host pieces are keyed with an empty scene and cached only for this build,
                // because the host roots change on every load.
                var ownKey = Key("", m);
                if (!hostCache.TryGetValue(ownKey, out go))
                    hostCache[ownKey] = go = FindTemplate(hostRoots, m);
            }

            if (go == null)
            {
                // Only the first ten missing pieces are logged one by one.
                if (missing++ < 10)
                    LoaderPlugin.Log.LogError($"{map}: no stock piece '{m.piece}' in {donor ?? "the host level"}.");
                continue;
            }

            // A piece is placed twice: one copy is drawn and registered as tiles, the other keeps
            // only the colliders.
            var copy = Place(go, m.transform);
            foreach (var part in (m.withoutParts ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = Deep(copy.transform, part.Trim());
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }

            var tiles = copy.GetComponentsInChildren<LevelTileObject>(true);
            for (var ti = 0; ti < tiles.Length; ti++)
            {
                var tile = tiles[ti];
                // Tile ids come from the marker's path or tileGuid plus the tile index, so they
                // stay the same across loads of the same map.
                var source = string.IsNullOrEmpty(m.tileGuid) ? MapBuilder.PathOf(m.transform) : m.tileGuid;
                tile.id = new SerializableGuid(MapBuilder.StableGuid($"{map.Id}/stock/{source}/{ti}"));
                Unbatch(tile);
                // Only the piece's root tile takes the road surface; nested tiles, and every tile
                // of a Border piece, take the border surface.
                var onRoad = ReferenceEquals(tile.gameObject, copy) && !IsBorderTile(m.piece);
                Repaint(tile, onRoad ? m.surface : m.borderSurface);
                var mf = tile.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    var b = MapBuilder.TransformBounds(mf.sharedMesh.bounds, tile.transform.localToWorldMatrix);
                    // The first bounds replace the default, so the result does not enclose the
                    // world origin.
                    if (any) bounds.Encapsulate(b); else { bounds = b; any = true; }
                }
            }

            def.tiles.AddRange(tiles);

            // A piece that names its season is a road.
            if (!string.IsNullOrEmpty(m.season))
            {
                var road = copy.AddComponent<KitRoad>();
                road.kind = KitRoadKind.Road;
                road.surface = m.surface;
                road.season = m.season;
            }

            var combined = Place(go, m.transform);
            combined.name = go.name + "_RoadCombined";
            foreach (var part in (m.withoutParts ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = Deep(combined.transform, part.Trim());
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }

            KeepCollidersOnly(combined, layer);

            // Both copies were placed inactive and are switched on only after they are trimmed and
            // repainted.
            copy.SetActive(true);
            combined.SetActive(true);
            count++;
        }

        if (missing > 0)
            LoaderPlugin.Log.LogError($"{map}: {missing} stock piece(s) missing; they are left out.");
        return bounds;
    }

    // The copy sits on its marker, turned into the map's frame and scaled up.
    private static GameObject Place(GameObject template, Transform marker)
    {
        // Parented to the marker with no world position kept, so the local values below are
        // relative to the marker.
        var copy = UnityEngine.Object.Instantiate(template, marker, false);
        copy.SetActive(false);
        copy.name = template.name;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = StockTurn;
        copy.transform.localScale = Vector3.one * StockScale;
        return copy;
    }

    // Only root pieces count, not tiles nested under another tile.
    // Of the matching root pieces one in the wanted surfaces wins, then the one with
    // the most tiles, then the one nearest the origin by position.
    private static GameObject FindTemplate(GameObject[] roots, KitStockPiece m)
    {
        var candidates = new List<GameObject>();
        foreach (var root in roots)
        {
            if (root == null) continue;
            foreach (var tile in root.GetComponentsInChildren<LevelTileObject>(true))
            {
                var go = tile.gameObject;
                if (!string.Equals(go.name, m.piece, StringComparison.OrdinalIgnoreCase)) continue;
                // A road grouped under another road is dressing belonging to that asset,
                // not a piece of its own; borrowing it copies that asset's other roads.
                var up = go.transform.parent;
                // Checked from the parent up, since GetComponentInParent would also find the
                // piece's own LevelTileObject.
                if (up != null && up.GetComponentInParent<LevelTileObject>(true) != null) continue;
                // Pieces under the start or finish line are left out.
                if (go.GetComponentInParent<StartLine>(true) != null || go.GetComponentInParent<FinishLine>(true) != null) continue;
                candidates.Add(go);
            }
        }

        if (candidates.Count == 0) return null;
        // Ties are broken by position, so the same template is chosen on every load.
        return candidates
            .OrderByDescending(go => SurfaceMatches(go, m.surface, road: true) && SurfaceMatches(go, m.borderSurface, road: false))
            .ThenByDescending(go => go.GetComponentsInChildren<LevelTileObject>(true).Length)
            .ThenBy(go => go.transform.position.x)
            .ThenBy(go => go.transform.position.y)
            .ThenBy(go => go.transform.position.z)
            .First();
    }

    private static bool SurfaceMatches(GameObject piece, string wanted, bool road)
    {
        // No surface asked for matches any piece.
        if (string.IsNullOrEmpty(wanted)) return true;
        foreach (var info in piece.GetComponentsInChildren<SurfaceInfo>(true))
            if (ReferenceEquals(info.gameObject, piece) == road &&
                (info.surface == null || info.surface.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0))
                return false;

        return true;
    }

    // The stock corridor batches its tiles into shared meshes: restore each tile's
    // own mesh under a fresh renderer with the same materials.
    private static void Unbatch(LevelTileObject tile)
    {
        var go = tile.gameObject;
        var mf = go.GetComponent<MeshFilter>();
        var mr = go.GetComponent<MeshRenderer>();
        if (mf != null && mr != null && tile.nonBatchedMesh != null)
        {
            // Materials are read before the renderer is destroyed, since the new renderer needs
            // them.
            var mats = mr.sharedMaterials;
            UnityEngine.Object.DestroyImmediate(mr);
            mf.sharedMesh = tile.nonBatchedMesh;
            var drawn = go.AddComponent<MeshRenderer>();
            drawn.materials = mats;
            drawn.renderingLayerMask = 3;
        }

        // Point the tile's SurfaceInfo and Renderers at the piece's own components.
        var node = Traverse.Create(tile);
        // The tile's cached SurfaceInfo and Renderers are set again, because the renderer was
        // replaced.
        node.Property("SurfaceInfo").SetValue(go.GetComponent<SurfaceInfo>());
        node.Property("Renderers").SetValue(go.GetComponents<MeshRenderer>());
    }

    // Swaps the tile to the named surface unless it already wears it.
    private static void Repaint(LevelTileObject tile, string surfaceName)
    {
        if (string.IsNullOrEmpty(surfaceName)) return;
        var current = tile.GetComponent<SurfaceInfo>();
        // Matches on part of the name, in line with SurfaceMatches.
        if (current != null && current.surface != null && current.surface.name.IndexOf(surfaceName, StringComparison.OrdinalIgnoreCase) >= 0)
            return;
        var surface = MapBuilder.FindSurface(surfaceName);
        if (surface == null || surface.effects == null || surface.effects.material == null)
        {
            LoaderPlugin.Log.LogWarning($"Stock pieces: unknown surface '{surfaceName}'.");
            return;
        }

        SwapSurfaceLocal(tile, surface, false);
    }

    // Colliders only: no LevelTileObject survives, so the level registers
    // none of these tiles.
    private static void KeepCollidersOnly(GameObject copy, int layer)
    {
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
        {
            var comps = t.GetComponents<Component>();
            // Removed in reverse, so later components that depend on earlier ones are destroyed
            // first.
            for (var i = comps.Length - 1; i >= 0; i--)
                if (!(comps[i] is Transform) && !(comps[i] is MeshCollider))
                    UnityEngine.Object.DestroyImmediate(comps[i]);

            t.gameObject.layer = layer;
        }
    }

    /// <summary>
    /// Bound once when the class is first used, to a non-public LevelManager method looked up by
    /// name.
    /// </summary>
    internal static readonly Action<LevelTileObject, WorldSurface, bool> SwapSurfaceLocal =
        AccessTools.MethodDelegate<Action<LevelTileObject, WorldSurface, bool>>(
            AccessTools.Method(typeof(LevelManager), "SwapSurfaceLocal"));

    internal static bool IsBorderTile(string piece) =>
        piece != null && piece.StartsWith("Border", StringComparison.OrdinalIgnoreCase);

    private static Transform Deep(Transform parent, string name)
    {
        foreach (var t in parent.GetComponentsInChildren<Transform>(true))
            if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }
}
