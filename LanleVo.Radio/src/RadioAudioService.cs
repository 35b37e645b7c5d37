/*
 * Manages each player's accelerator radio music and custom horn sounds for a Unity game mod, with
 * BepInEx config entries storing each local player's choices. Audio files in the plugin's music
 * and horns folders are listed as RadioTrack objects. They are decoded one at a time on a
 * background task and turned into AudioClips on the caller's thread during Tick. Frame consumes
 * RadioPacket state to build, move, resume or pause a temporary audio player per driver, and plays
 * a horn when a player's horn sequence number changes. Tick advances playlists, keeps sounds on
 * the cars and mutes the game's own horn sources. Tick must run every frame for pending decodes,
 * queued horns and previews to finish; Stop and Dispose tear players down and restore muted
 * sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;
using Game;
using Player;
using Sounds.SplitScreenAudio;

namespace LanleVo.Radio
{
    internal sealed class RadioAudioService
    {
        /// <summary>
        /// Looked up once by reflection. Frame invokes it to resume a paused source from its paused
        /// position; if the lookup yields null, Frame instead calls Play when the source is not
        /// already playing.
        /// </summary>
        static readonly MethodInfo unpause = typeof(AudioSource).GetMethod("UnPause", BindingFlags.Instance | BindingFlags.Public);
        readonly RadioPlugin plugin; ConfigEntry<int> otherRadioVolume, otherHornVolume; ConfigEntry<bool> enabled, hornsEnabled, showNowPlaying;
        /// <summary>
        /// Rebuilt by RefreshList. Membership in either list is what StartNextDecode and
        /// CompleteDecodes use to tell whether a queued track is still current.
        /// </summary>
        internal readonly List<RadioTrack> tracks = new List<RadioTrack>(), hornTracks = new List<RadioTrack>();
        /// <summary>
        /// playback is keyed by the packet's player id, hornPlayback by the id given to PlayHorn;
        /// each value owns one instantiated temporary audio player.
        /// </summary>
        readonly Dictionary<int, RadioPlayback> playback = new Dictionary<int, RadioPlayback>(), hornPlayback = new Dictionary<int, RadioPlayback>();
        /// <summary>
        /// Bound lazily by Ensure and keyed by the player's LocalIndex, not by the network player
        /// id.
        /// </summary>
        readonly Dictionary<int, ConfigEntry<string>> selected = new Dictionary<int, ConfigEntry<string>>(); readonly Dictionary<int, ConfigEntry<int>> volumes = new Dictionary<int, ConfigEntry<int>>(), resumeModes = new Dictionary<int, ConfigEntry<int>>(), playbackModes = new Dictionary<int, ConfigEntry<int>>(), playlistModes = new Dictionary<int, ConfigEntry<int>>();
        readonly Dictionary<int, ConfigEntry<string>> selectedHorn = new Dictionary<int, ConfigEntry<string>>(); readonly Dictionary<int, ConfigEntry<int>> hornVolumes = new Dictionary<int, ConfigEntry<int>>();
        /// <summary>
        /// hornSequence counts this computer's own honks per player id. observedHornSequence is the
        /// last sequence seen per id, so a horn plays only when the number changes.
        /// remoteHornHashes holds each player's last known horn hash for HasCustomHorn.
        /// </summary>
        readonly Dictionary<int, int> hornSequence = new Dictionary<int, int>(), observedHornSequence = new Dictionary<int, int>(); readonly Dictionary<int, string> remoteHornHashes = new Dictionary<int, string>();
        /// <summary>
        /// Game horn sources muted by MaintainNativeHornMute, each with the mute flag it had
        /// before, so that flag can be put back.
        /// </summary>
        readonly Dictionary<AudioSource, HornMuteState> mutedHornSources = new Dictionary<AudioSource, HornMuteState>();
        /// <summary>
        /// failed holds hashes whose decode or clip upload threw; RequestDecode skips them until
        /// Refresh clears the set. failedHornNotices records horn hashes already reported as
        /// missing.
        /// </summary>
        readonly System.Random shuffleRandom = new System.Random(); readonly HashSet<string> failed = new HashSet<string>(); readonly HashSet<string> failedHornNotices = new HashSet<string>();
        readonly HashSet<int> loggedHornSourceControllers = new HashSet<int>();
        /// <summary>
        /// Local indices that played radio in the current race. When racing ends,
        /// FinishRacePlayback moves them into advanceOnNextRaceStart, so Frame advances their
        /// playlist on the first active frame of the next race.
        /// </summary>
        readonly HashSet<int> playedThisRace = new HashSet<int>();
        readonly HashSet<int> advanceOnNextRaceStart = new HashSet<int>();
        internal string directory, hornDirectory; bool missingNotice, missingHornNotice; GameObject preview;
        /// <summary>
        /// Holds at most one entry, because StartNextDecode only starts a task when this map is
        /// empty.
        /// </summary>
        readonly Dictionary<RadioTrack, Task<PcmWave>> activeDecodes = new Dictionary<RadioTrack, Task<PcmWave>>();
        readonly List<RadioTrack> decodeQueue = new List<RadioTrack>();
        /// <summary>
        /// Horns whose clip was still decoding when triggered, keyed by player id;
        /// CompleteWaitingHorns plays or drops them.
        /// </summary>
        readonly Dictionary<int, HornLoadRequest> pendingHorns = new Dictionary<int, HornLoadRequest>();
        /// <summary>
        /// plannedNextTrack is the shuffle or next-file pick chosen early so it can be preloaded.
        /// endedSongHash stops Tick from advancing twice for the same finished song.
        /// </summary>
        readonly Dictionary<int, string> plannedNextTrack = new Dictionary<int, string>(), endedSongHash = new Dictionary<int, string>();
        bool lastFrameRacing;
        readonly RadioMusicSuppression musicSuppression;
        internal bool MenuOpen => RadioMenu.RadioOpen;
        /// <summary>
        /// Track the user asked to preview before its clip existed; CompleteDecodes starts it at
        /// waitingPreviewVolume once it is decoded.
        /// </summary>
        RadioTrack waitingPreview;
        float waitingPreviewVolume;
        /// <summary>
        /// Binds the global settings and creates the music and horns folders next to the plugin
        /// assembly if absent. It then scans both folders, so tracks exist before any Ensure call
        /// picks a default.
        /// </summary>
        internal RadioAudioService(RadioPlugin plugin) { this.plugin = plugin;
            musicSuppression = new RadioMusicSuppression(plugin);
            enabled = plugin.Config.Bind("Local Radio", "Enabled", true, "Play accelerator radio sounds on this computer.");
            showNowPlaying = plugin.Config.Bind("Local Radio", "NowPlayingPopup", true, "Show a short popup when your radio starts a new track.");
            hornsEnabled = plugin.Config.Bind("Custom Horns", "Enabled", true, "Enable custom horn sounds when a horn sound is selected.");
            string plugins = Path.GetDirectoryName(plugin.Info.Location); directory = Path.Combine(plugins, "music"); hornDirectory = Path.Combine(plugins, "horns"); Directory.CreateDirectory(directory); Directory.CreateDirectory(hornDirectory);
            otherRadioVolume = plugin.Config.Bind("Local Radio", "OtherDriversVolume", 100, new ConfigDescription("Local mix for other drivers' accelerator radio", new AcceptableValueRange<int>(0, 100)));
            otherHornVolume = plugin.Config.Bind("Custom Horns", "OtherPlayersVolume", 70, new ConfigDescription("Local volume for other players' custom horns", new AcceptableValueRange<int>(0, 100)));
            Refresh(); }
        internal bool Enabled => enabled.Value;
        internal bool HornsEnabled => hornsEnabled.Value;
        /// <summary>
        /// Saves only on a real change. Turning the radio off destroys all radio players; turning
        /// it on leaves the next Frame to rebuild them.
        /// </summary>
        internal void SetEnabled(bool value) { if (enabled.Value == value) return; enabled.Value = value; plugin.Config.Save(); if (!value) StopRadio(); }
        internal void SetHornsEnabled(bool value) { if (hornsEnabled.Value == value) return; hornsEnabled.Value = value; plugin.Config.Save(); if (!value) StopHorns(); }
        /// <summary>
        /// Binds every per-player entry on first use. Presence in selected stands for all seven
        /// maps, so they must always be filled together. The default track is the first scanned
        /// file, or empty when the music folder was empty at that moment.
        /// </summary>
        void Ensure(PlayerData player)
        {
            int id = player.LocalIndex;
            if (selected.ContainsKey(id)) return;
            selected[id] = plugin.Config.Bind("Local Radio", "Player" + id + "Track", tracks.Count > 0 ? tracks[0].hash : "", "Selected accelerator radio audio-file hash");
            volumes[id] = plugin.Config.Bind("Local Radio", "Player" + id + "Volume", 35, new ConfigDescription("Accelerator radio volume percent", new AcceptableValueRange<int>(0, 100)));
            playbackModes[id] = plugin.Config.Bind("Local Radio", "Player" + id + "PlaybackMode", 0, new ConfigDescription("0 = accelerator, 1 = always on, 2 = off", new AcceptableValueRange<int>(0, 2)));
            playlistModes[id] = plugin.Config.Bind("Local Radio", "Player" + id + "PlaylistMode", 0, new ConfigDescription("0 = repeat current song; 1 = shuffle; 2 = next file in folder order", new AcceptableValueRange<int>(0, 2)));
            resumeModes[id] = plugin.Config.Bind("Local Radio", "Player" + id + "Resume", 1, new ConfigDescription("1 resume; 0 restart each accelerator press", new AcceptableValueRange<int>(0, 1)));
            selectedHorn[id] = plugin.Config.Bind("Custom Horns", "Player" + id + "Horn", "", "Selected custom horn audio-file hash. Empty uses the game's normal horn.");
            hornVolumes[id] = plugin.Config.Bind("Custom Horns", "Player" + id + "Volume", 65, new ConfigDescription("Your own custom horn volume on this computer", new AcceptableValueRange<int>(0, 100)));
        }
        internal void Refresh()
        {
            RefreshList(directory, tracks, "music");
            RefreshList(hornDirectory, hornTracks, "horn");
            // Resetting the notices and the failed set lets a rescan retry files that failed
            // before and report missing files again.
            missingNotice = false; missingHornNotice = false; failed.Clear(); failedHornNotices.Clear();
        }
        /// <summary>
        /// Reuses the existing RadioTrack object for any hash found again, so decoded clips survive
        /// a rescan while the file name and path are updated. Duplicate hashes in the old list
        /// collapse to the first one. Tracks no longer on disk have their clip destroyed. If such a
        /// track is still queued or decoding, the list-membership checks in StartNextDecode and
        /// CompleteDecodes discard it.
        /// </summary>
        void RefreshList(string folder, List<RadioTrack> destination, string kind)
        {
            var loaded = destination.GroupBy(t => t.hash).ToDictionary(g => g.Key, g => g.First());
            destination.Clear();
            foreach (var found in RadioAudioFiles.Scan(folder, plugin.Note))
            {
                RadioTrack track;
                if (loaded.TryGetValue(found.hash, out track)) { track.file = found.file; track.path = found.path; }
                else track = new RadioTrack { file = found.file, path = found.path, hash = found.hash };
                destination.Add(track);
            }
            foreach (var stale in loaded.Values.Where(t => !destination.Contains(t))) if (stale.clip) UnityEngine.Object.Destroy(stale.clip);
            plugin.Note("Radio menu found " + destination.Count + " " + kind + " MP3/WAV files in " + folder);
        }
        internal string Hash(PlayerData player) { Ensure(player); return selected[player.LocalIndex].Value; }
        internal float Volume(PlayerData player) { Ensure(player); return volumes[player.LocalIndex].Value / 100f; }
        internal int PlaybackMode(PlayerData player) { Ensure(player); return playbackModes[player.LocalIndex].Value; }
        internal string PlaybackModeName(PlayerData player) { switch (PlaybackMode(player)) { case 2: return "Off"; case 1: return "Always On"; default: return "Accelerator"; } }
        /// <summary>
        /// Cycles 0 → 1 → 2 → 0, that is Accelerator, Always On, Off.
        /// </summary>
        internal void CyclePlaybackMode(PlayerData player) { Ensure(player); var value = playbackModes[player.LocalIndex]; value.Value = (value.Value + 1) % 3; plugin.Config.Save(); }
        internal int PlaylistMode(PlayerData player) { Ensure(player); return playlistModes[player.LocalIndex].Value; }
        internal string PlaylistModeName(PlayerData player) { switch (PlaylistMode(player)) { case 2: return "Next File"; case 1: return "Shuffle"; default: return "Repeat Song"; } }
        /// <summary>
        /// Dropping the planned next track makes the next preload pick again under the new mode.
        /// </summary>
        internal void CyclePlaylistMode(PlayerData player) { Ensure(player); var value = playlistModes[player.LocalIndex]; value.Value = (value.Value + 1) % 3; plannedNextTrack.Remove(player.LocalIndex); plugin.Config.Save(); }
        internal bool ShowNowPlaying => showNowPlaying.Value;
        internal void ToggleNowPlaying() { showNowPlaying.Value = !showNowPlaying.Value; plugin.Config.Save(); }
        /// <summary>
        /// True when the resume setting is 0, meaning each accelerator press starts the song from
        /// the beginning.
        /// </summary>
        internal bool Restart(PlayerData player) { Ensure(player); return resumeModes[player.LocalIndex].Value == 0; }
        internal string SelectedName(PlayerData player) { string hash = Hash(player); var t = tracks.FirstOrDefault(x => x.hash == hash); return t == null ? "Off" : t.file; }
        /// <summary>
        /// A manual choice cancels any pending race-start advance and the planned next track, then
        /// queues the new track's decode ahead of others. A hash with no matching file is still
        /// stored, and SelectedName then reports Off.
        /// </summary>
        internal void Choose(PlayerData player, string hash) { Ensure(player); advanceOnNextRaceStart.Remove(player.LocalIndex); plannedNextTrack.Remove(player.LocalIndex); selected[player.LocalIndex].Value = hash ?? ""; plugin.Config.Save(); var track = tracks.FirstOrDefault(t => t.hash == hash); if (track != null) RequestDecode(track, true); }
        internal void ChangeVolume(PlayerData player, int delta) { Ensure(player); var v = volumes[player.LocalIndex]; v.Value = Mathf.Clamp(v.Value + delta, 0, 100); plugin.Config.Save(); }
        internal void SetVolume(PlayerData player, int value)
        {
            Ensure(player);
            value = Mathf.Clamp(value, 0, 100);
            if (volumes[player.LocalIndex].Value == value) return;
            volumes[player.LocalIndex].Value = value;
            plugin.Config.Save();
        }
        /// <summary>
        /// 1 - value flips between 1 (resume) and 0 (restart).
        /// </summary>
        internal void ToggleResume(PlayerData player) { Ensure(player); var v = resumeModes[player.LocalIndex]; v.Value = 1 - v.Value; plugin.Config.Save(); }
        /// <summary>
        /// Any nonzero level counts as on: 40 becomes 0, and 0 becomes 100.
        /// </summary>
        internal void ToggleOthers() { otherRadioVolume.Value = otherRadioVolume.Value == 0 ? 100 : 0; plugin.Config.Save(); }
        internal int OtherRadioVolume => otherRadioVolume.Value;
        internal void SetOtherRadioVolume(int value)
        {
            value = Mathf.Clamp(value, 0, 100);
            if (otherRadioVolume.Value == value) return;
            otherRadioVolume.Value = value;
            plugin.Config.Save();
        }
        /// <summary>
        /// Only a level of exactly 0 counts as muted.
        /// </summary>
        internal string OtherMix { get { return otherRadioVolume.Value == 0 ? "Other radios muted" : "Other radios audible"; } }
        internal string SelectedHornHash(PlayerData player) { Ensure(player); return selectedHorn[player.LocalIndex].Value; }
        /// <summary>
        /// Returns empty when custom horns are disabled, so callers treat the player as using the
        /// normal horn.
        /// </summary>
        internal string HornHash(PlayerData player) { return HornsEnabled ? SelectedHornHash(player) : ""; }
        internal string SelectedHornName(PlayerData player) { string hash = SelectedHornHash(player); var t = hornTracks.FirstOrDefault(x => x.hash == hash); return t == null ? "Normal game horn" : t.file; }
        /// <summary>
        /// Re-runs the mute pass so the game's horn is muted or restored at once for the new
        /// choice.
        /// </summary>
        internal void ChooseHorn(PlayerData player, string hash) { Ensure(player); selectedHorn[player.LocalIndex].Value = hash ?? ""; plugin.Config.Save(); var t = hornTracks.FirstOrDefault(x => x.hash == hash); if (t != null) RequestDecode(t, true); MaintainNativeHornMute(); }
        internal int OwnHornVolume(PlayerData player) { Ensure(player); return hornVolumes[player.LocalIndex].Value; }
        internal void SetOwnHornVolume(PlayerData player, int value)
        {
            Ensure(player);
            value = Mathf.Clamp(value, 0, 100);
            if (hornVolumes[player.LocalIndex].Value == value) return;
            hornVolumes[player.LocalIndex].Value = value;
            plugin.Config.Save();
        }
        internal int OtherHornVolume => otherHornVolume.Value;
        internal void SetOtherHornVolume(int value)
        {
            value = Mathf.Clamp(value, 0, 100);
            if (otherHornVolume.Value == value) return;
            otherHornVolume.Value = value;
            plugin.Config.Save();
        }
        /// <summary>
        /// Returns 0 for a player id that has never honked on this computer.
        /// </summary>
        internal int HornSequence(int playerId) { int value; return hornSequence.TryGetValue(playerId, out value) ? value : 0; }
        /// <summary>
        /// Builds an AudioClip through internal AudioClip members found by reflection, which a
        /// patcher in BepInEx's patchers folder must make reachable; if any is missing it throws
        /// before creating anything. Sample frames are samples.Length / channels: 882000
        /// interleaved stereo samples give 441000 frames, which is 10 s at 44100 Hz. A failed
        /// upload or exception destroys the half-built clip before rethrowing, and CompleteDecodes
        /// then records the hash as failed.
        /// </summary>
        static AudioClip CreateClip(RadioTrack track, PcmWave wave)
        {
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var construct = typeof(AudioClip).GetMethod("Construct_Internal", flags);
            var create = typeof(AudioClip).GetMethod("CreateUserSound", flags);
            var setData = typeof(AudioClip).GetMethod("SetData", flags, null, new[] { typeof(AudioClip), typeof(float[]), typeof(int), typeof(int) }, null);
            if (construct == null || create == null || setData == null) throw new InvalidOperationException("The Slip & Skid Radio Audio Bootstrap patcher is missing. Install it in BepInEx/patchers and restart the game.");
            var clip = (AudioClip)construct.Invoke(null, null);
            try { create.Invoke(clip, new object[] { track.file, wave.samples.Length / wave.channels, wave.channels, wave.rate, false });
                if (!(bool)setData.Invoke(null, new object[] { clip, wave.samples, wave.samples.Length / wave.channels, 0 })) throw new InvalidOperationException("Audio upload failed");
                return clip; }
            catch { UnityEngine.Object.Destroy(clip); throw; }
        }
        /// <summary>
        /// Non-blocking. Returns the clip when it is decoded; otherwise it queues a priority decode
        /// and returns null, so callers retry on a later frame.
        /// </summary>
        AudioClip Load(RadioTrack track)
        {
            if (track == null) return null;
            if (track.clip) return track.clip;
            RequestDecode(track, true);
            return null;
        }
        /// <summary>
        /// Ignores tracks that are already loaded, failed or decoding. A track already queued moves
        /// to the front only for a priority request; otherwise it keeps its place, so no track
        /// appears twice in the queue.
        /// </summary>
        void RequestDecode(RadioTrack track, bool priority)
        {
            if (track == null || track.clip || failed.Contains(track.hash) || activeDecodes.ContainsKey(track)) return;
            int existing = decodeQueue.IndexOf(track);
            if (existing >= 0) { if (priority && existing > 0) { decodeQueue.RemoveAt(existing); decodeQueue.Insert(0, track); } return; }
            if (priority) decodeQueue.Insert(0, track); else decodeQueue.Add(track);
            StartNextDecode();
        }
        /// <summary>
        /// Starts at most one decode at a time. Queue entries that are already loaded, have failed
        /// or were dropped by a rescan are discarded. Only the path string is captured, so the
        /// background task never touches the RadioTrack.
        /// </summary>
        void StartNextDecode()
        {
            if (activeDecodes.Count != 0) return;
            while (decodeQueue.Count > 0)
            {
                var track = decodeQueue[0];
                decodeQueue.RemoveAt(0);
                if (track.clip || failed.Contains(track.hash) || (!tracks.Contains(track) && !hornTracks.Contains(track))) continue;
                string path = track.path;
                activeDecodes[track] = Task.Run(() => RadioAudioFiles.Decode(path, RadioAudioFiles.MaxDecodedSamples));
                return;
            }
        }
        /// <summary>
        /// Handles at most one finished task per call, because the loop breaks after the first
        /// completed entry; with one decode running, that covers the whole map. Clip creation runs
        /// here on the caller's thread, not inside the task. After handling, the next queued decode
        /// is started.
        /// </summary>
        void CompleteDecodes()
        {
            foreach (var item in activeDecodes.ToArray())
            {
                if (!item.Value.IsCompleted) continue;
                var track = item.Key;
                activeDecodes.Remove(track);
                bool wasPreview = track == waitingPreview;
                // A track removed by a rescan is discarded without creating a clip, and a preview
                // waiting on it shows a load failure.
                if (!tracks.Contains(track) && !hornTracks.Contains(track)) { if (wasPreview) { waitingPreview = null; RadioNowPlaying.ShowLoadFailed(track.file); } break; }
                // If the clip already exists, the decoded wave is ignored. A waiting preview
                // starts with the volume captured when it was requested.
                try { var wave = item.Value.GetAwaiter().GetResult(); if (!track.clip) track.clip = CreateClip(track, wave); if (wasPreview) { float volume = waitingPreviewVolume; waitingPreview = null; StartPreview(track, track.clip, volume); RadioNowPlaying.ShowPreviewReady(track.file); } }
                catch (Exception ex) { failed.Add(track.hash); plugin.Note("Radio file failed: " + track.file + " — " + ex.Message); if (wasPreview) { waitingPreview = null; RadioNowPlaying.ShowLoadFailed(track.file); } }
                break;
            }
            StartNextDecode();
        }
        /// <summary>
        /// Requires a non-empty tracks list. Mode 2 takes the next index and wraps: with 4 tracks
        /// and current 3 it gives 0, and an unknown current of -1 also gives 0. Mode 1 with more
        /// than one track draws from Count - 1 values and shifts any draw at or above current up by
        /// one, so the current song never repeats: with 4 tracks and current 2, draws 0, 1 and 2
        /// map to 0, 1 and 3.
        /// </summary>
        int PickNextIndex(string currentHash, int mode)
        {
            int current = tracks.FindIndex(t => t.hash == currentHash);
            int next = mode == 2 ? (current + 1) % tracks.Count : shuffleRandom.Next(tracks.Count);
            if (mode == 1 && tracks.Count > 1) { next = shuffleRandom.Next(tracks.Count - 1); if (next >= current && current >= 0) next++; }
            return next;
        }
        /// <summary>
        /// Applies to local owners in a playlist mode with at least two files. The next song is
        /// picked once and kept until it stops being a listed hash or becomes the current song. It
        /// is queued at low priority, so AdvanceTrack can usually switch to a clip that is already
        /// decoded.
        /// </summary>
        void PreloadNextTrack(PlayerData driver)
        {
            if (!driver || !driver.IsOwner || tracks.Count < 2 || PlaylistMode(driver) == 0) return;
            int owner = driver.LocalIndex; string hash;
            if (!plannedNextTrack.TryGetValue(owner, out hash) || !tracks.Any(t => t.hash == hash) || hash == Hash(driver))
            { hash = tracks[PickNextIndex(Hash(driver), PlaylistMode(driver))].hash; plannedNextTrack[owner] = hash; }
            var next = tracks.FirstOrDefault(t => t.hash == hash);
            if (next != null) RequestDecode(next, false);
        }
        /// <summary>
        /// Runs every Tick. RequestDecode returns early for loaded, queued or failed tracks, so
        /// repeated calls cost only list lookups. Music is requested at priority, horns behind the
        /// queue.
        /// </summary>
        void PreloadLocalSelections()
        {
            foreach (var driver in RadioGame.Players.Where(x => x && x.IsOwner))
            {
                if (Enabled && PlaybackMode(driver) != 2) { var music = tracks.FirstOrDefault(t => t.hash == Hash(driver)); if (music != null) { RequestDecode(music, true); PreloadNextTrack(driver); } }
                if (HornsEnabled) { var horn = hornTracks.FirstOrDefault(t => t.hash == HornHash(driver)); if (horn != null) RequestDecode(horn, false); }
            }
        }
        void CompleteWaitingHorns()
        {
            foreach (var item in pendingHorns.ToArray())
            {
                var request = item.Value;
                var horn = hornTracks.FirstOrDefault(t => t.hash == request.hash);
                // A request is dropped once its 3 s deadline passes, its horn file disappears or
                // its decode has failed; otherwise it plays as soon as the clip exists.
                if (Time.unscaledTime > request.deadline || horn == null || failed.Contains(request.hash))
                    pendingHorns.Remove(item.Key);
                else if (horn.clip)
                {
                    pendingHorns.Remove(item.Key);
                    PlayHorn(item.Key, request.hash, request.localOwner);
                }
            }
        }
        /// <summary>
        /// Handles a local owner's honk. It bumps the id's sequence and records it as observed, so
        /// a later Frame carrying the same number does not play the horn again. It then plays the
        /// custom horn at once at the owner's own volume.
        /// </summary>
        internal void NotifyHonk(PlayerData player)
        {
            if (!player || !player.IsOwner) return;
            int id = player.playerIndex.Value;
            int value; if (!hornSequence.TryGetValue(id, out value)) value = 0;
            hornSequence[id] = ++value;
            observedHornSequence[id] = value;
            remoteHornHashes[id] = HornHash(player);
            if (HornsEnabled && !string.IsNullOrEmpty(remoteHornHashes[id])) PlayHorn(id, remoteHornHashes[id], true);
            LogHornSourcesOnce(player);
            MaintainNativeHornMute();
        }
        /// <summary>
        /// Processes one player's radio state. Horn sequence changes are checked before the racing
        /// check, so horns still play outside a race. The first packet for an id only records its
        /// sequence, so an old honk is not replayed.
        /// </summary>
        internal void Frame(RadioPacket packet)
        {
            var driver = RadioPlugin.Player(packet.player);
            // A driver that is missing, dead or finished only has its radio paused, and its horn
            // state is not read.
            if (!driver || !driver.controller || driver.isDead.Value || driver.finishedRace.Value) { PauseRadio(packet.player); return; }
            remoteHornHashes[packet.player] = packet.hornClip ?? "";
            int old; if (!observedHornSequence.TryGetValue(packet.player, out old)) observedHornSequence[packet.player] = packet.hornSequence;
            else if (packet.hornSequence != old) { observedHornSequence[packet.player] = packet.hornSequence; if (HornsEnabled && packet.hornSequence != 0 && !string.IsNullOrEmpty(packet.hornClip)) PlayHorn(packet.player, packet.hornClip, driver.IsOwner); }
            if (!Enabled || !plugin.Racing) { PauseRadio(packet.player); return; }
            RadioPlayback pb; if (!playback.TryGetValue(packet.player, out pb)) { pb = new RadioPlayback(); playback[packet.player] = pb; }
            var track = tracks.FirstOrDefault(t => t.hash == packet.clip);
            // The missing-file note is shown once until Refresh resets it. A selection that is
            // empty, or a player in Off mode, stays silent with no note.
            if (track == null) { PauseRadio(packet.player); if (packet.playbackMode != 2 && !string.IsNullOrEmpty(packet.clip) && !missingNotice) { missingNotice = true; plugin.Note("A driver's selected radio file is absent locally. Install the same MP3 or WAV file on every client to hear it."); } return; }
            // Without the audio manager nothing is built, and the current playback state is left
            // as it is.
            if (!SplitScreenAudioManager.instance) return;
            // && binds tighter than ||: mode 1 is always active, mode 0 only while the throttle is
            // held, and mode 2 never.
            bool active = packet.playbackMode == 1 || packet.playbackMode == 0 && packet.throttle;
            // Remove also consumes the flag, so the race-start advance happens at most once per
            // race and only on an active frame.
            if (driver.IsOwner && active && advanceOnNextRaceStart.Remove(driver.LocalIndex) && PlaylistMode(driver) != 0)
            {
                AdvanceTrack(driver);
                packet.clip = Hash(driver);
                track = tracks.FirstOrDefault(t => t.hash == packet.clip);
                if (track == null) return;
            }
            // The player is rebuilt when the song changes, when its object was destroyed, or when
            // ownership changed, since owner and remote copies use different spatial settings.
            if (pb.hash != track.hash || !pb.player || pb.localOwner != driver.IsOwner)
            {
                // While the clip decodes, Load returns null; this packet is dropped and a later
                // one retries.
                var clip = Load(track); if (!clip) return;
                if (pb.player) UnityEngine.Object.Destroy(pb.player.gameObject);
                pb.player = UnityEngine.Object.Instantiate(SplitScreenAudioManager.instance.temporaryAudioPlayerPrefab);
                pb.player.name = "Accelerator radio " + packet.player; pb.player.onEnd = null; pb.player.maxInstancesAtTheSameTime = 0;
                pb.sources = pb.player.GetComponentsInChildren<AudioSource>(true);
                // The owner's radio is 2D. Other drivers' radio is 3D, falling linearly from full
                // volume at distance 0 to silence at 30.
                foreach (var s in pb.player.sources) { s.SwitchClip(clip); s.SetSpatialBlend(driver.IsOwner ? 0f : 1f); if (!driver.IsOwner) s.SetRollOfCurve(AnimationCurve.Linear(0, 1, 30, 0)); }
                foreach (AudioSource source in pb.sources)
                    if (source)
                    {
                        source.enabled = true;
                        // Remote copies always loop, because only the owner advances songs. For
                        // the owner, looping in playlist modes would stop the end-of-song check in
                        // Tick from working; a single file loops, as the next file is itself.
                        source.loop = !driver.IsOwner || PlaylistMode(driver) == 0 || tracks.Count == 1;
                        source.playOnAwake = false;
                    }
                // Resetting held lets the block below start the new sources; announced allows one
                // now-playing popup per song.
                pb.hash = track.hash; pb.held = false; pb.localOwner = driver.IsOwner; pb.playedSeconds = 0f; pb.announced = false;
                // Clearing the ended marker lets Tick advance again when this new song ends.
                if (driver.IsOwner) endedSongHash.Remove(driver.LocalIndex);
            }
            pb.player.transform.position = driver.controller.car.position;
            // Reapplied every frame so a playlist mode change takes effect without rebuilding the
            // player.
            if (driver.IsOwner && pb.sources != null)
                foreach (AudioSource source in pb.sources)
                    if (source) source.loop = PlaylistMode(driver) == 0 || tracks.Count == 1;
            // Packet volume is capped by the plugin's VolumeCap and scaled for other drivers. A
            // packet volume of 0.35 with OtherDriversVolume at 50 plays at 0.175 when the cap is
            // higher.
            float volume = Mathf.Min(packet.volume, plugin.VolumeCap) * (driver.IsOwner ? 1f : otherRadioVolume.Value / 100f);
            pb.player.SetVolumeAndPitch(volume, 1f);
            // Runs only on the frame playback becomes active, since held then blocks it. A restart
            // packet rewinds to 0 and resets the played-time counter; otherwise sources resume
            // through UnPause. Inactive objects and disabled sources are switched back on first.
            // Only owners mark the race as played and show the popup.
            if (active && !pb.held) { if (packet.restart) pb.playedSeconds = 0f; foreach (AudioSource source in pb.sources) if (source) { if (!source.gameObject.activeInHierarchy) source.gameObject.SetActive(true); if (!source.enabled) source.enabled = true; if (packet.restart) { source.time = 0f; source.Play(); } else { if (unpause != null) unpause.Invoke(source, null); if (!source.isPlaying) source.Play(); } } pb.held = true; SplitScreenAudioManager.ForceOwnerUpdate(pb.player); if (driver.IsOwner) playedThisRace.Add(driver.LocalIndex); if (driver.IsOwner && !pb.announced && ShowNowPlaying) { RadioNowPlaying.Show(Path.GetFileName(track.file), driver.DisplayNameRaw); pb.announced = true; } }
            else if (!active && pb.held) { foreach (AudioSource source in pb.sources) source.Pause(); pb.held = false; }
        }
        /// <summary>
        /// Each honk replaces the player's previous horn object. If the clip is not decoded yet, a
        /// request valid for 3 s is queued unless the file already failed. Horns are always 3D with
        /// a linear fall to silence at 24, and use either the owner's own volume or the shared
        /// other-players volume. The object is destroyed after the clip length plus 0.25 s, at
        /// least 0.5 s, so a 1.2 s clip lives 1.45 s.
        /// </summary>
        void PlayHorn(int playerId, string hash, bool localOwner)
        {
            if (!HornsEnabled || string.IsNullOrEmpty(hash) || !SplitScreenAudioManager.instance) return;
            var driver = RadioPlugin.Player(playerId);
            var horn = hornTracks.FirstOrDefault(t => t.hash == hash);
            if (!driver || !driver.controller || horn == null)
            {
                // Each missing hash is recorded, but the note itself appears only once until
                // Refresh.
                if (horn == null && failedHornNotices.Add(hash) && !missingHornNotice)
                {
                    missingHornNotice = true;
                    plugin.Note("A custom horn audio file selected by a player is not installed on this client. Put the same MP3 or WAV file in the Radio/horns folder on every client.");
                }
                return;
            }
            var clip = Load(horn); if (!clip) { if (!failed.Contains(hash)) pendingHorns[playerId] = new HornLoadRequest { hash = hash, localOwner = localOwner, deadline = Time.unscaledTime + 3f }; return; }
            pendingHorns.Remove(playerId);
            RadioPlayback old; if (hornPlayback.TryGetValue(playerId, out old) && old.player) UnityEngine.Object.Destroy(old.player.gameObject);
            var started = new RadioPlayback();
            started.player = UnityEngine.Object.Instantiate(SplitScreenAudioManager.instance.temporaryAudioPlayerPrefab);
            started.player.name = "Custom horn " + playerId; started.player.onEnd = null; started.player.maxInstancesAtTheSameTime = 0;
            started.sources = started.player.GetComponentsInChildren<AudioSource>(true);
            started.hash = hash;
            foreach (SplitScreenAudioSource source in started.player.sources) { source.SwitchClip(clip); source.SetSpatialBlend(1f); source.SetRollOfCurve(AnimationCurve.Linear(0, 1, 24, 0)); }
            foreach (AudioSource source in started.sources) { source.loop = false; source.playOnAwake = false; source.time = 0f; source.Play(); }
            int volume = localOwner ? OwnHornVolume(driver) : OtherHornVolume; started.player.SetVolumeAndPitch(volume / 100f, 1f);
            started.player.transform.position = driver.controller.car.position;
            SplitScreenAudioManager.ForceOwnerUpdate(started.player);
            hornPlayback[playerId] = started;
            UnityEngine.Object.Destroy(started.player.gameObject, Mathf.Max(clip.length + 0.25f, 0.5f));
        }
        /// <summary>
        /// Uses the preloaded pick while it is still a listed song different from the current one;
        /// otherwise it draws a new one. Choose clears the plan and saves the new selection, and
        /// the radio player switches when a later Frame sees the changed hash.
        /// </summary>
        void AdvanceTrack(PlayerData driver)
        {
            if (!driver || !driver.IsOwner || tracks.Count == 0) return;
            int mode = PlaylistMode(driver);
            if (mode == 0) return;
            string next;
            if (!plannedNextTrack.TryGetValue(driver.LocalIndex, out next) || !tracks.Any(t => t.hash == next) || next == Hash(driver)) next = tracks[PickNextIndex(Hash(driver), mode)].hash;
            Choose(driver, next);
        }
        /// <summary>
        /// True only during a networked race when every local owner has radio on and a selected
        /// file that exists on disk and has not failed. With no local drivers, or with any one
        /// driver who would be silent, the game's music is kept.
        /// </summary>
        bool ShouldReplaceLocalGameMusic()
        {
            if (!Enabled || !plugin.Racing || !plugin.HasActiveNetwork) return false;
            var drivers = RadioGame.Players.Where(x => x && x.IsOwner).ToArray();
            if (drivers.Length == 0) return false;
            foreach (var driver in drivers)
            {
                if (PlaybackMode(driver) == 2) return false;
                string selectedHash = Hash(driver);
                if (string.IsNullOrEmpty(selectedHash)) return false;
                var selectedTrack = tracks.FirstOrDefault(t => t.hash == selectedHash);
                if (selectedTrack == null || failed.Contains(selectedTrack.hash) || !File.Exists(selectedTrack.path)) return false;
            }
            return true;
        }
        /// <summary>
        /// Calling it a second time for the same race adds nothing, because the played set is
        /// already empty.
        /// </summary>
        void FinishRacePlayback()
        {
            foreach (int owner in playedThisRace) advanceOnNextRaceStart.Add(owner);
            playedThisRace.Clear();
        }
        /// <summary>
        /// Order matters: finished decodes become clips before the preloads and waiting horns check
        /// for them. On the frame racing ends, players are marked for a race-start advance and all
        /// radio objects are destroyed.
        /// </summary>
        internal void Tick()
        {
            CompleteDecodes();
            PreloadLocalSelections();
            CompleteWaitingHorns();
            bool racing = plugin.Racing;
            musicSuppression.Update(ShouldReplaceLocalGameMusic());
            if (!racing && lastFrameRacing) { FinishRacePlayback(); StopRadio(); }
            lastFrameRacing = racing;
            if (!Enabled || !racing) { foreach (int id in playback.Keys.ToArray()) PauseRadio(id); }
            else foreach (var item in playback)
            {
                var driver = RadioPlugin.Player(item.Key);
                if (!driver || driver.isDead.Value || driver.finishedRace.Value || !driver.controller)
                {
                    PauseRadio(item.Key);
                    continue;
                }
                if (item.Value.player) item.Value.player.transform.position = driver.controller.car.position;
                // Only an owner's played time is counted, and only while the radio is sounding, so
                // the counter tracks the song position.
                if (!driver.IsOwner || !item.Value.held || PlaybackMode(driver) == 2) continue;
                item.Value.playedSeconds += Time.deltaTime;
                // Repeat mode just wraps the counter: a 180 s song at 181.5 s becomes 1.5 s.
                if (PlaylistMode(driver) == 0) { var track = tracks.FirstOrDefault(t => t.hash == item.Value.hash); if (track != null && track.clip && track.clip.length > 0f && item.Value.playedSeconds > track.clip.length) item.Value.playedSeconds %= track.clip.length; }
                else { var track = tracks.FirstOrDefault(t => t.hash == item.Value.hash); if (track != null && track.clip && track.clip.length > 0f && item.Value.playedSeconds >= track.clip.length) { string ended; if (!endedSongHash.TryGetValue(driver.LocalIndex, out ended) || ended != item.Value.hash) { endedSongHash[driver.LocalIndex] = item.Value.hash; AdvanceTrack(driver); } } }
            }
            // Horn entries are removed once their timed Destroy has run.
            foreach (var item in hornPlayback.ToArray()) { var driver = RadioPlugin.Player(item.Key); if (item.Value.player && driver && driver.controller) item.Value.player.transform.position = driver.controller.car.position; if (!item.Value.player) hornPlayback.Remove(item.Key); }
            MaintainNativeHornMute();
        }
        void LogHornSourcesOnce(PlayerData player)
        {
            if (!player || !player.controller) return;
            int controller = player.controller.GetInstanceID();
            if (!loggedHornSourceControllers.Add(controller)) return;
            var sources = player.controller.GetComponentsInChildren<AudioSource>(true);
            string details = string.Join(", ", sources.Select(source => (source ? source.name : "<destroyed>") + "[" + (source && source.clip ? source.clip.name : "no clip") + "]"));
            plugin.Note("Custom horn audio probe for player " + player.playerIndex.Value + ": " + (sources.Length == 0 ? "no AudioSources found on the car controller hierarchy" : details));
        }
        bool HasCustomHorn(PlayerData player)
        {
            if (!player || !HornsEnabled) return false;
            string hash;
            if (player.IsOwner) hash = HornHash(player);
            else if (!remoteHornHashes.TryGetValue(player.playerIndex.Value, out hash)) return false;
            return !string.IsNullOrEmpty(hash) && hornTracks.Any(t => t.hash == hash);
        }
        /// <summary>
        /// Matches case-insensitive "horn" or "honk" in the component name, object name or clip
        /// name.
        /// </summary>
        static bool IsHornSource(AudioSource source)
        {
            if (!source) return false;
            string name = source.name ?? "", objectName = source.gameObject ? source.gameObject.name : "", clipName = source.clip ? source.clip.name : "";
            return name.IndexOf("horn", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("honk", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("horn", StringComparison.OrdinalIgnoreCase) >= 0 || objectName.IndexOf("honk", StringComparison.OrdinalIgnoreCase) >= 0
                || clipName.IndexOf("horn", StringComparison.OrdinalIgnoreCase) >= 0 || clipName.IndexOf("honk", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Mutes matching game horn sources on the car of every player with an installed custom
        /// horn, storing each source's original mute flag only the first time. Any stored source
        /// not matched on this pass, or destroyed, gets its original flag back and is forgotten.
        /// Disabling horns or going back to the normal horn therefore undoes the mute on the next
        /// call.
        /// </summary>
        void MaintainNativeHornMute()
        {
            var keep = new HashSet<AudioSource>();
            if (HornsEnabled && GameManager.instance)
                foreach (var driver in RadioGame.Players.Where(x => x && x.controller && HasCustomHorn(x)))
                    foreach (var source in driver.controller.GetComponentsInChildren<AudioSource>(true))
                        if (source && IsHornSource(source)) { keep.Add(source); HornMuteState old; if (!mutedHornSources.TryGetValue(source, out old)) mutedHornSources[source] = new HornMuteState { mute = source.mute }; source.mute = true; }
            foreach (var item in mutedHornSources.ToArray()) { var source = item.Key; if (!source || !keep.Contains(source)) { if (source) source.mute = item.Value.mute; mutedHornSources.Remove(source); } }
        }
        /// <summary>
        /// Leaves the player object in place so a later Frame can resume it; clearing held lets
        /// that Frame start the sources again.
        /// </summary>
        void PauseRadio(int id)
        {
            RadioPlayback pb;
            if (playback.TryGetValue(id, out pb))
            {
                if (pb.sources != null)
                    foreach (AudioSource source in pb.sources)
                        if (source)
                            source.Pause();
                pb.held = false;
            }
        }
        /// <summary>
        /// Clearing the map means the next active Frame builds fresh players.
        /// </summary>
        void StopRadio()
        {
            foreach (var item in playback.Values) if (item.player) UnityEngine.Object.Destroy(item.player.gameObject);
            playback.Clear();
            if (preview) UnityEngine.Object.Destroy(preview);
        }
        void StopHorns()
        {
            foreach (var item in hornPlayback.Values) if (item.player) UnityEngine.Object.Destroy(item.player.gameObject);
            hornPlayback.Clear();
            MaintainNativeHornMute();
        }
        /// <summary>
        /// Also cancels a preview that is still waiting for its decode.
        /// </summary>
        internal void StopPreview() { waitingPreview = null; RadioNowPlaying.HideLoading(); if (preview) UnityEngine.Object.Destroy(preview); preview = null; }
        internal void Preview(PlayerData player) { PreviewTrack(tracks.FirstOrDefault(t => t.hash == Hash(player)), Volume(player)); }
        internal void PreviewHorn(PlayerData player) { PreviewTrack(hornTracks.FirstOrDefault(t => t.hash == SelectedHornHash(player)), OwnHornVolume(player) / 100f); }
        /// <summary>
        /// Preview volume is capped at 0.35, so a request of 0.8 plays at 0.35. The object removes
        /// itself after 3 s.
        /// </summary>
        void StartPreview(RadioTrack track, AudioClip clip, float volume)
        {
            if (!clip) return;
            if (preview) UnityEngine.Object.Destroy(preview);
            preview = new GameObject("Local audio preview");
            var source = preview.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Min(Mathf.Clamp01(volume), 0.35f);
            source.spatialBlend = 0f;
            source.Play();
            UnityEngine.Object.Destroy(preview, 3f);
        }
        /// <summary>
        /// Plays at once if the clip is decoded and reports failure for files known to be bad.
        /// Otherwise it shows a loading notice and waits for CompleteDecodes; only the latest
        /// waiting preview is kept.
        /// </summary>
        void PreviewTrack(RadioTrack track, float volume)
        {
            StopPreview();
            if (track == null) return;
            if (track.clip) { StartPreview(track, track.clip, volume); return; }
            if (failed.Contains(track.hash)) { RadioNowPlaying.ShowLoadFailed(track.file); return; }
            waitingPreview = track;
            waitingPreviewVolume = volume;
            RadioNowPlaying.ShowLoading(track.file);
            RequestDecode(track, true);
        }
        /// <summary>
        /// Finishing the race here when not racing, then clearing lastFrameRacing, keeps Tick from
        /// doing it again. Every muted game horn source gets its stored mute flag back.
        /// </summary>
        internal void Stop()
        {
            if (!plugin.Racing) FinishRacePlayback();
            musicSuppression.Restore();
            lastFrameRacing = false;
            StopPreview(); StopRadio(); StopHorns();
            foreach (var item in mutedHornSources.ToArray()) { if (item.Key) item.Key.mute = item.Value.mute; mutedHornSources.Remove(item.Key); }
        }
        /// <summary>
        /// Besides stopping everything, destroys every decoded clip in both lists.
        /// </summary>
        internal void Dispose() { Stop(); decodeQueue.Clear(); pendingHorns.Clear(); foreach (var t in tracks.Concat(hornTracks)) if (t.clip) UnityEngine.Object.Destroy(t.clip); }
    }
}
