/*
 * Replaces the game's main-menu background and music while a menu scene with an active main-menu
 * object is showing, and puts the game's own audio back when it is not. Awake starts decoding the
 * music file on a worker thread. Update then polls four times a second: it silences the stock menu
 * tracks until the decoded clip exists, and a coroutine builds a full-screen background canvas and
 * uploads the samples into an AudioClip. After that, periodic scans swap the clip into the game's
 * music player and any stray source. The dictionaries record every field and source that was
 * changed, so Cleanup can restore them before it destroys the created objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Unity.Mono;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LanleVo.CustomMenu {
    /// <summary>
    /// Unity plugin component whose Update loop drives every step; each piece of state below is
    /// built lazily while in the menu and torn down by Cleanup.
    /// </summary>
    [BepInPlugin("renrotro.lanlevo.custommenu", "Slip & Skid Custom Menu", "0.4.4")]
    public sealed class CustomMenu : BaseUnityPlugin
    {
        private GameObject overlay;
        /// <summary>
        /// Maps each audio source this plugin has changed to the clip it held beforehand; only the
        /// first value seen is recorded, so repeated preparation cannot overwrite it with the
        /// custom clip.
        /// </summary>
        private readonly Dictionary<AudioSource, AudioClip> replacedOriginals = new Dictionary<AudioSource, AudioClip>();
        /// <summary>
        /// Loop flag of each changed source as it was before the plugin forced looping on, restored
        /// together with the clip.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> originalLoops = new Dictionary<AudioSource, bool>();
        private sealed class TrackSnapshot { public AudioClip Intro; public AudioClip Main; }
        /// <summary>
        /// Track objects whose intro and main fields were rewritten, keyed by the track, with their
        /// previous clips so they can be written back.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, TrackSnapshot> replacedTracks = new Dictionary<UnityEngine.Object, TrackSnapshot>();
        /// <summary>
        /// Music players already switched to the custom clip once; later scans only refresh their
        /// sources instead of stopping and restarting them.
        /// </summary>
        private readonly HashSet<Component> preparedPlayers = new HashSet<Component>();
        private Texture2D backgroundTexture;
        private MenuAttribution attribution;
        private MenuModList modList;
        private bool loading;
        private string assets; private float nextRefresh;
        private Type mainMenuType; private Type musicPlayerType; private AudioClip customClip;
        private bool loggedPlayerInspection;
        private bool earlySuppressionLogged;
        private float nextEarlyScan;
        private Task<PcmWave> preloadDecodeTask;
        private string preloadMusicPath;
        private float nextMusicScan;
        private Component cachedMainMenu;

        private void Awake()
        {
            assets = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
            // Game types are looked up by name across all loaded assemblies; when one is absent
            // the field stays null and the features that depend on it return early.
            mainMenuType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Menus.MainMenu", false)).FirstOrDefault(t => t != null);
            musicPlayerType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Sounds.SplitScreenAudio.SplitScreenAudioMusicPlayer", false)).FirstOrDefault(t => t != null);
            // Decode outside Unity's main thread immediately.
            preloadMusicPath = Path.Combine(assets, "MenuMusic.mp3");
            // MP3 is preferred; the WAV name is only tried when no MP3 exists.
            if (!File.Exists(preloadMusicPath)) preloadMusicPath = Path.Combine(assets, "MenuMusic.wav");
            if (File.Exists(preloadMusicPath))
            {
                // The task is kept so LoadAssets can reuse it. It is never cleared, so returning
                // to the menu later reuses the finished result instead of decoding again.
                string decodePath = preloadMusicPath;
                // The path is copied into a local so the task keeps the value chosen here.
                // MaxDecodedSamples is the sample limit passed to the decoder.
                preloadDecodeTask = Task.Run(() => { return RadioAudioFiles.Decode(decodePath, RadioAudioFiles.MaxDecodedSamples); });
                Logger.LogInfo("Started early menu audio decoding: " + Path.GetFileName(decodePath));
            }
            // Scene events only reset state and timers; the actual setup happens in Update once a
            // menu scene is active.
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            Logger.LogInfo("Custom Menu loaded; assets: " + assets);
        }
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            // Cleanup restores any replaced music before the plugin goes away.
            Cleanup();
        }
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Outside a menu scene all created objects are released; clearing the cached menu and
            // timer makes the next Update re-check at once.
            if (!IsMenuScene()) Cleanup();
            cachedMainMenu = null;
            nextRefresh = 0f;
        }
        private void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            if (!IsMenuScene()) Cleanup();
            nextRefresh = 0f;
        }
        private void Update()
        {
            // Unscaled time keeps the polling running even when the game's time scale is zero,
            // such as while paused.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            // Leaving the menu scene or losing the active main-menu object tears everything down,
            // including the custom clip, so the next visit rebuilds it.
            if (!(IsMenuScene() && HasActiveMainMenu())) { Cleanup(); return; }
            if (modList == null) modList = gameObject.AddComponent<MenuModList>();
            if (attribution == null) { attribution = MenuAttribution.Create(assets); }
            // Keeps the attribution below the mod list with a 12-unit gap but never above 122; a
            // list bottom of 200 gives 212, a bottom of 50 gives 122.
            attribution.Top = Mathf.Max(122f, modList.Bottom + 12f);
            // The coroutine starts only when neither a background nor a clip exists and no load is
            // running; the loading flag prevents overlapping coroutines.
            if (!loading && overlay == null && customClip == null) StartCoroutine(LoadAssets());
            // Stop the original track as early as possible.
            if (customClip == null && Time.unscaledTime >= nextEarlyScan)
            {
                nextEarlyScan = Time.unscaledTime + 0.05f;
                SuppressOriginalMenuUntilReady();
            }
            // Low-cost periodic scan, because the menu may re-prepare its audio.
            if (customClip != null && Time.unscaledTime >= nextMusicScan)
            {
                nextMusicScan = Time.unscaledTime + 0.25f;
                ReplaceOriginalMenuMusic();
            }
        }
        /// <summary>
        /// Coroutine that tries background candidates in order, then waits for the decoded music
        /// without blocking the frame and turns it into a playable clip.
        /// </summary>
        private IEnumerator LoadAssets()
        {
            loading = true;
            // Silences the stock track right away, before the background work below.
            SuppressOriginalMenuUntilReady();
            string[] candidates = BackgroundFiles.Find(assets);
            for (int index = 0; index < candidates.Length; index++)
            {
                var path = candidates[index];
                try
                {
                    // The first candidate that loads and builds without an exception wins; the
                    // break stops further attempts.
                    Texture2D tex = LoadBackground(path); backgroundTexture = tex;
                    overlay = new GameObject("CustomMenuBackground"); UnityEngine.Object.DontDestroyOnLoad(overlay);
                    // A very low sorting order keeps this canvas behind other screen-space
                    // canvases.
                    var canvas = overlay.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = -1000;
                    overlay.AddComponent<CanvasScaler>();
                    var imageObj = new GameObject("BackgroundImage"); imageObj.transform.SetParent(overlay.transform, false);
                    var img = imageObj.AddComponent<RawImage>();
                    img.texture = tex; img.raycastTarget = false;
                    var rt = img.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
                    // EnvelopeParent scales the image to cover the whole screen, cropping the
                    // overflow; a 1920x1080 texture gives a ratio of about 1.78.
                    var fit = imageObj.AddComponent<AspectRatioFitter>(); fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent; fit.aspectRatio = (float)tex.width / tex.height;
                    Logger.LogInfo("Loaded menu background: " + Path.GetFileName(path));
                    break;
                }
                catch (Exception e)
                {
                    // Partial objects from a failed candidate are destroyed so the next candidate
                    // starts from a clean state.
                    if (overlay != null) UnityEngine.Object.Destroy(overlay);
                    if (backgroundTexture != null) UnityEngine.Object.Destroy(backgroundTexture);
                    overlay = null;
                    backgroundTexture = null;
                    Logger.LogWarning("Background failed (" + Path.GetFileName(path) + "): " + e.Message);
                }
            }
            string musicPath = Path.Combine(assets, "MenuMusic.mp3"); if (!File.Exists(musicPath)) musicPath = Path.Combine(assets, "MenuMusic.wav");
            if (File.Exists(musicPath))
            {
                // Usually already finished; never start a brand-new decode on the main thread.
                Task<PcmWave> decodeTask = preloadDecodeTask != null && string.Equals(musicPath, preloadMusicPath, StringComparison.OrdinalIgnoreCase)
                    ? preloadDecodeTask
                    : Task.Run(() => RadioAudioFiles.Decode(musicPath, RadioAudioFiles.MaxDecodedSamples));
                while (!decodeTask.IsCompleted) yield return null;
                // If the menu was left during decoding, the result is not used and the loading
                // flag is cleared so a later visit can retry.
                if (!IsMenuScene()) { loading = false; yield break; }
                try {
                    // GetBaseException unwraps the AggregateException so the logged message shows
                    // the decoder's own error.
                    if (decodeTask.IsFaulted) throw decodeTask.Exception.GetBaseException();
                    if (decodeTask.IsCanceled) throw new InvalidOperationException("Music decoding was cancelled");
                    PcmWave wave = decodeTask.Result;
                    // These AudioClip members are looked up by reflection; if any of the three is
                    // missing, the music step fails with a warning while the background remains.
                    BindingFlags access = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
                    MethodInfo construct = typeof(AudioClip).GetMethod("Construct_Internal", access);
                    MethodInfo create = typeof(AudioClip).GetMethod("CreateUserSound", access);
                    MethodInfo setData = typeof(AudioClip).GetMethod("SetData", access, null, new Type[] { typeof(AudioClip), typeof(float[]), typeof(int), typeof(int) }, null);
                    if (construct == null || create == null || setData == null) throw new InvalidOperationException("Custom Menu AudioBootstrap missing: install the patcher in BepInEx/patchers and restart.");
                    AudioClip clip = (AudioClip)construct.Invoke(null, null);
                    // Length divided by channels gives frames per channel: 88200 interleaved
                    // samples in 2 channels become 44100 frames, one second at a 44100 Hz rate.
                    // The final false creates a non-streaming clip.
                    create.Invoke(clip, new object[] { Path.GetFileName(musicPath), wave.samples.Length / wave.channels, wave.channels, wave.rate, false });
                    // Samples are written starting at frame 0; a false result destroys the
                    // half-built clip before failing.
                    if (!(bool)setData.Invoke(null, new object[] { clip, wave.samples, wave.samples.Length / wave.channels, 0 })) { UnityEngine.Object.Destroy(clip); throw new InvalidOperationException("Audio upload failed"); }
                    customClip = clip;
                    // Replaces the music at once, then pushes the periodic rescan a quarter second
                    // out.
                    ReplaceOriginalMenuMusic();
                    nextMusicScan = Time.unscaledTime + 0.25f;
                    Logger.LogInfo("Custom menu MP3 decoded and ready: " + Path.GetFileName(musicPath));
                } catch (Exception e) { Logger.LogWarning("Music failed: " + e); }
            }
            else Logger.LogWarning("No MenuMusic.mp3 or MenuMusic.wav found in " + assets);
            // Waits one more frame before clearing the flag, so Update cannot start another load
            // in the same frame.
            yield return null; loading = false;
        }
        /// <summary>
        /// Loads an image file into a GPU texture, limiting file size before reading and destroying
        /// the texture if decoding fails.
        /// </summary>
        private static Texture2D LoadBackground(string path)
        {
            // 64 MiB is 67,108,864 bytes; the size is checked from file metadata so oversized
            // files are never read into memory.
            if (new FileInfo(path).Length > 64L * 1024L * 1024L) throw new InvalidDataException("Background exceeds 64 MiB.");
            byte[] data = File.ReadAllBytes(path);
            Texture2D texture = null;
            try
            {
                // PNG/JPEG are decoded by Unity; BMP/TGA by the bounded parser.
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".bmp" || extension == ".tga")
                {
                    BackgroundFiles.Pixels pixels = BackgroundFiles.Decode(data, extension);
                    texture = new Texture2D(pixels.Width, pixels.Height, TextureFormat.RGBA32, false);
                    texture.LoadRawTextureData(pixels.Rgba);
                    // No mipmaps are built, and the CPU-side copy is released after upload.
                    texture.Apply(false, true);
                }
                else
                {
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the image
                    // and, with true, also drops the CPU-side copy.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, data, true)) throw new InvalidDataException("Unity could not decode this PNG/JPEG.");
                }
                return texture;
            }
            catch
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
        /// <summary>
        /// Reports whether a main-menu component is active in a loaded scene, caching the one found
        /// so later calls avoid a full object search.
        /// </summary>
        private bool HasActiveMainMenu()
        {
            // Resources.FindObjectsOfTypeAll is expensive. Reacquire the MainMenu only
            // when the cached one is gone; otherwise poll the cached object.
            if (cachedMainMenu != null && cachedMainMenu.gameObject.activeInHierarchy &&
                    cachedMainMenu.gameObject.scene.IsValid()) return true;
            cachedMainMenu = null;
            if (mainMenuType == null) return false;
            // FindObjectsOfTypeAll also returns prefab assets and inactive objects; the
            // valid-scene and activeInHierarchy checks keep only live, active instances.
            foreach (var o in Resources.FindObjectsOfTypeAll(mainMenuType)) { var c = o as Component; if (c != null && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy) { cachedMainMenu = c; return true; } }
            return false;
        }
        /// <summary>
        /// Matches the name exactly or by prefix, case-insensitively: "mainmenu_night" counts,
        /// "MainMenuX" does not.
        /// </summary>
        private bool IsMenuScene() => SceneManager.GetActiveScene().name.Equals("MainMenu", StringComparison.OrdinalIgnoreCase) || SceneManager.GetActiveScene().name.StartsWith("MainMenu_", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Stops any music player that holds a stock menu clip, on either source or on its current
        /// track, until the custom clip exists.
        /// </summary>
        private void SuppressOriginalMenuUntilReady()
        {
            if (customClip != null || musicPlayerType == null) return;
            foreach (var player in Resources.FindObjectsOfTypeAll(musicPlayerType))
            {
                var component = player as Component; if (component == null) continue; if (!component.gameObject.scene.IsValid()) continue;
                AudioSource main = ReadField<AudioSource>(component, "mainAudioSource");
                AudioSource secondary = ReadField<AudioSource>(component, "secondaryAudioSource");
                UnityEngine.Object track = ReadField<UnityEngine.Object>(component, "currentTrack");
                // A player counts as the menu player if any of its two sources or its track's
                // intro or main clip has a stock menu name.
                bool menu = IsMenuAudio(main == null ? null : main.clip) || IsMenuAudio(secondary == null ? null : secondary.clip) ||
                            IsMenuAudio(ReadField<AudioClip>(track, "main")) || IsMenuAudio(ReadField<AudioClip>(track, "intro"));
                if (!menu) continue;
                if (main != null && main.isPlaying) main.Stop();
                // The secondary source is skipped when it is the same object as the main one, so
                // it is not stopped twice.
                if (secondary != null && secondary != main && secondary.isPlaying) secondary.Stop();
                // Logs once per menu visit; RestoreOriginalMusic clears the flag.
                if (!earlySuppressionLogged) { earlySuppressionLogged = true; Logger.LogInfo("Stopped original menu intro/loop while custom music decodes"); }
            }
        }
        /// <summary>
        /// Identifies the two stock menu clips by exact name, ignoring case; a null clip is never a
        /// match.
        /// </summary>
        private static bool IsMenuAudio(AudioClip clip)
        {
            return clip != null && (string.Equals(clip.name, "music_menu_intro", StringComparison.OrdinalIgnoreCase) || string.Equals(clip.name, "music_menu_loop", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Points the game's music player and any stray source at the custom clip, recording what
        /// was there first, and keeps them pointed there on later scans.
        /// </summary>
        private void ReplaceOriginalMenuMusic()
        {
            if (customClip == null) return;
            if (musicPlayerType != null)
            {
                foreach (var player in Resources.FindObjectsOfTypeAll(musicPlayerType))
                {
                    var component = player as Component; if (component == null) continue; if (!component.gameObject.scene.IsValid()) continue;
                    AudioSource main = ReadField<AudioSource>(component, "mainAudioSource");
                    AudioSource secondary = ReadField<AudioSource>(component, "secondaryAudioSource");
                    UnityEngine.Object track = ReadField<UnityEngine.Object>(component, "currentTrack");
                    AudioClip trackMain = ReadField<AudioClip>(track, "main");
                    AudioClip trackIntro = ReadField<AudioClip>(track, "intro");
                    // A track already in the snapshot table still counts as the menu track even
                    // though its fields now hold the custom clip.
                    bool trackNamedMenu = IsOriginalMenuClip(trackMain) || IsOriginalMenuClip(trackIntro) || (track != null && replacedTracks.ContainsKey(track));
                    bool menuPlayer = trackNamedMenu;
                    if (!loggedPlayerInspection)
                    {
                        loggedPlayerInspection = true;
                        Logger.LogInfo("Music-player inspection: main=" + ClipLabel(main == null ? null : main.clip) +
                            ", secondary=" + ClipLabel(secondary == null ? null : secondary.clip) +
                            ", track.main=" + ClipLabel(trackMain) + ", track.intro=" + ClipLabel(trackIntro));
                    }
                    // Falls back to the sources' clips when the track does not identify the
                    // player.
                    if (!menuPlayer) menuPlayer = (main != null && IsOriginalMenuClip(main.clip)) || (secondary != null && IsOriginalMenuClip(secondary.clip));
                    if (!menuPlayer) continue;
                    // The track is snapshotted and rewritten only once, so the snapshot keeps the
                    // stock clips rather than the custom one.
                    if (trackNamedMenu && track != null && !replacedTracks.ContainsKey(track))
                    {
                        replacedTracks[track] = new TrackSnapshot { Intro = trackIntro, Main = trackMain };
                        SetField(track, "main", customClip);
                        // An absent intro stays absent; only an existing intro is swapped, so the
                        // track's playback order is unchanged.
                        if (trackIntro != null) SetField(track, "intro", customClip);
                    }
                    if (preparedPlayers.Add(component))
                    {
                        // Once a player has been prepared, later scans do not stop its sources again.
                        bool mainPlaying = main != null && main.isPlaying;
                        bool secondaryPlaying = secondary != null && secondary.isPlaying;
                        PrepareMusicSource(main, true);
                        if (secondary != main) PrepareMusicSource(secondary, true);
                        // Prefers whichever source was playing, main first; if neither was, as
                        // after early suppression, main is used, or secondary when main is null.
                        AudioSource starter = mainPlaying && main != null ? main : (secondaryPlaying && secondary != null ? secondary : (main != null ? main : secondary));
                        if (starter != null && starter.isActiveAndEnabled) { starter.Play(); Logger.LogInfo("Started custom menu audio after early suppression: " + starter.name); }
                        else Logger.LogWarning("No enabled music source available to start custom menu audio");
                        Logger.LogInfo("Replaced both music-player audio sources and menu music track: " + player.name);
                    }
                    else
                    {
                        // Sources the game has switched back to another clip are re-pointed at the
                        // custom clip, keeping their playing state.
                        RefreshMusicSource(main);
                        if (secondary != main) RefreshMusicSource(secondary);
                        // If both sources play the custom clip at once, stop the secondary one.
                        if (main != null && secondary != null && main.isPlaying && secondary.isPlaying && main.clip == customClip && secondary.clip == customClip) secondary.Stop();
                    }
                }
            }
            // Fallback for any additional source created outside the expected music player.
            foreach (AudioSource source in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                // Sources that already hold the custom clip no longer match, so each stray source
                // is replaced and logged only once per assignment.
                if (source == null || !IsOriginalMenuClip(source.clip)) continue;
                if (!source.gameObject.scene.IsValid()) continue;
                bool wasPlaying = source.isPlaying;
                PrepareMusicSource(source, true);
                // Play is only called again when the source was playing and is enabled, matching
                // its earlier state.
                if (wasPlaying && source.isActiveAndEnabled) source.Play();
                Logger.LogInfo("Replaced additional music_menu_loop source: " + source.name);
            }
        }
        private static string ClipLabel(AudioClip clip) { return clip == null ? "none" : clip.name; }
        private bool IsOriginalMenuClip(AudioClip clip) { return IsMenuAudio(clip); }

        /// <summary>
        /// Reads an instance field, public or private, declared on the runtime type of the object;
        /// private fields declared on base types are not found. Returns null when the instance or
        /// field is missing or the value is not a T.
        /// </summary>
        private static T ReadField<T>(object instance, string name) where T : class
        {
            if (instance == null) return null;
            FieldInfo field = instance.GetType().GetField(name,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return field == null ? null : field.GetValue(instance) as T;
        }
        /// <summary>
        /// Writes a field found the same way as ReadField; a missing instance or field is silently
        /// ignored.
        /// </summary>
        private static void SetField(object instance, string name, object value)
        {
            if (instance == null) return;
            FieldInfo field = instance.GetType().GetField(name,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (field != null) field.SetValue(instance, value);
        }
        /// <summary>
        /// Records the source's original clip and loop flag on first sight, then switches it to the
        /// custom clip with looping on. Stopping first keeps the old clip from playing on with the
        /// new assignment.
        /// </summary>
        private void PrepareMusicSource(AudioSource source, bool stop)
        {
            if (source == null) return;
            if (!replacedOriginals.ContainsKey(source)) { replacedOriginals[source] = source.clip; originalLoops[source] = source.loop; }
            if (stop) source.Stop();
            source.clip = customClip;
            source.loop = true;
        }
        /// <summary>
        /// Re-points a source that no longer holds the custom clip, restarting it only if it had
        /// been playing.
        /// </summary>
        private void RefreshMusicSource(AudioSource source)
        {
            if (source == null || source.clip == customClip) return;
            bool wasPlaying = source.isPlaying;
            PrepareMusicSource(source, true);
            if (wasPlaying && source.isActiveAndEnabled) source.Play();
        }
        /// <summary>
        /// Writes the recorded clips back into tracks and sources and clears all bookkeeping so a
        /// later menu visit starts fresh.
        /// </summary>
        private void RestoreOriginalMusic()
        {
            foreach (var track in replacedTracks)
                if (track.Key != null) { SetField(track.Key, "intro", track.Value.Intro); SetField(track.Key, "main", track.Value.Main); }
            replacedTracks.Clear(); preparedPlayers.Clear();
            foreach (var item in replacedOriginals)
                if (item.Key != null && item.Key.clip == customClip) {
                    item.Key.clip = item.Value;
                    bool loop; if (originalLoops.TryGetValue(item.Key, out loop)) item.Key.loop = loop;
                }
            replacedOriginals.Clear(); originalLoops.Clear(); loggedPlayerInspection = false;
            earlySuppressionLogged = false;
        }
        /// <summary>
        /// Releases everything created for the menu. It is safe to call repeatedly, as Update does
        /// every tick outside the menu.
        /// </summary>
        private void Cleanup()
        {
            if (modList != null) Destroy(modList);
            modList = null;
            if (attribution != null) Destroy(attribution.gameObject);
            attribution = null;
            // Must run before the custom clip is nulled, because restoring compares each source's
            // clip with it.
            RestoreOriginalMusic();
            if (overlay != null) Destroy(overlay); if (backgroundTexture != null) Destroy(backgroundTexture); backgroundTexture = null;
            if (customClip != null) Destroy(customClip);
            overlay = null; customClip = null;
            // Zeroed timers let the scans run on the first eligible tick of the next menu visit.
            nextMusicScan = 0f;
            nextEarlyScan = 0f;
        }
    }
}
