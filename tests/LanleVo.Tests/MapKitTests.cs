/*
 * Writes map folders made of a JSON manifest and a JSON bundle, then reruns the map loader's
 * discovery and start-up over each test's own folder by reflection. It then loads the resulting
 * levels through GameFlow and checks what was registered, built and logged. Go, C, Road and Map
 * compose bundle objects as nested JObjects, and Write saves them with two box meshes. Install
 * swaps the game root for discovery, runs Startup as a coroutine, keeps the maps found earlier and
 * returns the new log text. Later tests reach the built map's objects with At and move the car
 * with Drive.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using Game;
using Game.Levels;
using HarmonyLib;
using LanleVo.MapKit.Loader;
using LanleVo.MapKit.SDK;
using Newtonsoft.Json.Linq;
using Obstacles;
using Player;
using UnityEngine;
using Utils.Networking;
using World;
using Xunit;
using static LanleVo.Tests.Shared;
using Object = UnityEngine.Object;

namespace LanleVo.Tests
{
    // 007 (the loader) with 001 (the SDK): maps are written by the tests as folders with a mapkit.json and a
    // stand-in bundle, then found by the loader's own start-up run again over a folder of the test's own.
    [Collection("Host")]
    public class MapKitTests
    {
        readonly HostFixture fx;
        public MapKitTests(HostFixture fx) => this.fx = fx;

        /// <summary>
        /// Returns null if no type of that name exists in the loader's assembly, which makes the
        /// reflection calls below fail.
        /// </summary>
        static Type Loader(string name) => typeof(LoaderPlugin).Assembly.GetType("LanleVo.MapKit.Loader." + name);
        /// <summary>
        /// Reads the static list itself, not a copy, so Install can clear and refill the loader's
        /// catalogue.
        /// </summary>
        static IList Maps => Traverse.Create(Loader("MapCatalog")).Field("Maps").GetValue<IList>();
        static LevelDefinition Def => LevelManager.instance.levelDefinition;
        // The built map's object at a path of child names ("Wind/Flags"), or null.
        static Transform At(string path) => path.Split('/').Aggregate(Object.FindObjectOfType<KitMap>().transform,
            (t, name) => t ? t.Cast<Transform>().FirstOrDefault(c => c.name == name) : null);

        // A bundle object at (x, y, z): components from C and child objects from Go, in any order (arrays are flattened).
        static JObject Go(string name, float x, float y, float z, params object[] parts)
        {
            // Each part may be a single JObject or an array of them; any other type makes the cast
            // throw.
            var all = parts.SelectMany(p => p as JObject[] ?? new[] { (JObject)p }).ToList();
            // Parts carrying a "type" key become components, and parts without one become child
            // objects.
            return new JObject
            {
                ["name"] = name, ["position"] = new JArray(x, y, z),
                ["components"] = new JArray(all.Where(p => p["type"] != null)), ["children"] = new JArray(all.Where(p => p["type"] == null)),
            };
        }

        /// <summary>
        /// Anonymous field objects are serialised as they are, and a null `fields` becomes an empty
        /// object.
        /// </summary>
        static JObject C(string type, object fields = null) => new JObject { ["type"] = type, ["fields"] = fields == null ? new JObject() : JObject.FromObject(fields) };
        static JObject[] Shape(string mesh = "Block") => new[] { C("MeshFilter", new { sharedMesh = mesh }), C("MeshRenderer") };
        static JObject Trigger(float x, float y, float z) => C("BoxCollider", new { size = new[] { x, y, z }, isTrigger = true });

        // A road tile (10 x 10, its top at y 10) centred at z.
        static JObject Road(string name, float z, object kit = null, params object[] children) =>
            Go(name, 0, 10, z, new object[] { C("KitRoad", kit), Shape("Slab"), C("BoxCollider", new { size = new[] { 10f, .5f, 10f }, center = new[] { 0f, -.25f, 0f } }) }.Concat(children).ToArray());

        // Road tiles along +z, 10 m each (a surface name or KitRoad fields), start at z 0, finish over the last tile, podium, two spawns.
        static JObject Map(object kitMap, object[] roads, params object[] parts) => Go("Map", 0, 0, 0, new object[]
        {
            C("KitMap", kitMap), roads.Select((r, i) => Road("Road" + (i + 1), 5 + 10 * i, r is string s ? new { surface = s } : r)).ToArray(),
            Go("Start", -5, 10, 0, C("KitStart")), Go("Finish", 0, 11, 10 * roads.Length - 5, C("KitFinish")), Go("Podium", -20, 10, 10, C("KitPodium")),
            Go("Spawns", 0, 0, 0, C("KitSpawns"), Go("S1", -2, 10.5f, 3), Go("S2", 2, 10.5f, 3)),
        }.Concat(parts).ToArray());

        /// <summary>
        /// Vertex i takes hi on an axis when that axis's bit is set: bit 0 for x, bit 1 for y, bit
        /// 2 for z. For example, i = 5 (binary 101) gives (hi x, lo y, hi z). The 36 indices make
        /// two triangles for each of the six faces.
        /// </summary>
        static JObject BoxMesh(string name, float[] lo, float[] hi) => new JObject
        {
            ["name"] = name, ["vertices"] = new JArray(Enumerable.Range(0, 8).SelectMany(i => new[] { (i & 1) == 0 ? lo[0] : hi[0], (i & 2) == 0 ? lo[1] : hi[1], (i & 4) == 0 ? lo[2] : hi[2] })),
            ["triangles"] = new JArray(0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5),
        };

        /// <summary>
        /// A new Guid per call gives each test its own root, so no test sees another test's maps.
        /// </summary>
        string Root() => Directory.CreateDirectory(Path.Combine(fx.Host.GameRoot, "mapkit-tests", Guid.NewGuid().ToString("N"))).FullName;

        // A map folder under root's BepInEx/<under>: mapkit.json (id, name = id, host Danibugne, then `manifest`), map.bundle, and p.obj if given.
        static string Write(string root, string id, JObject prefab, object manifest = null, string under = "CustomMaps", string obj = null)
        {
            // `under` may hold a nested path such as "plugins/Author".
            var dir = Directory.CreateDirectory(Path.Combine(root, "BepInEx", under, id)).FullName;
            var json = JObject.FromObject(new { id, name = id, host = "Danibugne", bundle = "map.bundle" });
            // Manifest values merge over the defaults, so a test can replace name, host or bundle,
            // or add fields.
            if (manifest != null) json.Merge(JObject.FromObject(manifest));
            File.WriteAllText(Path.Combine(dir, "mapkit.json"), json.ToString());
            // Slab is 10 x 0.5 x 10 with its top at y 0, so a Road at y 10 has its top at 10.
            // Block is a unit cube.
            var meshes = new JArray(BoxMesh("Slab", new[] { -5f, -.5f, -5f }, new[] { 5f, 0f, 5f }), BoxMesh("Block", new[] { -.5f, -.5f, -.5f }, new[] { .5f, .5f, .5f }));
            File.WriteAllText(Path.Combine(dir, "map.bundle"), new JObject { ["assetBundle"] = id, ["meshes"] = meshes, ["prefabs"] = new JArray(prefab) }.ToString());
            if (obj != null) File.WriteAllText(Path.Combine(dir, "p.obj"), obj);
            return dir;
        }

        // The loader's start-up run again over root alone (MapCatalog.Discover, then LoaderPlugin.Startup: bundles and
        // registration); the maps found before stay. Returns the log lines written meanwhile.
        string Install(string root)
        {
            // `before` copies the current maps so they can be put back after the list is cleared
            // for this root.
            var maps = Maps;
            var before = maps.Cast<object>().ToList();
            // Only log text written after this point is returned.
            int from = fx.Log.Length;
            maps.Clear();
            // Discovery reads from the game root, so the root points at the test folder only for
            // that call. The finally block restores it even if Discover throws.
            Paths.SetGameRootPath(root);
            try { AccessTools.Method(Loader("MapCatalog"), "Discover").Invoke(null, null); }
            finally { Paths.SetGameRootPath(fx.Host.GameRoot); }
            var plugin = (MonoBehaviour)fx.Plugin(LoaderPlugin.Guid);
            bool done = false;
            IEnumerator Startup()
            {
                // Yielding the enumerator returned by Startup runs it as a nested coroutine, so
                // `done` is set only once it has fully finished.
                yield return AccessTools.Method(typeof(LoaderPlugin), "Startup").Invoke(plugin, null);
                done = true;
            }
            plugin.StartCoroutine(Startup());
            // Allows up to 300 frames for the bundles to load and the maps to register.
            FrameDriver.RunUntil(() => done, 300);
            // Inserting backwards at index 0 keeps the earlier order ahead of the new maps. For
            // example, with before [A, B] and new [C], the list goes [B, C] and then [A, B, C].
            for (int i = before.Count - 1; i >= 0; i--) maps.Insert(0, before[i]);
            string discovery = Path.Combine(root, "BepInEx", "LogOutput.log");
            // While the root was swapped, discovery logged under the test root. That text is
            // joined with the main log's new tail, and a missing file counts as empty.
            return (File.Exists(discovery) ? File.ReadAllText(discovery) : "") + fx.Log.Substring(from);
        }

        // The main menu, one local player, the level select, then the level loaded.
        static PlayerData Play(string level)
        {
            GameFlow.MainMenu();
            var player = GameFlow.Lobby(1)[0];
            GameFlow.LevelSelect();
            GameFlow.LoadLevel(level);
            return player;
        }

        /// <summary>
        /// Compares distance instead of each axis, with a default tolerance of 5 cm.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float within = 0.05f) => Assert.True((expected - actual).magnitude <= within, $"{actual} is not {expected}");

        // 001's example map (example/maps/HarbourRun), laid out by the host: found, registered, raced to the finish.
        [Fact]
        public void ExampleMapIsFoundRegisteredAndPlayable()
        {
            Assert.Contains("Found map Harbour Run [harbour-run].", fx.Log);
            // The load line also counts the stock pieces the map uses.
            Assert.Contains("Loaded Harbour Run [harbour-run]: 21 tiles (1 stock pieces).", fx.Log);
            GameFlow.MainMenu();
            GameFlow.Lobby(1);
            Assert.Contains(GameFlow.LevelSelect().elements, e => e.level.name == "Harbour Run");
            GameFlow.LoadLevel("Harbour Run");
            // The map's level runs on its host level's scene.
            Assert.Equal("Danibugne", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            GameFlow.Draft();
            GameFlow.Place();
            GameFlow.Race();
            // If the car did not finish, the standings become the failure message.
            Assert.True(GameManager.Players[0].finishedRace.Value, GameFlow.Standings());
            GameFlow.ScoreBoard();
        }

        [Fact]
        public void StartUpFindsMapsUnderCustomMapsThenPlugins()
        {
            var root = Root();
            // The plugins map is written first, yet CustomMaps is searched first, so "Found" is
            // logged ahead of it.
            Write(root, "mk-plugins", Map(null, new[] { "Sand" }), under: "plugins/Author");
            Write(root, "mk-found", Map(null, new[] { "Sand", "Ice" }), new { name = "Found" });
            var log = Install(root);
            Assert.True(log.IndexOf("Found map Found [mk-found].") < log.IndexOf("Found map mk-plugins [mk-plugins]."), log);
            Assert.Contains("Loaded Found [mk-found]: 2 tiles.", log);
            Assert.Contains("Map Kit Loader ready: 2 map(s).", log);
            // With no name in the manifest, the level is named after the id.
            Assert.Contains(LevelManager.instance.levels, l => l.name == "mk-plugins");
        }

        [Fact]
        public void BrokenMapsAreLoggedAndSkipped()
        {
            var root = Root();
            var map = Map(null, new[] { "Sand" });
            Write(root, "mk-twice", map);
            // A second map with the same id, placed under plugins, is skipped. The log names that
            // copy's folder.
            var copy = Write(root, "mk-twice", map, new { name = "Copy" }, under: "plugins/Copy");
            Write(root, "mk-noname", map, new { name = "" });
            Write(root, "mk-nobundle", map, new { bundle = "gone.bundle" });
            // A bundle without an "assetBundle" key is rejected as not a valid bundle.
            File.WriteAllText(Path.Combine(Write(root, "mk-notbundle", map), "map.bundle"), "{ \"prefabs\": [] }");
            // The bundle's only prefab has no KitMap component.
            Write(root, "mk-nokitmap", Go("Scenery", 0, 0, 0, Road("Road1", 5)));
            var log = Install(root);
            Assert.Contains($"Skipping duplicate map 'mk-twice' in {copy}.", log);
            Assert.Contains("mk-noname" + Path.DirectorySeparatorChar + "mapkit.json: 'id' and 'name' are required.", log);
            Assert.Contains("mk-nobundle [mk-nobundle]: bundle not found.", log);
            Assert.Contains("mk-notbundle [mk-notbundle]: map.bundle is not a valid bundle", log);
            Assert.Contains("mk-nokitmap [mk-nokitmap]: the bundle has no prefab with a KitMap component.", log);
            Assert.Contains("Map Kit Loader ready: 1 map(s).", log);
            var names = new[] { "mk-twice", "Copy", "mk-noname", "mk-nobundle", "mk-notbundle", "mk-nokitmap" };
            // Where keeps the level order. Of these names, only the first mk-twice may be
            // registered.
            Assert.Equal(new[] { "mk-twice" }, LevelManager.instance.levels.Select(l => l.name).Where(names.Contains));
        }

        [Fact]
        public void PreviewModelBecomesTheColouredLevelSelectPreview()
        {
            var root = Root();
            Write(root, "mk-preview", Map(null, new[] { "Sand" }), new { previewModel = "p.obj" },
                obj: "v 0 0 0\nv 1 0 0\nv 0 0 1\nv 1 0 1\nf 1 3 2\ng border\nf 2 3 4\ng surface Ice\nf 1 2 4\ng surface Magma\nf 1 3 4\n");
            // Faces written as vertex/texture pairs fail the whole map, so it is not registered at
            // all.
            Write(root, "mk-badobj", Map(null, new[] { "Sand" }), new { previewModel = "p.obj" }, obj: "v 0 0 0\nv 1 0 0\nv 0 0 1\nf 1/1 2/2 3/3\n");
            var log = Install(root);
            Assert.Contains("Could not load map from " + Path.Combine(root, "BepInEx", "CustomMaps", "mk-badobj", "mapkit.json"), log);
            Assert.DoesNotContain(LevelManager.instance.levels, l => l.name == "mk-badobj");
            GameFlow.MainMenu();
            GameFlow.LevelSelect();
            var preview = LevelNamed("mk-preview").previewMeshes.Single();
            Assert.Equal(4, preview.mesh.subMeshCount);
            Assert.Equal(new[] { "Sand", "Concrete", "Ice", "Magma" }, preview.surfaces.Select(s => s.name));
            var materials = preview.renderer.sharedMaterials;
            // Surfaces with a game preview material reuse it. Magma gets its own MapKitPreview
            // material.
            Assert.Equal(new[] { "LevelMeshPreview_Sand", "LevelMeshPreview_Concrete", "LevelMeshPreview_Ice", "MapKitPreview_Magma" }, materials.Select(m => m.name));
            Assert.Equal(Color.red, materials[3].GetColor("_Color"));
        }

        [Fact]
        public void EachMapIsALevelClonedFromItsHostWithCountsAndSeasonBands()
        {
            var root = Root();
            // Six roads with seasonal biomes, a walled road, a Concrete decoration and two stock
            // pieces.
            var dir = Write(root, "mk-level", Map(new { seasonalBiomes = true }, new[] { "Sand", "Sand", "Dirt", "Dirt", "Dirt", "Dirt" },
                    Road("Walled", 65, new { surface = "Dirt" }, Go("Border_L", -5.5f, 0, 0, C("KitRoad", new { kind = "Border" })), Go("Wall_R", 5.5f, 0, 0, C("KitRoad", new { kind = "Border" }))),
                    Go("Deco", 20, 10, 5, C("KitRoad", new { kind = "Concrete" })),
                    Go("Turn", 0, 10, 80, C("KitStockPiece", new { piece = "R018B101", surface = "Dirt", withoutParts = "Border_L" })),
                    Go("Kerb", 0, 10, 90, C("KitStockPiece", new { piece = "Border001B101" }))),
                new { name = "Kit Level", host = "NiceIce", difficulty = 9, isReversible = true, thumbnail = "t.png", preview = "t.png" });
            File.WriteAllBytes(Path.Combine(dir, "t.png"), new Texture2D(3, 2).EncodeToPNG());
            // An unknown host and a difficulty of 0.
            Write(root, "mk-nohost", Map(null, new[] { "Sand" }), new { host = "Atlantis", difficulty = 0 });
            var log = Install(root);
            // 7 roads, 2 borders, the turn with its one border left, the kerb piece.
            Assert.Contains("Loaded Kit Level [mk-level]: 12 tiles (2 stock pieces).", log);
            Assert.Contains("Registered Kit Level [mk-level] on host level 'Nice Ice' (scene 'NiceIce').", log);
            Assert.Contains("Host level 'Atlantis' not found; using 'Snake'.", log);
            var level = LevelNamed("Kit Level");
            // The manifest asks for difficulty 9 and gets 5. Both images are read from the 3 x 2
            // PNG.
            Assert.Equal(("NiceIce", 5, true, 3, 2), (level.sceneName, level.difficulty, level.inGameStats.isReversible, level.thumbnailImage.width, level.previewImage.height));
            // The unknown host falls back to Snake, and difficulty 0 comes out as 1.
            Assert.Equal(("Snake", 1), (LevelNamed("mk-nohost").sceneName, LevelNamed("mk-nohost").difficulty));

            GameFlow.MainMenu();
            var select = GameFlow.LevelSelect();
            // Seasons first in the map's order, then every other surface; borders (not walls) show as Concrete.
            var counts = level.surfaceTileCount.ToDictionary(c => c.surface.name, c => c.count);
            // Sand and Dirt, the seasons in the order the map's roads use them, come first.
            Assert.Equal(new[] { "Sand", "Dirt" }, level.surfaceTileCount.Take(2).Select(c => c.surface.name));
            // Ice is listed with a zero count. Indexing a surface that was not listed would throw
            // KeyNotFoundException.
            Assert.Equal((2, 6, 3, 0), (counts["Sand"], counts["Dirt"], counts["Concrete"], counts["Ice"]));
            Assert.Equal("Dirt", level.biomeSurface.name);
            Assert.Equal(1, level.previewMeshes.Length);
            var card = select.elements.Single(e => e.level == level).surfaceSprite;
            // A card counts as banded when its image has an active sibling named after it plus
            // "_MapKitSeason1".
            bool Banded(Component image) => image.transform.parent.Cast<Transform>().Any(t => t.name == image.name + "_MapKitSeason1" && t.gameObject.activeSelf);
            Assert.True(Banded(card));
            // Selecting the level gives the large surface image of the level select the same band.
            select.UpdateSelectedLevel(level);
            Assert.True(Banded(select.surfaceSprite));
        }

        [Fact]
        public void PlayingAMapBuildsItOnItsHostScene()
        {
            var root = Root();
            // Road2 drives on Ice but looks like Dirt, and Road3's unknown surface name falls back
            // to the host's.
            Write(root, "mk-play", Map(new { deathDepth = 12 }, new object[] { "Mud", new { surface = "Ice", look = "Dirt" }, "Nope" },
                    Go("Pier", 20, 9, 10, C("KitRoad", new { kind = "Concrete", paint = "ToonWood", tint = new[] { 1f, 0f, 0f, 1f } }), Shape()),
                    Go("Bridge", -20, 9, 10, C("KitRoad", new { kind = "Dark" }), Shape()),
                    Go("Shed", 20, 9, 20, C("KitRoad", new { kind = "Concrete", paint = "NoSuchPaint" }), Shape()),
                    Go("Stock", -5, 10, 40, C("KitStockPiece", new { fromLevel = "Umbrellas", piece = "R164B101", surface = "Sand", withoutParts = "Border_L" }))),
                new { host = "Nice Ice" });
            Install(root);
            // A saved ghost exists for this level, but the built map must load without one.
            PlayerGhostUtils.Saved["mk-play"] = new PlayerGhostUtils.PlayerGhost { levelName = "mk-play" };
            int from = fx.Log.Length;
            Play("mk-play");
            var log = fx.Log.Substring(from);

            Assert.Contains("Stock pieces: loading Umbrellas for R164B101.", log);
            Assert.Contains("Built mk-play [mk-play] on 'NiceIce': 5 tiles,", log);
            Assert.Null(LevelManager.instance.ghost);
            var roads = At("Road1").parent;
            // Every level tile must sit under the map's road parent, so none of the host scene's
            // own tiles are left.
            Assert.DoesNotContain(Object.FindObjectsOfType<LevelTileObject>(), t => !t.transform.IsChildOf(roads));
            Assert.Equal(5, Def.tiles.Count);
            // Surfaces, looks (Road2 drives on Ice and looks like Dirt), the host's surface for an unknown name.
            string Surface(string road) => At(road).GetComponent<SurfaceInfo>().surface.name;
            Color Look(string part) => At(part).GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color");
            Assert.Equal(("Mud", "Ice", "Ice"), (Surface("Road1"), Surface("Road2"), Surface("Road3")));
            // Each road's colour is the main colour of its look surface's effects.
            Assert.Equal((Catalogue.Surfaces["Mud"].effects.mainColor, Catalogue.Surfaces["Dirt"].effects.mainColor), (Look("Road1"), Look("Road2")));
            Assert.Same(Catalogue.Materials["Road_Ice"], At("Road3").GetComponent<MeshRenderer>().sharedMaterial);
            // Paints: a game material tinted, the host's asphalt for a bridge, concrete for an unknown paint.
            var pier = At("Pier").GetComponent<MeshRenderer>().sharedMaterial;
            // The material name joins the paint with the hex tint. Its ramp tint is the red tint
            // scaled to 0.55.
            Assert.Equal(("MapKitPaint_ToonWood#FF0000", Color.red, new Color(.55f, 0f, 0f)), (pier.name, pier.GetColor("_Color"), pier.GetColor("_RampTint")));
            Assert.Same(Catalogue.Materials["Road_Ice"], At("Bridge").GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(Catalogue.Materials["Road_Concrete"], At("Shed").GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Contains("Paint 'NoSuchPaint' not found among the game's materials; using concrete.", log);
            // The stock piece from Umbrellas: repainted, one border left out, its colliders apart on the road layer.
            var piece = At("Stock/R164B101");
            // Unity's bool conversion is false for the missing Border_L, so the border was left
            // out.
            Assert.Equal(("Sand", true, false), (piece.GetComponent<SurfaceInfo>().surface.name, piece.gameObject.activeInHierarchy, (bool)At("Stock/R164B101/Border_L")));
            // The combined road object holds only transforms and mesh colliders, and it sits on
            // layer 16.
            Assert.All(At("Stock/R164B101_RoadCombined").GetComponentsInChildren<Component>(true), c => Assert.True(c is Transform || c is MeshCollider));
            Assert.Equal(16, At("Stock/R164B101_RoadCombined").gameObject.layer);
            // Start, spawns, finish and podium on the map's markers; the sea 12 m below the lowest road (its bottom at 9.5).
            Near(At("Start").position, Def.startLine.transform.position);
            var spawner = Def.startLine.GetComponentInChildren<RandomPositionPlayerSpawner>();
            // Spawn 0 and the time-trial spawn are both S1.
            Assert.Equal((At("Spawns/S1"), At("Spawns/S1")), (spawner.GetSpawnPoint(0), spawner.timeTrialSpawn));
            Near(At("Finish").position, Def.finishLine.transform.position);
            Near(At("Podium").position, Def.endGamePlatform.transform.position);
            // The lowest road's bottom is at 9.5, so a depth of 12 puts the fog plane at -2.5.
            Assert.Equal(9.5f - 12f, Def.fogPlane.transform.position.y, 3);
        }

        [Fact]
        public void AStockLevelAfterAMapLoadsAfreshAndDepthZeroKeepsTheHostsSea()
        {
            var root = Root();
            Write(root, "mk-depth", Map(new { deathDepth = 0 }, new[] { "Ice" }), new { host = "Nice Ice" });
            Install(root);
            Play("Nice Ice");
            float Lowest() => Object.FindObjectsOfType<LevelTileObject>().Min(t => t.GetComponent<Renderer>().bounds.min.y);
            // Measures the host's own gap between its lowest tile and its fog plane.
            float gap = Lowest() - Def.fogPlane.transform.position.y;
            GameFlow.LoadLevel("mk-depth");
            // With a depth of 0, the map keeps that same gap below its own lowest tile.
            Assert.Equal(Lowest() - gap, Def.fogPlane.transform.position.y, 3);
            GameFlow.LoadLevel("Nice Ice");
            Assert.Null(Object.FindObjectOfType<KitMap>());
            // Loading the host after a map removes the map and brings back the host's stock tile,
            // active.
            Assert.Contains(Def.tiles, t => t.name == "R000B101" && t.gameObject.activeInHierarchy);
        }

        // Each SDK component of the example map at play, with the car put where it acts, and its seasons.
        [Fact]
        public void SdkComponentsActOnTheCarAndSeasonsFollowTheSurfaceUnderIt()
        {
            var player = Play("Harbour Run");
            // A car put at z 25 moving 5 m/s leaves at 15 m/s along z.
            Assert.Equal(15f, Drive(player, new Vector3(0, 10.5f, 25), new Vector3(0, 0, 5)).velocity.z, 2);
            var body = Drive(player, new Vector3(18, 11, 10), new Vector3(0, 0, 2), 2);
            // Put at x 18 moving 2 m/s, after two frames the car is near z 45, 35 m further on,
            // and moving at 15 m/s.
            Near(new Vector3(18, 11, 45), body.position, 1.5f);
            Assert.Equal(15f, body.velocity.z, 2);
            float Fall(Vector3 at) => Drive(player, at, Vector3.zero, 6).velocity.y;
            // The y velocity at x 25 must be below twice that at x 40. When both are falling, that
            // means more than twice as fast.
            Assert.True(Fall(new Vector3(25, 16, 30)) < 2f * Fall(new Vector3(40, 16, 30)));

            var flags = At("Wind/Flags").gameObject;
            // From the start of a gust (2 s of every 4 s), so the 10 frames driven all fall in it.
            Assert.True(GameFlow.RunUntil(() => !flags.activeSelf, 300) && GameFlow.RunUntil(() => flags.activeSelf, 300));
            // During a gust, the car standing at x -16 is pushed along +z.
            Assert.True(Drive(player, new Vector3(-16, 11, 20), Vector3.zero, 10).velocity.z > 2f);
            Assert.True(GameFlow.RunUntil(() => !flags.activeSelf, 300));
            // Once the flags hide, no gust is blowing and the car gains no z speed.
            Assert.Equal(0f, Drive(player, new Vector3(-16, 11, 20), Vector3.zero, 10).velocity.z);
            GameObject lamp = At("Beacon/Lamp").gameObject, dark = At("Beacon/Dark").gameObject;
            // The lamp and its dark twin must each switch within 200 frames, both ways.
            Assert.True(GameFlow.RunUntil(() => lamp.activeSelf && !dark.activeSelf, 200) && GameFlow.RunUntil(() => !lamp.activeSelf && dark.activeSelf, 200));

            var ferry = At("Ferry");
            float z = ferry.position.z;
            FrameDriver.Run(150);
            Assert.NotEqual(z, ferry.position.z);
            // The mover's zone keeps obstacles from being placed on its path.
            Assert.Contains(Object.FindObjectOfType<ObstacleLevelDefinition>().forbiddenObstacleZones, zone => zone.name == "ForbiddenObstacleZone_Mover_1");

            Drive(player, new Vector3(0, 10.5f, 52), Vector3.zero, 90);
            // Near z 52 the fog closes in to 4-45 m. Back near the start it opens past 100 m.
            Assert.Equal((4f, 45f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
            Drive(player, new Vector3(0, 10.5f, 5), Vector3.zero, 90);
            Assert.True(RenderSettings.fogEndDistance > 100f);
            // The map is seasonal: the look follows the surface under the car.
            Drive(player, new Vector3(0, 10.5f, 45), Vector3.zero, 60);
            Assert.Equal("grass", Def.CurrentBiome.name);
            Drive(player, new Vector3(0, 10.5f, 15), Vector3.zero, 60);
            Assert.Equal("desert", Def.CurrentBiome.name);

            // The fake finish keeps its look but has no finish line and no collider.
            Assert.Empty(At("FakeFinish/FakeFinish").GetComponentsInChildren<Component>(true).Where(c => c is FinishLine || c is Collider));
            var decor = Object.FindObjectsOfType<MeshFilter>(true).Where(f => f.name == "MapKitDecor_Mountain").ToList();
            Assert.NotEmpty(decor);
            Assert.All(decor, f => Assert.Equal(9.5f - 20f - 2f, f.GetComponent<Renderer>().bounds.min.y, 2)); // 2 m into the sea

            Drive(player, new Vector3(-16, 10.5f, 45));
            // Driving three frames at x -16, z 45 kills the car.
            Assert.True(player.isDead.Value);
        }

        // Movers in each mode, race changes from their race on, and a boost pad in the game's own (capped) way, over two races.
        [Fact]
        public void MoversRaceChangesAndCappedPadsFollowTheRaces()
        {
            var root = Root();
            Write(root, "mk-race", Map(new { deathDepth = 10 }, new[] { "Sand", "Sand", "Sand", "Sand" },
                Go("Pad", 30, 10.5f, 20, C("KitBoostPad", new { boostSpeed = 12, capAtBoostSpeed = true }), Trigger(4, 1, 4)),
                Go("Shown", 30, 10, 40, C("KitRoundChange", new { kind = "Show", fromRace = 2 })),
                Go("Hidden", 30, 10, 50, C("KitRoundChange", new { kind = "Hide", fromRace = 2 })),
                Go("Melt", 30, 0, 0, C("KitRoundChange", new { kind = "Surface", surface = "Magma", fromRace = 2 }), Road("Lava", 60, new { surface = "Sand" })),
                Go("Tide", 0, 0, 0, C("KitRoundChange", new { kind = "RaiseSea", fromRace = 1, risePerRace = 2, maxRise = 3 })),
                Go("Ping", 40, 10, 0, C("KitMover", new { mode = "PingPong", period = 2, hold = 0, moveBy = new[] { 0, 0, 10 } })),
                Go("Spin", 50, 10, 0, C("KitMover", new { mode = "Spin", rotateBy = new[] { 0, 90, 0 } })),
                Go("Once", 60, 10, 0, C("KitMover", new { mode = "OnceAfter", startAfter = 1, duration = 1, moveBy = new[] { 0, 5, 0 } })),
                Go("Loop", 70, 10, 0, C("KitMover", new { mode = "Loop", period = 2, hold = 0.5f, moveBy = new[] { 10, 0, 0 } }))));
            Install(root);
            var player = Play("mk-race");
            // A deathDepth of 10 below the road bottom at 9.5 gives -0.5.
            const float sea = 9.5f - 10f; // deathDepth below the lowest road
            string Lava() => At("Melt/Lava").GetComponent<SurfaceInfo>().surface.name;
            GameFlow.Draft();
            GameFlow.Place();
            // In race 1 the changes that start at race 2 have not applied yet. The sea has already
            // risen 2 m, since RaiseSea starts at race 1.
            Assert.Equal((false, true, "Sand", 2f), (At("Shown").gameObject.activeSelf, At("Hidden").gameObject.activeSelf, Lava(), Def.fogPlane.transform.position.y - sea));
            // The pad brings a standing car to its boost speed of 12 and no further.
            Assert.Equal(12f, Drive(player, new Vector3(30, 10.5f, 20), Vector3.zero).velocity.z, 2);
            // Over 2.5 s: PingPong swings 0-10 m smoothly, Loop runs 0-10 m and jumps back, Spin turns 90 deg/s; OnceAfter rises 5 m from 1 s into the race.
            Transform ping = At("Ping"), spin = At("Spin"), once = At("Once"), loop = At("Loop");
            float pingMin = 10, pingMax = 0, pingStep = 0, loopMax = 0, loopDrop = 0;
            // 150 frames over the 2.5 s noted above. Spin's 90 degrees a second then comes to 1.5
            // degrees a frame, checked to within 1 degree.
            for (int i = 0; i < 150; i++)
            {
                float z = ping.position.z, x = loop.position.x;
                var turn = spin.rotation;
                FrameDriver.Run(1);
                (pingMin, pingMax, pingStep) = (Math.Min(pingMin, ping.position.z), Math.Max(pingMax, ping.position.z), Math.Max(pingStep, Math.Abs(ping.position.z - z)));
                (loopMax, loopDrop) = (Math.Max(loopMax, loop.position.x - 70), Math.Max(loopDrop, x - loop.position.x));
                Assert.Equal(1.5f, Quaternion.Angle(turn, spin.rotation), 1);
            }
            Assert.Equal(0f, pingMin, 2);
            Assert.Equal(10f, pingMax, 2);
            // Ping never moves 1 m or more in a frame, so it swings smoothly. Loop reaches its 10
            // m and then drops back by over 9 m in a single frame.
            Assert.True(pingStep < 1f && loopMax > 9.9f && loopDrop > 9f, $"{pingStep} {loopMax} {loopDrop}");
            var clock = Traverse.Create(Loader("RaceClock"));
            float Since() => clock.Property("SinceStart").GetValue<float>();
            Assert.True(GameFlow.RunUntil(() => Since() > 0.9f, 300));
            // Before 1 s the OnceAfter mover is still at its starting height of 10.
            Assert.Equal(10f, once.position.y, 2);
            Assert.True(GameFlow.RunUntil(() => Since() > 2.1f, 300));
            // After 1 s of waiting plus 1 s of rising, it has risen the full 5 m.
            Assert.Equal(15f, once.position.y, 2);

            GameFlow.Race();
            GameFlow.ScoreBoard();
            GameFlow.Draft();
            GameFlow.Place();
            // In race 2 Show and Hide have both flipped and Lava has turned to Magma. The sea
            // would rise to 4 m but is capped at maxRise 3.
            Assert.Equal((true, false, "Magma", 3f), (At("Shown").gameObject.activeSelf, At("Hidden").gameObject.activeSelf, Lava(), Def.fogPlane.transform.position.y - sea));
            // OnceAfter starts again from its starting height in each race.
            Assert.Equal(10f, At("Once").position.y, 2);
        }

        [Fact]
        public void ATilesSeasonWinsAndSeasonsEndWithFreeRoam()
        {
            var root = Root();
            // Road2 is Dirt to drive on but carries a Sand season.
            Write(root, "mk-seasons", Map(new { seasonalBiomes = true }, new object[] { "Dirt", new { surface = "Dirt", season = "Sand" }, "Ice", "Sand" }));
            Install(root);
            var player = Play("mk-seasons");
            Assert.Equal("grass", Def.CurrentBiome.name);
            Drive(player, new Vector3(0, 10.5f, 15), Vector3.zero, 60);
            // On Road2 the biome follows the tile's Sand season, not its Dirt surface.
            Assert.Equal("desert", Def.CurrentBiome.name);
            Def.UpdateEnvironments();
            // Calling UpdateEnvironments again keeps the season from the tile.
            Assert.Equal("desert", Def.CurrentBiome.name);
            Drive(player, new Vector3(0, 10.5f, 25), Vector3.zero, 60);
            // On the Ice road the biome stays desert.
            Assert.Equal("desert", Def.CurrentBiome.name);
            Drive(player, new Vector3(0, 10.5f, 5), Vector3.zero, 60);
            Assert.Equal("grass", Def.CurrentBiome.name);
            Drive(player, new Vector3(0, 10.5f, 15), Vector3.zero, 60);
            GameFlow.Draft();
            // After the draft the biome is grass again, even though the car last stood on Road2's
            // Sand season.
            Assert.Equal("grass", Def.CurrentBiome.name);
        }
    }
}
