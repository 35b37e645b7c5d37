using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace LanleVo.MoreMaps
{
    /// <summary>
    /// Writes RGBA pixels as a PNG file: 8 bits per channel, no filtering, zlib-wrapped deflate.
    /// </summary>
    internal static class Png
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        // Unity's pixel arrays run from the bottom row up; flip writes the rows in reverse so
        // such an array comes out the right way up.
        internal static byte[] Encode(Color32[] pixels, int width, int height, bool flip)
        {
            var raw = new byte[(width * 4 + 1) * height];
            for (int y = 0, o = 0; y < height; y++)
            {
                raw[o++] = 0; // filter type None
                int row = (flip ? height - 1 - y : y) * width;
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[row + x];
                    raw[o++] = p.r; raw[o++] = p.g; raw[o++] = p.b; raw[o++] = p.a;
                }
            }

            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                deflate.Write(raw, 0, raw.Length);
            WriteUInt(zlib, Adler32(raw));

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteUInt(header, (uint)width); WriteUInt(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5); // 8-bit RGBA, deflate, no filter, no interlace
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            WriteUInt(s, (uint)data.Length);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var b in body) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            WriteUInt(s, crc ^ 0xFFFFFFFF);
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            // The sums are reduced every 5552 bytes, the most that cannot overflow 32 bits in between.
            for (int i = 0; i < data.Length;)
            {
                for (int end = Math.Min(i + 5552, data.Length); i < end; i++) { a += data[i]; b += a; }
                a %= 65521; b %= 65521;
            }
            return (b << 16) | a;
        }

        private static void WriteUInt(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
