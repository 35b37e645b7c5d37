// The one host of a test run: a temp game folder with the patchers run and the plug-ins loaded once, as the example does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.Mono;
using BepInEx.Unity.Mono.Bootstrap;
using Game.Levels;
using LanleVo.Example;
using Obstacles;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleVo.Tests
{
    public sealed class HostFixture : IDisposable
    {
        public HostFixture()
        {
            Host = new Host(Directory.CreateTempSubdirectory("lanlevo-game-").FullName);
            Host.Start();
        }

        public Host Host { get; }

        public string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        public object Plugin(string guid) => UnityChainloader.Instance.Plugins.TryGetValue(guid, out var info) ? info.Instance : null;

        public void Dispose()
        {
            try { Directory.Delete(Host.GameRoot, true); }
            catch (Exception) { }
        }
    }

    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    // What the part tests share (`using static LanleVo.Tests.Shared;`).
    static class Shared
    {
        public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // A card of the game's catalogue by name.
        public static ObstacleDescription Catalog(string name) => ObstacleManager.instance.allowedObstacleDescriptions.First(d => d && d.name == name);

        // A card spawned in the player's hand at `at`, then placed by them.
        public static Obstacle Place(PlayerData player, ObstacleDescription card, Vector3 at)
        {
            var o = card.Spawn(player, at, Quaternion.identity, Vector3.one, false, 0);
            player.PlaceObstacle(o, false);
            return o;
        }

        public static Level LevelNamed(string name) => LevelManager.instance.levels.Single(l => l && l.name == name);

        // The first object of that name under o (o included, inactive ones too).
        public static Transform Child(Component o, string name) => o.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        // The car put at `at` facing +z with `velocity`, then `frames` frames.
        public static Rigidbody Drive(PlayerData p, Vector3 at, Vector3 velocity = default, int frames = 3)
        {
            p.controller.Teleport(at, Quaternion.identity, Vector3.forward, velocity, Vector3.zero);
            FrameDriver.Run(frames);
            return p.controller.sphereRigidbody;
        }

        // A plug-in's setting (bound with `value` as its default if it is not yet) set to `value`; disposing puts the old one back.
        public static IDisposable With<T>(string guid, string section, string key, T value)
        {
            var entry = ((BaseUnityPlugin)UnityChainloader.Instance.Plugins[guid].Instance).Config.Bind(section, key, value);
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

        // Frames until `done`, with a moment between them for the parts' background work (decodes).
        public static void Until(Func<bool> done, int frames = 600)
        {
            for (int i = 0; i < frames && !done(); i++) { FrameDriver.Step(); if (!done()) Thread.Sleep(1); }
            Assert.True(done());
        }

        // A named message's bytes: the values (int, ulong, float, string, Vector3, Quaternion) one after another.
        public static byte[] Message(params object[] values)
        {
            using var w = new FastBufferWriter(256, Allocator.Temp, 65536);
            foreach (var v in values)
                switch (v)
                {
                    case int i: w.WriteValueSafe(i); break;
                    case ulong u: w.WriteValueSafe(u); break;
                    case string s: w.WriteValueSafe(s); break;
                    case Vector3 x: w.WriteValueSafe(x); break;
                    case Quaternion q: w.WriteValueSafe(q); break;
                    default: w.WriteValueSafe((float)v); break;
                }
            return w.ToArray();
        }

        // A PCM WAV at 8 kHz of the given (interleaved) samples.
        public static byte[] Wav(short[] samples, short channels = 1, short bits = 16)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write(channels);
            w.Write(8000); w.Write(8000 * channels * 2); w.Write((short)(channels * 2)); w.Write(bits); w.Write("data"u8); w.Write(samples.Length * 2);
            foreach (var v in samples) w.Write(v);
            return s.ToArray();
        }

        // MPEG-1 Layer III frames, 32 kbit/s at 32 kHz (144 bytes, 1152 samples each) whose side info and main data are zero: silence.
        public static byte[] Mp3(int frames)
        {
            var bytes = new byte[144 * frames];
            for (int i = 0; i < frames; i++) { bytes[i * 144] = 0xFF; bytes[i * 144 + 1] = 0xFB; bytes[i * 144 + 2] = 0x18; bytes[i * 144 + 3] = 0xC0; }
            return bytes;
        }
    }
}
