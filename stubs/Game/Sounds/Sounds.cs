// Stand-in for the game's music and ambiance: MusicManager, music tracks and clip collections.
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

    // The biome whose ambiance plays (the stand-in has no ambiance clips, so it only holds the biome).
    public class MusicManager : MonoBehaviour
    {
        public static MusicManager instance;
        public LevelEnvironmentBiome currentAmbiance;

        private void Awake() => instance = this;

        public static void PlayAmbiance(LevelEnvironmentBiome biome, float fadeDuration)
        {
            if (instance && biome) instance.currentAmbiance = biome;
        }
    }
}
