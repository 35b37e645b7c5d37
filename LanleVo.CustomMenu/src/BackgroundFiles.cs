/*
 * Finds background image files in a directory and decodes BMP and TGA data into a shared RGBA
 * pixel buffer. Find picks candidates by name and by extension priority. Decode passes the bytes
 * to the BMP or TGA reader based on the extension. Each reader checks the header, allocates
 * through Create so the size limits apply, and fills four bytes per pixel with rows stored bottom
 * row first.
 */
using System;
using System.IO;
using System.Linq;

namespace LanleVo.CustomMenu;

internal static class BackgroundFiles
{
    internal sealed class Pixels
    {
        internal int Width;
        internal int Height;
        /// <summary>
        /// Pixels are stored as red, green, blue, alpha, row by row, so pixel (x, y) starts at (y *
        /// Width + x) * 4.
        /// </summary>
        internal byte[] Rgba;
    }

    /// <summary>
    /// Find also sorts by this order, so a .png comes before a .bmp in the same folder.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".tga"];

    /// <summary>
    /// Matches the base name Background in any letter case. A missing directory gives an empty
    /// array.
    /// </summary>
    internal static string[] Find(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        return Directory.GetFiles(directory)
            .Where(p => string.Equals(Path.GetFileNameWithoutExtension(p), "Background", StringComparison.OrdinalIgnoreCase))
            .Where(p => Array.IndexOf(Extensions, Path.GetExtension(p).ToLowerInvariant()) >= 0)
            .OrderBy(p => Array.IndexOf(Extensions, Path.GetExtension(p).ToLowerInvariant()))
            .ThenBy(p => p, StringComparer.Ordinal)
            .ToArray();
    }

    private static Pixels Create(int width, int height)
    {
        const int maxDimension = 8192;
        const long maxPixels = 16L * 1024L * 1024L;
        // These limits cap the buffer at 64 MiB, so the checked product below cannot overflow.
        // Zero and negative sizes are rejected too.
        if (width <= 0 || height <= 0 || width > maxDimension || height > maxDimension || (long)width * height > maxPixels)
            throw new InvalidDataException("BMP/TGA dimensions exceed 8192 per side or 16 megapixels.");
        return new Pixels { Width = width, Height = height, Rgba = new byte[checked(width * height * 4)] };
    }

    /// <summary>
    /// The extension must already be lowercase and include its dot. Any other value, including .png
    /// or .jpg, throws.
    /// </summary>
    internal static Pixels Decode(byte[] bytes, string extension)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(stream);
        return extension switch
        {
            ".bmp" => Bmp(reader),
            ".tga" => Tga(reader),
            _ => throw new InvalidDataException("Expected BMP or TGA."),
        };
    }

    private static Pixels Bmp(BinaryReader r)
    {
        if (r.ReadUInt16() != 0x4D42) throw new InvalidDataException("Invalid BMP signature.");
        r.ReadUInt32(); r.ReadUInt32();
        uint offset = r.ReadUInt32();
        uint dibSize = r.ReadUInt32();
        if (dibSize < 40 || 14UL + dibSize > (ulong)r.BaseStream.Length) throw new InvalidDataException("Unsupported BMP header.");
        int width = r.ReadInt32();
        int rawHeight = r.ReadInt32();
        // This value is rejected first because Math.Abs would overflow on it.
        if (rawHeight == int.MinValue) throw new InvalidDataException("Invalid BMP height.");
        ushort planes = r.ReadUInt16();
        ushort bits = r.ReadUInt16();
        uint compression = r.ReadUInt32();
        if (planes != 1 || bits is not (24 or 32) || compression != 0) throw new InvalidDataException("BMP must be uncompressed 24-bit or 32-bit RGB.");
        var result = Create(width, Math.Abs(rawHeight));
        // Rows are padded to a multiple of four bytes. Width 3 at 24 bits gives (72 + 31) / 32 * 4
        // = 12 bytes: nine of pixels and three of padding. Seeking to each row's start skips that
        // padding.
        int stride = checked((width * bits + 31) / 32 * 4);
        if (offset < 14UL + dibSize || offset + (long)stride * result.Height > r.BaseStream.Length) throw new InvalidDataException("Truncated BMP pixels.");
        for (int storedRow = 0; storedRow < result.Height; storedRow++)
        {
            r.BaseStream.Position = offset + (long)storedRow * stride;
            // A positive height means the file is stored bottom-up, so row order is kept. A
            // negative height is top-down and is reversed, so with height -3, stored row 0 lands
            // at y 2.
            int y = rawHeight > 0 ? storedRow : result.Height - 1 - storedRow;
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                byte b = r.ReadByte(), g = r.ReadByte(), red = r.ReadByte();
                if (bits == 32) r.ReadByte();
                result.Rgba[o] = red; result.Rgba[o + 1] = g; result.Rgba[o + 2] = b; result.Rgba[o + 3] = 255;
            }
        }
        return result;
    }

    private static Pixels Tga(BinaryReader r)
    {
        int idLength = r.ReadByte();
        int colorMap = r.ReadByte();
        int imageType = r.ReadByte();
        // Skips the color-map specification and origin fields to reach the width at offset 12.
        r.BaseStream.Position = 12;
        int width = r.ReadUInt16(), height = r.ReadUInt16();
        int bpp = r.ReadByte(), descriptor = r.ReadByte();
        if (colorMap != 0 || (imageType != 2 && imageType != 10) || bpp is not (24 or 32) || (descriptor & 0xC0) != 0)
            throw new InvalidDataException("TGA must be 24/32-bit true-color, uncompressed or RLE.");
        var result = Create(width, height);
        r.BaseStream.Position = 18 + idLength;
        int total = width * height; int index = 0;
        while (index < total)
        {
            // In RLE images (type 10), a header byte's low seven bits plus one give the packet's
            // pixel count, so 0x83 means 4 pixels. Uncompressed images act as one-pixel raw
            // packets.
            byte header = imageType == 10 ? r.ReadByte() : (byte)0;
            bool rle = imageType == 10 && (header & 0x80) != 0; int count = imageType == 10 ? (header & 0x7F) + 1 : 1;
            // This keeps writes inside the buffer. A short file instead ends with
            // EndOfStreamException from the reader.
            if (count > total - index) throw new InvalidDataException("TGA RLE packet exceeds image.");
            byte blue = 0, green = 0, red = 0, alpha = 255;
            for (int i = 0; i < count; i++)
            {
                // A run packet reads its pixel once and reuses it for every repeat.
                if (!rle || i == 0)
                {
                    blue = r.ReadByte(); green = r.ReadByte(); red = r.ReadByte();
                    alpha = bpp == 32 ? r.ReadByte() : (byte)255;
                    // If the descriptor declares zero alpha bits, any stored alpha byte is
                    // ignored.
                    if ((descriptor & 0x0F) == 0) alpha = 255;
                }
                int x = index % width, y = index / width;
                // Descriptor flag 0x10 marks right-to-left storage and 0x20 top-down storage.
                // Undoing them gives the same bottom-up rows as the BMP reader.
                if ((descriptor & 0x10) != 0) x = width - 1 - x;
                if ((descriptor & 0x20) != 0) y = height - 1 - y;
                int o = (y * width + x) * 4;
                result.Rgba[o] = red; result.Rgba[o + 1] = green; result.Rgba[o + 2] = blue; result.Rgba[o + 3] = alpha;
                index++;
            }
        }
        return result;
    }
}
