// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> m_Listeners = new();

        private protected void Add(Delegate d) { if (d != null) m_Listeners.Add(d); }
        // Listeners added or removed while invoking take effect on the next Invoke.
        private protected Delegate[] Snapshot() => m_Listeners.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke()
        {
            foreach (UnityAction d in Snapshot()) d();
        }
    }
}
