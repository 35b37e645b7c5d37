// Stand-in for TextMeshPro: TMP_Text/TextMeshProUGUI holding their text settings, with preferred sizes and auto-sizing from a plain text measure (no glyphs).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    // TMP's values: horizontal flags in the low bits, vertical ones from 256 up.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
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
                var shader = Shader.Find("TextMeshPro/Distance Field") ?? Shader.Register("TextMeshPro/Distance Field", "_MainTex", "_FaceColor", "_OutlineColor", "_OutlineWidth");
                s_DefaultFont.material = new Material(shader) { name = "LiberationSans SDF Material" };
                return s_DefaultFont;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        const float Large = 32767f;
        static readonly Regex s_Tags = new Regex("<[^<>]*>");

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f, m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing, m_isRichText = true, m_enableWordWrapping = true;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected float m_characterSpacing, m_wordSpacing, m_lineSpacing;
        [SerializeField] protected Vector4 m_margin;

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value ?? string.Empty; Changed(); } }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                if (value) m_sharedMaterial = value.material;
                Changed();
            }
        }

        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set { m_sharedMaterial = value; SetMaterialDirty(); } }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; Changed(); } }
        public float fontSizeMin { get => m_fontSizeMin; set { if (m_fontSizeMin == value) return; m_fontSizeMin = value; Changed(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { if (m_fontSizeMax == value) return; m_fontSizeMax = value; Changed(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { if (m_enableAutoSizing == value) return; m_enableAutoSizing = value; Changed(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { if (m_fontStyle == value) return; m_fontStyle = value; Changed(); } }
        public bool richText { get => m_isRichText; set { if (m_isRichText == value) return; m_isRichText = value; Changed(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetVerticesDirty(); } }
        public bool enableWordWrapping { get => m_enableWordWrapping; set { if (m_enableWordWrapping == value) return; m_enableWordWrapping = value; Changed(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; SetVerticesDirty(); } }
        public float characterSpacing { get => m_characterSpacing; set { if (m_characterSpacing == value) return; m_characterSpacing = value; Changed(); } }
        public float wordSpacing { get => m_wordSpacing; set { if (m_wordSpacing == value) return; m_wordSpacing = value; Changed(); } }
        public float lineSpacing { get => m_lineSpacing; set { if (m_lineSpacing == value) return; m_lineSpacing = value; Changed(); } }
        public virtual Vector4 margin { get => m_margin; set { if (m_margin == value) return; m_margin = value; Changed(); } }

        void Changed()
        {
            SetLayoutDirty();
            SetVerticesDirty();
        }

        float PreferredFontSize => m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
        float MarginWidth => m_margin.x + m_margin.z;
        float MarginHeight => m_margin.y + m_margin.w;

        public float preferredWidth => Measure(m_text, PreferredFontSize, Large).x + MarginWidth;
        public float preferredHeight => Measure(m_text, PreferredFontSize, WrapWidth(rectTransform.rect.width)).y + MarginHeight;
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, rectTransform.rect.width, rectTransform.rect.height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, Large, Large);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        // Width unwrapped; height wrapped at the given width (0 means unlimited), margins included.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = Measure(text, PreferredFontSize, Large).x;
            float h = Measure(text, PreferredFontSize, WrapWidth(width != 0f ? width : Large)).y;
            return new Vector2(w + MarginWidth, h + MarginHeight);
        }

        float WrapWidth(float width) => m_enableWordWrapping ? Mathf.Max(0f, width - MarginWidth) : Large;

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
            float wrap = WrapWidth(r.width), width = r.width - MarginWidth, height = r.height - MarginHeight;
            bool Fits(float s)
            {
                Vector2 m = Measure(m_text, s, wrap);
                return m.y <= height + 0.01f && m.x <= width + 0.01f;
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

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            SetVerticesDirty();
            Rebuild();
        }

        // No glyphs are generated; the mesh pass only settles the auto-sized font size.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            AutoSize();
            vh.Clear();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
