// Stand-in for Netcode's FastBufferWriter / FastBufferReader: real bytes, little-endian values,
// vectors as their floats, strings as a uint byte count then UTF-8.
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // Netcode's values for the kinds kept here.
    public enum NetworkDelivery { Reliable = 2, ReliableSequenced, ReliableFragmentedSequenced }

    // Writer and reader are structs over one shared buffer, as in Netcode: copies write to the same bytes.
    internal sealed class ByteBuffer
    {
        internal byte[] bytes;
        internal int position, limit;

        internal ByteBuffer Live => bytes != null ? this : throw new ObjectDisposedException("FastBuffer", "The buffer has been disposed");
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly ByteBuffer m_Buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            m_Buffer = new ByteBuffer { bytes = new byte[Math.Max(size, 0)], limit = Math.Max(maxSize, size) };
        }

        ByteBuffer B => (m_Buffer ?? new ByteBuffer()).Live;
        public byte[] ToArray() => B.bytes.AsSpan(0, B.position).ToArray();
        public void Dispose() { if (m_Buffer != null) m_Buffer.bytes = null; }

        // Grows the buffer (doubling, up to maxSize) so that n more bytes fit.
        Span<byte> Take(int n)
        {
            var b = B;
            int need = b.position + n;
            if (need > b.limit) throw new OverflowException("Writing past the end of the buffer");
            if (need > b.bytes.Length) Array.Resize(ref b.bytes, Math.Min(b.limit, Math.Max(need, b.bytes.Length * 2)));
            var span = b.bytes.AsSpan(b.position, n);
            b.position = need;
            return span;
        }

        void Put<T>(T value) where T : unmanaged
        {
            var span = Take(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(span, in value);
            if (!BitConverter.IsLittleEndian) span.Reverse();
        }

        public void WriteValueSafe(in int value) => Put(value);
        public void WriteValueSafe(in ulong value) => Put(value);
        public void WriteValueSafe(in float value) => Put(value);
        public void WriteValueSafe(in Vector3 value) { Put(value.x); Put(value.y); Put(value.z); }
        public void WriteValueSafe(in Quaternion value) { Put(value.x); Put(value.y); Put(value.z); Put(value.w); }

        public void WriteValueSafe(string s)
        {
            // The uint prefix here counts UTF-8 bytes, whereas Netcode's WriteValueSafe(string)
            // writes the character count and, by default, two bytes per char, so the bytes for the
            // same string differ from Netcode's.
            byte[] utf8 = Encoding.UTF8.GetBytes(s);
            var span = Take(4 + utf8.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)utf8.Length);
            utf8.CopyTo(span.Slice(4));
        }

        public void WriteBytesSafe(byte[] value) => value.CopyTo(Take(value.Length));
    }

    public struct FastBufferReader : IDisposable
    {
        readonly ByteBuffer m_Buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator) => m_Buffer = new ByteBuffer { bytes = (byte[])buffer.Clone(), limit = buffer.Length };

        ByteBuffer B => (m_Buffer ?? new ByteBuffer()).Live;
        public int Position => B.position;
        public int Length => B.limit;
        public void Dispose() { if (m_Buffer != null) m_Buffer.bytes = null; }

        // A negative n (a count past int.MaxValue) fails as reading past the end.
        ReadOnlySpan<byte> Take(int n)
        {
            var b = B;
            if (n < 0 || n > b.limit - b.position) throw new OverflowException("Reading past the end of the buffer");
            var span = b.bytes.AsSpan(b.position, n);
            b.position += n;
            return span;
        }

        T Get<T>() where T : unmanaged
        {
            var span = Take(Unsafe.SizeOf<T>());
            if (!BitConverter.IsLittleEndian) { var copy = span.ToArray(); Array.Reverse(copy); span = copy; }
            return MemoryMarshal.Read<T>(span);
        }

        public void ReadValueSafe(out int value) => value = Get<int>();
        public void ReadValueSafe(out ulong value) => value = Get<ulong>();
        public void ReadValueSafe(out float value) => value = Get<float>();
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(Get<float>(), Get<float>(), Get<float>());
        public void ReadValueSafe(out Quaternion value) => value = new Quaternion(Get<float>(), Get<float>(), Get<float>(), Get<float>());

        public void ReadValueSafe(out string s) => s = Encoding.UTF8.GetString(Take((int)Get<uint>()));

        public void ReadBytesSafe(ref byte[] value, int bytesToRead) => Take(bytesToRead).CopyTo(value);
    }
}
