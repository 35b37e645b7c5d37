// Stand-in for Unity.Collections: Allocator and a NativeArray<T> held in a managed array.
namespace Unity.Collections
{
    public enum Allocator { None = 1, Temp = 2 }

    public struct NativeArray<T> where T : struct
    {
        readonly T[] m_Items;

        public NativeArray(T[] array, Allocator allocator) => m_Items = (T[])array.Clone();
        public T[] ToArray() => (T[])m_Items.Clone();
    }
}
