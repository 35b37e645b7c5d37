// Stand-in for the game's split-screen audio: the menu music player (intro then loop) and positional players.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sounds.SplitScreenAudio
{
    // Plays a track's intro once on the main source, then its loop on the secondary one.
    public class SplitScreenAudioMusicPlayer : MonoBehaviour
    {
        [SerializeField] internal AudioSource mainAudioSource, secondaryAudioSource;
        [SerializeField] internal MusicTrack currentTrack;

        private void Start() => Play(currentTrack);

        public void Play(MusicTrack track)
        {
            currentTrack = track;
            if (!track) return;
            mainAudioSource.loop = false;
            mainAudioSource.clip = track.intro ? track.intro : track.main;
            secondaryAudioSource.loop = true;
            secondaryAudioSource.clip = track.main;
            mainAudioSource.Play();
        }

        private void Update()
        {
            if (currentTrack && currentTrack.intro && mainAudioSource.clip == currentTrack.intro && !mainAudioSource.isPlaying && !secondaryAudioSource.isPlaying)
                secondaryAudioSource.Play();
        }
    }

    // One audio source per split-screen view.
    public class SplitScreenAudioSource : MonoBehaviour
    {
        public AudioSource source;

        public void SwitchClip(AudioClip clip) => source.clip = clip;
        public void SetSpatialBlend(float blend) => source.spatialBlend = blend;
        public void SetRollOfCurve(AnimationCurve curve) => source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
    }

    public class SplitScreenAudioPlayer : MonoBehaviour
    {
        public List<SplitScreenAudioSource> sources = new List<SplitScreenAudioSource>();
        public Action onEnd;
        public int maxInstancesAtTheSameTime = 4;
        public Transform owner;
        bool started;

        public void SetVolumeAndPitch(float volume, float pitch)
        {
            foreach (var s in sources) if (s && s.source) { s.source.volume = volume; s.source.pitch = pitch; }
        }

        // Follows its owner; once every source has stopped after playing, it ends.
        private void Update()
        {
            SplitScreenAudioManager.ForceOwnerUpdate(this);
            bool playing = sources.Any(s => s && s.source && s.source.isPlaying);
            if (playing) started = true;
            else if (started && onEnd != null) { onEnd(); onEnd = null; }
        }
    }

    public class SplitScreenAudioManager : MonoBehaviour
    {
        public static SplitScreenAudioManager instance;
        public SplitScreenAudioPlayer temporaryAudioPlayerPrefab;

        private void Awake() => instance = this;

        public static void ForceOwnerUpdate(SplitScreenAudioPlayer player)
        {
            if (player && player.owner) player.transform.position = player.owner.position;
        }

        // A temporary player at `position` playing one clip of the collection, destroyed when done.
        public static SplitScreenAudioPlayer PlayClipAtPoint(Vector3 position, AudioClipCollection clips, float volume, float pitch)
        {
            var clip = clips ? clips.Pick() : null;
            if (!instance || !instance.temporaryAudioPlayerPrefab || !clip) return null;
            var player = Instantiate(instance.temporaryAudioPlayerPrefab, position, Quaternion.identity);
            player.SetVolumeAndPitch(volume, pitch);
            foreach (var s in player.sources) { s.SwitchClip(clip); s.source.Play(); }
            var go = player.gameObject;
            player.onEnd = () => Destroy(go);
            return player;
        }
    }
}
