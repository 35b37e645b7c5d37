// Stand-in for UnityEngine's Canvas, CanvasGroup and RenderMode, and the per-frame UI update (layout, then meshes).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public Canvas() { UIUpdate.RequireRect(); }

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        // The outermost canvas above (or this one).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    // The stand-in's canvas update: once per frame, before the OnGUI pass (where Unity renders
    // canvases), dirty layouts are rebuilt and then dirty graphics regenerate their meshes.
    internal static class UIUpdate
    {
        static readonly HashSet<RectTransform> s_Layouts = new HashSet<RectTransform>();
        static readonly List<Graphic> s_Graphics = new List<Graphic>();
        static bool s_Hooked;
        internal static bool s_InLayout;

        // A UI component on a GameObject with a plain Transform turns it into a RectTransform
        // (Unity's RequireComponent(typeof(RectTransform))). Called from constructors.
        internal static void RequireRect()
        {
            var go = Lifecycle.s_Constructing;
            if (go is not null && go.m_Transform is not RectTransform) Lifecycle.AddComponent(go, typeof(RectTransform));
        }

        static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            var previous = FrameDriver.GuiPass;
            FrameDriver.GuiPass = pass => { Run(); previous(pass); };
        }

        internal static void Layout(RectTransform root)
        {
            Hook();
            if (!s_InLayout) s_Layouts.Add(root);
        }

        internal static void Mesh(Graphic g)
        {
            Hook();
            if (!s_Graphics.Contains(g)) s_Graphics.Add(g);
        }

        internal static void Run()
        {
            foreach (var g in Object.LiveObjects<LayoutGroup>())
                if (g.isActiveAndEnabled && g.ChildrenChanged()) LayoutRebuilder.MarkLayoutForRebuild(g.transform as RectTransform);
            var roots = new List<RectTransform>(s_Layouts);
            s_Layouts.Clear();
            // Outer roots first, as Unity sorts by depth.
            roots.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            foreach (var r in roots) if (r && r.gameObject.activeInHierarchy) LayoutRebuilder.Rebuild(r);
            var graphics = s_Graphics.ToArray();
            s_Graphics.Clear();
            foreach (var g in graphics) if (g && g.IsActive()) g.Rebuild();
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (; t.parent; t = t.parent) d++;
            return d;
        }
    }
}
