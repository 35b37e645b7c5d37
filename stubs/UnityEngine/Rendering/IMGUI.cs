// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, FontStyle, TextAnchor): nothing is
// drawn; each OnGUI pass records its controls in GUI.drawn (stand-in only) for tests to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperCenter = 1,
        MiddleCenter = 4
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public static class GUI
    {
        // Stand-in only: the controls of the last OnGUI pass, in call order.
        public static readonly List<(string control, string text)> drawn = new();

        static GUI()
        {
            var pass = FrameDriver.GuiPass;
            FrameDriver.GuiPass = run =>
            {
                drawn.Clear();
                pass(run);
            };
        }

        public static Color backgroundColor { get; set; } = Color.white;

        public static void Box(Rect position, string text) => drawn.Add(("Box", text));
        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(("Label", text));
    }
}
