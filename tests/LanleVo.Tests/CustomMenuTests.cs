/*
 * Tests a menu plug-in running in a shared host by writing files into its Assets folder, entering
 * the main menu and checking the log and the scene objects the plug-in builds: the background
 * image, music clips, credits drawer and mod list. The constructor and Dispose both leave the menu
 * and reset that folder, so each test's Menu() call is a fresh load that sees only the files the
 * test wrote. Menu() returns only the log lines of one visit, so assertions never match an earlier
 * test's lines. Internal decoders are reached through reflection and fed files built here, such as
 * BMPs from Bmp and PCM samples from Samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Unity.Mono;
using BepInEx.Unity.Mono.Bootstrap;
using Game;
using Menus;
using Sounds.SplitScreenAudio;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static LanleVo.Tests.Shared;
using Object = UnityEngine.Object;
using PcmWave = LanleVo.CustomMenu.PcmWave;
using Plugin = LanleVo.CustomMenu.CustomMenu;

namespace LanleVo.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so the shared Assets folder, scene and
    /// log are not touched by two tests at once.
    /// </summary>
    [Collection("Host")]
    public class CustomMenuTests : IDisposable
    {
        readonly HostFixture host;
        readonly string assets;

        public CustomMenuTests(HostFixture host)
        {
            this.host = host;
            // The Assets folder sits beside the plug-in's DLL, found through the plug-in instance
            // the host loaded under its GUID.
            assets = Path.Combine(Path.GetDirectoryName(((BaseUnityPlugin)host.Plugin("renrotro.lanlevo.custommenu")).Info.Location), "Assets");
            // Leaving first means the next Menu() call enters the menu anew, so the plug-in loads
            // from the folder emptied below.
            Leave();
            // Leftovers from an interrupted run are removed recursively before an empty folder is
            // made.
            if (Directory.Exists(assets)) Directory.Delete(assets, true);
            Directory.CreateDirectory(assets);
        }

        public void Dispose()
        {
            // The folder is gone before the final menu entry, so that visit finds none of this
            // test's assets.
            Directory.Delete(assets, true);
            Leave();
            GameFlow.MainMenu();
        }

        // Out of the menu: the plug-in cleans up on its first Update after the load.
        static void Leave()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Snake");
            // Two frames let the plug-in's Update run after the scene load, so its cleanup has
            // happened when Leave returns.
            FrameDriver.Run(2);
        }

        // Into the menu until the plug-in's load has ended (its music step always logs; the decoding thread takes real time); the log of the visit.
        string Menu()
        {
            // The log length before entering marks where this visit's lines begin, for both the
            // wait and the returned slice.
            int from = host.Log.Length;
            GameFlow.MainMenu();
            // Any one of the three phrases ends the wait: success, a decoding failure, or no music
            // file at all.
            Until(() => new[] { "decoded and ready", "Music failed", "No MenuMusic" }.Any(host.Log[from..].Contains), 3000);
            // The extra 0.3 s lets the steps that follow the music step in the same load settle
            // before the caller inspects the scene.
            FrameDriver.RunSeconds(0.3f);
            return host.Log[from..];
        }

        string Asset(string name) => Path.Combine(assets, name);

        /// <summary>
        /// Returns null when no component has the name, and throws when two do.
        /// </summary>
        static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().SingleOrDefault(c => c.name == name);

        static AudioSource Music(string name) => Object.FindObjectOfType<SplitScreenAudioMusicPlayer>().GetComponentsInChildren<AudioSource>().Single(s => s.name == name);

        static Color32[] Pixels(Texture texture) => (Color32[])typeof(Texture).GetField("m_Pixels", All).GetValue(texture);

        /// <summary>
        /// Spreads values over the 16-bit range: i = 0 gives -30000, i = 1 gives 997 - 30000 =
        /// -29003, and i = 31 gives 30907 - 30000 = 907, always within -30000..29999.
        /// </summary>
        static short[] Samples(int n) => Enumerable.Range(0, n).Select(i => (short)(i * 997 % 60000 - 30000)).ToArray();

        // An uncompressed BMP; rows as stored (bottom-up for a positive height).
        static byte[] Bmp(int width, int height, short bits, params Color32[] stored)
        {
            // Rows are padded to a multiple of 4 bytes: width 2 at 24 bits gives (48 + 31) / 32 *
            // 4 = 8, so 6 pixel bytes plus 2 padding; a negative height still stores
            // Math.Abs(height) rows.
            int stride = (width * bits + 31) / 32 * 4, rows = Math.Abs(height);
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // The 14-byte file header: signature, total size, a reserved zero, and pixel data at
            // offset 54 (14 + 40).
            w.Write((short)0x4D42); w.Write(54 + stride * rows); w.Write(0); w.Write(54);
            // The 40-byte info header: size, width, height, one plane, bit count, compression 0
            // (none), image size, then 16 zero bytes for resolution and palette counts.
            w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write(bits); w.Write(0); w.Write(stride * rows); w.Write(new byte[16]);
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = stored[y * width + x];
                    // Each pixel is written blue, green, red, with alpha only at 32 bits.
                    w.Write(new[] { c.b, c.g, c.r }); if (bits == 32) w.Write(c.a);
                }
                // Pads each row out to the stride.
                w.Write(new byte[stride - width * bits / 8]);
            }
            return s.ToArray();
        }

        static readonly Color32 A = new Color32(200, 10, 20, 255), B = new Color32(5, 150, 60, 255), C = new Color32(1, 2, 250, 255), D = new Color32(90, 90, 9, 255);

        [Fact]
        public void StartLogsItsLinesAndDecodesTheMenuMusicAtOnce()
        {
            var samples = Samples(800);
            File.WriteAllBytes(Asset("MenuMusic.wav"), Wav(samples));
            int from = host.Log.Length;
            var go = new GameObject("AnotherCustomMenu");
            // The start-up lines are asserted right after AddComponent, so the plug-in's start-up
            // runs within that call and has already begun decoding into the private task.
            var decoding = (Task<PcmWave>)typeof(Plugin).GetField("preloadDecodeTask", All).GetValue(go.AddComponent<Plugin>());
            Object.DestroyImmediate(go);

            Assert.Contains("Started early menu audio decoding: MenuMusic.wav", host.Log[from..]);
            Assert.Contains("Custom Menu loaded; assets: " + assets, host.Log[from..]);
            // Result blocks until the decode finishes, so the samples can be checked even though
            // the component was destroyed above.
            Assert.Equal(samples.Select(v => v / 32768f), decoding.Result.samples);
        }

        [Fact]
        public void BackgroundFillsTheScreenBehindTheMenuWithTheImagesPixels()
        {
            var png = new Texture2D(4, 2);
            var pixels = new[] { A, B, C, D, D, C, B, A };
            png.SetPixels32(pixels);
            File.WriteAllBytes(Asset("Background.png"), png.EncodeToPNG());

            // The background only shows on a real menu visit, so this goes through Menu() rather
            // than a bare component.
            Assert.Contains("Loaded menu background: Background.png", Menu());
            var image = Named<RawImage>("BackgroundImage");
            Assert.Equal((4, 2), (image.texture.width, image.texture.height));
            Assert.Equal(pixels, Pixels(image.texture));
            // A lower sorting order than the version label's canvas puts the image behind the
            // menu.
            Assert.True(image.canvas.sortingOrder < Object.FindObjectOfType<MainMenu>().versionLabel.canvas.sortingOrder);
            var rect = image.rectTransform.rect;
            // The image covers the screen and keeps the source aspect: 4 / 2 = 2, within 1e-3.
            Assert.True(rect.width >= Screen.width && rect.height >= Screen.height && Math.Abs(rect.width / rect.height - 2f) < 1e-3f);
        }

        [Fact]
        public void BrokenOrOversizedBackgroundsAreSkippedInOrderAndWhenAllFailTheMenuKeepsItsOwn()
        {
            File.WriteAllBytes(Asset("Background.png"), new byte[] { 1, 2, 3 });
            // One byte over 64 MiB, with no real image content, so the failure seen must come from
            // the size check.
            using (var big = File.Create(Asset("Background.jpg"))) big.SetLength(64L * 1024 * 1024 + 1);
            File.WriteAllBytes(Asset("Background.bmp"), Bmp(2, 2, 24, A, B, C, D));
            // Eighteen zero bytes, enough for a header and nothing else.
            File.WriteAllBytes(Asset("Background.tga"), new byte[18]);

            var log = Menu();
            Assert.Contains("Background failed (Background.png)", log);
            Assert.Contains("Background failed (Background.jpg): Background exceeds 64 MiB.", log);
            Assert.Contains("Loaded menu background: Background.bmp", log);
            // The BMP has a positive height, so it is stored bottom row first, and the texture
            // holds the rows in that same order.
            Assert.Equal(new[] { A, B, C, D }, Pixels(Named<RawImage>("BackgroundImage").texture));

            // Leaving and re-entering makes the plug-in search the folder again, now without the
            // one file that worked.
            Leave();
            File.Delete(Asset("Background.bmp"));
            log = Menu();
            Assert.Contains("Background failed (Background.tga)", log);
            Assert.DoesNotContain("Loaded menu background", log);
            Assert.Null(Named<RawImage>("BackgroundImage"));
        }

        // BackgroundFiles.Decode (internal) of a 2x2 image: its pixels as RGBA bytes, bottom row first.
        static byte[] Decode(byte[] data, string extension)
        {
            // DoNotWrapExceptions lets an InvalidDataException from Decode reach the caller as
            // itself rather than inside a TargetInvocationException, which the Assert.Throws below
            // relies on.
            var pixels = typeof(Plugin).Assembly.GetType("LanleVo.CustomMenu.BackgroundFiles").GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { data, extension }, null);
            object Field(string name) => pixels.GetType().GetField(name, All).GetValue(pixels);
            // Every input handed to this helper must decode to 2x2, so a wrong size fails here
            // before the bytes are compared.
            Assert.Equal((2, 2), ((int)Field("Width"), (int)Field("Height")));
            return (byte[])Field("Rgba");
        }

        [Fact]
        public void BmpAndTgaDecodeTheirRowOrdersAndRejectBadFiles()
        {
            static byte[] Rgba(params Color32[] c) => c.SelectMany(p => new[] { p.r, p.g, p.b, p.a }).ToArray();
            // Top-down 32-bit BMP: the first stored row is the top one.
            Assert.Equal(Rgba(C, D, A, B), Decode(Bmp(2, -2, 32, A, B, C, D), ".bmp"));
            // RLE TGA with a top origin: a run of two A (the top row), then a raw packet of B and C.
            var tga = new byte[] { 0, 0, 10, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 2, 0, 24, 0x20, 0x81, A.b, A.g, A.r, 0x01, B.b, B.g, B.r, C.b, C.g, C.r };
            // The top row A A comes last, since rows are returned bottom first.
            Assert.Equal(Rgba(B, C, A, A), Decode(tga, ".tga"));

            // Bad signature, 8 bits, compressed, 8194 wide, truncated pixels; a TGA run past the image, a colour-mapped TGA.
            var bmp = Bmp(2, 2, 24, A, B, C, D);
            // Offsets follow Bmp's header: byte 19 is the high byte of the width at 18, bits at
            // 28, compression at 30; putting 0x20 in byte 19 gives a width of 2 + 32 * 256 = 8194.
            var bad = new[] { (0, (byte)'X'), (28, (byte)8), (30, (byte)1), (19, (byte)0x20) }.Select(e => { var b = (byte[])bmp.Clone(); b[e.Item1] = e.Item2; return (b, ".bmp"); })
                .Append((bmp[..^1], ".bmp")).Append((tga.Select((v, i) => i == 22 ? (byte)0x03 : v).ToArray(), ".tga")).Append((tga.Select((v, i) => i == 1 ? (byte)1 : v).ToArray(), ".tga"));
            // Each broken file must throw InvalidDataException, not decode to something else or
            // fail in another way.
            Assert.All(bad, e => Assert.Throws<InvalidDataException>(() => Decode(e.Item1, e.Item2)));
        }

        [Fact]
        public void MenuMusicReplacesTheMenuClipsLoopsAndIsRestoredOnLeaving()
        {
            File.WriteAllBytes(Asset("MenuMusic.mp3"), Mp3(40));
            File.WriteAllBytes(Asset("MenuMusic.wav"), Wav(Samples(800)));

            // The MP3 wins over the WAV that sits beside it.
            Assert.Contains("Custom menu MP3 decoded and ready: MenuMusic.mp3", Menu());
            var sources = new[] { Music("Main"), Music("Secondary") };
            var clip = sources[0].clip;
            Assert.Equal(("MenuMusic.mp3", 1, 32000), (clip.name, clip.channels, clip.frequency));
            // Both sources and the game's menu track, intro and main, all point at the one decoded
            // clip.
            Assert.Equal((clip, clip, clip), (sources[1].clip, Catalogue.MenuTrack.intro, Catalogue.MenuTrack.main));
            // One source plays it (the one the game was playing), looping past its end.
            FrameDriver.RunSeconds(clip.length + 0.5f);
            // Running past the clip's length shows that exactly one source still plays, and only
            // because it loops.
            var playing = Assert.Single(sources, s => s.isPlaying);
            Assert.True(playing.loop && playing.clip == clip);

            Leave();
            Assert.Equal((Catalogue.MenuIntro, Catalogue.MenuLoop), (Catalogue.MenuTrack.intro, Catalogue.MenuTrack.main));
            // A destroyed Unity object converts to false, so leaving both restores the catalogue's
            // clips and destroys the custom one.
            Assert.False(clip);
        }

        [Fact]
        public void WavIsUsedWithoutAnMp3AndABrokenFileLeavesTheGamesMusic()
        {
            var samples = Samples(800);
            File.WriteAllBytes(Asset("MenuMusic.wav"), Wav(samples));
            // This success line is logged for the WAV too, although it names MP3.
            Assert.Contains("Custom menu MP3 decoded and ready: MenuMusic.wav", Menu());
            var data = new float[samples.Length];
            Assert.True(Music("Main").clip.GetData(data, 0));
            // Each 16-bit sample comes back divided by 32768, with no resampling.
            Assert.Equal(samples.Select(v => v / 32768f), data);

            Leave();
            File.WriteAllBytes(Asset("MenuMusic.wav"), new byte[3]);
            // A three-byte file fails decoding; the game's own intro clip stays on the source and
            // in the catalogue.
            Assert.Contains("Music failed: System.IO.InvalidDataException: Audio files must be non-empty", Menu());
            Assert.Equal("music_menu_intro", Music("Main").clip.name);
            Assert.Same(Catalogue.MenuIntro, Catalogue.MenuTrack.intro);
        }

        [Fact]
        public void WavDecodingReadsPcm16ChunksAndRejectsOtherFiles()
        {
            var wav = Wav(new short[] { -32768, 0, 16384, 32767 }, channels: 2);
            // An odd-sized extra chunk (padded) before the data, and bytes past the RIFF size, are skipped.
            var padded = wav[..36].Concat("LIST"u8.ToArray()).Concat(new byte[] { 1, 0, 0, 0, 7, 0 }).Concat(wav[36..]).Concat(new byte[] { 9, 9 }).ToArray();
            // The RIFF size counts the inserted 10 bytes but not the trailing 2, which therefore
            // lie past the RIFF end.
            BitConverter.GetBytes(wav.Length - 8 + 10).CopyTo(padded, 4);
            var wave = PcmWave.Decode(padded);
            Assert.Equal((2, 8000), (wave.channels, wave.rate));
            // -32768 / 32768 = -1 and 16384 / 32768 = 0.5, so samples keep their interleaved
            // order.
            Assert.Equal(new[] { -1f, 0f, 0.5f, 32767 / 32768f }, wave.samples);

            // Each must throw: a wrong signature, a cut-off file, 8-bit samples, three channels,
            // three samples that fill no whole stereo frame, and no samples at all.
            Assert.All(new[] { "RIFX"u8.ToArray().Concat(wav[4..]).ToArray(), wav[..^2], Wav(new short[4], bits: 8), Wav(new short[3], channels: 3),
                Wav(new short[3], channels: 2), Wav(new short[0]) },
                bad => Assert.Throws<InvalidDataException>(() => PcmWave.Decode(bad)));
        }

        [Fact]
        public void CreditsDrawerShowsAttributionRereadsItOnOpeningAndTogglesWithItsTab()
        {
            File.WriteAllText(Asset("attribution.txt"), "Song A by Someone (CC BY 4.0)");
            Menu();
            var tab = Named<Button>("ToggleMusicCredits");
            var drawer = (RectTransform)tab.transform.parent;
            string Text(string name) => drawer.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == name).text;
            // Closed, the drawer sits at x = 484 with a "<" arrow.
            Assert.Equal(("MENU MUSIC", "Song A by Someone (CC BY 4.0)", "<", 484f), (Text("Title"), Text("CreditsText"), Text("Arrow"), drawer.anchoredPosition.x));

            // The file is rewritten before the click, so new text after it shows the drawer
            // rereads the file on opening.
            File.WriteAllText(Asset("attribution.txt"), "Song B by Someone Else");
            Assert.True(EventSystem.current.Click(EventSystem.ScreenPosition((RectTransform)tab.transform)));
            // 0.3 s lets the drawer finish sliding before its position is read.
            FrameDriver.RunSeconds(0.3f);
            // Open, it sits at x = -12 with a ">" arrow.
            Assert.Equal(("Song B by Someone Else", ">", -12f), (Text("CreditsText"), Text("Arrow"), drawer.anchoredPosition.x));

            Assert.True(EventSystem.current.Click(EventSystem.ScreenPosition((RectTransform)tab.transform)));
            FrameDriver.RunSeconds(0.3f);
            Assert.Equal(("<", 484f), (Text("Arrow"), drawer.anchoredPosition.x));
        }

        [Fact]
        public void CreditsDrawerExplainsAMissingOrEmptyFileAndSitsBelowTheModList()
        {
            Menu();
            var tab = Named<Button>("ToggleMusicCredits");
            var drawer = (RectTransform)tab.transform.parent;
            var body = drawer.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == "CreditsText");
            // Without the file, the body tells the user where to add credits.
            Assert.Equal("Add music credits to Assets/attribution.txt.", body.text);
            File.WriteAllText(Asset("attribution.txt"), " \n ");
            // onClick.Invoke runs the tab's handler without going through the event system;
            // whitespace-only text counts as empty.
            tab.onClick.Invoke();
            Assert.Equal("No music attribution provided.", body.text);

            var list = Named<TextMeshProUGUI>("CustomMenuLoadedModVersions");
            // The drawer's top sits at least 122 below the anchor, or lower to clear the list plus
            // 12 above and 12 below: a list 120 high at scale 1 gives 144.
            Assert.Equal(Math.Max(122f, 12 + list.preferredHeight * list.transform.localScale.y + 12), -drawer.anchoredPosition.y, 3);
        }

        [Fact]
        public void ModListShowsTheLoadedPluginsUnderTheVersionLabel()
        {
            Menu();
            var version = Object.FindObjectOfType<MainMenu>().versionLabel;
            var list = Named<TextMeshProUGUI>("CustomMenuLoadedModVersions");
            // The list hangs from the version label's root canvas and copies its font and size.
            Assert.Same(version.canvas.rootCanvas.transform, list.transform.parent);
            Assert.Equal((version.font, version.fontSize), (list.font, list.fontSize));
            var plugins = UnityChainloader.Instance.Plugins.Values.Select(p => p.Metadata).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase);
            // One line per loaded plug-in, "Name  v" and the version with two spaces, sorted by
            // name without regard to case.
            Assert.Equal(plugins.Select(m => m.Name + "  v" + m.Version), list.text.Split('\n'));
            Assert.Contains("Slip & Skid Custom Menu  v0.4.4", list.text.Split('\n'));
        }
    }
}
