/*
 * Builds a pending map prefab into its host scene each time that scene loads, turning the map's
 * roads into the level's tiles in place of the host's own track. OnSceneLoaded matches the scene
 * to Pending and calls Build. Build reads the host track's materials, main surface and extent
 * before hiding it, and records the no-trap zones before the start and finish move. It sets up the
 * map under an inactive holder, wires roads, pads, gravity, anchors, scenery and the trails
 * camera, then releases it into the scene. TrackExtent, HostExtent and SameAsHost are left set by
 * the last build.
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
using UnityEngine;
using UnityEngine.SceneManagement;
using Utils;
using Obstacles;
using Utils.Networking;
using World;
using CameraUtils;
using Effects;
using LanleVo.MapKit.SDK;

namespace LanleVo.MapKit.Loader
{
    /// <summary>
    /// Builds the pending map into its host scene when that scene loads. The host's
    /// track is hidden and the map's roads become the level's tiles. The start, finish,
    /// podium, scenery and trails camera are moved onto the map.
    /// </summary>
    internal static class MapBuilder
    {
        /// <summary>The map to build on the next load of its host scene.</summary>
        public static KitMapEntry Pending;
        /// <summary>The map last built into the loaded scene.</summary>
        public static KitMapEntry BuiltFor;
        /// <summary>
        /// Layer given to road colliders and boost pads when no layer is named RoadCombined, since
        /// NameToLayer then returns -1.
        /// </summary>
        internal const int RoadCombinedFallbackLayer = 16;

        /// <summary>Builds the pending map when its host scene loads; a single load
        /// forgets the previous build.</summary>
        public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A single load replaces every loaded scene, so the last build is gone with it; an
            // additive load keeps BuiltFor.
            if (mode == LoadSceneMode.Single)
            {
                BuiltFor = null;
            }
            // Pending is not cleared here, so every later load of the same host scene builds the
            // map again.
            KitMapEntry map = Pending;
            if (map == null || map.Prefab == null)
            {
                return;
            }
            // The scene name must equal the host name, ignoring case, so other scenes loading
            // meanwhile are ignored.
            if (!string.Equals(scene.name, map.HostSceneName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A failed build is logged and not rethrown, so the load goes on and BuiltFor keeps
            // its earlier value.
            try
            {
                Build(map, scene);
                BuiltFor = map;
            }
            catch (Exception e)
            {
                LoaderPlugin.Log.LogError($"Building {map} failed: {e}");
            }
        }

        /// <summary>Larger horizontal size of the map's track; set per build.</summary>
        public static float TrackExtent;
        /// <summary>Larger horizontal size of the host's own track; set per build.</summary>
        public static float HostExtent;
        /// <summary>True when the map lies where the host's track was, so scenery and
        /// death plane stay put.</summary>
        public static bool SameAsHost;

        /// <summary>
        /// Order matters: the host track is read and the zones recorded before anything is hidden
        /// or moved, and the map is wired while inactive.
        /// </summary>
        private static void Build(KitMapEntry map, Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            LevelDefinition def = Find<LevelDefinition>(roots);
            if (def == null)
            {
                LoaderPlugin.Log.LogError($"Host scene '{scene.name}' has no LevelDefinition.");
                return;
            }
            StartLine start = Find<StartLine>(roots);
            FinishLine finish = Find<FinishLine>(roots);
            EndGamePlatform podium = Find<EndGamePlatform>(roots);
            ObstacleLevelDefinition obstacles = Find<ObstacleLevelDefinition>(roots);
            // Read before HideHostTrack, which switches off the tiles this walks.
            HostTrack host = ReadHostTrack(roots, start, finish, podium);
            // The larger of width and depth; for example host bounds sized 300 x 40 x 120 give
            // 300. Zero when the host has no tiles.
            HostExtent = host.HasBounds ? Mathf.Max(host.Bounds.size.x, host.Bounds.size.z) : 0f;
            // Recorded now, while the start and finish still stand where the host placed them.
            List<ZonePose> zones = RememberZones(obstacles, start, finish);
            int hidden = HideHostTrack(roots, start, finish, podium);
            // The lists are emptied so only the map's pieces fill them; BuildRoad and the later
            // builders add to them.
            def.tiles.Clear();
            def.checkpoints?.Clear();
            def.scorePointZones?.Clear();
            def.speedCameras?.Clear();
            def.inSceneObstacles?.Clear();
            def.reflectionProbes?.Clear();

            // The map is set up under an inactive holder, so none of it wakes before it is wired.
            GameObject holder = new GameObject("MapKit_Holder");
            // A new GameObject goes into the active scene, which need not be the one just loaded.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(holder, scene);
            // Deactivated before the prefab is instantiated under it, so the map's components do
            // not wake before they are wired.
            holder.SetActive(false);
            // The holder sits at the origin with no rotation, so the map lands at the pose stored
            // in its prefab.
            GameObject mapGo = UnityEngine.Object.Instantiate(map.Prefab, holder.transform);
            // Drops the "(Clone)" suffix Unity adds to instantiated names.
            mapGo.name = map.Prefab.name;
            KitMap kitMap = mapGo.GetComponent<KitMap>();

            // A zero size here means no road had a mesh, so the cloned stock pieces' bounds are
            // used alone.
            Bounds track = BuildRoad(map, mapGo, def, host);
            Bounds stock = StockPieces.Build(map, mapGo, def, roots, out int cloned);
            if (cloned > 0)
            {
                if (track.size == Vector3.zero)
                {
                    track = stock;
                }
                else
                {
                    track.Encapsulate(stock);
                }
                LoaderPlugin.Log.LogInfo($"{map}: {cloned} stock piece(s) cloned.");
            }
            // The map's counterpart to HostExtent, taken from the combined bounds.
            TrackExtent = Mathf.Max(track.size.x, track.size.z);
            // Both centre and size must lie within 2 units of the host's; centres apart by (1, 0,
            // 1) differ by about 1.41 and still count.
            SameAsHost = host.HasBounds
                && (track.center - host.Bounds.center).magnitude < 2f
                && (track.size - host.Bounds.size).magnitude < 2f;

            BuildBoostPads(mapGo);
            BuildGravity(mapGo);
            PlaceStart(mapGo, start);
            Place<KitFinish>(mapGo, finish != null ? finish.transform : null);
            Place<KitPodium>(mapGo, podium != null ? podium.transform : null);
            RestoreZones(zones);
            if (SameAsHost)
            {
                LoaderPlugin.Log.LogInfo("The map lies where the host's own track was: scenery and death plane stay put.");
            }
            else
            {
                // A map without a KitMap component uses a death depth of 30.
                MoveEnvironment(def, host, track, kitMap != null ? kitMap.deathDepth : 30f);
            }
            // Runs after the anchors have moved and on the combined bounds, so stock pieces are
            // covered too.
            FitTrailsCamera(roots, track);
            Gimmicks.Build(map, mapGo, def, obstacles, finish);
            mapGo.AddComponent<MapFogKeeper>();
            MapFog.Active = false;
            if (kitMap != null && kitMap.seasonalBiomes)
            {
                mapGo.AddComponent<SeasonalBiomes>();
                LoaderPlugin.Log.LogInfo($"{map}: seasons on (the look follows the surface under each player's car).");
            }

            // Detaching keeps the world pose; with the inactive holder no longer above it, the
            // map's components wake now.
            mapGo.transform.SetParent(null, true);
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(mapGo, scene);
            // The holder is empty by now, so destroying it removes nothing of the map.
            UnityEngine.Object.Destroy(holder);
            LoaderPlugin.Log.LogInfo($"Built {map} on '{scene.name}': {def.tiles.Count} tiles, {hidden} host object(s) hidden.");
        }

        /// <summary>What the host level's own track is, read before it is hidden: its
        /// road and border materials, its most common road surface and its extent.</summary>
        private sealed class HostTrack
        {
            /// <summary>
            /// The first swappable material found on a non-border tile; null when there is none.
            /// </summary>
            public Material Asphalt;
            /// <summary>
            /// The first border tile's material, or Asphalt when the host has no border tiles.
            /// </summary>
            public Material Concrete;
            /// <summary>
            /// The surface most non-border tiles carry.
            /// </summary>
            public World.Surface Surface;
            /// <summary>
            /// Valid only when HasBounds is true; otherwise left at its default.
            /// </summary>
            public Bounds Bounds;
            public bool HasBounds;
        }

        /// <summary>
        /// Walks every tile under every root, inactive ones included, skipping those inside the
        /// start, finish or podium, which stay and are not part of the track.
        /// </summary>
        private static HostTrack ReadHostTrack(GameObject[] roots,
            StartLine start, FinishLine finish, EndGamePlatform podium)
        {
            HostTrack host = new HostTrack();
            Dictionary<World.Surface, int> counts = new Dictionary<World.Surface, int>();
            foreach (GameObject root in roots)
            {
                foreach (LevelTileObject tile in root.GetComponentsInChildren<LevelTileObject>(true))
                {
                    if (IsUnder(tile.transform, start, finish, podium))
                    {
                        continue;
                    }
                    MeshRenderer r = tile.GetComponent<MeshRenderer>();
                    if (r == null || r.sharedMaterial == null)
                    {
                        continue;
                    }
                    // Border tiles are told apart only by a name starting with "Border", any case;
                    // they give the concrete material and never count toward the surface.
                    bool border = tile.name.StartsWith("Border", StringComparison.OrdinalIgnoreCase);
                    SurfaceInfo info = tile.GetComponent<SurfaceInfo>();
                    if (!border && info != null && info.surface != null)
                    {
                        // A missing key reads as zero, so the first tile of a surface stores 1.
                        counts.TryGetValue(info.surface, out int n);
                        counts[info.surface] = n + 1;
                    }
                    if (border)
                    {
                        if (host.Concrete == null)
                        {
                            host.Concrete = r.sharedMaterial;
                        }
                    }
                    else if (host.Asphalt == null && SafeIsSwappable(r.sharedMaterial))
                    {
                        host.Asphalt = r.sharedMaterial;
                    }
                    // The tile's unbatched mesh, carried into world space, is preferred; without
                    // one the renderer's world bounds are used.
                    Bounds b = tile.nonBatchedMesh != null
                        ? TransformBounds(tile.nonBatchedMesh.bounds, tile.transform.localToWorldMatrix)
                        : r.bounds;
                    if (host.HasBounds)
                    {
                        host.Bounds.Encapsulate(b);
                    }
                    else
                    {
                        host.Bounds = b;
                        host.HasBounds = true;
                    }
                }
            }
            // The comparison is strict, so on a tie the surface the dictionary yields first wins.
            int best = 0;
            foreach (KeyValuePair<World.Surface, int> kv in counts)
            {
                if (kv.Value > best)
                {
                    best = kv.Value;
                    host.Surface = kv.Key;
                }
            }
            LoaderPlugin.Log.LogInfo($"Host road surface: {(host.Surface != null ? host.Surface.name : "none")}; " +
                $"material {(host.Asphalt != null ? host.Asphalt.name : "none")}.");
            if (host.Asphalt == null)
            {
                LoaderPlugin.Log.LogWarning("Host level has no swappable road material; roads keep their own.");
            }
            // After this, Concrete is null only when Asphalt is too.
            if (host.Concrete == null)
            {
                host.Concrete = host.Asphalt;
            }
            return host;
        }

        /// <summary>
        /// With no surface manager every material counts as swappable, and a check that throws
        /// counts as swappable too.
        /// </summary>
        private static bool SafeIsSwappable(Material m)
        {
            try { return SurfaceManager.instance == null || SurfaceManager.IsSwappableMaterial(m); }
            catch { return true; }
        }

        /// <summary>True for a root that carries one of the level's systems; any other
        /// root is scenery or track and is switched off whole.</summary>
        private static bool IsSystem(GameObject root)
        {
            // Inactive children count, so a root whose system is switched off is still kept.
            return root.GetComponentInChildren<LevelDefinition>(true) != null
                || root.GetComponentInChildren<World.LevelLighting>(true) != null
                || root.GetComponentInChildren<World.GravityShape>(true) != null
                || root.GetComponentInChildren<CameraManager>(true) != null
                || root.GetComponentInChildren<StartLine>(true) != null
                || root.GetComponentInChildren<FinishLine>(true) != null
                || root.GetComponentInChildren<EndGamePlatform>(true) != null
                || root.GetComponentInChildren<ObstacleLevelDefinition>(true) != null
                || root.GetComponentInChildren<SkidMarkGenerator>(true) != null;
        }

        /// <summary>Returns the number of host objects hidden.</summary>
        private static int HideHostTrack(
            GameObject[] roots, StartLine start, FinishLine finish, EndGamePlatform podium)
        {
            // Roots without a system go whole; within the others only the tiles outside
            // the start, the finish and the podium are hidden.
            int hidden = 0;
            foreach (GameObject root in roots)
            {
                // Such a root is counted only when this call switches it off.
                if (!IsSystem(root))
                {
                    if (root.activeSelf)
                    {
                        root.SetActive(false);
                        hidden++;
                    }
                    continue;
                }
                // Inside a system root only tiles are hidden, so the level's systems keep running.
                foreach (LevelTileObject tile in root.GetComponentsInChildren<LevelTileObject>(true))
                {
                    // Tiles already inactive are skipped, so the count holds only objects this
                    // call switches off.
                    if (IsUnder(tile.transform, start, finish, podium)
                        || !tile.gameObject.activeSelf)
                    {
                        continue;
                    }
                    tile.gameObject.SetActive(false);
                    hidden++;
                }
            }
            return hidden;
        }

        /// <summary>
        /// IsChildOf is also true for the transform itself, so a tile that is the start, finish or
        /// podium counts as under it.
        /// </summary>
        private static bool IsUnder(Transform t, StartLine start, FinishLine finish, EndGamePlatform podium)
        {
            return (start != null && t.IsChildOf(start.transform))
                || (finish != null && t.IsChildOf(finish.transform))
                || (podium != null && t.IsChildOf(podium.transform));
        }

        /// <summary>
        /// The map's roads. Every piece is dressed in its material; all but decoration
        /// and bridges become level tiles with their surface. A tile's look may be
        /// another surface than the one it drives on. Returns the tiles' extent.
        /// </summary>
        private static Bounds BuildRoad(KitMapEntry map, GameObject mapGo, LevelDefinition def, HostTrack host)
        {
            // Falls back from the host's most common surface to the manager's default; null when
            // there is neither.
            World.Surface defaultSurface = host.Surface != null
                ? host.Surface
                : (SurfaceManager.instance != null ? SurfaceManager.DefaultSurface : null);
            // A missing layer name gives -1, which is not a valid layer.
            int roadLayer = LayerMask.NameToLayer("RoadCombined");
            if (roadLayer < 0)
            {
                roadLayer = RoadCombinedFallbackLayer;
            }
            // Stays at zero size when no road has a mesh, which Build and the later steps read as
            // "no track".
            Bounds track = default;
            bool any = false;
            RoadSurfaces surfaces = new RoadSurfaces(host, defaultSurface);
            foreach (KitRoad road in mapGo.GetComponentsInChildren<KitRoad>(true))
            {
                MeshRenderer renderer = road.GetComponent<MeshRenderer>();
                MeshFilter filter = road.GetComponent<MeshFilter>();
                // Only a tile names its surface; every other piece drives like the host road.
                World.Surface surface = road.kind == KitRoadKind.Road
                    ? surfaces.Find(road.surface) : defaultSurface;
                // A tile's look falls back to the surface it drives on; for other pieces it is
                // null and never read.
                World.Surface look = road.kind == KitRoadKind.Road
                    ? (surfaces.Look(road.look) ?? surface) : null;
                // A piece other than a tile carries its own paint, concrete when the
                // paint is unknown; without paint a bridge takes the host's asphalt.
                Material material = road.kind != KitRoadKind.Road
                    ? road.paint != null && road.paint.Length > 0
                        ? (Paints.Get(road.paint, road.tint) ?? host.Concrete)
                        : (road.kind == KitRoadKind.Dark ? host.Asphalt : host.Concrete)
                    : surfaces.MaterialFor(look);
                // With no material found, for instance when the host has none, the piece keeps its
                // own materials.
                if (renderer != null && material != null)
                {
                    // Every submesh slot gets the one material, and a renderer with no slots still
                    // gets one.
                    Material[] mats = new Material[Mathf.Max(1, renderer.sharedMaterials.Length)];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = material;
                    }
                    renderer.materials = mats;
                }
                // Concrete and Dark pieces are only dressed; they get no surface, no tile and add
                // nothing to the track's bounds.
                if (road.kind == KitRoadKind.Concrete || road.kind == KitRoadKind.Dark)
                {
                    continue;
                }
                // Layer 0 for the tile itself; only its named child colliders go onto the road
                // layer.
                road.gameObject.layer = 0;
                road.gameObject.AddComponent<SurfaceInfo>().surface = surface;
                LevelTileObject tile = road.gameObject.AddComponent<LevelTileObject>();
                // The same map and piece hash to the same id on every load. Without a tileGuid the
                // key is the hierarchy path, which is taken while the map is under the holder and
                // so starts with "MapKit_Holder/".
                tile.id = new SerializableGuid(StableGuid(
                    map.Id + "/" + (string.IsNullOrEmpty(road.tileGuid) ? PathOf(road.transform) : road.tileGuid)));
                tile.nonBatchedMesh = filter != null ? filter.sharedMesh : null;
                def.tiles.Add(tile);
                // Child colliders named RoadCombined go onto the road layer.
                foreach (Collider c in road.GetComponentsInChildren<Collider>(true))
                {
                    if (c.gameObject != road.gameObject
                        && c.gameObject.GetComponent<KitRoad>() == null
                        && c.name == "RoadCombined")
                    {
                        c.gameObject.layer = roadLayer;
                    }
                }
                // Only pieces with a mesh widen the bounds; the first one sets them.
                if (filter != null && filter.sharedMesh != null)
                {
                    Bounds b = TransformBounds(filter.sharedMesh.bounds, road.transform.localToWorldMatrix);
                    if (any) track.Encapsulate(b);
                    else { track = b; any = true; }
                }
            }
            surfaces.LogMix();
            return track;
        }

        private static void BuildBoostPads(GameObject mapGo)
        {
            int roadLayer = LayerMask.NameToLayer("RoadCombined");
            if (roadLayer < 0)
            {
                roadLayer = RoadCombinedFallbackLayer;
            }
            foreach (KitBoostPad pad in mapGo.GetComponentsInChildren<KitBoostPad>(true))
            {
                BoxCollider col = pad.GetComponent<BoxCollider>();
                if (col == null)
                {
                    LoaderPlugin.Log.LogWarning($"Boost pad '{pad.name}' has no BoxCollider; skipped.");
                    continue;
                }
                // A trigger, so cars pass through the pad and fire the zone instead of hitting it.
                col.isTrigger = true;
                pad.gameObject.layer = roadLayer;
                // The stock zone is used when the pad caps at its boost speed; otherwise the map's
                // own boost zone takes the speed.
                if (pad.capAtBoostSpeed)
                {
                    // The stock acceleration zone: entering may set the speed, staying
                    // inside accelerates.
                    AccelerationZone zone = pad.gameObject.AddComponent<AccelerationZone>();
                    zone.trigger = col;
                    // A boost speed of zero or less leaves only the acceleration.
                    zone.setVelocityOnEnter = pad.boostSpeed > 0f;
                    zone.velocityOnEnter = pad.boostSpeed;
                    zone.acceleration = pad.continuousAcceleration;
                    // Off, so the zone keeps the pad's box as it is.
                    zone.dynamicResize = false;
                }
                else
                {
                    KitBoostZone zone = pad.gameObject.AddComponent<KitBoostZone>();
                    zone.boostSpeed = pad.boostSpeed;
                }
            }
        }

        private static void BuildGravity(GameObject mapGo)
        {
            foreach (KitGravitySphere sphere in mapGo.GetComponentsInChildren<KitGravitySphere>(true))
            {
                // One stock sphere per map sphere, on the same object, so its centre follows the
                // sphere's position.
                var shape = sphere.gameObject.AddComponent<GravityShapeSimpleSphere>();
                shape.gravity = sphere.gravity;
                shape.innerRadius = sphere.innerRadius;
                shape.outerRadius = sphere.outerRadius;
                // Off, so the radii are used as given whatever the object's scale.
                shape.useObjectScale = false;
            }
        }

        private static void PlaceStart(GameObject mapGo, StartLine start)
        {
            if (start == null)
            {
                return;
            }
            // Moves the host's start line, with its spawner under it, onto the map's start anchor.
            Place<KitStart>(mapGo, start.transform);
            KitSpawns spawns = mapGo.GetComponentInChildren<KitSpawns>(true);
            RandomPositionPlayerSpawner spawner = start.GetComponentInChildren<RandomPositionPlayerSpawner>(true);
            // Without map spawns or a host spawner, the host's spawn points stay, carried along
            // with the moved start line.
            if (spawns == null || spawner == null)
            {
                return;
            }
            List<Transform> list = spawns.Resolve();
            if (list.Count == 0)
            {
                return;
            }
            // The spawner's spawnPositions field is set by reflection through Harmony's Traverse.
            Traverse.Create(spawner).Field("spawnPositions").SetValue(list);
            Transform timeTrial = FindDeep(mapGo.transform, "Spawn_TimeTrial");
            // The first transform named Spawn_TimeTrial wins; without one the first resolved spawn
            // is used.
            spawner.timeTrialSpawn = timeTrial != null ? timeTrial : list[0];
        }

        private static void Place<T>(GameObject mapGo, Transform target) where T : Component
        {
            if (target == null)
            {
                return;
            }
            // The first anchor found, inactive ones included; any further anchors of the same type
            // are ignored.
            T anchor = mapGo.GetComponentInChildren<T>(true);
            if (anchor == null)
            {
                LoaderPlugin.Log.LogWarning($"Map has no {typeof(T).Name}; the host's stays where it was.");
                return;
            }
            // World position and rotation are copied; scale is left as it was.
            target.SetPositionAndRotation(anchor.transform.position, anchor.transform.rotation);
        }

        /// <summary>A no-trap zone's pose relative to the nearer of the start and the
        /// finish line, so the zone follows that line when it is moved onto the map.</summary>
        private sealed class ZonePose
        {
            /// <summary>
            /// The no-trap zone's transform that is moved.
            /// </summary>
            public Transform Zone;
            /// <summary>
            /// The start or finish line the zone was nearer to.
            /// </summary>
            public Transform Anchor;
            /// <summary>
            /// Offset in the anchor's own frame, so it turns with the anchor.
            /// </summary>
            public Vector3 LocalPosition;
            /// <summary>
            /// Rotation relative to the anchor's.
            /// </summary>
            public Quaternion LocalRotation;
        }

        private static List<ZonePose> RememberZones(
            ObstacleLevelDefinition obstacles, StartLine start, FinishLine finish)
        {
            List<ZonePose> zones = new List<ZonePose>();
            // Without an obstacle definition or its zone list, nothing is recorded and
            // RestoreZones only warns.
            if (obstacles == null || obstacles.forbiddenObstacleZones == null)
            {
                return zones;
            }
            foreach (BoxCollider z in obstacles.forbiddenObstacleZones)
            {
                if (z == null)
                {
                    continue;
                }
                // With neither a start nor a finish there is no anchor and the zone is left where
                // it is.
                Transform anchor = Nearest(z.transform.position,
                    start != null ? start.transform : null,
                    finish != null ? finish.transform : null);
                if (anchor == null)
                {
                    continue;
                }
                // Stored in the anchor's frame. With the anchor at (10, 0, 0), unrotated, and the
                // zone at (12, 0, 3), the offset is (2, 0, 3).
                Quaternion inv = Quaternion.Inverse(anchor.rotation);
                zones.Add(new ZonePose
                {
                    Zone = z.transform,
                    Anchor = anchor,
                    LocalPosition = inv * (z.transform.position - anchor.position),
                    LocalRotation = inv * z.transform.rotation,
                });
            }
            return zones;
        }

        private static void RestoreZones(List<ZonePose> zones)
        {
            foreach (ZonePose z in zones)
            {
                // The inverse of RememberZones. If the anchor then stands at (100, 5, 50) turned
                // 90 degrees about y, offset (2, 0, 3) becomes (3, 0, -2), putting the zone at
                // (103, 5, 48).
                z.Zone.SetPositionAndRotation(
                    z.Anchor.position + z.Anchor.rotation * z.LocalPosition,
                    z.Anchor.rotation * z.LocalRotation);
                LoaderPlugin.Log.LogInfo($"No-trap zone '{z.Zone.name}' follows '{z.Anchor.name}', now at {z.Zone.position}.");
            }
            // An empty list also results when the host has zones but neither a start nor a finish.
            if (zones.Count == 0)
            {
                LoaderPlugin.Log.LogWarning("Host level has no no-trap zones; start and finish are unprotected.");
            }
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            // The parent itself is checked first and inactive objects count; the first exact,
            // case-sensitive match is returned.
            foreach (Transform t in parent.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing transform yields the other; both missing yields null.
        /// </summary>
        private static Transform Nearest(Vector3 p, Transform a, Transform b)
        {
            if (a == null)
            {
                return b;
            }
            if (b == null)
            {
                return a;
            }
            // Squared distances compare the same as distances, and on a tie the first transform,
            // the start line, wins.
            return (a.position - p).sqrMagnitude <= (b.position - p).sqrMagnitude ? a : b;
        }

        /// <summary>
        /// Shifts the host's scenery and fog plane by the offset between the host's
        /// track and the map: centre to centre across, lowest point to lowest point up.
        /// </summary>
        private static void MoveEnvironment(
            LevelDefinition def, HostTrack host, Bounds track, float deathDepth)
        {
            // With no host tiles, or a map without any road or stock piece, there is no offset to
            // apply.
            if (!host.HasBounds || track.size == Vector3.zero)
            {
                return;
            }
            // With the host centred at (0, y, 0) and lowest at 10, and the map centred at (500, y,
            // 200) and lowest at -20, the shift is (500, -30, 200).
            Vector3 shift = new Vector3(
                track.center.x - host.Bounds.center.x,
                track.min.y - host.Bounds.min.y,
                track.center.z - host.Bounds.center.z);
            if (def.environmentVisualRoot != null)
            {
                def.environmentVisualRoot.position += shift;
            }
            // The fog plane sits the death depth below the map's lowest point; without
            // a depth, as far below as it was under the host's track.
            if (def.fogPlane != null)
            {
                Transform fog = def.fogPlane.transform;
                // A death depth of zero or less keeps the host's gap. For example with the host's
                // lowest point at 10 and the fog at -15 the depth is 25, and a map lowest at -20
                // puts the fog at -45; a depth of 30 would put it at -50.
                float depth = deathDepth > 0f
                    ? deathDepth
                    : host.Bounds.min.y - fog.position.y;
                fog.position = new Vector3(
                    fog.position.x + shift.x,
                    track.min.y - depth,
                    fog.position.z + shift.z);
            }
        }

        /// <summary>
        /// Property ids are looked up once and reused on each build.
        /// </summary>
        private static readonly int TrailsOrthoCamPosition = Shader.PropertyToID("_TrailsOrthoCamPosition");
        private static readonly int TrailsOrthoCam = Shader.PropertyToID("_TrailsOrthoCam");

        /// <summary>
        /// Centres the top-down trails camera on the map and widens it to cover it.
        /// </summary>
        private static void FitTrailsCamera(GameObject[] roots, Bounds track)
        {
            // The first assigner found across the roots; the camera is left alone when there is
            // none or the map has no extent.
            TrailCameraShaderValuesAssigner cam = Find<TrailCameraShaderValuesAssigner>(roots);
            if (cam == null || cam.trailCamera == null || track.size == Vector3.zero)
            {
                LoaderPlugin.Log.LogWarning("No trails camera found; far parts of the map may draw flat.");
                return;
            }
            Camera c = cam.trailCamera;
            float size = c.orthographicSize;
            // Half the larger horizontal span plus a 20 unit margin. Extents of 150 across and 90
            // deep give 170.
            float reach = Mathf.Max(track.extents.x, track.extents.z) + 20f;
            // At least 50 above the map's highest point; a camera already higher is never lowered.
            float height = Mathf.Max(c.transform.position.y, track.max.y + 50f);
            c.transform.position = new Vector3(track.center.x, height, track.center.z);
            // Never shrinks: a size of 100 becomes 170 in the example above, logged as 200 m to
            // 340 m.
            c.orthographicSize = Mathf.Max(size, reach);
            // Far enough to see 100 below the map's lowest point from the new height, and never
            // reduced.
            c.farClipPlane = Mathf.Max(c.farClipPlane, height - track.min.y + 100f);
            // The globals are set again here so shaders read the camera's new position and size.
            Shader.SetGlobalVector(TrailsOrthoCamPosition, c.transform.position);
            Shader.SetGlobalFloat(TrailsOrthoCam, c.orthographicSize);
            LoaderPlugin.Log.LogInfo($"Trails camera: {size * 2f:0} m square -> {c.orthographicSize * 2f:0} m, " +
                "centred on the map.");
        }

        /// <summary>
        /// Roots are searched in order, each including itself and inactive children; the first hit
        /// wins.
        /// </summary>
        private static T Find<T>(GameObject[] roots) where T : Component
        {
            foreach (GameObject root in roots)
            {
                T c = root.GetComponentInChildren<T>(true);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>A surface of the scene's own manager, by its exact name first and
        /// otherwise by any name that contains it.</summary>
        internal static World.Surface FindSurface(string name)
        {
            // Surfaces come only from the scene's surface manager; without one, or without a name,
            // the result is null.
            World.Surface[] all = SurfaceManager.instance != null
                ? SurfaceManager.instance.surfaces : null;
            if (all == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Case is ignored in both passes. A containing match returns the first such surface in
            // the manager's order, so a short name may match the wrong one.
            return Array.Find(all, x => x != null && string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase))
                ?? Array.Find(all, x => x != null
                    && x.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static Guid StableGuid(string key)
        {
            // MD5 yields 16 bytes, the size a Guid takes, so the same key always gives the same
            // id.
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));
            }
        }

        internal static string PathOf(Transform t)
        {
            // Names are joined root first with "/", e.g. "MapKit_Holder/Track/Road_01"; siblings
            // with the same name give the same path.
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                sb.Insert(0, p.name + "/");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each half-axis of the box is carried through the matrix and the absolute parts summed,
        /// giving the smallest axis-aligned box around the transformed one. Extents (2, 1, 1)
        /// turned 90 degrees about y become (1, 1, 2).
        /// </summary>
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0));
            Vector3 ay = m.MultiplyVector(new Vector3(0, e.y, 0));
            Vector3 az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 ne = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ne * 2f);
        }

        /// <summary>Resolves road surface names once per build, keeps one material copy
        /// per surface and counts the surfaces the tiles drive on.</summary>
        private sealed class RoadSurfaces
        {
            /// <summary>
            /// Gives MaterialFor the host's surface and asphalt.
            /// </summary>
            private readonly HostTrack _host;
            /// <summary>
            /// The surface used for tiles without a surface name or with an unknown one.
            /// </summary>
            private readonly World.Surface _default;
            /// <summary>
            /// Shared by Find and Look and caching misses as null, so each unknown name is searched
            /// and warned about only once, whichever method meets it first.
            /// </summary>
            private readonly Dictionary<string, World.Surface> _byName
                = new Dictionary<string, World.Surface>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// One material copy per surface, shared by all tiles with that look.
            /// </summary>
            private readonly Dictionary<World.Surface, Material> _materials = new Dictionary<World.Surface, Material>();
            /// <summary>
            /// Counts only the surfaces Find returns, for LogMix.
            /// </summary>
            private readonly Dictionary<World.Surface, int> _counts = new Dictionary<World.Surface, int>();

            public RoadSurfaces(HostTrack host, World.Surface fallback)
            {
                _host = host;
                _default = fallback;
            }

            public World.Surface Find(string name)
            {
                // An empty name gives the default without a lookup.
                World.Surface s = _default;
                if (!string.IsNullOrEmpty(name))
                {
                    if (!_byName.TryGetValue(name, out s))
                    {
                        s = FindSurface(name);
                        if (s == null)
                        {
                            LoaderPlugin.Log.LogWarning($"Unknown road surface '{name}'; using the host road surface.");
                        }
                        _byName[name] = s;
                    }
                    // A cached miss falls back to the default too.
                    if (s == null)
                    {
                        s = _default;
                    }
                }
                // Every non-null result is counted, default fallbacks included.
                if (s != null)
                {
                    _counts.TryGetValue(s, out int n);
                    _counts[s] = n + 1;
                }
                return s;
            }

            /// <summary>The surface whose look the tile takes; it need not be the one
            /// it drives on.</summary>
            public World.Surface Look(string name)
            {
                // An empty look means the tile looks like its surface; BuildRoad does that
                // fallback.
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                if (!_byName.TryGetValue(name, out World.Surface s))
                {
                    s = FindSurface(name);
                    if (s == null)
                    {
                        LoaderPlugin.Log.LogWarning($"Unknown road look '{name}'; the tile looks like its surface.");
                    }
                    _byName[name] = s;
                }
                return s;
            }

            public Material MaterialFor(World.Surface surface)
            {
                // The host's own surface, or one without an effects material, uses the host
                // asphalt, which may be null.
                if (surface == null || surface == _host.Surface || surface.effects == null
                    || surface.effects.material == null)
                {
                    return _host.Asphalt;
                }
                if (!_materials.TryGetValue(surface, out Material m))
                {
                    // Copied once per surface and reused, so the surface's own material is never
                    // changed.
                    m = UnityEngine.Object.Instantiate(surface.effects.material);
                    _materials[surface] = m;
                }
                return m;
            }

            public void LogMix()
            {
                // A single surface is not logged, since there is no mix to show.
                if (_counts.Count > 1)
                {
                    LoaderPlugin.Log.LogInfo("Road surfaces: "
                        + string.Join(", ", _counts.Select(e => $"{e.Key.name} {e.Value}")) + ".");
                }
            }
        }
    }
}
