// Stand-in for the game's music and ambiance: MusicManager, music tracks and clip collections.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using World;

namespace Sounds
{
    public class AudioClipCollection : ScriptableObject
    {
        public AudioClip[] clips = new AudioClip[0];

        public AudioClip Pick() => clips.Length == 0 ? null : clips[UnityEngine.Random.Range(0, clips.Length)];
    }

    public class MusicTrack : ScriptableObject
    {
        public AudioClip intro, main;
    }

    // Ambiance per biome: the clip named after the biome, faded over `fadeDuration` (the fade is not modelled).
    public class MusicManager : MonoBehaviour
    {
        public static MusicManager instance;
        public AudioSource ambianceSource;
        public List<AudioClip> ambiances = new List<AudioClip>();
        public LevelEnvironmentBiome currentAmbiance;

        private void Awake() => instance = this;

        public static void PlayAmbiance(LevelEnvironmentBiome biome, float fadeDuration)
        {
            if (!instance || !biome || !instance.ambianceSource) return;
            instance.currentAmbiance = biome;
            var clip = instance.ambiances.FirstOrDefault(c => c && c.name == "ambiance_" + biome.name);
            if (!clip || instance.ambianceSource.clip == clip) return;
            instance.ambianceSource.clip = clip;
            instance.ambianceSource.loop = true;
            instance.ambianceSource.Play();
        }
    }
}
