/*
 * Checks the Good Cards plug-in in the shared hosted game. Most tests start a fresh hosted Snake
 * level with Level, spawn or draft cards, advance frames with FrameDriver, and then check effects
 * on the car, child parts and components found by type name, and log text read from a mark taken
 * at the test's start. Config entries are changed only for the span of a using block through With.
 * Network tests connect fake clients and read the bytes captured in NetworkDriver.Outbox with
 * FastBufferReader, in the order they were written. They deliver hand-built messages with Message
 * and disconnect or restore the host in finally so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Unity.Mono;
using Game;
using HarmonyLib;
using LanleVo.CustomContent;
using Newtonsoft.Json.Linq;
using Obstacles;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using World;
using Xunit;
using static LanleVo.Tests.Shared;
using Object = UnityEngine.Object;

namespace LanleVo.Tests
{
    // 002 Good Cards: start, registration, draft, spawn, zones on a car, Toilet / Sewer Exit, lobby sync, trigger relay, debug keys.
    [Collection("Host")]
    public class CustomContentTests
    {
        /// <summary>
        /// Most cards are placed here, 50 m along z, and cars are moved 30 m short of it between
        /// cases.
        /// </summary>
        static readonly Vector3 Spot = new Vector3(0f, 0f, 50f);
        /// <summary>
        /// The plug-in assembly's folder; its obstacles subfolder holds the JSON data cards whose
        /// nodes the tests compare against.
        /// </summary>
        static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        readonly HostFixture host;

        public CustomContentTests(HostFixture host) => this.host = host;

        /// <summary>
        /// Sets one Good Cards config entry; tests dispose the result at the end of a using block
        /// so the change covers only that block.
        /// </summary>
        static IDisposable With<T>(string section, string key, T value) => Shared.With(Plugin.Guid, section, key, value);

        // A fresh Snake level in free roam, hosted (the lobby lets remote clients left by other tests go).
        static PlayerData Level()
        {
            GameFlow.MainMenu();
            var nm = NetworkManager.Singleton;
            // A client session left by a client-side test is ended here, so Lobby then starts as
            // host.
            if (nm && nm.IsListening && !nm.IsServer) Shutdown();
            var p = GameFlow.Lobby(1)[0];
            GameFlow.LoadLevel("Snake");
            return p;
        }

        // A session ends with a frame of its own (as Netcode's Shutdown completes at the frame's end), so the plug-ins see
        // it end before a new one starts (else one keeps handlers on the old session's messaging manager).
        static void Shutdown()
        {
            NetworkManager.Singleton.Shutdown();
            FrameDriver.Run(1);
        }

        /// <summary>
        /// Good Cards entries appear in the catalog under "CustomContent_" followed by the card id.
        /// </summary>
        static ObstacleDescription Card(string id) => Catalog("CustomContent_" + id);

        // A placed card, one frame old.
        static Obstacle Put(ObstacleDescription card, PlayerData p, Vector3 at, int affix = 0)
        {
            // The true flag spawns the card as placed; the in-hand test below passes false, and
            // its zone then leaves the car alone.
            var o = card.Spawn(p, at, Quaternion.identity, Vector3.one, true, affix);
            FrameDriver.Run(1);
            return o;
        }

        /// <summary>
        /// Matching by simple type name, inactive children included, lets the tests find plug-in
        /// components without referencing their types.
        /// </summary>
        static bool Has(Component o, string type) => o.GetComponentsInChildren<Component>(true).Any(c => c.GetType().Name == type);
        /// <summary>
        /// "&lt;id&gt;/&lt;name&gt;" is the form each card takes in the catalog messages.
        /// </summary>
        static string CardKey(ObstacleDescription d) => d.id + "/" + d.name;
        /// <summary>
        /// Draws n cards as the draft does; an empty slot shows as "-".
        /// </summary>
        static string[] Roll(int n) => ObstacleManager.instance.GetRandomObstaclesDescriptions(false, n).Item1.Select(c => c.Item2 ? c.Item2.name : "-").ToArray();

        /// <summary>
        /// A trigger message carries the object id, a channel and three zero floats.
        /// </summary>
        static byte[] Trigger(ulong id, int channel) => Message(id, channel, 0f, 0f, 0f);

        static string[] Strings(FastBufferReader r, int count)
        {
            var list = new string[count];
            // Reads count strings in the order the sender wrote them.
            for (int i = 0; i < count; i++) r.ReadValueSafe(out list[i]);
            return list;
        }

        /// <summary>
        /// A mousetrap counts as shut once its Hinge_Motion is within 1 degree of -175 degrees
        /// about x.
        /// </summary>
        static bool Shut(Obstacle trap) => Quaternion.Angle(Child(trap, "Hinge_Motion").localRotation, Quaternion.Euler(-175f, 0f, 0f)) < 1f;
        /// <summary>
        /// Lists the recipients of captured messages with that name, in send order.
        /// </summary>
        static ulong[] SentTo(string name) => NetworkDriver.Outbox.Where(m => m.name == name).Select(m => m.to).ToArray();

        [Fact]
        public void StartsWithItsConfigDataCardsAndPatches()
        {
            var log = host.Log;
            Assert.Contains("[Info   :Good Cards] Good Cards 0.2.0 loaded", log);
            foreach (var file in Directory.GetFiles(Path.Combine(Folder, "obstacles"), "*.json"))
                Assert.Matches($@"DataObstacle: loaded {Path.GetFileNameWithoutExtension(file)} \({JObject.Parse(File.ReadAllText(file))["nodes"].Count()} nodes\)", log);
            // Reads the config file BepInEx wrote for the plug-in, so defaults and sections are
            // checked as they appear on disk.
            var cfg = File.ReadAllText(((BaseUnityPlugin)host.Plugin(Plugin.Guid)).Config.ConfigFilePath);
            foreach (var key in new[] { "[Draft]", "CustomCardChance = 0.2", "[Debug]", "EnableDebugKeys = false", "VerboseLog", "ForceCard", "ForceAffixIndex", "[Card.BumperPillar]", "Width = 3", "BounceFactor", "[Card.Vacuum]", "Rarity = Uncommon", "Carrier = " })
                Assert.Contains(key, cfg);
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ObstacleManager), "Awake")).Owners);
            // The Steer getter patch is what the ReverseRoad case relies on when it reads
            // car.Steer as -1.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.PropertyGetter(typeof(SphereCarController), "Steer")).Owners);
        }

        [Fact]
        public void RegistersEachCardAsAVariantOfItsCarrier()
        {
            // Slicing the log from this length keeps earlier tests' lines out of the match.
            int mark = host.Log.Length;
            Level();
            var bumper = Card("BumperPillar");
            Assert.Matches(@"CustomCards: BumperPillar at index \d+ \(carrier Pea, rarity Uncommon\)", host.Log[mark..]);
            // Card ids are fixed, not generated at each run, so the same card gets the same Guid
            // on every machine.
            Assert.Equal("6f1c2a5e-3b7d-4c1e-9a8f-2d5b7e0c4a11", bumper.id.ToString());
            // A variant shares its carrier's prefab rather than getting one of its own.
            Assert.Same(Catalog("Pea").prefab, bumper.prefab);
            Assert.Equal(ObstacleDescription.ObstacleRarity.Uncommon, bumper.rarity);
            Assert.Equal("The Bumper", bumper.displayName.GetLocalizedString());
            Assert.Equal("Pea", Catalog("Pea").displayName.GetLocalizedString());
            Assert.Equal("The Vacuum", Card("Vacuum").displayName.GetLocalizedString());
            Assert.Equal(("BumperPillar", 64), (bumper.thumbnail.name, bumper.thumbnail.width));
            Assert.Equal("Vacuum", Card("Vacuum").thumbnail.name);
            var field = Card("ShockMinefield");
            // ShockMinefield sits on Scatter with a full-art texture of its own, but reuses
            // DashCountIncrease's background material.
            Assert.Equal(("Scatter", true, "ShockMinefield_FullArt"), (field.prefab.name, field.isFullArt, field.overrideBackGroundMaterialTexture.name));
            Assert.Same(Catalog("GameModifier_DashCountIncrease").overrideBackGroundMaterial, field.overrideBackGroundMaterial);
            // These cards have maxQuantity 0, which the draft test treats as never drawn; the
            // Toilet's is -1.
            Assert.All(new[] { "TestArena", "SewerExit", "DominoLine" }, id => Assert.Equal(0, Card(id).maxQuantity));
            Assert.Equal(-1, Card("Toilet").maxQuantity);
        }

        [Fact]
        public void DraftsCustomCardsByChanceAndForcedOnes()
        {
            Level();
            using (With("Draft", "CustomCardChance", 1f))
                Assert.All(Roll(6), n => Assert.True(n.StartsWith("CustomContent_") && Card(n[14..]).maxQuantity != 0, n));
            using (With("Draft", "CustomCardChance", 0f))
                Assert.DoesNotContain(Roll(6), n => n.StartsWith("CustomContent_"));
            using (With("Debug", "ForceCard", "LongRoad, CurvedRoad"))
                Assert.Equal(new[] { "CustomContent_CurvedRoad", "CustomContent_LongRoad" }, Roll(4).Distinct().OrderBy(n => n));
            using (With("Debug", "ForceCard", "*"))
                Assert.All(Roll(4), n => Assert.StartsWith("CustomContent_", n));
            int mark = host.Log.Length;
            // An unknown forced name is reported in the log rather than drawn.
            using (With("Debug", "ForceCard", "NoSuchCard"))
                Roll(2);
            Assert.Contains("Debug.ForceCard: 'NoSuchCard' isn't a registered custom card", host.Log[mark..]);
        }

        // A forced card with a forced affix.
        [Fact]
        public void SpawnsADrawnCardOnItsStrippedCarrierWithItsAffix()
        {
            var p = Level();
            int mark = host.Log.Length;
            using (With("Debug", "ForceCard", "Mousetrap"))
            using (With("Debug", "ForceAffixIndex", 1))
                Assert.Equal("CustomContent_Mousetrap", GameFlow.Draft()[0].name);
            Assert.Equal(1, GameManager.instance.draftAffixes[0].Item1);
            var trap = p.currentObstacle;
            Assert.Contains("VisualSwap: Mousetrap built on Pea", host.Log[mark..]);
            Assert.Contains("Affix: applied Big to Pea", host.Log[mark..]);
            Assert.Equal(1.5f, trap.transform.localScale.x, 3);
            // Stripping removes the carrier's Body collider; the card's plate, triggered hinge and
            // killing bar take its place.
            Assert.False(Child(trap, "Body").GetComponent<Collider>());
            Assert.True(Has(trap, "TriggerPlate") && Has(Child(trap, "Hinge_Motion"), "TriggeredMotion") && Child(trap, "Bar").GetComponent<KillZone>());
            GameFlow.Place();
            Assert.Equal(Obstacle.ObstacleState.Placed, trap.state);
        }

        // Each data file builds the parts it names; animated, timed and consumed parts do their work.
        [Fact]
        public void EveryDataCardBuildsItsParts()
        {
            var p = Level();
            // Maps each zone "type" value in the data files to the component name it must build.
            var types = new JObject { ["kill"] = "KillZone", ["bounce"] = "BounceZone", ["accel"] = "AccelerationZone", ["slow"] = "SlowDownZone", ["push"] = "PushZone",
                ["launch"] = "LaunchZone", ["plate"] = "TriggerPlate", ["toilet"] = "ToiletZone", ["gravity"] = "LowGravityShape", ["spawn"] = "SpawnZone", ["slingshot"] = "SlingshotZone",
                ["oil"] = "SurfaceInfo", ["splash"] = "OilSplash", ["vacuum"] = "VacuumZone", ["wind"] = "WindTunnelZone", ["speedbump"] = "SpeedBumpZone", ["grow"] = "GrowZone" };
            int mark = host.Log.Length, i = 0;
            foreach (var file in Directory.GetFiles(Path.Combine(Folder, "obstacles"), "*.json"))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                // Cards are laid out eight to a row, 25 m apart from x = 40; i = 9 gives x = 40 +
                // 1 * 25 = 65 and z = 1 * 25 = 25, then i becomes 10.
                var o = Card(id).Spawn(p, new Vector3(40f + i % 8 * 25f, 0f, i++ / 8 * 25f), Quaternion.identity, Vector3.one);
                foreach (JObject node in JObject.Parse(File.ReadAllText(file))["nodes"])
                {
                    // Each node's part is found by its name under the card's "CustomContent_<id>"
                    // child.
                    var part = Child(Child(o, "CustomContent_" + id), (string)node["name"]);
                    Assert.True(node["mesh"] == null || part.GetComponentInChildren<MeshFilter>().sharedMesh, id);
                    Assert.True(node["collider"] == null || part.GetComponentInChildren<Collider>(), id);
                    foreach (var (key, type) in new[] { ("anim", "NetworkAnimatedTransformation"), ("motion", "TriggeredMotion"), ("timed", "TimedActive"), ("effect", "BurstEffect"), ("crumble", "Crumble") })
                        Assert.True(node[key] == null || part.GetComponentsInChildren<Component>(true).Any(c => c.GetType().Name == type || c.GetType().BaseType?.Name == type), id + " " + key);
                    if (node["zone"] != null) Assert.True(Has(part, (string)types[(string)node["zone"]["type"]]), id);
                }
            }
            // 46 distinct card names must appear in "VisualSwap: ... built on" lines written since
            // the mark.
            Assert.Equal(46, Regex.Matches(host.Log[mark..], @"VisualSwap: (\w+) built on").Select(m => m.Groups[1].Value).Distinct().Count());
            Assert.DoesNotMatch(@"Good Cards\] .*(unknown zone type|no vanilla material|failed)", host.Log[mark..]);

            var table = Put(Card("Turntable"), p, Spot);
            var turn = Child(table, "Platter_Pivot").localRotation;
            FrameDriver.Run(10);
            // Ten frames are enough for the turntable's platter to have turned.
            Assert.NotEqual(turn, Child(table, "Platter_Pivot").localRotation);
            var mole = Child(Put(Card("WhackAMole"), p, Spot + Vector3.right * 10f), "Mole_Pivot").GetComponent<Collider>();
            // The mole's collider must switch off and then on again, each within 200 frames.
            Assert.True(FrameDriver.RunUntil(() => !mole.enabled, 200) && FrameDriver.RunUntil(() => mole.enabled, 200));
        }

        [Fact]
        public void EachZoneActsOnACarThatEntersIt()
        {
            var p = Level();
            using (With("Draft", "CustomCardChance", 0f))
                GameFlow.Draft();
            GameFlow.Place();
            Assert.True(GameManager.IsRacing);
            var car = p.controller;
            var body = car.sphereRigidbody;
            Obstacle o = null;
            bool Near(float a, float b) => Mathf.Abs(a - b) < 1f;
            // Each card placed at Spot, the car put in it (offset, velocity); the effect must show within 4 s, or after `s` seconds when given.
            var cases = new (string card, Vector3 at, Vector3 v, float s, Func<bool> ok)[]
            {
                ("HotSaucePuddle", new(0f, 0.5f, 0f), new(0f, 0f, 10f), 0f, () => body.velocity.z >= 40f),
                ("Sponge", new(0f, 0.5f, 0f), new(0f, 0f, 10f), 0f, () => body.velocity.z < 9.99f),
                ("Mattress", new(0f, 1.4f, 0f), new(0f, -10f, 5f), 0f, () => Near(body.velocity.y, 15f)),
                ("RubberDuck", new(0f, 1f, -1.5f), new(0f, 0f, 20f), 0f, () => Near(body.velocity.z, -18f) && Near(body.velocity.y, 5f)),
                ("BumperPillar", new(0f, 1f, -1.2f), new(0f, 0f, 20f), 0f, () => Near(body.velocity.z, -18f) && Near(body.velocity.y, 4f)),
                ("WhoopeeCushion", new(0f, 0.5f, 0f), Vector3.zero, 0f, () => Near(body.velocity.y, 16f)),
                ("SpeedBump", new(0f, 0.5f, 0f), new(0f, 0f, 25f), 0f, () => Near(body.velocity.y, 22f) && Near(body.velocity.z, 22.5f)),
                ("WindTunnel", new(0f, 0.5f, 5f), new(0f, 0f, 10f), 0f, () => body.velocity.z < -30f),
                ("LowGravityZone", new(0f, 5f, 0f), Vector3.zero, 0.5f, () => Near(body.velocity.y, -6f)),
                ("BabyOil", new(0f, 0.5f, -4f), new(0f, 0f, 15f), 0f, () => car.CurrentSurface.name == "GoodCards_Oil" && Object.FindObjectsOfType<MeshRenderer>().Any(r => r.name == "GoodCards_OilDrop")),
                ("Vacuum", new(0f, 0.5f, -6f), Vector3.zero, 0f, () => Near(body.velocity.z, -40f)),
                ("Slingshot", new(0f, 0.5f, -3f), new(0f, 0f, 12f), 0f, () => body.velocity.z < -14f),
                ("ReverseRoad", new(0f, 0.5f, -5f), Vector3.zero, 0f, () => car.Steer == -1f && car.AirSteer == -0.5f),
                ("ShockMine", new(0f, 0.5f, 0f), Vector3.zero, 0f, () => !o && body.velocity.y > 10f),
                ("LegoBrick", new(0f, 0.5f, 0f), Vector3.zero, 0f, () => p.isDead.Value),
                ("Mousetrap", new(0f, 0.5f, 2.3f), Vector3.zero, 0f, () => Shut(o)),
                ("MagnifyingGlass", new(0f, 1f, 0f), Vector3.zero, 1f, () => Near(car.scaleModifier, 2.2f) && Near(car.car.localScale.x, 2.2f) && Near(car.floorRaycastDistance, 2.64f)),
            };
            // Steer input stays at 1 for every case, so ReverseRoad shows up as Steer -1 and
            // AirSteer -0.5.
            car.steerInput = 1f;
            foreach (var c in cases)
            {
                // The car is moved 30 m short of Spot before each card is placed, then put at the
                // case's offset with the case's velocity.
                Drive(p, Spot + Vector3.back * 30f, frames: 0);
                o = Put(Card(c.card), p, Spot);
                Drive(p, Spot + c.at, c.v, 0);
                if (c.s > 0f) FrameDriver.RunSeconds(c.s);
                // A case with s set is checked once after s seconds; the rest are polled for up to
                // 240 frames.
                Assert.True(c.s > 0f ? c.ok() : FrameDriver.RunUntil(c.ok, 240), c.card);
                // The MagnifyingGlass is left in place, and the growth it gave the car is timed
                // after the loop.
                if (c.card != "MagnifyingGlass") ObstacleManager.Delete(o);
            }
            // Grown for 8 s in all.
            FrameDriver.RunSeconds(6f, 0.1f);
            Assert.True(Near(car.scaleModifier, 2.2f));
            FrameDriver.RunSeconds(1.5f, 0.1f);
            // The growth has worn off: 2.64 was 1.2 scaled by 2.2, and the ray length is back to
            // 1.2 with scale 1.
            Assert.True(car.scaleModifier == 1f && Near(car.floorRaycastDistance, 1.2f));
            Assert.Contains("Vacuum: spat out Player 1", host.Log);
            // The shock mine's burst is logged under its Pea carrier once it is used up.
            Assert.Matches(@"BurstEffect: Pea \(\d+\) used up", host.Log);
        }

        [Fact]
        public void ZonesLeaveCarsAloneInHandAndBelowTheirThresholds()
        {
            var p = Level();
            var body = p.controller.sphereRigidbody;
            // Spawned with false, the card counts as still in hand, so the car at rest on it keeps
            // zero velocity.
            var held = Card("WhoopeeCushion").Spawn(p, Spot, Quaternion.identity, Vector3.one, false, 0);
            Drive(p, Spot + new Vector3(0f, 0.5f, 0f), Vector3.zero, 6);
            Assert.Equal(Vector3.zero, body.velocity);
            ObstacleManager.Delete(held);
            // Each zone gets the car below its threshold: SpeedBump at 10 m/s where the case above
            // used 25, WindTunnel at 35, and ShockMine with the car at rest, 0.5 m short of its
            // centre.
            foreach (var (card, v) in new[] { ("SpeedBump", 10f), ("WindTunnel", 35f), ("ShockMine", 0f) })
            {
                Drive(p, Spot + Vector3.back * 30f, frames: 0);
                var o = Put(Card(card), p, Spot);
                Drive(p, Spot + new Vector3(0f, 0.5f, -0.5f), new Vector3(0f, 0f, v), 6);
                // After six frames the velocity is exactly what was set, so none of these zones
                // acted.
                Assert.Equal(new Vector3(0f, 0f, v), body.velocity);
                ObstacleManager.Delete(o);
            }
        }

        [Fact]
        public void TheVacuumAndTheWindChangeACarsSpeedGradually()
        {
            var p = Level();
            // A tenth of a second in each: the vacuum pulls toward its mouth without passing its target speed (5.5 m/s at 8 m),
            // the wind slows a car going 10 m/s without throwing it back.
            foreach (var (card, v, max) in new[] { ("Vacuum", 0f, 5.5f), ("WindTunnel", 10f, 9.9f) })
            {
                Drive(p, Spot + Vector3.back * 30f, frames: 0);
                var o = Put(Card(card), p, Spot);
                // The lower bound of 0.1 also requires the car to still move forward in z, toward
                // the vacuum or through the wind.
                Assert.InRange(Drive(p, Spot + new Vector3(0f, 0.5f, -6f), new Vector3(0f, 0f, v), 6).velocity.z, 0.1f, max);
                ObstacleManager.Delete(o);
            }
        }

        [Fact]
        public void MarkersOfOtherCardsAndUnknownSlotsAreLeftAlone()
        {
            var p = Level();
            int mark = host.Log.Length;
            // Each warning is said once a process: as at start-up, none said yet (another card on a Crate may have said this one).
            Traverse.Create(typeof(Plugin).Assembly.GetType("LanleVo.CustomContent.CardRegistry")).Field("Warned").GetValue<HashSet<string>>().Clear();
            // Markers are read as -(1000 + slot * 100 + affix), so -1000 names slot 0,
            // BumperPillar, on a Crate, which isn't its carrier.
            var crate = Put(Catalog("Crate"), p, Spot, -1000);
            // -100900 = -(1000 + 999 * 100) names slot 999, which no card holds.
            var pea = Put(Catalog("Pea"), p, Spot + Vector3.right * 10f, -100900);
            Assert.False(Has(crate, "CustomObstacleTag") || Has(pea, "CustomObstacleTag"));
            // The Crate keeps its Body collider, so it was not stripped for a card.
            Assert.True(Child(crate, "Body").GetComponent<Collider>());
            Assert.Contains("Crate has a negative affixIndex (-1000) but isn't BumperPillar's carrier (Pea)", host.Log[mark..]);
            Assert.Contains("carries marker -100900 for unknown slot 999", host.Log[mark..]);
        }

        [Fact]
        public void APlacedToiletHandsItsOwnerTheSewerExitAndFlushesCarsOutOfIt()
        {
            var p = Level();
            int mark = host.Log.Length;
            // The highest pair key the part gives: its marker stays out of CardKit's range.
            var types = typeof(Plugin).Assembly;
            // Sets the toilet's next pair key to SpawnMarker.MaxPair through reflection, so this
            // toilet uses the highest key the part gives.
            Traverse.Create(types.GetType("LanleVo.CustomContent.ToiletPairing")).Field("_nextPair").SetValue(Traverse.Create(types.GetType("LanleVo.CustomContent.SpawnMarker")).Field("MaxPair").GetValue<int>());
            using (With("Debug", "ForceCard", "Toilet"))
                GameFlow.Draft();
            var toilet = p.currentObstacle;
            // No CardKit lookup happened, so even the highest pair marker was not read as a
            // CardKit card.
            Assert.DoesNotContain("Unknown CardKit card", host.Log[mark..]);
            toilet.transform.position = Spot + Vector3.back * 30f;
            InputDriver.Tap(Key.Enter);
            // Enter places the toilet; after two frames the owner holds a Sewer Exit to place
            // next.
            FrameDriver.Run(2);
            var exit = p.currentObstacle;
            Assert.Equal((Obstacle.ObstacleState.Placed, "CustomContent_SewerExit"), (toilet.state, exit.description.name));
            Assert.Contains("Toilet: handed Player 1 a Sewer Exit to place", host.Log[mark..]);
            Assert.Contains("Toilet: camera moved to Player 1's Sewer Exit", host.Log[mark..]);
            exit.transform.position = Spot;
            InputDriver.Tap(Key.Enter);
            // Placing the exit with Enter ends the turn, and the race must start within 600
            // frames.
            Assert.True(GameFlow.RunUntil(() => GameManager.IsRacing, 600));
            Drive(p, toilet.transform.position + Vector3.up * 0.5f, Vector3.zero, 24);
            Assert.Contains("Toilet: flushed Player 1 to Pea", host.Log[mark..]);
            // The car comes out within 3 m of a point 2.5 m above and 3.5 m past the exit at Spot.
            Assert.True((p.controller.sphereRigidbody.position - new Vector3(0f, 2.5f, 53.5f)).magnitude < 3f);
        }

        [Fact]
        public void AToiletPlacedOffTurnDropsItsExitAndWithoutOneFlushesToTheLastCheckpoint()
        {
            var p = Level();
            int mark = host.Log.Length;
            // A toilet placed straight away, outside a draft turn.
            var toilet = Put(Card("Toilet"), p, Spot + Vector3.back * 30f);
            var exit = ObstacleManager.AllObstacles.Single(o => o.description == Card("SewerExit"));
            Assert.Contains("Toilet: dropped a placed Sewer Exit for Player 1", host.Log[mark..]);
            // The exit is dropped already placed at z = 38, 18 m past the toilet at z = 20.
            Assert.Equal((Obstacle.ObstacleState.Placed, 38f), (exit.state, exit.transform.position.z));
            ObstacleManager.Delete(exit);
            var gate = (ObstacleCheckpoint)Put(Catalog("CheckpointGate"), p, Spot);
            FrameDriver.Run(1);
            // Records a passed checkpoint for the player, so with no exit the flush goes to this
            // gate.
            p.passedCheckPoints[0] = 1;
            Drive(p, toilet.transform.position + Vector3.up * 0.5f, Vector3.zero, 24);
            // The car lands 2 m above the gate's checkpoint.
            Assert.True((p.controller.sphereRigidbody.position - gate.checkPoint.transform.position - Vector3.up * 2f).magnitude < 1f);
        }

        [Fact]
        public void AToiletWhoseExitNeverComesEndsItsOwnersTurn()
        {
            var p = Level();
            using (With("Debug", "ForceCard", "Toilet"))
                GameFlow.Draft();
            int mark = host.Log.Length;
            p.PlaceObstacle(p.currentObstacle, false);
            FrameDriver.RunSeconds(1f);
            // One second after placing, the owner's turn is still open while the toilet waits for
            // an exit.
            Assert.False(p.placedObstacle.Value);
            FrameDriver.RunSeconds(5.5f);
            // By 6.5 s the toilet has ended the turn on the owner's behalf.
            Assert.True(p.placedObstacle.Value);
            Assert.Contains("Toilet: no Sewer Exit arrived for Player 1; ending their turn", host.Log[mark..]);
        }

        [Fact]
        public void TheHostSendsItsCatalogAndLeavesOutCardsAClientLacks()
        {
            Level();
            int mark = host.Log.Length;
            try
            {
                // Clearing the outbox leaves only the messages caused by client 5 joining.
                NetworkDriver.Outbox.Clear();
                NetworkDriver.ConnectClient(5);
                FrameDriver.Run(1);
                // The catalog is written as the version, the card count and keys, then the surface
                // count and names.
                var r = new FastBufferReader(NetworkDriver.Outbox.Single(m => m.name == "LanleVo.GoodCards.Catalog" && m.to == 5).bytes, Allocator.Temp);
                r.ReadValueSafe(out string version);
                r.ReadValueSafe(out int count);
                var keys = Strings(r, count);
                r.ReadValueSafe(out int surfaces);
                Assert.Equal("0.2.0", version);
                Assert.Equal(ObstacleManager.instance.allowedObstacleDescriptions.Select(CardKey), keys);
                Assert.Equal(SurfaceManager.instance.surfaces.Select(s => s.name), Strings(r, surfaces));

                // The reply marks every custom card except LongRoad as missing on client 5, so
                // drafts then give only LongRoad.
                var missing = keys.Where(k => k.Contains("/CustomContent_") && !k.EndsWith("_LongRoad")).ToList();
                NetworkDriver.Deliver("LanleVo.GoodCards.CatalogReply", 5, Message(new object[] { "0.2.0", missing.Count }.Concat(missing).ToArray()));
                using (With("Draft", "CustomCardChance", 1f))
                    Assert.All(Roll(4), n => Assert.Equal("CustomContent_LongRoad", n));
                // A reply carrying another version logs the mismatch; its empty missing list lets
                // other custom cards be drawn again below.
                NetworkDriver.Deliver("LanleVo.GoodCards.CatalogReply", 5, Message("0.1.0", 0));
                Assert.Contains("CatalogSync: player 5 has Good Cards 0.1.0, you have 0.2.0", host.Log[mark..]);
                // A catalog from a client leaves the host's lists as they are.
                var (cards, roads) = (ObstacleManager.instance.allowedObstacleDescriptions, SurfaceManager.instance.surfaces);
                // A catalog sent by a client, naming a card and surface the host doesn't order
                // this way, changes neither list.
                NetworkDriver.Deliver("LanleVo.GoodCards.Catalog", 5, Message(new object[] { "0.2.0", 1, "00000000-0000-0000-0000-0000000000aa/ClientCard", 1, roads[^1].name }));
                Assert.Equal((cards, roads), (ObstacleManager.instance.allowedObstacleDescriptions, SurfaceManager.instance.surfaces));
                using (With("Draft", "CustomCardChance", 1f))
                    Assert.Contains(Roll(4), n => n != "CustomContent_LongRoad");

                NetworkDriver.ConnectClient(6);
                FrameDriver.RunSeconds(14f, 0.5f);
                Assert.DoesNotContain("player 6 never answered", host.Log[mark..]);
                FrameDriver.RunSeconds(2f, 0.5f); // 15.5 s since the catalog went out (at 15 s exactly float rounding decides)
                // A client that never answers is logged after more than 15 s, and no custom card
                // is drawn at all while it stays.
                Assert.Contains("CatalogSync: player 6 never answered", host.Log[mark..]);
                using (With("Draft", "CustomCardChance", 1f))
                    Assert.DoesNotContain(Roll(4), n => n.StartsWith("CustomContent_"));
            }
            finally
            {
                // Disconnecting both fake clients keeps their sync state out of later tests.
                NetworkDriver.DisconnectClient(5);
                NetworkDriver.DisconnectClient(6);
                FrameDriver.Run(1);
            }
        }

        [Fact]
        public void AClientPutsItsListsInTheHostsOrderWithMissingCardPlaceholders()
        {
            Level();
            var manager = ObstacleManager.instance;
            var (cards, roads) = (manager.allowedObstacleDescriptions, SurfaceManager.instance.surfaces);
            try
            {
                // The host is shut down so this test can join as client 3 and receive the host's
                // catalog.
                Shutdown();
                NetworkDriver.StartClient(3);
                FrameDriver.Run(1);
                // The host's order is the local one reversed, with a card unknown here put in
                // front.
                var hostCards = cards.Reverse().Select(CardKey).Prepend("00000000-0000-0000-0000-0000000000aa/HostOnlyCard").ToList();
                NetworkDriver.Outbox.Clear();
                NetworkDriver.Deliver("LanleVo.GoodCards.Catalog", 0, Message(new object[] { "0.2.0", hostCards.Count }.Concat(hostCards)
                    .Append(roads.Length).Concat(roads.Reverse().Select(s => s.name)).ToArray()));
                var now = manager.allowedObstacleDescriptions;
                // The unknown card becomes a placeholder with maxQuantity 0, so it is never drawn.
                Assert.Equal(("GoodCards_Missing_HostOnlyCard", 0, "Missing card"), (now[0].name, now[0].maxQuantity, now[0].displayName.GetLocalizedString()));
                Assert.Equal(cards.Reverse(), now.Skip(1));
                Assert.Equal(roads.Reverse(), SurfaceManager.instance.surfaces);
                var (_, to, bytes) = NetworkDriver.Outbox.Single(m => m.name == "LanleVo.GoodCards.CatalogReply");
                var r = new FastBufferReader(bytes, Allocator.Temp);
                r.ReadValueSafe(out string version);
                r.ReadValueSafe(out int count);
                Assert.Equal((0ul, "0.2.0"), (to, version));
                // The reply goes to the host, id 0, and names only the card this client lacks.
                Assert.Equal(new[] { hostCards[0] }, Strings(r, count));
            }
            finally
            {
                // The session is restarted as host and the original lists are put back for later
                // tests.
                Shutdown();
                NetworkDriver.StartHost();
                manager.allowedObstacleDescriptions = cards;
                SurfaceManager.instance.surfaces = roads;
            }
        }

        [Fact]
        public void APlatesChannelFiresLocallyAndTheHostRelaysIt()
        {
            var p = Level();
            try
            {
                NetworkDriver.ConnectClient(1);
                NetworkDriver.ConnectClient(2);
                var trap = Put(Card("Mousetrap"), p, Spot);
                var other = Put(Card("Mousetrap"), p, Spot + Vector3.right * 20f);
                NetworkDriver.Outbox.Clear();
                // The car sits on the first trap's plate, 2.3 m along z, for 18 frames.
                Drive(p, Spot + new Vector3(0f, 0.5f, 2.3f), Vector3.zero, 18);
                Assert.True(Shut(trap) && !Shut(other));
                // The host shuts only the trap that was stepped on and sends its trigger on
                // channel 0 to both clients.
                Assert.Equal(new ulong[] { 1, 2 }, SentTo("LanleVo.CustomContent.Trigger"));
                Assert.Equal(Trigger(trap.NetworkObjectId, 0), NetworkDriver.Outbox.First(m => m.name == "LanleVo.CustomContent.Trigger").bytes);

                NetworkDriver.Outbox.Clear();
                NetworkDriver.Deliver("LanleVo.CustomContent.Trigger", 1, Trigger(other.NetworkObjectId, 0));
                FrameDriver.RunSeconds(0.3f);
                Assert.True(Shut(other));
                // A trigger from client 1 is acted on here and relayed only to client 2, not back
                // to its sender.
                Assert.Equal(new ulong[] { 2 }, SentTo("LanleVo.CustomContent.Trigger"));
                NetworkDriver.Outbox.Clear();
                NetworkDriver.Deliver("LanleVo.CustomContent.Trigger", 1, Trigger(999999, 0));
                // A trigger for an object id that doesn't exist is not relayed.
                Assert.Empty(SentTo("LanleVo.CustomContent.Trigger"));
            }
            finally
            {
                NetworkDriver.DisconnectClient(1);
                NetworkDriver.DisconnectClient(2);
            }
        }

        [Fact]
        public void CrumbleRubblePosesAreSyncedFromTheHost()
        {
            var p = Level();
            try
            {
                NetworkDriver.ConnectClient(1);
                var tower = Put(Card("JengaTower"), p, Spot);
                NetworkDriver.Outbox.Clear();
                // Driving into the tower at 12 m/s for 216 frames makes it crumble.
                Drive(p, Spot + new Vector3(0f, 0.5f, -1.8f), new Vector3(0f, 0f, 12f), 216);
                var (_, to, bytes) = NetworkDriver.Outbox.Single(m => m.name == "LanleVo.CustomContent.Poses");
                var r = new FastBufferReader(bytes, Allocator.Temp);
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int channel);
                r.ReadValueSafe(out int count);
                // The host sends client 1 one message: the tower's id, channel 0 and five layer
                // poses.
                Assert.Equal((tower.NetworkObjectId, 0, 5, 1ul), (id, channel, count, to));
                for (int i = 1; i <= 5; i++)
                {
                    r.ReadValueSafe(out Vector3 position);
                    r.ReadValueSafe(out Quaternion rotation);
                    Assert.Equal(Child(tower, "Layer" + i).localPosition, position);
                }
                // The top layer ends more than 10 m along z from where it started.
                Assert.True(Child(tower, "Layer5").localPosition.z > 10f);

                var second = Put(Card("JengaTower"), p, Spot + Vector3.right * 20f);
                NetworkDriver.Deliver("LanleVo.CustomContent.Trigger", 1, Trigger(second.NetworkObjectId, 9));
                FrameDriver.RunSeconds(0.5f);
                NetworkDriver.Outbox.Clear();
                NetworkDriver.Deliver("LanleVo.CustomContent.Poses", 0, Message(new object[] { second.NetworkObjectId, 0, 5 }
                    .Concat(Enumerable.Range(1, 5).SelectMany(i => new object[] { new Vector3(0f, i, 0f), Quaternion.identity })).ToArray()));
                // Poses delivered as coming from id 0 are applied exactly as sent.
                Assert.Equal(new Vector3(0f, 5f, 0f), Child(second, "Layer5").localPosition);
                FrameDriver.RunSeconds(3.5f);
                Assert.Equal(new Vector3(0f, 5f, 0f), Child(second, "Layer5").localPosition);
                // The poses stay as delivered for 3.5 s, and no poses message is sent for the
                // second tower.
                Assert.Empty(SentTo("LanleVo.CustomContent.Poses"));
            }
            finally
            {
                NetworkDriver.DisconnectClient(1);
            }
        }

        [Fact]
        public void DebugKeysSpawnTheArenaAndEveryCardAndVerboseLogDumpsTheCatalog()
        {
            var p = Level();
            int mark = host.Log.Length;
            InputDriver.Tap(Key.F6);
            FrameDriver.Run(2);
            // With debug keys off, F6 does nothing.
            Assert.DoesNotContain("DebugSpawner", host.Log[mark..]);
            using (With("Debug", "EnableDebugKeys", true))
            {
                InputDriver.Tap(Key.F6);
                FrameDriver.Run(2);
                Assert.Contains("DebugSpawner: spawned the Test Arena at", host.Log[mark..]);
                // F6 spawns the Test Arena and lifts the car more than 250 m up.
                Assert.True(p.controller.sphereRigidbody.position.y > 250f);
                InputDriver.Tap(Key.F7);
                FrameDriver.Run(2);
                Assert.Contains("DebugSpawner: spawned 40 custom obstacles", host.Log[mark..]);
            }
            using (With("Debug", "VerboseLog", true))
                GameFlow.LoadLevel("Snake");
            Assert.Matches(@"Catalog: \d+ cards, 0 hidden", host.Log[mark..]);
            Assert.Matches(@"Catalog\[0\] Pea type=\w+ body=", host.Log[mark..]);
        }
    }
}
