// Stand-in for TextMeshPro: TMP_Text/TextMeshProUGUI holding their text settings, with preferred sizes and auto-sizing from a plain text measure (no glyphs).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { }

    // TMP's values: horizontal flags in the low bits, vertical ones from 256 up.
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Center = 514 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_DefaultFont;

        // TMP's default font asset (made on first use, as TMP loads it from its settings).
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFont) return s_DefaultFont;
                s_DefaultFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
                s_DefaultFont.name = "LiberationSans SDF";
                return s_DefaultFont;
            }
        }
    }

    public abstract class TMP_Text : Graphic
    {
        const float Large = 32767f;
        static readonly Regex s_Tags = new Regex("<[^<>]*>");

        string m_text = string.Empty;
        float m_fontSize = 36f, m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        bool m_enableAutoSizing, m_isRichText = true, m_enableWordWrapping = true;
        float m_characterSpacing, m_wordSpacing, m_lineSpacing;

        public string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value ?? string.Empty;
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float fontSize { get => m_fontSize; set => Set(ref m_fontSize, value); }
        public float fontSizeMin { get => m_fontSizeMin; set => Set(ref m_fontSizeMin, value); }
        public float fontSizeMax { get => m_fontSizeMax; set => Set(ref m_fontSizeMax, value); }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => Set(ref m_enableAutoSizing, value); }
        public bool richText { get => m_isRichText; set => Set(ref m_isRichText, value); }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => Set(ref m_enableWordWrapping, value); }
        public float characterSpacing { get => m_characterSpacing; set => Set(ref m_characterSpacing, value); }
        public float wordSpacing { get => m_wordSpacing; set => Set(ref m_wordSpacing, value); }
        public float lineSpacing { get => m_lineSpacing; set => Set(ref m_lineSpacing, value); }

        // A setting the measure reads: the mesh pass (which auto-sizes) runs again.
        void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
        }

        float PreferredFontSize => m_enableAutoSizing ? m_fontSizeMax : m_fontSize;

        public float preferredHeight => Measure(m_text, PreferredFontSize, WrapWidth(rectTransform.rect.width)).y;

        // Width unwrapped; height wrapped at the given width (0 means unlimited).
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            new Vector2(Measure(text, PreferredFontSize, Large).x, Measure(text, PreferredFontSize, WrapWidth(width != 0f ? width : Large)).y);

        float WrapWidth(float width) => m_enableWordWrapping ? Mathf.Max(0f, width) : Large;

        // The measure: each character fontSize * 0.5 wide (plus character spacing, in em/100),
        // lines fontSize * 1.2 high (plus line spacing); greedy word wrapping at wrapWidth, a word
        // longer than a line broken by characters. Rich text tags take no room.
        Vector2 Measure(string value, float size, float wrapWidth)
        {
            if (string.IsNullOrEmpty(value)) return Vector2.zero;
            if (m_isRichText) value = s_Tags.Replace(value, "");
            float charWidth = Mathf.Max(0.01f, size * (0.5f + m_characterSpacing * 0.01f)), spaceExtra = size * m_wordSpacing * 0.01f;
            int lines = 0;
            float widest = 0f;
            foreach (var paragraph in value.Replace("\r", "").Split('\n'))
            {
                float line = 0f;
                foreach (var word in paragraph.Split(' '))
                {
                    float wordWidth = word.Length * charWidth, gap = line > 0f ? charWidth + spaceExtra : 0f;
                    if (line > 0f && line + gap + wordWidth > wrapWidth + 0.001f)
                    {
                        lines++;
                        widest = Mathf.Max(widest, line);
                        line = gap = 0f;
                    }
                    int perLine = Mathf.Max(1, Mathf.FloorToInt((wrapWidth + 0.001f) / charWidth));
                    while (wordWidth > wrapWidth + 0.001f && wordWidth > charWidth)
                    {
                        lines++;
                        widest = Mathf.Max(widest, perLine * charWidth);
                        wordWidth -= perLine * charWidth;
                    }
                    line += gap + wordWidth;
                }
                lines++;
                widest = Mathf.Max(widest, line);
            }
            return new Vector2(widest, lines * size * 1.2f + (lines - 1) * size * m_lineSpacing * 0.01f);
        }

        // Auto-sizing picks the largest size in [fontSizeMin, fontSizeMax] at which the text fits the rect.
        void AutoSize()
        {
            if (!m_enableAutoSizing) return;
            Rect r = rectTransform.rect;
            float wrap = WrapWidth(r.width);
            bool Fits(float s)
            {
                Vector2 m = Measure(m_text, s, wrap);
                return m.y <= r.height + 0.01f && m.x <= r.width + 0.01f;
            }
            float lo = Mathf.Min(m_fontSizeMin, m_fontSizeMax), hi = m_fontSizeMax;
            if (Fits(hi)) lo = hi;
            else
                for (int i = 0; i < 12; i++)
                {
                    float mid = (lo + hi) / 2f;
                    if (Fits(mid)) lo = mid;
                    else hi = mid;
                }
            m_fontSize = Mathf.Round(lo * 100f) / 100f;
        }

        // No glyphs are generated; the mesh pass only settles the auto-sized font size.
        protected override void OnPopulateMesh(VertexHelper vh) => AutoSize();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
