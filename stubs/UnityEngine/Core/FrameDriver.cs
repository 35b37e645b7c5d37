// Stand-in for UnityEngine's Time, plus FrameDriver: a stand-in-only frame loop (not a Unity name)
// that the example and the tests call to run frames in Unity's order.
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_FixedTime;
        internal static float s_DeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in Unity.
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        // The stand-in's time scale is always 1: unscaled time is the frame time.
        public static float unscaledTime => (float)s_Time;
        public static float unscaledDeltaTime => s_DeltaTime;
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount => s_FrameCount;
    }

    public static class FrameDriver
    {
        static bool s_InStep;

        // After each FixedUpdate pass, with the fixed step (physics simulates and sends its messages here).
        public static event Action<float> FixedStepped;
        // At the start of each frame, after Time has advanced.
        public static event Action FrameStarted;
        // At the very end of each frame, after the pending destroys.
        public static event Action FrameEnded;
        // Runs the OnGUI pass; the IMGUI area may wrap it (e.g. once per GUI event). Default: once.
        internal static Action<Action> GuiPass = pass => pass();

        public static void Step(float deltaTime = 1f / 60f)
        {
            if (s_InStep) throw new InvalidOperationException("FrameDriver.Step was called from inside a frame.");
            s_InStep = true;
            try
            {
                Time.s_FrameCount++;
                Time.s_DeltaTime = deltaTime;
                Time.s_Time += Time.s_DeltaTime;
                Raise(FrameStarted);

                SceneManager.ProcessPending();
                AsyncOperation.RunScheduled();
                Lifecycle.StartPass();

                float step = Time.fixedDeltaTime;
                while (step > 0f && Time.s_FixedTime + step <= Time.s_Time + 1e-7)
                {
                    Time.s_FixedTime += step;
                    Time.s_InFixedStep = true;
                    try
                    {
                        Lifecycle.Loop("FixedUpdate");
                        Raise(() => FixedStepped?.Invoke(step));
                        Coroutines.Resume(Coroutines.Phase.Fixed);
                    }
                    finally
                    {
                        Time.s_InFixedStep = false;
                    }
                }

                Lifecycle.StartPass();
                Lifecycle.Loop("Update");
                Coroutines.Resume(Coroutines.Phase.Frame);
                Lifecycle.Loop("LateUpdate");
                GuiPass(() => Lifecycle.Loop("OnGUI"));
                Coroutines.Resume(Coroutines.Phase.EndOfFrame);
                Lifecycle.ProcessDestroys();
                Raise(FrameEnded);
            }
            finally
            {
                s_InStep = false;
            }
        }

        // Calls handlers; an exception is logged, as Unity does, and the caller goes on.
        internal static void Raise(Action handlers)
        {
            try
            {
                handlers?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f)
        {
            Run((int)Math.Ceiling(seconds / deltaTime - 1e-4), deltaTime);
        }

        // Steps until done() holds (checked before each frame and after the last); false if
        // maxFrames ran out first.
        public static bool RunUntil(Func<bool> done, int maxFrames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Step(deltaTime);
            }
            return done();
        }
    }
}
