// Stand-in for Netcode's FastBufferWriter / FastBufferReader: real bytes, little-endian values,
// bool as one byte, vectors as their floats, strings as a uint byte count then UTF-8.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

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
        public int Position => B.position;
        public int Length => B.position;
        public byte[] ToArray() => B.bytes.AsSpan(0, B.position).ToArray();
        public void Dispose() { if (m_Buffer != null) m_Buffer.bytes = null; }

        // Grows the buffer (doubling, up to maxSize) so that `bytes` more fit; false if they cannot.
        public bool TryBeginWrite(int bytes)
        {
            var b = B;
            int need = b.position + bytes;
            if (bytes < 0 || need > b.limit) return false;
            if (need > b.bytes.Length) Array.Resize(ref b.bytes, Math.Min(b.limit, Math.Max(need, b.bytes.Length * 2)));
            return true;
        }

        Span<byte> Take(int n)
        {
            if (!TryBeginWrite(n)) throw new OverflowException("Writing past the end of the buffer");
            var b = B;
            var span = b.bytes.AsSpan(b.position, n);
            b.position += n;
            return span;
        }

        void Put<T>(T value) where T : unmanaged
        {
            var span = Take(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(span, in value);
            if (!BitConverter.IsLittleEndian) span.Reverse();
        }

        public void WriteValueSafe(in byte value) => Put(value);
        public void WriteValueSafe(in bool value) => Put((byte)(value ? 1 : 0));
        public void WriteValueSafe(in int value) => Put(value);
        public void WriteValueSafe(in uint value) => Put(value);
        public void WriteValueSafe(in long value) => Put(value);
        public void WriteValueSafe(in ulong value) => Put(value);
        public void WriteValueSafe(in float value) => Put(value);
        public void WriteValueSafe(in double value) => Put(value);
        public void WriteValueSafe(in Vector2 value) { Put(value.x); Put(value.y); }
        public void WriteValueSafe(in Vector3 value) { Put(value.x); Put(value.y); Put(value.z); }
        public void WriteValueSafe(in Vector4 value) { Put(value.x); Put(value.y); Put(value.z); Put(value.w); }
        public void WriteValueSafe(in Quaternion value) { Put(value.x); Put(value.y); Put(value.z); Put(value.w); }
        public void WriteValueSafe(in Color value) { Put(value.r); Put(value.g); Put(value.b); Put(value.a); }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(s);
            if (!TryBeginWrite(4 + utf8.Length)) throw new OverflowException("Writing past the end of the buffer");
            Put((uint)utf8.Length);
            utf8.CopyTo(Take(utf8.Length));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            value.AsSpan(offset, size).CopyTo(Take(size));
        }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly ByteBuffer m_Buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            m_Buffer = new ByteBuffer { bytes = buffer.AsSpan(offset, length).ToArray(), limit = length };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        ByteBuffer B => (m_Buffer ?? new ByteBuffer()).Live;
        public int Position => B.position;
        public int Length => B.limit;
        public bool TryBeginRead(int bytes) => bytes >= 0 && B.position + bytes <= B.limit;
        public void Dispose() { if (m_Buffer != null) m_Buffer.bytes = null; }

        ReadOnlySpan<byte> Take(int n)
        {
            if (!TryBeginRead(n)) throw new OverflowException("Reading past the end of the buffer");
            var b = B;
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

        public void ReadValueSafe(out byte value) => value = Get<byte>();
        public void ReadValueSafe(out bool value) => value = Get<byte>() != 0;
        public void ReadValueSafe(out int value) => value = Get<int>();
        public void ReadValueSafe(out uint value) => value = Get<uint>();
        public void ReadValueSafe(out long value) => value = Get<long>();
        public void ReadValueSafe(out ulong value) => value = Get<ulong>();
        public void ReadValueSafe(out float value) => value = Get<float>();
        public void ReadValueSafe(out double value) => value = Get<double>();
        public void ReadValueSafe(out Vector2 value) => value = new Vector2(Get<float>(), Get<float>());
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(Get<float>(), Get<float>(), Get<float>());
        public void ReadValueSafe(out Vector4 value) => value = new Vector4(Get<float>(), Get<float>(), Get<float>(), Get<float>());
        public void ReadValueSafe(out Quaternion value) => value = new Quaternion(Get<float>(), Get<float>(), Get<float>(), Get<float>());
        public void ReadValueSafe(out Color value) => value = new Color(Get<float>(), Get<float>(), Get<float>(), Get<float>());

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint n = Get<uint>();
            if (n > (uint)(B.limit - B.position)) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.UTF8.GetString(Take((int)n));
        }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0) => Take(bytesToRead).CopyTo(value.AsSpan(offset));
    }
}
