// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, ImageConversion and Sprite: textures
// hold 8-bit RGBA pixels (row 0 at the bottom, as in Unity); images decode and encode through
// StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color32[] m_Pixels = Array.Empty<Color32>();

        public int width => m_Width;
        public int height => m_Height;
        // Held only: nothing here samples textures.
        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int w, int h)
        {
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored and only one level of pixels is kept, whereas Unity
        /// allocates a full mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D size must be positive, not {width}x{height}.");
            m_Format = textureFormat;
            Allocate(width, height);
        }

        public bool isReadable => m_Readable;

        Color32[] Readable()
        {
            if (!m_Readable)
                throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            return m_Pixels;
        }

        // RGB24 keeps no alpha: it reads back as opaque.
        Color32 Store(Color32 c) => m_Format == TextureFormat.RGB24 ? new Color32(c.r, c.g, c.b, 255) : c;

        public Color32[] GetPixels32() => (Color32[])Readable().Clone();

        public void SetPixel(int x, int y, Color color)
        {
            var p = Readable();
            // Coordinates outside the texture are dropped without a write here; Unity instead
            // clamps or repeats them according to the texture's wrap mode.
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) p[y * m_Width + x] = Store(color);
        }

        public void SetPixels(Color[] colors) => SetAll(colors?.Length ?? 0, i => colors[i]);
        public void SetPixels32(Color32[] colors) => SetAll(colors?.Length ?? 0, i => colors[i]);

        void SetAll(int length, Func<int, Color32> at)
        {
            var p = Readable();
            if (length != p.Length) throw new ArgumentException($"Array size must be {p.Length} (width x height) to set the pixels, not {length}.");
            for (int i = 0; i < p.Length; i++) p[i] = Store(at(i));
        }

        // Raw bytes in the texture's format, bottom row first.
        public void LoadRawTextureData(byte[] data)
        {
            var p = Readable();
            int bpp = m_Format == TextureFormat.RGB24 ? 3 : 4;
            if (data == null || data.Length < p.Length * bpp)
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0, o = 0; i < p.Length; i++, o += bpp)
                p[i] = new Color32(data[o], data[o + 1], data[o + 2], bpp == 4 ? data[o + 3] : (byte)255);
        }

        // The stand-in has no GPU copy to upload; makeNoLongerReadable drops CPU access as in Unity.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        // Copies a rectangle of RenderTexture.active (the screen when null) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var p = Readable();
            Texture from = RenderTexture.active ?? Camera.Screen;
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            if (sx < 0 || sy < 0 || sx + w > from.m_Width || sy + h > from.m_Height)
            {
                Debug.LogError($"Trying to read pixels out of bounds: {source} from a {from.m_Width}x{from.m_Height} target.");
                return;
            }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    p[dy * m_Width + dx] = Store(from.m_Pixels[(sy + y) * from.m_Width + sx + x]);
                }
        }

        internal void Replace(int w, int h, Color32[] pixels)
        {
            m_Width = w;
            m_Height = h;
            m_Format = TextureFormat.RGBA32;
            m_Pixels = pixels;
        }
    }

    public class RenderTexture : Texture
    {
        // No depth buffer is kept: nothing is drawn.
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }

        public static RenderTexture active { get; set; }

        internal void Clear(Color color) => Array.Fill(m_Pixels, (Color32)color);
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // PNG, JPG, BMP, TGA…; the texture takes the image's size (and RGBA32: its format is not read back).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null) throw new NullReferenceException();
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                // Stb decodes more formats than Unity's LoadImage, which reads PNG and JPG, so
                // data such as BMP or TGA succeeds here where Unity would fail.
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                // A failed decode leaves the texture unchanged here, while Unity replaces its
                // contents with a small question-mark image.
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            tex.Replace(w, h, pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            // RGBA rows top first (an RGB24 texture's alpha is 255 throughout).
            var p = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = p[(h - 1 - y) * w + x];
                    int o = (y * w + x) * 4;
                    (data[o], data[o + 1], data[o + 2], data[o + 3]) = (c.r, c.g, c.b, c.a);
                }
            using var ms = new MemoryStream();
            // Four channels are always written here; Unity writes an RGB24 texture as a
            // three-channel PNG.
            new ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        // Nothing reads a sprite's texture, rect or sizes back: Create checks them and keeps none.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (!texture)
            {
                Debug.LogError("Invalid texture used for Sprite.Create");
                return null;
            }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height || rect.width <= 0 || rect.height <= 0)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite();
        }
    }
}
