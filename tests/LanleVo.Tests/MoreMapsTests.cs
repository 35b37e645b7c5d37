/*
 * Integration tests that drive the More Maps plug-in inside one shared game host and check its
 * effects through the log, the level list, scene objects and files written beside the plug-in.
 * Private plug-in members are reached by name through Harmony's Traverse and AccessTools, so
 * renaming them breaks these tests. Tests that need extra routes write JSON into the routes folder
 * and reload, and the Routes helper deletes those files and restores the level array afterwards.
 * The host log grows across all tests, so most tests take a mark before acting and search only
 * host.Log[mark..].
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Game;
using Game.Levels;
using HarmonyLib;
using Player;
using UnityEngine;
using World;
using Xunit;
using static LanleVo.Tests.Shared;
using MoreMapsPlugin = LanleVo.MoreMaps.Plugin;

namespace LanleVo.Tests
{
    /// <summary>
    /// Sharing the "Host" collection makes xunit run these tests one after another against the same
    /// HostFixture, so game state left by one test is seen by the next.
    /// </summary>
    [Collection("Host")]
    public class MoreMapsTests
    {
        readonly HostFixture host;
        public MoreMapsTests(HostFixture host) => this.host = host;

        /// <summary>
        /// Reads the plug-in's private static Dir field, the folder holding routes and every dump,
        /// gallery and preview file checked below.
        /// </summary>
        static string Dir => Traverse.Create(typeof(MoreMapsPlugin)).Field("Dir").GetValue<string>();
        static string RoutesDir => Path.Combine(Dir, "routes");
        /// <summary>
        /// Resolves a type by name inside the plug-in assembly under the LanleVo.MoreMaps
        /// namespace, for reaching its private static state.
        /// </summary>
        static Traverse Part(string type) => Traverse.Create(typeof(MoreMapsPlugin).Assembly.GetType("LanleVo.MoreMaps." + type));
        /// <summary>
        /// Gets a static ConfigEntry field by name; setting its Value changes the live setting, so
        /// tests that turn options on must turn them off again.
        /// </summary>
        static ConfigEntry<T> Option<T>(string name) => Traverse.Create(typeof(MoreMapsPlugin)).Field(name).GetValue<ConfigEntry<T>>();
        /// <summary>
        /// Looks only at root objects of the current level's scene; First throws when none matches,
        /// which fails the calling test.
        /// </summary>
        static GameObject Root(string name) => LevelManager.instance.levelDefinition.gameObject.scene.GetRootGameObjects().First(g => g.name == name);

        /// <summary>
        /// Doubled braces are literal JSON braces, and pieces and more are inserted raw, so both
        /// must be valid JSON fragments; Route("Lost", p, "\"baseLevel\": \"Nowhere\"") gives {
        /// "name": "Lost", "baseLevel": "Nowhere", "pieces": [ p ] }.
        /// </summary>
        static string Route(string name, string pieces, string more = "\"baseLevel\": \"Snake\"") => $"{{ \"name\": \"{name}\", {more}, \"pieces\": [ {pieces} ] }}";

        // The plug-in's load path run again: routes/*.json read (CustomLevels.LoadRoutes), then LevelManager.Awake registers them.
        static void Reload()
        {
            // GetValue on a Traverse method calls the static method with no arguments.
            Part("CustomLevels").Method("LoadRoutes").GetValue();
            // Awake runs again on the existing instance, after LoadRoutes, so registration sees
            // the routes just read.
            AccessTools.Method(typeof(LevelManager), "Awake").Invoke(LevelManager.instance, null);
        }

        // Route files written for one test, loaded and registered; removed (with their levels) when disposed.
        sealed class Routes : IDisposable
        {
            /// <summary>
            /// Full paths of the written files, kept so Dispose can delete exactly these.
            /// </summary>
            readonly string[] files;
            /// <summary>
            /// Field initialisers run before the constructor body, so this captures the level array
            /// before Reload adds the new routes.
            /// </summary>
            readonly Level[] before = LevelManager.instance.levels;

            public Routes(params (string file, string json)[] routes)
            {
                files = routes.Select(r => Path.Combine(RoutesDir, r.file)).ToArray();
                foreach (var (file, json) in routes) File.WriteAllText(Path.Combine(RoutesDir, file), json);
                // Reloads only after every file is written, so all routes of one Routes object are
                // registered in a single pass.
                Reload();
            }

            public void Dispose()
            {
                // Routes are read again once the files are gone, and the levels are restored by
                // putting back the saved array rather than by running Awake again.
                foreach (var f in files) File.Delete(f);
                Part("CustomLevels").Method("LoadRoutes").GetValue();
                LevelManager.instance.levels = before;
            }
        }

        [Fact]
        public void StartsWithDebugOptionsRoutesAndPatches()
        {
            // No mark here: the startup lines from the host's first load are checked in the full
            // log.
            var log = host.Log;
            Assert.Contains("[Info   :More Maps] Levels: route 'Cannon Run' (cannon-run.json) on Snake, 8 pieces", log);
            foreach (var m in new[] { "LevelManager.Awake", "SceneManager.LoadLevel", "LevelDefinition.Init", "LevelSelect.BuildUI", "SceneManager.LoadAsyncScene", "PlayerGhostUtils.LoadGameGhost", "LevelManager.InitLevel" })
                Assert.Contains("[Info   :More Maps] Patched " + m, log);
            Assert.Contains("[Info   :More Maps] More Maps 0.1.0 loaded", log);
            // The config is read from BepInEx's config folder; each key is matched after a newline
            // so it must start its own line under the file.
            var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "lanlevo.moremaps.cfg"));
            Assert.Contains("[Debug]", cfg);
            foreach (var key in new[] { "DumpKit", "DumpAllTracks", "PreviewRoutes", "Probe", "Gallery", "Snapshot", "DumpBiomes", "QuitAfterDump" })
                Assert.Contains($"\n{key} = ", cfg);
        }

        [Fact]
        public void RouteLoadingWarnsWithoutAFolderAndSkipsUnreadableFiles()
        {
            // Slicing the log from this length keeps earlier tests' lines out of the checks.
            int mark = host.Log.Length;
            // The folder is moved aside, not deleted, and the finally block moves it back even
            // when LoadRoutes throws, since later tests rely on cannon-run.json.
            Directory.Move(RoutesDir, RoutesDir + ".aside");
            try { Part("CustomLevels").Method("LoadRoutes").GetValue(); }
            finally { Directory.Move(RoutesDir + ".aside", RoutesDir); }
            Assert.Contains($"[Warning:More Maps] Levels: no routes folder at {RoutesDir}", host.Log[mark..]);

            // One file holds truncated JSON and one the literal null; both are expected to be
            // reported as unreadable.
            using (new Routes(("a-broken.json", "{ \"name\": "), ("b-null.json", "null")))
            {
                var log = host.Log[mark..];
                Assert.Contains($"[Error  :More Maps] Levels: can't read {Path.Combine(RoutesDir, "a-broken.json")}", log);
                Assert.Contains($"[Error  :More Maps] Levels: can't read {Path.Combine(RoutesDir, "b-null.json")}", log);
                // The search starts at the last mention of b-null.json, so Cannon Run must be
                // reported after that error, showing that reading carries on past bad files.
                Assert.Contains("Levels: route 'Cannon Run' (cannon-run.json) on Snake, 8 pieces", log[log.LastIndexOf("b-null.json")..]);
            }
        }

        [Fact]
        public void RegistersEachRouteAsACloneOfItsBaseLevel()
        {
            GameFlow.MainMenu();
            var levels = LevelManager.instance.levels;
            var level = LevelNamed("Cannon Run");
            // NotSame checks that the custom level is its own object, not the stock Snake entry
            // under a new name.
            Assert.NotSame(LevelNamed("Snake"), level);
            Assert.Equal(("Snake", 2, false), (level.sceneName, level.difficulty, level.inGameStats.isReversible));
            // The index in the log line must match where the level actually sits in the registered
            // array.
            Assert.Contains($"[Info   :More Maps] Levels: registered 'Cannon Run' (scene Snake) at index {Array.IndexOf(levels, level)}", host.Log);
        }

        [Fact]
        public void RegistrationSkipsTakenNamesAndReportsAMissingBase()
        {
            int mark = host.Log.Length;
            const string piece = "{ \"type\": \"R001B101\" }";
            // Three routes: one on a base that doesn't exist, one reusing the stock name Snake,
            // and one based on NiceIce whose file sets difficulty 0.
            using (new Routes(("x-lost.json", Route("Lost", piece, "\"baseLevel\": \"Nowhere\"")), ("x-snake.json", Route("Snake", piece)),
                ("x-ice.json", Route("Plain Ice", piece, "\"baseLevel\": \"NiceIce\", \"difficulty\": 0"))))
            {
                var levels = LevelManager.instance.levels;
                // Single also catches a route registered twice after the reload.
                Assert.Single(levels, l => l.name == "Cannon Run");
                Assert.Single(levels, l => l.name == "Snake");
                Assert.DoesNotContain(levels, l => l.name == "Lost");
                // The error lists each known level as name=scene, here three stock levels.
                Assert.Contains("[Error  :More Maps] Levels: 'Lost': no base level 'Nowhere'. Levels: Snake=Snake, Danibugne=Danibugne, Nice Ice=NiceIce", host.Log[mark..]);
                // Plain Ice takes its scene from its base, and its difficulty is expected to equal
                // Nice Ice's.
                Assert.Equal(("NiceIce", LevelNamed("Nice Ice").difficulty), (LevelNamed("Plain Ice").sceneName, LevelNamed("Plain Ice").difficulty));
            }
        }

        [Fact]
        public void PlayingACustomLevelBuildsItsRouteFromTheStockPieces()
        {
            GameFlow.MainMenu();
            GameFlow.Lobby(1);
            int mark = host.Log.Length;
            GameFlow.LoadLevel("Cannon Run");
            var log = host.Log[mark..];
            // Counts in the builder's log line are fixed by cannon-run.json; changing that route
            // changes them.
            Assert.Contains("TrackBuilder: 'Cannon Run' on Snake: 10 pieces, 1 gaps, 36 tiles registered, hid 26 vanilla roots", log);
            Assert.Contains("Scenery: 'Cannon Run': 2 props", log);
            Assert.Contains("SceneFit: hid 4 scenery meshes on the road; trails camera at (-25, 88, 60), size 86", log);
            var def = LevelManager.instance.levelDefinition;
            // The stock root R000B101 stays active while stock R001B101 is hidden, and built
            // pieces carry a _MoreMaps suffix.
            Assert.True(Root("R000B101").activeSelf);
            Assert.False(Root("R001B101").activeSelf);
            // Built roots are named by type plus a three-digit number; in Plain Cannon below the
            // route's first piece is Cannon_MoreMaps000.
            var ice = Root("R012B101_MoreMaps003");
            // The piece's own surface is switched to Ice while its Border_L child keeps Concrete.
            Assert.Equal(("Ice", "Concrete"), (ice.GetComponent<SurfaceInfo>().surface.name, Child(ice.transform, "Border_L").GetComponent<SurfaceInfo>().surface.name));
            Assert.Equal(new Vector3(-15f, 0f, 40f), ice.transform.position);
            Assert.Contains(ice.GetComponent<LevelTileObject>(), def.tiles);
            Assert.Equal("Asphalt", Root("R001B101_MoreMaps010").GetComponent<SurfaceInfo>().surface.name);
            Assert.NotNull(Root("Cannon_MoreMaps006").GetComponentInChildren<BoxCollider>());
            Assert.Equal(new Vector3(-50f, 6.5f, 115f), def.finishLine.transform.position);
            // Raced to its finish: up the Ice slope, then the cannon's flight over the gap.
            GameFlow.Round();
            // The standings text is the failure message, shown only when the car did not finish.
            Assert.True(GameManager.Players[0].finishedRace.Value, GameFlow.Standings());
            Assert.Contains("Cannon: fired Player0", host.Log[mark..]);
        }

        [Fact]
        public void BuildingBorrowsDonorPiecesRaisesTheStartAndKeepsTheStockTrackOnErrors()
        {
            GameFlow.MainMenu();
            int mark = host.Log.Length;
            using (new Routes(("y-canyon.json", Route("Canyon", "{ \"type\": \"R001B101\" }, { \"type\": \"SandCanyon\" }, { \"type\": \"R001B101\" }", "\"baseLevel\": \"Snake\", \"startRise\": 2")),
                ("y-unknown.json", Route("Unknown Piece", "{ \"type\": \"R999B101\" }")), ("y-missing.json", Route("Missing Tile", "{ \"type\": \"R068B101\" }")),
                ("y-split.json", Route("Split", "{ \"type\": \"R078B101\", \"split\": [ [ { \"type\": \"R001B101\" } ], [ { \"type\": \"R001B101\" } ] ], \"merge\": { \"type\": \"R078B101\" } }, { \"type\": \"R019B101\" }"))))
            {
                GameFlow.LoadLevel("Canyon");
                var log = host.Log[mark..];
                // Pieces not found in Snake are taken from Danibugne before Snake itself is
                // loaded.
                Assert.Contains("KitLibrary: loading Danibugne for R114B101, R007B101, R063B101, R064B101, R068B101, R069B101", log);
                Assert.Contains("Levels: loading Snake after borrowing pieces from other tracks", log);
                Assert.Contains("TrackBuilder: 'Canyon' on Snake: 3 pieces, 0 gaps", log);
                Assert.True(Root("R114B101_MoreMaps001_00").activeSelf);
                // startRise 2 lifts the start line to a height of 2, compared to three decimal
                // places.
                Assert.Equal(2f, LevelManager.instance.levelDefinition.startLine.transform.position.y, 3);
                GameFlow.LoadLevel("Split");
                // Split counts 5 pieces: the R078B101 fork, one R001B101 in each of the two
                // branches, the R078B101 merge, then R019B101.
                Assert.Contains("TrackBuilder: 'Split' on Snake: 5 pieces, 0 gaps", host.Log[mark..]);

                // An unknown type and a type absent from Snake both make the builder keep the
                // stock track, so R001B101 is active again afterwards.
                GameFlow.LoadLevel("Unknown Piece");
                Assert.Contains("[Error  :More Maps] TrackBuilder: 'Unknown Piece': unknown piece type 'R999B101'; keeping the vanilla track", host.Log[mark..]);
                Assert.Contains("Levels: loading Snake afresh", host.Log[mark..]);
                Assert.True(Root("R001B101").activeSelf);
                GameFlow.LoadLevel("Missing Tile");
                // The error lists the piece types Snake offers.
                Assert.Contains("[Error  :More Maps] TrackBuilder: 'Missing Tile': no 'R068B101' tile in Snake; keeping the vanilla track. Types here: R000B101 R001B101", host.Log[mark..]);
                Assert.True(Root("R001B101").activeSelf);
            }
        }

        [Fact]
        public void CannonFiresItsOwnersCarThatEntersItsTriggerAtItsSpeedAndPitchOnceASecond()
        {
            GameFlow.MainMenu();
            // Both players[0] and players[1] are used below; players[0] is the car the cannon is
            // expected to fire.
            var players = GameFlow.Lobby(1, 1);
            GameFlow.LoadLevel("Cannon Run");
            int mark = host.Log.Length;
            var car = players[0].controller;
            // Moving the sphere rigidbody places the car inside the cannon's trigger.
            car.sphereRigidbody.position = Child(Root("Cannon_MoreMaps006").transform, "LaunchTrigger").position;
            Assert.True(FrameDriver.RunUntil(() => host.Log[mark..].Contains("Cannon: fired Player0 at 40 m/s"), 5));
            var fired = car.sphereRigidbody.velocity;
            Assert.Equal(0f, fired.x, 0.01f);
            // At 40 m/s and 20 degrees the forward part is 40·cos 20° ≈ 37.59 and x stays 0; the
            // upward part starts near 40·sin 20° ≈ 13.7 but frames pass before the read, so only y
            // > 10 is asserted.
            Assert.Equal(40f * Mathf.Cos(20f * Mathf.Deg2Rad), fired.z, 0.01f);
            Assert.True(fired.y > 10f);

            // A cannon without speed and pitch: 60 m/s at 25 degrees.
            using (new Routes(("z-cannon.json", Route("Plain Cannon", "{ \"type\": \"Cannon\" }, { \"type\": \"R001B101\" }"))))
            {
                GameFlow.LoadLevel("Plain Cannon");
                var launch = Child(Root("Cannon_MoreMaps000").transform, "LaunchTrigger");
                // The launch velocity is read from the private field of the CannonLaunch behaviour
                // on the trigger.
                var v = Traverse.Create(launch.GetComponents<MonoBehaviour>().Single(b => b.GetType().Name == "CannonLaunch")).Field("velocity").GetValue<Vector3>();
                Assert.Equal(60f, v.magnitude, 0.01f);
                // Pitch is recovered as asin(y/|v|): at 60 m/s and 25 degrees, y ≈ 60·sin 25° ≈
                // 25.4.
                Assert.Equal(25f, Mathf.Asin(v.y / v.magnitude) * Mathf.Rad2Deg, 0.01f);
                mark = host.Log.Length;
                // Both cars enter the trigger, yet only players[0] is expected to be launched;
                // players[1] stays active with zero velocity.
                foreach (var p in players) p.controller.sphereRigidbody.position = launch.position;
                FrameDriver.Run(3);
                Assert.True((v - players[0].controller.sphereRigidbody.velocity).magnitude < 1f);
                Assert.True(players[1].controller.gameObject.activeInHierarchy);
                Assert.Equal(Vector3.zero, players[1].controller.sphereRigidbody.velocity);
                // Entering again within three frames must not fire a second time, so the sliced
                // log holds exactly one fired line.
                players[0].controller.sphereRigidbody.position = launch.position;
                FrameDriver.Run(3);
                Assert.Single(host.Log[mark..].Split('\n'), l => l.Contains("Cannon: fired"));
            }
        }

        [Fact]
        public void CustomLevelsGetNoOnlineGhost()
        {
            // The same fake ghost is saved under both names, so only the plug-in's handling can
            // tell them apart.
            var saved = new PlayerGhostUtils.PlayerGhost { levelName = "Cannon Run" };
            PlayerGhostUtils.Saved["Cannon Run"] = PlayerGhostUtils.Saved["Snake"] = saved;
            try
            {
                GameFlow.MainMenu();
                GameFlow.LoadLevel("Cannon Run");
                Assert.Null(LevelManager.instance.ghost);
                (bool, PlayerGhostUtils.PlayerGhost) got = (true, saved);
                // A padded, lower-case spelling of the custom name still gets (false, null), while
                // Snake returns the saved ghost.
                PlayerGhostUtils.LoadGameGhost(" cannon run ", r => got = r);
                Assert.Equal((false, null), got);
                PlayerGhostUtils.LoadGameGhost("Snake", r => got = r);
                Assert.Equal((true, saved), got);
            }
            finally { PlayerGhostUtils.Saved.Remove("Cannon Run"); PlayerGhostUtils.Saved.Remove("Snake"); }
        }

        /// <summary>
        /// A surface's main effect colour, used to check that each surface shows up in the
        /// generated pictures.
        /// </summary>
        static Color32 SurfaceColour(string name) => SurfaceManager.instance.surfaces.First(s => s.name == name).effects.mainColor;

        [Fact]
        public void LevelSelectShowsTheRoutesPreviewCountsThemeAndPictures()
        {
            GameFlow.MainMenu();
            var level = GameFlow.LevelSelect().elements.Select(e => e.level).Single(l => l.name == "Cannon Run");
            var preview = Assert.Single(level.previewMeshes);
            Assert.Equal(new[] { "Asphalt", "Concrete", "Ice" }, preview.surfaces.Select(s => s.name));
            Assert.Equal(new[] { "LevelMeshPreview_Asphalt", "LevelMeshPreview_Concrete", "LevelMeshPreview_Ice" }, preview.renderer.sharedMaterials.Select(m => m.name));
            Assert.Equal(3, preview.mesh.subMeshCount);
            // 9 + 20 + 1 gives 30 counted tiles across the three surfaces of Cannon Run.
            Assert.Equal("Asphalt 9, Concrete 20, Ice 1", string.Join(", ", level.surfaceTileCount.Select(c => $"{c.surface.name} {c.count}")));
            Assert.Equal("Asphalt", level.biomeSurface.name);
            Assert.Equal(("MoreMaps Cannon Run card", 256, 256), (level.previewImage.name, level.previewImage.width, level.previewImage.height));
            Assert.Equal(("MoreMaps Cannon Run thumbnail", 320, 240), (level.thumbnailImage.name, level.thumbnailImage.width, level.thumbnailImage.height));
            foreach (var picture in new[] { level.previewImage, level.thumbnailImage })
                Assert.All(new[] { "Asphalt", "Concrete", "Ice" }, s => Assert.Contains(SurfaceColour(s), picture.GetPixels32()));
        }

        [Fact]
        public void LevelSelectUsesArtBesideTheRouteAndReportsUnplannableRoutes()
        {
            GameFlow.MainMenu();
            int mark = host.Log.Length;
            var art = new Texture2D(4, 2);
            // A PNG named after the route file plus .preview.png is expected to replace the
            // generated card, while the thumbnail is still generated.
            File.WriteAllBytes(Path.Combine(RoutesDir, "w-framed.preview.png"), art.EncodeToPNG());
            try
            {
                using (new Routes(("w-framed.json", Route("Framed", "{ \"type\": \"R001B101\", \"surface\": \"Magma\" }")), ("w-bad.json", Route("Unplannable", "{ \"type\": \"R999\" }"))))
                {
                    GameFlow.LevelSelect();
                    var framed = LevelNamed("Framed");
                    Assert.Equal(("w-framed.preview", 4, 2), (framed.previewImage.name, framed.previewImage.width, framed.previewImage.height));
                    Assert.Equal("MoreMaps Framed thumbnail", framed.thumbnailImage.name);
                    var magma = framed.previewMeshes[0].renderer.sharedMaterials[0];
                    // The Magma surface set on the piece gives the preview material its name, its
                    // colour and the level's biome surface.
                    Assert.Equal(("LevelMeshPreview_Magma", new Color(0.55f, 0.25f, 0.9f)), (magma.name, magma.GetColor("_Color")));
                    Assert.Equal("Magma", framed.biomeSurface.name);
                    Assert.Contains("[Error  :More Maps] LevelSelect: 'Unplannable': unknown piece type 'R999'", host.Log[mark..]);
                    // A route that can't be planned is still registered, only with no preview
                    // meshes.
                    Assert.Empty(LevelNamed("Unplannable").previewMeshes);
                }
            }
            finally { File.Delete(Path.Combine(RoutesDir, "w-framed.preview.png")); }
        }

        static (int, int) PngSize(string file)
        {
            // LoadImage resizes this 1x1 texture to the file's size, and its result is asserted so
            // an unreadable file fails here.
            var t = new Texture2D(1, 1);
            Assert.True(t.LoadImage(File.ReadAllBytes(Path.Combine(Dir, file))));
            return (t.width, t.height);
        }

        // A game start at the main menu with some [Debug] options on: the pass runs on the first menu of a run only.
        static void StartAtMenu(params string[] options)
        {
            // Clearing _started lets the main-menu pass run again in this test run.
            Part("AutoDump").Field("_started").SetValue(false);
            foreach (var o in options) Option<bool>(o).Value = true;
            GameFlow.MainMenu();
        }

        [Fact]
        public void DebugPassesAtTheMainMenuWriteTheirFilesOnceAndReloadTheMenu()
        {
            int mark = host.Log.Length;
            // These option flags are expected to clear themselves once their pass has run.
            string[] passes = { "DumpAllTracks", "DumpBiomes", "RunProbe" };
            Option<string>("Gallery").Value = "Snake";
            // Snapshot names a scene and a list of points; the second point is not a valid point.
            Option<string>("Snapshot").Value = "Snake: 0,0,30 | no point";
            try
            {
                StartAtMenu(passes.Append("DumpKit").ToArray());
                // Finished means DumpBiomes has switched itself off and the MainMenu scene is
                // active again.
                Assert.True(GameFlow.RunUntil(() => !Option<bool>("DumpBiomes").Value && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu", 3000));
            }
            finally { Option<bool>("DumpKit").Value = false; }
            var log = host.Log[mark..];
            foreach (var scene in new[] { "Snake", "Danibugne", "NiceIce", "Umbrellas" })
            {
                // Each scene is dumped twice: once under its level name and once with ? from the
                // scene's own LevelDefinition.Init.
                Assert.Contains($"KitDump: {scene} ({LevelManager.instance.levels.First(l => l.sceneName == scene).name}): ", log);
                Assert.Contains($"KitDump: {scene} (?): ", log); // DumpKit: the scene's LevelDefinition.Init
                Assert.Contains("== Asphalt biome: cityEnvironmentBiomeVisuals", File.ReadAllText(Path.Combine(Dir, $"biomes-{scene}.txt")));
            }
            Assert.Contains("\"scene\": \"Umbrellas\"", File.ReadAllText(Path.Combine(Dir, "kit-Umbrellas.json")));
            Assert.Contains("Probe: surface #0 Asphalt friction 1", log);
            Assert.Contains("Probe: level 'Cannon Run' preview", log);
            // Six 320-pixel cells to a row gives 1920 wide; 20 pieces need 4 rows, so 4 × 320 =
            // 1280 high.
            Assert.Equal((1920, 1280), PngSize("gallery-Snake.png")); // 20 pieces, 6 a row
            Assert.Equal((800, 600), PngSize("snapshot-Snake-0-top.png"));
            Assert.Contains("Snapshot: wrote " + Path.Combine(Dir, "snapshot-Snake-0-270.png"), log);
            Assert.Single(log.Split('\n'), l => l.Contains("AutoDump: done"));
            Assert.All(passes, p => Assert.False(Option<bool>(p).Value));
            // Gallery and Snapshot are cleared to empty strings after their pass.
            Assert.Equal(("", ""), (Option<string>("Gallery").Value, Option<string>("Snapshot").Value));
        }

        [Fact]
        public void PreviewRoutesRendersEachRouteAndQuitsWhenAsked()
        {
            int mark = host.Log.Length;
            StartAtMenu();
            // A condition that is never true just runs the game for 200 steps, giving any pass
            // time to show up in the log.
            GameFlow.RunUntil(() => false, 200);
            Assert.DoesNotContain("AutoDump", host.Log[mark..]);
            try
            {
                StartAtMenu("PreviewRoutes", "QuitAfterDump");
                // With QuitAfterDump the run ends in a quit request instead of a return to the
                // main menu.
                Assert.True(GameFlow.RunUntil(() => Application.quitRequested, 600));
            }
            finally { Option<bool>("QuitAfterDump").Value = false; Application.quitRequested = false; }
            var log = host.Log[mark..];
            Assert.Contains("Preview: 'Cannon Run': 90 centre-line samples, 0 problems, length 159 m", log);
            Assert.Contains("Preview: cannon #6: lands on R001B101_MoreMaps008", log);
            Assert.Equal((1280, 1280), PngSize("preview-Cannon Run-top.png"));
            Assert.Equal((960, 960), PngSize("preview-Cannon Run-cannon6.png"));
            Assert.Equal((800, 600), PngSize("preview-Cannon Run-select.png"));
            // Quitting replaces the reload of MainMenu that the passes above end with.
            Assert.DoesNotContain("AutoDump: loading MainMenu", log);
            Assert.False(Option<bool>("PreviewRoutes").Value);
        }
    }
}
