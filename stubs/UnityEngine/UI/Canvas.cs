// Stand-in for UnityEngine's Canvas, CanvasGroup and RenderMode, and the per-frame UI update (layout, then meshes).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        int m_SortingOrder;
        bool m_OverrideSorting, m_PixelPerfect;
        float m_ScaleFactor = 1f, m_ReferencePixelsPerUnit = 100f;

        public Canvas() { UIUpdate.RequireRect(); }

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public bool pixelPerfect { get => m_PixelPerfect; set => m_PixelPerfect = value; }
        // Held as given (CanvasScaler sets it); the root's rect stays the screen size here.
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.0001f, value); }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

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

        public bool isRootCanvas => rootCanvas == this;

        // The order this canvas draws in: its own when it is a root or overrides sorting, else its root's.
        internal int EffectiveOrder => isRootCanvas || m_OverrideSorting ? m_SortingOrder : rootCanvas.m_SortingOrder;

        public static void ForceUpdateCanvases() => UIUpdate.Run();
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        bool m_Interactable = true, m_BlocksRaycasts = true, m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        // Whether the enabled groups above t (t included) allow what test asks, up to an ignoreParentGroups one.
        internal static bool Allows(Transform t, Func<CanvasGroup, bool> test)
        {
            for (; t; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.isActiveAndEnabled) continue;
                    if (!test(g)) return false;
                    if (g.m_IgnoreParentGroups) return true;
                }
            return true;
        }

        // The product of the enabled group alphas above t (t included).
        internal static float Alpha(Transform t)
        {
            float a = 1f;
            for (; t; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.isActiveAndEnabled) continue;
                    a *= g.m_Alpha;
                    if (g.m_IgnoreParentGroups) return a;
                }
            return a;
        }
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

        // Adds a required component (e.g. Canvas for CanvasScaler) when the GameObject lacks it.
        internal static void Require(Type type)
        {
            var go = Lifecycle.s_Constructing;
            if (go is not null && go.GetComponent(type) is null) Lifecycle.AddComponent(go, type);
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
