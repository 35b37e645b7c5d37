// Stand-in for UnityEngine's AudioClip: holds interleaved float samples; the native bindings have managed bodies.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] float[] m_Data = Array.Empty<float>();
        [SerializeField] int m_Samples, m_Channels, m_Frequency;

        AudioClip() { }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = Construct_Internal();
            clip.CreateUserSound(name, lengthSamples, channels, frequency, stream);
            return clip;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            // Reads past the end wrap around to the start of the clip, as in Unity.
            int count = data.Length / m_Channels * m_Channels, start = offsetSamples * m_Channels;
            for (int i = 0; i < count; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

        // The native bindings (the stand-in is the native side); 006 restores them when absent.
        private static AudioClip Construct_Internal() => new AudioClip();

        private void CreateUserSound(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            SetName(name ?? "");
            m_Samples = Math.Max(0, lengthSamples);
            m_Channels = Math.Max(0, channels);
            m_Frequency = Math.Max(0, frequency);
            m_Data = new float[m_Samples * m_Channels];
        }

        // numsamples and samplesOffset count sample frames: numsamples * channels floats are copied
        // from data into the clip from frame samplesOffset on, wrapping past the end to the start.
        private static bool SetData(AudioClip clip, float[] data, int numsamples, int samplesOffset)
        {
            if (!clip || data == null || clip.m_Data.Length == 0 || numsamples < 0 || samplesOffset < 0) return false;
            int count = numsamples * clip.m_Channels, start = samplesOffset * clip.m_Channels;
            if (count > data.Length) return false;
            for (int i = 0; i < count; i++) clip.m_Data[(start + i) % clip.m_Data.Length] = data[i];
            return true;
        }

        private new string GetName() => base.GetName();
    }
}
