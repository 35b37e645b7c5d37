// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, FontStyle): draw calls are recorded per frame, nothing is rasterised.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    [Serializable]
    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public static GUIStyle none => new GUIStyle();
    }

    public static class GUI
    {
        // Stand-in only (not Unity API): one GUI call as drawn, with the colours in effect then.
        public sealed class DrawCall
        {
            public string kind;
            public Rect position;
            public string text;
            public GUIStyle style;
            public Color textColor, backgroundColor;
        }

        static readonly List<DrawCall> s_Calls = new List<DrawCall>();
        static int s_Frame = -1;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public static void Label(Rect position, string text) => Label(position, text, new GUIStyle());
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);
        public static void Box(Rect position, string text) => Box(position, text, new GUIStyle { alignment = TextAnchor.UpperCenter });
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, style);

        static void Record(string kind, Rect position, string text, GUIStyle style)
        {
            if (s_Frame != Time.frameCount)
            {
                s_Calls.Clear();
                s_Frame = Time.frameCount;
            }
            style ??= new GUIStyle();
            s_Calls.Add(new DrawCall
            {
                kind = kind, position = position, text = text, style = new GUIStyle(style),
                textColor = style.normal.textColor * color * contentColor, backgroundColor = backgroundColor * color
            });
        }

        // Stand-in only: the calls made during the current frame's OnGUI pass (empty if none were).
        public static IReadOnlyList<DrawCall> drawCalls => s_Frame == Time.frameCount ? s_Calls.ToArray() : Array.Empty<DrawCall>();
    }
}
