// Stand-in for Netcode's NetworkVariable<T>: a local value that fires OnValueChanged when it changes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    // [Serializable]: Instantiate gives each clone its own variable holding the prefab's value; the
    // OnValueChanged delegate is not copied, so clones start with no subscribers.
    [Serializable]
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;
        [SerializeField] T m_InternalValue;

        public NetworkVariable(T value = default) => m_InternalValue = value;

        public T Value
        {
            get => m_InternalValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
