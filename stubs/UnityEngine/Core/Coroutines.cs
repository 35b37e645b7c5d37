// Stand-in for UnityEngine's coroutine machinery: Coroutine, the yield instructions and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal bool m_Done;
        internal List<Coroutine> m_Waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate
    {
    }

    public sealed class WaitForEndOfFrame
    {
    }

    // Like Unity's (a CustomYieldInstruction there), an IEnumerator that the scheduler runs as a
    // nested routine: MoveNext, checked once a frame, is true while it still waits.
    public class WaitForSecondsRealtime : IEnumerator
    {
        double m_WaitUntil = -1;
        public float waitTime { get; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public object Current => null;
        public void Reset() { }
        public bool MoveNext()
        {
            // The deadline comes from simulated frame time, which only moves as frames are
            // stepped. Unity's WaitForSecondsRealtime counts Time.realtimeSinceStartup, which is
            // wall-clock time.
            if (m_WaitUntil < 0) m_WaitUntil = Time.s_Time + waitTime;
            if (Time.s_Time < m_WaitUntil) return true;
            m_WaitUntil = -1;
            return false;
        }
    }

    /// <summary>
    /// Unity's AsyncOperation also has progress, priority, allowSceneActivation and a completed
    /// event, and this one has none of them. Here isDone turns true only after the scheduled work
    /// has run at the start of a later frame.
    /// </summary>
    public class AsyncOperation
    {
        bool m_IsDone;

        public bool isDone => m_IsDone;

        internal void Finish() { m_IsDone = true; }

        static readonly List<(AsyncOperation op, Action work)> s_Scheduled = new();

        // For other areas: runs work at the start of the next frame, then finishes op.
        internal static void Schedule(AsyncOperation op, Action work) => s_Scheduled.Add((op, work));

        internal static void RunScheduled()
        {
            var list = s_Scheduled.ToArray();
            s_Scheduled.Clear();
            foreach (var (op, work) in list)
            {
                FrameDriver.Raise(work);
                op.Finish();
            }
        }
    }

    internal static class Coroutines
    {
        internal enum Phase { Frame, Fixed, EndOfFrame }

        static readonly List<Coroutine> s_Running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(c);
            s_Running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Owner.m_Coroutines.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in owner.m_Coroutines.ToArray()) Stop(c);
        }

        static void Finish(Coroutine c)
        {
            Stop(c);
            var waiters = c.m_Waiters;
            c.m_Waiters = null;
            if (waiters == null) return;
            foreach (var w in waiters)
                if (!w.m_Done && ReferenceEquals(w.m_Wait, c)) Advance(w);
        }

        // Runs the routine until it yields something to wait for, or ends.
        static void Advance(Coroutine c)
        {
            c.m_Wait = null;
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0)
                {
                    Finish(c);
                    return;
                }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other)
                {
                    if (other.m_Done) continue;
                    (other.m_Waiters ??= new List<Coroutine>()).Add(c);
                    c.m_Wait = other;
                    return;
                }
                c.m_Wait = current;
                c.m_WaitFrame = Time.frameCount;
                if (current is WaitForSeconds ws) c.m_WaitUntil = Time.timeAsDouble + ws.m_Seconds;
                return;
            }
        }

        // Resumes the routines whose wait ends in this phase of the frame.
        internal static void Resume(Phase phase)
        {
            s_Running.RemoveAll(c => c.m_Done);
            foreach (var c in s_Running.ToArray())
            {
                if (c.m_Done || !c.m_Owner.m_Alive) continue;
                object w = c.m_Wait;
                bool ready = phase switch
                {
                    Phase.Fixed => w is WaitForFixedUpdate,
                    Phase.EndOfFrame => w is WaitForEndOfFrame,
                    _ => w switch
                    {
                        WaitForFixedUpdate or WaitForEndOfFrame or Coroutine => false,
                        WaitForSeconds => Time.frameCount > c.m_WaitFrame && Time.timeAsDouble >= c.m_WaitUntil,
                        AsyncOperation op => op.isDone,
                        _ => Time.frameCount > c.m_WaitFrame
                    }
                };
                if (ready) Advance(c);
            }
        }
    }
}
