// Stand-in for Unity.Collections: Allocator and a NativeArray<T> held in a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Items;

        public NativeArray(T[] array, Allocator allocator) { m_Items = (T[])(array ?? throw new ArgumentNullException(nameof(array))).Clone(); }
        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Items = new T[length];
        }

        T[] Items => m_Items ?? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
        public bool IsCreated => m_Items != null;
        public int Length => m_Items?.Length ?? 0;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public T[] ToArray() => (T[])Items.Clone();

        public void CopyTo(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Items.CopyTo(array, 0);
        }

        public void Dispose() { m_Items = null; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
