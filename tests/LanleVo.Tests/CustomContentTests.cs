using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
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
using Object = UnityEngine.Object;

namespace LanleVo.Tests
{
    // 002 Good Cards: start, registration, draft, spawn, zones on a car, Toilet / Sewer Exit, lobby sync, trigger relay, debug keys.
    [Collection("Host")]
    public class CustomContentTests
    {
        static readonly Vector3 Spot = new Vector3(0f, 0f, 50f);
        static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        readonly HostFixture host;

        public CustomContentTests(HostFixture host) => this.host = host;

        IDisposable With<T>(string section, string key, T value)
        {
            var entry = ((BaseUnityPlugin)host.Plugin(Plugin.Guid)).Config.Bind(section, key, value);
            var old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        sealed class Undo : IDisposable
        {
            readonly Action undo;
            public Undo(Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }

        // A fresh Snake level in free roam, hosted, without remote clients left by other tests.
        static PlayerData Level()
        {
            GameFlow.MainMenu();
            var nm = NetworkManager.Singleton;
            if (nm && nm.IsListening && !nm.IsServer) nm.Shutdown();
            if (nm && nm.IsListening) foreach (var id in nm.ConnectedClientsIds.Where(i => i != nm.LocalClientId).ToList()) NetworkDriver.DisconnectClient(id);
            var p = GameFlow.Lobby(1)[0];
            GameFlow.LoadLevel("Snake");
            return p;
        }

        static ObstacleDescription Card(string id) => ObstacleManager.instance.allowedObstacleDescriptions.First(d => d && d.name == "CustomContent_" + id);
        static ObstacleDescription Vanilla(string name) => ObstacleManager.instance.allowedObstacleDescriptions.First(d => d && d.name == name);

        // A placed card, one frame old.
        static Obstacle Put(ObstacleDescription card, PlayerData p, Vector3 at, int affix = 0)
        {
            var o = card.Spawn(p, at, Quaternion.identity, Vector3.one, true, affix);
            FrameDriver.Run(1);
            return o;
        }

        static void Enter(PlayerData p, Vector3 at, Vector3 velocity, float seconds)
        {
            p.controller.Teleport(at, Quaternion.identity, Vector3.forward, velocity, Vector3.zero);
            FrameDriver.RunSeconds(seconds);
        }

        static Transform Part(Component o, string name) => o.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        static bool Has(Component o, string type) => o.GetComponentsInChildren<Component>(true).Any(c => c.GetType().Name == type);
        static string Key(ObstacleDescription d) => d.id + "/" + d.name;
        static string[] Roll(int n) => ObstacleManager.instance.GetRandomObstaclesDescriptions(false, n).Item1.Select(c => c.Item2 ? c.Item2.name : "-").ToArray();
        string LogSince(int mark) => host.Log[mark..];

        static byte[] Message(Action<FastBufferWriter> write)
        {
            using var writer = new FastBufferWriter(256, Allocator.Temp, 65536);
            write(writer);
            return writer.ToArray();
        }

        [Fact]
        public void StartsWithItsConfigDataCardsAndPatches()
        {
            var log = host.Log;
            Assert.Contains("[Info   :Good Cards] Good Cards 0.2.0 loaded", log);
            foreach (var file in Directory.GetFiles(Path.Combine(Folder, "obstacles"), "*.json"))
                Assert.Matches($@"DataObstacle: loaded {Path.GetFileNameWithoutExtension(file)} \({JObject.Parse(File.ReadAllText(file))["nodes"].Count()} nodes\)", log);
            var cfg = File.ReadAllText(((BaseUnityPlugin)host.Plugin(Plugin.Guid)).Config.ConfigFilePath);
            foreach (var key in new[] { "[Draft]", "CustomCardChance = 0.2", "[Debug]", "EnableDebugKeys = false", "VerboseLog", "ForceCard", "ForceAffixIndex", "[Card.BumperPillar]", "Width = 3", "BounceFactor", "[Card.Vacuum]", "Rarity = Uncommon", "Carrier = " })
                Assert.Contains(key, cfg);
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ObstacleManager), "Awake")).Owners);
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.PropertyGetter(typeof(SphereCarController), "Steer")).Owners);
        }

        [Fact]
        public void RegistersEachCardAsAVariantOfItsCarrier()
        {
            int mark = host.Log.Length;
            Level();
            var bumper = Card("BumperPillar");
            Assert.Matches(@"CustomCards: BumperPillar at index \d+ \(carrier Pea, rarity Uncommon\)", LogSince(mark));
            Assert.Equal("6f1c2a5e-3b7d-4c1e-9a8f-2d5b7e0c4a11", bumper.id.ToString());
            Assert.Same(Vanilla("Pea").prefab, bumper.prefab);
            Assert.Equal(ObstacleDescription.ObstacleRarity.Uncommon, bumper.rarity);
            Assert.Equal("The Bumper", bumper.displayName.GetLocalizedString());
            Assert.Equal("Pea", Vanilla("Pea").displayName.GetLocalizedString());
            Assert.Equal("The Vacuum", Card("Vacuum").displayName.GetLocalizedString());
            Assert.Equal(("BumperPillar", 64), (bumper.thumbnail.name, bumper.thumbnail.width));
            Assert.Equal("Vacuum", Card("Vacuum").thumbnail.name);
            var field = Card("ShockMinefield");
            Assert.Equal(("Scatter", true, "ShockMinefield_FullArt"), (field.prefab.name, field.isFullArt, field.overrideBackGroundMaterialTexture.name));
            Assert.Same(Vanilla("GameModifier_DashCountIncrease").overrideBackGroundMaterial, field.overrideBackGroundMaterial);
            Assert.All(new[] { "TestArena", "SewerExit", "DominoLine" }, id => Assert.Equal(0, Card(id).maxQuantity));
            Assert.Equal(-1, Card("Toilet").maxQuantity);
        }

        [Fact]
        public void DraftsCustomCardsByChanceAndForcedOnes()
        {
            var p = Level();
            using (With("Draft", "CustomCardChance", 1f))
                Assert.All(Roll(6), n => Assert.True(n.StartsWith("CustomContent_") && Card(n[14..]).maxQuantity != 0, n));
            using (With("Draft", "CustomCardChance", 0f))
                Assert.DoesNotContain(Roll(6), n => n.StartsWith("CustomContent_"));
            using (With("Debug", "ForceCard", "LongRoad, CurvedRoad"))
                Assert.Equal(new[] { "CustomContent_CurvedRoad", "CustomContent_LongRoad" }, Roll(4).Distinct().OrderBy(n => n));
            using (With("Debug", "ForceCard", "*"))
                Assert.All(Roll(4), n => Assert.StartsWith("CustomContent_", n));
            int mark = host.Log.Length;
            using (With("Debug", "ForceCard", "NoSuchCard"))
                Roll(2);
            Assert.Contains("Debug.ForceCard: 'NoSuchCard' isn't a registered custom card", LogSince(mark));
            using (With("Debug", "ForceCard", "BumperPillar"))
            using (With("Debug", "ForceAffixIndex", 2))
                Assert.Equal("CustomContent_BumperPillar", GameFlow.Draft()[0].name);
            Assert.Equal(2, GameManager.instance.draftAffixes[0].Item1);
            Assert.Equal(0.6f, p.currentObstacle.transform.localScale.x, 3);
        }

        [Fact]
        public void SpawnsADrawnCardOnItsStrippedCarrierWithItsAffix()
        {
            var p = Level();
            int mark = host.Log.Length;
            using (With("Debug", "ForceCard", "Mousetrap"))
            using (With("Debug", "ForceAffixIndex", 1))
                GameFlow.Draft();
            var trap = p.currentObstacle;
            Assert.Contains("VisualSwap: Mousetrap built on Pea", LogSince(mark));
            Assert.Contains("Affix: applied Big to Pea", LogSince(mark));
            Assert.Equal(1.5f, trap.transform.localScale.x, 3);
            Assert.False(Part(trap, "Body").GetComponent<Collider>());
            Assert.True(Has(trap, "TriggerPlate") && Has(Part(trap, "Hinge_Motion"), "TriggeredMotion") && Part(trap, "Bar").GetComponent<KillZone>());
            GameFlow.Place();
            Assert.Equal(Obstacle.ObstacleState.Placed, trap.state);
        }

        // Each data file builds the parts it names; animated, timed and consumed parts do their work.
        [Fact]
        public void EveryDataCardBuildsItsParts()
        {
            var p = Level();
            var types = new JObject { ["kill"] = "KillZone", ["bounce"] = "BounceZone", ["accel"] = "AccelerationZone", ["slow"] = "SlowDownZone", ["push"] = "PushZone",
                ["launch"] = "LaunchZone", ["plate"] = "TriggerPlate", ["toilet"] = "ToiletZone", ["gravity"] = "LowGravityShape", ["spawn"] = "SpawnZone", ["slingshot"] = "SlingshotZone",
                ["oil"] = "SurfaceInfo", ["splash"] = "OilSplash", ["vacuum"] = "VacuumZone", ["wind"] = "WindTunnelZone", ["speedbump"] = "SpeedBumpZone", ["grow"] = "GrowZone" };
            int mark = host.Log.Length, i = 0;
            foreach (var file in Directory.GetFiles(Path.Combine(Folder, "obstacles"), "*.json"))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                var o = Card(id).Spawn(p, new Vector3(40f + i % 8 * 25f, 0f, i++ / 8 * 25f), Quaternion.identity, Vector3.one);
                foreach (JObject node in JObject.Parse(File.ReadAllText(file))["nodes"])
                {
                    var part = Part(Part(o, "CustomContent_" + id), (string)node["name"]);
                    Assert.True(node["mesh"] == null || part.GetComponentInChildren<MeshFilter>().sharedMesh, id);
                    Assert.True(node["collider"] == null || part.GetComponentInChildren<Collider>(), id);
                    foreach (var (key, type) in new[] { ("anim", "NetworkAnimatedTransformation"), ("motion", "TriggeredMotion"), ("timed", "TimedActive"), ("effect", "BurstEffect"), ("crumble", "Crumble") })
                        Assert.True(node[key] == null || part.GetComponentsInChildren<Component>(true).Any(c => c.GetType().Name == type || c.GetType().BaseType?.Name == type), id + " " + key);
                    if (node["zone"] != null) Assert.True(Has(part, (string)types[(string)node["zone"]["type"]]), id);
                }
            }
            Assert.Equal(46, Regex.Matches(LogSince(mark), @"VisualSwap: (\w+) built on").Select(m => m.Groups[1].Value).Distinct().Count());
            Assert.DoesNotMatch(@"Good Cards\] .*(unknown zone type|no vanilla material|failed)", LogSince(mark));

            var table = Put(Card("Turntable"), p, Spot);
            var turn = Part(table, "Platter_Pivot").localRotation;
            FrameDriver.Run(10);
            Assert.NotEqual(turn, Part(table, "Platter_Pivot").localRotation);
            var mole = Part(Put(Card("WhackAMole"), p, Spot + Vector3.right * 10f), "Mole_Pivot").GetComponent<Collider>();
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
                ("Mattress", new(0f, 1.1f, 0f), new(0f, -10f, 5f), 0f, () => Near(body.velocity.y, 15f)),
                ("RubberDuck", new(0f, 1f, -1.5f), new(0f, 0f, 20f), 0f, () => Near(body.velocity.z, -18f) && Near(body.velocity.y, 5f)),
                ("BumperPillar", new(0f, 1f, -1.2f), new(0f, 0f, 20f), 0f, () => Near(body.velocity.z, -18f) && Near(body.velocity.y, 4f)),
                ("WhoopeeCushion", new(0f, 0.5f, 0f), Vector3.zero, 0f, () => Near(body.velocity.y, 16f)),
                ("SpeedBump", new(0f, 0.5f, 0f), new(0f, 0f, 25f), 0f, () => Near(body.velocity.y, 22f) && Near(body.velocity.z, 22.5f)),
                ("WindTunnel", new(0f, 0.5f, -5f), new(0f, 0f, 10f), 0f, () => body.velocity.z < -30f),
                ("LowGravityZone", new(0f, 5f, 0f), Vector3.zero, 0.5f, () => Near(body.velocity.y, -6f)),
                ("BabyOil", new(0f, 0.5f, -4f), new(0f, 0f, 15f), 0f, () => car.CurrentSurface.name == "GoodCards_Oil" && Object.FindObjectsOfType<MeshRenderer>().Any(r => r.name == "GoodCards_OilDrop")),
                ("Vacuum", new(0f, 0.5f, -6f), Vector3.zero, 0f, () => Near(body.velocity.z, -40f)),
                ("Slingshot", new(0f, 0.5f, -3f), new(0f, 0f, 12f), 0f, () => body.velocity.z < -14f),
                ("Mousetrap", new(0f, 0.5f, 2.3f), Vector3.zero, 0f, () => Quaternion.Angle(Part(o, "Hinge_Motion").localRotation, Quaternion.Euler(-175f, 0f, 0f)) < 1f),
                ("ReverseRoad", new(0f, 0.5f, -5f), Vector3.zero, 0f, () => car.Steer == -1f && car.AirSteer == -0.5f),
                ("LegoBrick", new(0f, 0.5f, 0f), Vector3.zero, 0f, () => p.isDead.Value),
                ("MagnifyingGlass", new(0f, 1f, 0f), Vector3.zero, 1f, () => Near(car.scaleModifier, 2.2f) && Near(car.car.localScale.x, 2.2f) && Near(car.floorRaycastDistance, 2.64f)),
            };
            car.steerInput = 1f;
            foreach (var c in cases)
            {
                p.controller.Teleport(Spot + Vector3.back * 30f, Quaternion.identity, Vector3.forward, Vector3.zero, Vector3.zero);
                o = Put(Card(c.card), p, Spot);
                p.controller.Teleport(Spot + c.at, Quaternion.identity, Vector3.forward, c.v, Vector3.zero);
                if (c.s > 0f) FrameDriver.RunSeconds(c.s);
                Assert.True(c.s > 0f ? c.ok() : FrameDriver.RunUntil(c.ok, 240), c.card);
                if (c.card != "MagnifyingGlass") ObstacleManager.Delete(o);
            }
            // Grown for 8 s in all.
            FrameDriver.RunSeconds(6f, 0.1f);
            Assert.True(Near(car.scaleModifier, 2.2f));
            FrameDriver.RunSeconds(1.5f, 0.1f);
            Assert.True(car.scaleModifier == 1f && Near(car.floorRaycastDistance, 1.2f));
            Assert.Contains("Vacuum: spat out Player 1", host.Log);
        }
    }
}
