// Stand-in for UnityEngine's AudioSource: play state and a play position that advances with the frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioSourceCurveType { CustomRolloff }

    public sealed class AudioSource : Behaviour
    {
        enum State { Stopped, Playing, Paused }

        // Sources not stopped; their positions advance at the start of each frame.
        static readonly List<AudioSource> s_Active = new();
        static AudioSource() { FrameDriver.FrameStarted += Tick; }

        [SerializeField] AudioClip m_Clip;
        [SerializeField] bool m_Loop, m_PlayOnAwake = true, m_Mute;
        [SerializeField] float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend;
        // Held only: the stand-in does no 3D attenuation.
        [SerializeField] AnimationCurve m_RolloffCurve;
        [NonSerialized] State m_State;
        [NonSerialized] double m_Time;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                // Unity stops a source whose clip is changed.
                if (ReferenceEquals(m_Clip, value)) return;
                Stop();
                m_Clip = value;
            }
        }

        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }

        public float time
        {
            get => (float)m_Time;
            set => m_Time = Math.Clamp(value, 0f, m_Clip ? m_Clip.length : 0f);
        }

        // Disabled components and inactive objects are paused: they report false and do not advance.
        public bool isPlaying => m_State == State.Playing && Audible;
        bool Audible => m_Alive && m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_RolloffCurve = curve;

        // Play resumes a paused source, restarts a playing one, and starts a stopped one from time.
        public void Play()
        {
            if (!Audible) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_State == State.Playing) m_Time = 0;
            m_State = State.Playing;
            if (!s_Active.Contains(this)) s_Active.Add(this);
        }

        public void Pause()
        {
            if (m_State == State.Playing) m_State = State.Paused;
        }

        public void UnPause()
        {
            if (m_State == State.Paused) m_State = State.Playing;
        }

        public void Stop()
        {
            m_State = State.Stopped;
            m_Time = 0;
            s_Active.Remove(this);
        }

        internal override void OnEnableInternal()
        {
            if (m_PlayOnAwake && m_State == State.Stopped && m_Clip) Play();
        }

        internal override void OnDestroyInternal() => Stop();

        static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (AudioSource source in s_Active.ToArray()) source.Advance(dt * source.m_Pitch);
        }

        void Advance(float step)
        {
            if (!isPlaying) return;
            double length = m_Clip ? m_Clip.length : 0f;
            if (length <= 0) { Stop(); return; }
            m_Time += step;
            if (m_Time >= 0 && m_Time < length) return;
            if (!m_Loop) { Stop(); return; }
            m_Time %= length;
            if (m_Time < 0) m_Time += length;
        }
    }
}
