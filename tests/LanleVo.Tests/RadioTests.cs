/*
 * Drives the radio plug-in inside a hosted game and checks it. The tests read its private members
 * by reflection and work it through simulated keys, frames and network delivery. Covered areas are
 * folder scanning, decoding, race music, horns, networking and the F8 and garage menus. All tests
 * share the "Host" collection fixture, so game state carries over from one test to the next.
 * Dispose resets keys, the window, both sound folders and each owned player's choices, so every
 * test starts from stock sounds. Tracks are identified by the SHA-256 hex of their file bytes,
 * which helpers look up by file name.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Game;
using HarmonyLib;
using LanleVo.Radio;
using Menus;
using Player;
using Sounds.SplitScreenAudio;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LanleVo.Tests.Shared;
using Object = UnityEngine.Object;

namespace LanleVo.Tests
{
    /// <summary>
    /// The shared collection means one running game serves every test here, which is why Dispose
    /// has to undo whatever a test changed.
    /// </summary>
    [Collection("Host")]
    public class RadioTests : IDisposable
    {
        /// <summary>
        /// Name of the custom message channel that radio packets are sent and delivered on; outbox
        /// entries are filtered by it.
        /// </summary>
        const string Channel = "lanlevo.radio.v2";
        readonly HostFixture host;

        public RadioTests(HostFixture host) => this.host = host;

        /// <summary>
        /// The plug-in exposes its running instance only through a non-public static field, so it
        /// is read by reflection each time.
        /// </summary>
        static RadioPlugin Plugin => (RadioPlugin)typeof(RadioPlugin).GetField("Instance", All).GetValue(null);
        static object Radio => Get(Plugin, "Radio");
        /// <summary>
        /// Tries a field first and falls back to a property of the same name, yielding null when
        /// neither exists or the field holds null.
        /// </summary>
        static object Get(object o, string name) => o.GetType().GetField(name, All)?.GetValue(o) ?? o.GetType().GetProperty(name, All)?.GetValue(o);
        /// <summary>
        /// A Type argument means a static method, invoked with a null target; anything else is an
        /// instance call. Exceptions come back wrapped in TargetInvocationException, which callers
        /// unwrap with InnerException.
        /// </summary>
        static object Call(object o, string name, params object[] args) => (o as Type ?? o.GetType()).GetMethod(name, All).Invoke(o is Type ? null : o, args);
        static string Dir(string field) => (string)Get(Radio, field);
        static object[] Tracks(string list = "tracks") => ((IEnumerable)Get(Radio, list)).Cast<object>().ToArray();
        /// <summary>
        /// Single throws unless exactly one track has that file name, so asking for a file that was
        /// dropped as a duplicate or skipped fails loudly.
        /// </summary>
        static string Hash(string file, string list = "tracks") => (string)Get(Tracks(list).Single(t => (string)Get(t, "file") == file), "hash");
        /// <summary>
        /// The clip stays null until the track has been decoded, so callers poll it with Until.
        /// </summary>
        static AudioClip Clip(string file, string list = "tracks") => (AudioClip)Get(Tracks(list).Single(t => (string)Get(t, "file") == file), "clip");
        /// <summary>
        /// Binding an existing section and key returns the plug-in's own entry, so assigning Value
        /// changes the live setting the plug-in reads.
        /// </summary>
        static void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "").Value = value;
        /// <summary>
        /// Matches by object name, such as "Accelerator radio 0" or "Custom horn 0", and returns
        /// null when no such player exists.
        /// </summary>
        static SplitScreenAudioPlayer Audio(string name) => Object.FindObjectsOfType<SplitScreenAudioPlayer>().FirstOrDefault(x => x.name == name);
        /// <summary>
        /// Includes inactive children, so sources on disabled objects are still checked.
        /// </summary>
        static AudioSource[] Sources(Component c) => c.GetComponentsInChildren<AudioSource>(true);
        /// <summary>
        /// Finds any game object by name through its Transform, including UI objects like the
        /// now-playing popup.
        /// </summary>
        static GameObject Named(string name) => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        // Empties music/ and horns/, writes the given files ("h:" = into horns/) and rescans through the plug-in's refresh.
        static void Files(params (string name, byte[] bytes)[] files)
        {
            // Only files at the top of each folder are deleted; this clears every sound left by an
            // earlier test.
            foreach (var f in Directory.GetFiles(Dir("directory")).Concat(Directory.GetFiles(Dir("hornDirectory")))) File.Delete(f);
            foreach (var (name, bytes) in files)
                File.WriteAllBytes(name.StartsWith("h:") ? Path.Combine(Dir("hornDirectory"), name[2..]) : Path.Combine(Dir("directory"), name), bytes);
            // Rescanning is what makes the plug-in's track lists match the folder contents.
            Call(Radio, "Refresh");
        }

        /// <summary>
        /// Makes 8000 × seconds samples of a sine with amplitude seed × 1000. For example, 0.1 s
        /// gives 800 samples and seed 1 peaks at 1000. Distinct seeds give distinct bytes and so
        /// distinct hashes.
        /// </summary>
        static byte[] Tone(float seconds, int seed) => Wav(Enumerable.Range(0, (int)(8000 * seconds)).Select(i => (short)(seed * 1000 * Math.Sin(i * 0.1))).ToArray());

        // A press for one frame; `frames` 2 lets an arrow go for a frame, so the window's held-key repeat does not wait.
        static void Tap(Key key, int frames = 1) { InputDriver.Tap(key); FrameDriver.Run(frames); }

        /// <summary>
        /// Always returns the first player of the new lobby.
        /// </summary>
        static PlayerData MenuLobby(int local, int remote = 0)
        {
            GameFlow.MainMenu();
            return GameFlow.Lobby(local, remote)[0];
        }

        // A lobby, the chosen song, and on to the race of the first round.
        static PlayerData Race(string song, int remote = 0)
        {
            // A race left at the post-game state must pass through the scoreboard before the main
            // menu can be reached again.
            if (GameManager.instance.State == GameManager.GameState.POST_GAME) GameFlow.ScoreBoard();
            var p = MenuLobby(1, remote);
            // A null song selects the empty hash, which stands for the stock game music.
            Call(Radio, "Choose", p, song == null ? "" : Hash(song));
            GameFlow.LoadLevel("Snake");
            GameFlow.Draft();
            GameFlow.Place();
            return p;
        }

        /// <summary>
        /// xUnit calls this after each test. The up arrow may still be held from a race test, and
        /// an open F8 window would capture keys in the next test.
        /// </summary>
        public void Dispose()
        {
            InputDriver.Release(Key.UpArrow);
            if ((bool)typeof(RadioMenu).GetField("RadioOpen", All).GetValue(null)) Tap(Key.F8);
            Files();
            // Only owned players are reset, because Choose acts on a local driver's selection.
            foreach (var p in GameManager.Players.Where(p => p && p.IsOwner)) { Call(Radio, "Choose", p, ""); Call(Radio, "ChooseHorn", p, ""); }
            // Gives the plug-in two frames to apply the cleared choices before the next test
            // starts.
            FrameDriver.Run(2);
        }

        [Fact]
        public void StartBindsConfigCreatesAndScansFoldersAndPatches()
        {
            string plugin = Path.GetDirectoryName(Plugin.Info.Location), log = host.Log;
            Assert.Equal(Path.Combine(plugin, "music"), Dir("directory"));
            Assert.True(Directory.Exists(Dir("directory")) && Directory.Exists(Dir("hornDirectory")));
            Assert.Matches(@"\[Info   :Slip & Skid Radio\] Radio menu found \d+ music MP3/WAV files in .*music", log);
            Assert.Matches(@"Radio menu found \d+ horn MP3/WAV files in .*horns", log);
            Assert.Contains("Radio 0.4.3 local race-music override loaded with MP3/WAV support", log);
            var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "lanlevo.radio.cfg"));
            Assert.Contains("[Local Radio]", cfg);
            Assert.Contains("OtherDriversVolume = ", cfg);
            Assert.Contains("[Custom Horns]", cfg);
            // Fourteen methods carry patches whose owner is the horn Harmony id.
            Assert.Equal(14, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("lanlevo.radio.horn")));
        }

        [Fact]
        public void LibraryKeepsEachSoundOnceSortedAndSkipsOrFailsBadFiles()
        {
            var wav = Tone(0.1f, 1);
            // This mixes good files with edge cases. c.WAV has the same bytes as b.wav, tiny.wav
            // is 3 bytes, bad.mp3 is 400 zero bytes and notes.txt has the wrong extension.
            Files(("b.wav", wav), ("A.mp3", Mp3(4)), ("c.WAV", wav), ("tiny.wav", new byte[3]), ("bad.mp3", new byte[400]), ("notes.txt", wav), ("h:Horn.wav", Tone(0.1f, 2)));
            // Creates a 33 MiB file (33 << 20 bytes), one MiB over the size limit. It is made
            // after Files already rescanned, so Refresh runs again.
            using (var big = File.Create(Path.Combine(Dir("directory"), "big.mp3"))) big.SetLength(33L << 20);
            Call(Radio, "Refresh");
            // Only A.mp3, b.wav and bad.mp3 remain, ordered so that "A" sorts before "b". c.WAV is
            // dropped as a duplicate hash, and bad.mp3 is listed because size alone does not
            // reject it.
            Assert.Equal(new[] { "A.mp3", "b.wav", "bad.mp3" }, Tracks().Select(t => (string)Get(t, "file")));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(wav)), Hash("b.wav"));
            Assert.Equal("Horn.wav", Get(Tracks("hornTracks").Single(), "file"));
            Assert.Contains("Audio file skipped (empty or larger than 32 MiB): tiny.wav", host.Log);
            Assert.Contains("Audio file skipped (empty or larger than 32 MiB): big.mp3", host.Log);
            Assert.Contains("Radio menu found 3 music MP3/WAV files in " + Dir("directory"), host.Log);

            var p = MenuLobby(1);
            // Choosing a track is what triggers its decoding; a file that fails is reported only
            // at this point.
            foreach (var file in new[] { "bad.mp3", "A.mp3", "b.wav" }) Call(Radio, "Choose", p, Hash(file));
            Until(() => Clip("A.mp3") && Clip("b.wav") && host.Log.Contains("Radio file failed: bad.mp3 — "));
            // The MP3 decodes to one mono channel at 32 kHz, with four frames of 1152 samples
            // each, giving 4608 samples.
            Assert.Equal((1, 32000, 4 * 1152), (Clip("A.mp3").channels, Clip("A.mp3").frequency, Clip("A.mp3").samples));
            // The 0.1 s tone gives 800 mono samples at 8000 Hz, and the clip is named after its
            // file.
            Assert.Equal((1, 8000, 800, "b.wav"), (Clip("b.wav").channels, Clip("b.wav").frequency, Clip("b.wav").samples, Clip("b.wav").name));
            Assert.Null(Clip("bad.mp3"));
            // MP3s decode through the NLayer the parts ship, from a plug-in folder.
            Assert.StartsWith(Paths.PluginPath, AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "NLayer").Location);
        }

        /// <summary>
        /// Each case overwrites one byte of a valid four-sample WAV. Offsets 0, 4, 8, 20, 34 and 40
        /// are the standard header's RIFF tag, RIFF size, WAVE tag, format code, bits per sample
        /// and data size.
        /// </summary>
        [Theory]
        [InlineData(0, 'X', "Expected RIFF WAV")]
        [InlineData(4, 250, "Truncated WAV")]
        [InlineData(8, 'X', "Expected WAV header")]
        [InlineData(20, 3, "Use PCM 16-bit WAV")]
        [InlineData(34, 8, "Use mono/stereo PCM 16-bit WAV")]
        [InlineData(40, 200, "Truncated WAV chunk")]
        public void WavDecodingRejectsWhatIsNot16BitPcm(int offset, int value, string message)
        {
            var bytes = Wav(new short[] { 1, 2, 3, 4 });
            bytes[offset] = (byte)value;
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => PcmWave.Decode(bytes)).Message);
        }

        [Fact]
        public void DecodingChecksWholeFramesLimitsAndKinds()
        {
            // Three samples cannot fill whole two-channel frames, so decoding refuses them.
            Assert.Equal("Missing or incomplete WAV samples", Assert.Throws<InvalidDataException>(() => PcmWave.Decode(Wav(new short[] { 1, 2, 3 }, 2))).Message);
            // Samples are scaled by 1/32768. short.MinValue (-32768) becomes -1 and 16384 becomes
            // 0.5.
            var wave = PcmWave.Decode(Wav(new short[] { short.MinValue, 16384 }, 2));
            Assert.Equal((2, 8000), (wave.channels, wave.rate));
            Assert.Equal(new[] { -1f, 0.5f }, wave.samples);

            // The file decoder is internal, so it is found by name and invoked statically through
            // Call.
            var files = typeof(RadioPlugin).Assembly.GetType("LanleVo.Radio.RadioAudioFiles");
            string dir = Directory.CreateTempSubdirectory("radio-").FullName, wav = Path.Combine(dir, "a.wav"), ogg = Path.Combine(dir, "a.ogg");
            File.WriteAllBytes(wav, Tone(0.1f, 1));
            File.WriteAllBytes(ogg, Tone(0.1f, 1));
            // Reflection wraps the decoder's exception, so the inner one is returned for checking.
            Exception Fails(string path, int max) => Assert.Throws<TargetInvocationException>(() => Call(files, "Decode", path, max)).InnerException;
            // The 0.1 s tone has 800 samples. A limit of 799 fails while 800 passes below, so the
            // limit is inclusive.
            Assert.Equal("Audio exceeds the decoded sample limit.", Fails(wav, 799).Message);
            Assert.IsType<ArgumentOutOfRangeException>(Fails(wav, 0));
            // The .ogg file holds valid WAV bytes, yet it is rejected, so the kind is chosen by
            // extension.
            Assert.Equal("Use MP3 or PCM 16-bit WAV audio.", Fails(ogg, 1000).Message);
            Assert.Equal(800, ((PcmWave)Call(files, "Decode", wav, 800)).samples.Length);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RaceMusicPlaysTheSongOnTheCarInItsModeAndMutesTheGameMusicMeanwhile()
        {
            Files(("Song v1.2.mp3", Mp3(60)));
            var p = Race("Song v1.2.mp3");
            // A volume of 60 shows up as an AudioSource volume of 0.6.
            Call(Radio, "SetVolume", p, 60);
            Set("Local Radio", "Player0PlaybackMode", 0);
            var music = Sources(Object.FindObjectOfType<SplitScreenAudioMusicPlayer>());
            Assert.Contains(music, s => s.isPlaying);

            // In playback mode 0 the song plays only while the driver accelerates, which the up
            // arrow supplies.
            InputDriver.Press(Key.UpArrow);
            // The pattern test rules out a null reference, and the Unity bool check rules out an
            // object that was destroyed.
            Until(() => Audio("Accelerator radio 0") is { } a && a && Sources(a).All(s => s.isPlaying));
            var radio = Audio("Accelerator radio 0");
            // The driver's own radio has spatialBlend 0, while a remote car's radio has 1.
            Assert.All(Sources(radio), s => Assert.Equal(("Song v1.2.mp3", 0.6f, 0f), (s.clip.name, s.volume, s.spatialBlend)));
            // The radio player follows the car, staying within 0.1 units of it.
            Assert.True(Vector3.Distance(p.controller.car.position, radio.transform.position) < 0.1f);
            Assert.All(music, s => Assert.True(s.mute));
            var popup = Named("Slip & Skid Radio Now Playing").GetComponentInChildren<TMP_Text>();
            // Only the last extension is removed, so "Song v1.2.mp3" shows as "Song v1.2".
            Assert.Equal("♫  NOW PLAYING\nSong v1.2", popup.text);

            InputDriver.Release(Key.UpArrow);
            // Eight frames let the plug-in react to the released key.
            FrameDriver.Run(8);
            Assert.All(Sources(radio), s => Assert.False(s.isPlaying));
            // Mode 1 keeps playing with no throttle, and mode 2 below stops the song and gives
            // back the game music.
            Set("Local Radio", "Player0PlaybackMode", 1);
            FrameDriver.Run(8);
            Assert.All(Sources(radio), s => Assert.True(s.isPlaying));
            Set("Local Radio", "Player0PlaybackMode", 2);
            FrameDriver.Run(8);
            Assert.All(Sources(radio), s => Assert.False(s.isPlaying));
            Assert.All(music, s => Assert.False(s.mute));

            Set("Local Radio", "Player0PlaybackMode", 0);
            FrameDriver.Run(8);
            Assert.All(music, s => Assert.True(s.mute));
            GameFlow.Race();
            FrameDriver.Run(2);
            // Once GameFlow.Race has run and two frames have passed, the radio player is gone and
            // the game music is audible again.
            Assert.False(Audio("Accelerator radio 0"));
            Assert.All(music, s => Assert.False(s.mute));
            GameFlow.ScoreBoard();
        }

        [Fact]
        public void PlaylistGoesOnAtTheEndOfASongByItsMode()
        {
            // Two 0.3 s tones keep each song short, so playlist changes come within a few frames.
            Files(("One.wav", Tone(0.3f, 4)), ("Two.wav", Tone(0.3f, 5)));
            var p = Race("One.wav");
            Set("Local Radio", "Player0PlaybackMode", 1);
            string Playing() => Audio("Accelerator radio 0") is { } a && a && Sources(a)[0].isPlaying ? Sources(a)[0].clip.name : null;
            Set("Local Radio", "Player0PlaylistMode", 0);
            Until(() => Playing() == "One.wav");
            FrameDriver.Run(40);
            // In playlist mode 0 the clip loops, so after forty more frames the same song is still
            // playing.
            Assert.Equal(("One.wav", true), (Playing(), Sources(Audio("Accelerator radio 0"))[0].loop));
            Set("Local Radio", "Player0PlaylistMode", 2);
            Until(() => Playing() == "Two.wav");
            // Moving on to the next song also updates the player's chosen hash.
            Assert.Equal(Hash("Two.wav"), Call(Radio, "Hash", p));
            Until(() => Playing() == "One.wav");
            Set("Local Radio", "Player0PlaylistMode", 1);
            // Mode 1 also moves from One to Two.
            Until(() => Playing() == "Two.wav");
        }

        [Fact]
        public void CustomHornReplacesTheGameHornAndANewHonkCutsTheLast()
        {
            Files(("h:Toot.wav", Tone(1f, 6)));
            var p = MenuLobby(1);
            Call(Radio, "ChooseHorn", p, Hash("Toot.wav", "hornTracks"));
            Call(Radio, "SetOwnHornVolume", p, 80);
            GameFlow.LoadLevel("Snake");
            // The cars must exist before the horn source can be taken from the controller.
            FrameDriver.Run(1); // the cars start
            Until(() => Clip("Toot.wav", "hornTracks"));
            var gameHorn = p.controller.hornSource;

            Tap(Key.H);
            var first = Audio("Custom horn 0");
            Assert.All(Sources(first), s => Assert.Equal(("Toot.wav", 0.8f, true), (s.clip.name, s.volume, s.isPlaying)));
            // The game's own horn is muted while the custom horn plays.
            Assert.True(gameHorn.mute);
            Tap(Key.H);
            // A second honk destroys the first player, so the destroyed Unity object tests as
            // false, and exactly one new one exists.
            Assert.False(first);
            var second = Assert.Single(Object.FindObjectsOfType<SplitScreenAudioPlayer>(), x => x.name == "Custom horn 0");

            Call(Radio, "ChooseHorn", p, "");
            FrameDriver.Run(1);
            // Clearing the horn choice unmutes the game horn after a frame. Honking then uses it
            // and leaves the last custom player untouched.
            Assert.False(gameHorn.mute);
            Tap(Key.H);
            Assert.True(gameHorn.isPlaying);
            Assert.Equal(second, Assert.Single(Object.FindObjectsOfType<SplitScreenAudioPlayer>(), x => x.name == "Custom horn 0"));
        }

        /// <summary>
        /// Frames a packet as a four-byte length in machine byte order followed by UTF-8 JSON.
        /// Passing length writes a prefix that does not match the payload.
        /// </summary>
        static byte[] Packet(RadioPacket packet, int? length = null)
        {
            var json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(packet));
            return BitConverter.GetBytes(length ?? json.Length).Concat(json).ToArray();
        }

        [Fact]
        public void NetworkSendsStateTenTimesASecondAndPlaysAndRelaysWhatTheRightSenderSends()
        {
            Files(("Net.wav", Tone(2f, 7)), ("h:Beep.wav", Tone(0.5f, 8)));
            var p = Race("Net.wav", remote: 2);
            Call(Radio, "SetVolume", p, 35);
            Set("Local Radio", "Player0PlaybackMode", 0);
            NetworkDriver.Outbox.Clear();
            FrameDriver.Run(60);
            var sent = NetworkDriver.Outbox.Where(m => m.name == Channel && m.to == 1).Select(m => m.bytes).ToList();
            // Sixty frames yield nine or ten packets addressed to client 1.
            Assert.InRange(sent.Count, 9, 10);
            // The prefix holds the payload length, which is the message size minus four.
            Assert.Equal(sent[0].Length - 4, BitConverter.ToInt32(sent[0], 0));
            var mine = JsonUtility.FromJson<RadioPacket>(Encoding.UTF8.GetString(sent[0], 4, sent[0].Length - 4));
            // The volume setting of 35 is sent as 0.35.
            Assert.Equal((0, Hash("Net.wav"), 0.35f, 0), (mine.player, mine.clip, mine.volume, mine.playbackMode));

            Call(Radio, "SetOtherRadioVolume", 50);
            // A remote's packet plays the song only once it is decoded here (else the next packet tries again): one packet is sent.
            Until(() => Clip("Net.wav"));
            var remote = new RadioPacket { player = 1, clip = Hash("Net.wav"), hornClip = Hash("Beep.wav", "hornTracks"), playbackMode = 1, volume = 5f };
            NetworkDriver.Outbox.Clear();
            // The server passes a client's packet on to the other client (2) but never back to the
            // sender (1).
            NetworkDriver.Deliver(Channel, 1, Packet(remote));
            Assert.Contains(2ul, NetworkDriver.Outbox.Select(m => m.to));
            Assert.DoesNotContain(1ul, NetworkDriver.Outbox.Select(m => m.to));
            Until(() => Audio("Accelerator radio 1") is { } a && a && Sources(a)[0].isPlaying);
            // The remote song plays at the other-radio volume of 50, shown as 0.5, not at the
            // packet's 5, and it is fully 3D.
            Assert.All(Sources(Audio("Accelerator radio 1")), s => Assert.Equal(("Net.wav", 0.5f, 1f), (s.clip.name, s.volume, s.spatialBlend)));
            // Raising hornSequence is what makes the receiver honk once.
            remote.hornSequence = 1;
            NetworkDriver.Deliver(Channel, 1, Packet(remote));
            Until(() => Audio("Custom horn 1"));
            Assert.All(Sources(Audio("Custom horn 1")), s => Assert.Equal(("Beep.wav", 0.7f), (s.clip.name, s.volume)));

            NetworkDriver.Outbox.Clear();
            remote.playbackMode = 9;
            // Four packets are rejected here: one from a sender that does not own player 1, two
            // with wrong length prefixes and one for an unknown player 7. None is relayed, and the
            // song keeps playing.
            NetworkDriver.Deliver(Channel, 2, Packet(remote));
            NetworkDriver.Deliver(Channel, 1, Packet(remote, 5000));
            NetworkDriver.Deliver(Channel, 1, Packet(remote, -1));
            NetworkDriver.Deliver(Channel, 1, Packet(new RadioPacket { player = 7, playbackMode = 1 }));
            Assert.Empty(NetworkDriver.Outbox);
            Assert.True(Sources(Audio("Accelerator radio 1"))[0].isPlaying);
            // The same packet from the right sender with playback mode 9 stops the remote song.
            NetworkDriver.Deliver(Channel, 1, Packet(remote));
            Assert.False(Sources(Audio("Accelerator radio 1"))[0].isPlaying);
            // The prefix of 3 matches the payload, but those bytes are not valid packet JSON, so
            // the message is logged as rejected.
            NetworkDriver.Deliver(Channel, 1, BitConverter.GetBytes(3).Concat(new byte[] { 1, 2, 3 }).ToArray());
            Assert.Contains("Radio message rejected", host.Log);
        }

        [Fact]
        public void NetworkRuleAcceptsTheOwnerOnTheServerAndOnlyTheServerOnAClient()
        {
            var rules = typeof(RadioPlugin).Assembly.GetType("LanleVo.Radio.RadioNetworkRules");
            // Arguments are server flag, sender, server id 0 and the owner of the player. A server
            // accepts only the owner, and a client accepts only the server.
            bool Accept(bool server, ulong sender, ulong owner) => (bool)Call(rules, "Accept", server, sender, 0ul, owner);
            Assert.Equal(new[] { true, false, true, false }, new[] { Accept(true, 3, 3), Accept(true, 2, 3), Accept(false, 0, 3), Accept(false, 3, 3) });
        }

        [Fact]
        public void F8WindowIsDrivenByKeysSavesSettingsPreviewsAndBlocksTheLobby()
        {
            Files(("One.wav", Tone(1f, 9)), ("Two.wav", Tone(1f, 10)));
            var p = MenuLobby(1);
            var slot = Object.FindObjectsOfType<PlayerInLobby>().Single(s => s.playerData == p);
            Call(Radio, "Choose", p, "");
            Call(Radio, "SetVolume", p, 35);
            Set("Local Radio", "Player0PlaybackMode", 0);
            Set("Local Radio", "Player0PlaylistMode", 0);
            Set("Local Radio", "Player0Resume", 1);
            Tap(Key.F8);
            var grid = Object.FindObjectOfType<RadioAudioGrid>();
            Assert.Equal("Radio and Horn window", grid.transform.parent.parent.name);
            // Button names carry a seven-character prefix. The grid lists stock, each track by
            // hash, then settings, preview and refresh.
            Assert.Equal(new[] { "stock", Hash("One.wav"), Hash("Two.wav"), "settings", "preview", "refresh" },
                grid.GetComponentsInChildren<UnityEngine.UI.Button>().Select(b => b.name[7..]));

            // Two frames release the arrow, so the next press is not taken as a held repeat.
            Tap(Key.RightArrow, 2);
            Tap(Key.Enter);
            Assert.Equal(Hash("One.wav"), Call(Radio, "Hash", p));
            // Choosing a track also starts a local preview, which is gone after about three
            // seconds.
            Until(() => Named("Local audio preview") is { } g && g.GetComponent<AudioSource>().isPlaying);
            FrameDriver.RunSeconds(3.1f);
            Assert.Null(Named("Local audio preview"));

            Tap(Key.LeftArrow, 2);
            // With three columns, down from stock (index 0) reaches settings (index 3).
            Tap(Key.DownArrow, 2);
            Tap(Key.Enter);
            Tap(Key.RightArrow, 2);
            Tap(Key.RightArrow, 2);
            Tap(Key.Enter); // volume +5
            Tap(Key.DownArrow, 2);
            Tap(Key.RightArrow, 2);
            Tap(Key.Enter); // playback mode
            Tap(Key.RightArrow, 2);
            Tap(Key.Enter); // playlist mode
            Tap(Key.RightArrow, 2);
            Tap(Key.RightArrow, 2);
            Tap(Key.Enter); // resume / restart
            var cfg = File.ReadAllText(Plugin.Config.ConfigFilePath);
            // Volume goes from 35 to 40 and the three modes flip. All four values are checked in
            // the saved config file, inside the Local Radio section.
            Assert.All(new[] { "Player0Volume = 40", "Player0PlaybackMode = 1", "Player0PlaylistMode = 1", "Player0Resume = 0" }, l => Assert.Contains(l, cfg[cfg.IndexOf("[Local Radio]")..]));
            // The right shoulder switches the window to the horn list.
            InputDriver.Tap(Gamepad.current.rightShoulder);
            FrameDriver.Run(1);
            Assert.Contains(Object.FindObjectOfType<RadioAudioGrid>().GetComponentsInChildren<TMP_Text>(), t => t.text == "Normal game horn");

            Assert.Equal(0, slot.selector.carPaintGrid.focused);
            // While the window is open, lobby input is blocked. Paint focus stays put, Space does
            // not ready the driver, and a held Escape closes the window without building up the
            // lobby's quit hold.
            Tap(Key.Space);
            Assert.False(slot.ready);
            InputDriver.Press(Key.Escape);
            FrameDriver.Run(30);
            Assert.Null(Object.FindObjectOfType<RadioAudioGrid>());
            Assert.Equal(0f, LobbyMenu.instance.quitHold);
            InputDriver.Release(Key.Escape);
            FrameDriver.Run(2);
            // Once the window is closed, Space readies the driver again.
            Tap(Key.Space);
            Assert.True(slot.ready);
        }

        [Fact]
        public void GridMovesClampAndKeepTheColumnOrFallBackToTheLastItem()
        {
            var rules = typeof(RadioPlugin).Assembly.GetType("LanleVo.Radio.RadioUiRules");
            // Columns are fixed at 3. Down from 4 would reach 7, past the last item, so it gives
            // 6, while down from 2 gives 5. Right from 2 gives 3, left from 0 stays 0, right from
            // 6 stays 6, and an empty grid gives 0.
            int Move(int index, int count, int dx, int dy) => (int)Call(rules, "Move", index, count, 3, dx, dy);
            Assert.Equal(new[] { 6, 5, 3, 0, 6, 0 }, new[] { Move(4, 7, 0, 1), Move(2, 7, 0, 1), Move(2, 7, 1, 0), Move(0, 7, -1, 0), Move(6, 7, 1, 0), Move(5, 0, 1, 0) });
            // Zero columns throw ArgumentOutOfRangeException.
            Assert.IsType<ArgumentOutOfRangeException>(Assert.Throws<TargetInvocationException>(() => Call(rules, "Move", 0, 7, 0, 1, 0)).InnerException);
        }

        [Fact]
        public void F8WindowOpenedBeforeJoiningShowsTheDriverOnceOneJoins()
        {
            GameFlow.MainMenu();
            // A lobby with no local driver shows a prompt in place of a driver.
            GameFlow.Lobby(0);
            Tap(Key.F8);
            Assert.Contains(Object.FindObjectsOfType<TMP_Text>(), t => t.text.StartsWith("Join a lobby to choose your sounds."));
            GameFlow.Lobby(1);
            // The open window picks up the driver who joins after it was opened.
            Assert.Contains(Object.FindObjectsOfType<TMP_Text>(), t => t.text == "Driver: Player 1 (switch)");
        }

        [Fact]
        public void GarageRadioAndHornTabsChooseTheDriversTrackAndHorn()
        {
            Files(("Garage.wav", Tone(0.5f, 11)), ("h:Honk.wav", Tone(0.5f, 12)));
            var p = MenuLobby(1);
            var selector = Object.FindObjectsOfType<PlayerInLobby>().Single(s => s.playerData == p).selector;
            Call(Radio, "Choose", p, "");
            Call(Radio, "ChooseHorn", p, "");
            Assert.Equal(new[] { "Paint", "Radio", "Horn" }, selector.tabs.tabs.Select(t => t.headerLabel.text));
            Assert.Contains("Garage Radio and Horn tabs attached for local driver 0.", host.Log);

            // E moves from the Paint tab to the Radio tab.
            Tap(Key.E);
            Assert.Equal(1, selector.tabs.CurrentTabIndex);
            Assert.True(selector.tabs.tabs[1].root.activeInHierarchy);
            Tap(Key.RightArrow, 2);
            Tap(Key.Enter);
            Assert.Equal(Hash("Garage.wav"), Call(Radio, "Hash", p));
            Tap(Key.E);
            Tap(Key.RightArrow, 2);
            // While the view is locked, Enter selects nothing, so the horn stays empty until
            // Unlock.
            selector.LockView(false);
            Tap(Key.Enter);
            Assert.Equal("", Call(Radio, "SelectedHornHash", p));
            selector.Unlock(false);
            Tap(Key.Enter);
            Assert.Equal(Hash("Honk.wav", "hornTracks"), Call(Radio, "SelectedHornHash", p));
        }
    }
}
