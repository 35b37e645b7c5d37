// Stand-in for uGUI's auto layout (horizontal, vertical and grid layout groups, LayoutElement, LayoutRebuilder), AspectRatioFitter, CanvasScaler and RectOffset, with Unity's layout algorithms.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Lays out UI children as uGUI's auto layout does. A changed property, child or enabled state
    /// marks the outermost enclosing LayoutGroup, and UIUpdate queues it for its per-frame run.
    /// ForceRebuildLayoutImmediate instead rebuilds at once. A rebuild makes four passes over the
    /// chain of enabled groups: sizes are gathered children first and children are placed parents
    /// first, along x and then y. AspectRatioFitter resizes its own rect directly whenever it
    /// changes.
    /// </summary>
    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Rebuild(layoutRoot);

        // Queues the outermost layout group above rect (or rect itself when it is one).
        internal static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            RectTransform root = rect;
            while (root.parent is RectTransform p && Groups(p).Count > 0) root = p;
            if (root == rect && Groups(rect).Count == 0) return;
            UIUpdate.Layout(root);
        }

        static List<LayoutGroup> Groups(RectTransform rect)
        {
            var list = new List<LayoutGroup>();
            foreach (var g in rect.GetComponents<LayoutGroup>()) if (g.isActiveAndEnabled) list.Add(g);
            return list;
        }

        // Unity's order: widths bottom-up, then set horizontally top-down, then the same vertically.
        internal static void Rebuild(RectTransform root)
        {
            if (root == null) return;
            bool was = UIUpdate.s_InLayout;
            UIUpdate.s_InLayout = true;
            try
            {
                // Only enabled LayoutGroups take part in these passes, unlike Unity, whose rebuild
                // also asks every layout element (Image, Text, LayoutElement) for its sizes and
                // runs self-controllers such as ContentSizeFitter and AspectRatioFitter.
                Pass(root, g => g.CalculateLayoutInputHorizontal(), true);
                Pass(root, g => g.SetLayoutHorizontal(), false);
                Pass(root, g => g.CalculateLayoutInputVertical(), true);
                Pass(root, g => g.SetLayoutVertical(), false);
            }
            finally
            {
                UIUpdate.s_InLayout = was;
            }
        }

        // The groups of rect and of the chain of groups below it, children first or last.
        static void Pass(RectTransform rect, Action<LayoutGroup> action, bool childrenFirst)
        {
            var groups = Groups(rect);
            if (groups.Count == 0) return;
            if (!childrenFirst) groups.ForEach(action);
            foreach (Transform child in rect) if (child is RectTransform c) Pass(c, action, childrenFirst);
            if (childrenFirst) groups.ForEach(action);
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        RectOffset m_Padding = new RectOffset();
        TextAnchor m_ChildAlignment;
        [NonSerialized] protected readonly List<RectTransform> rectChildren = new List<RectTransform>();
        [NonSerialized] int m_Signature;

        public RectOffset padding { get => m_Padding; set => SetProperty(ref m_Padding, value); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => SetProperty(ref m_ChildAlignment, value); }
        protected RectTransform rectTransform => transform as RectTransform;

        // The children laid out: the active ones.
        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform child in transform) if (child is RectTransform rect && rect.gameObject.activeInHierarchy) rectChildren.Add(rect);
        }

        public virtual void CalculateLayoutInputVertical() { }
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float surplus = rectTransform.rect.size[axis] - requiredSpaceWithoutPadding - (axis == 0 ? padding.horizontal : padding.vertical);
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        protected float GetAlignmentOnAxis(int axis) =>
            axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        // Anchors the child to the parent's top-left; x grows right, y grows down from the top.
        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect.anchorMin != Vector2.up) rect.anchorMin = Vector2.up;
            if (rect.anchorMax != Vector2.up) rect.anchorMax = Vector2.up;
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            if (sizeDelta != rect.sizeDelta) rect.sizeDelta = sizeDelta;
            Vector2 p = rect.anchoredPosition;
            p[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = p;
        }

        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue)) return;
            currentValue = newValue;
            SetDirty();
        }

        protected void SetDirty()
        {
            if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        internal override void OnEnableInternal() => SetDirty();
        internal override void OnDisableInternal() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        protected override void OnRectTransformDimensionsChange() => SetDirty();

        // Unity marks a group dirty when its children change (OnTransformChildrenChanged); the
        // stand-in compares the children and their active states once per frame instead.
        internal bool ChildrenChanged()
        {
            var hash = new HashCode();
            foreach (Transform child in transform)
            {
                hash.Add(child.gameObject.GetInstanceID());
                hash.Add(child.gameObject.activeSelf);
            }
            int signature = hash.ToHashCode();
            if (signature == m_Signature) return false;
            m_Signature = signature;
            return true;
        }
    }

    // Children's sizes are always controlled and their widths forced to expand (Unity's defaults;
    // nothing here changes them).
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float m_Spacing;
        bool m_ChildForceExpandHeight = true;
        [NonSerialized] float m_TotalMin, m_TotalPreferred, m_TotalFlexible;

        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => SetProperty(ref m_ChildForceExpandHeight, value); }
        public bool childControlHeight { get; set; } = true;

        // The totals along the group's own axis: the children's sizes, spacing and padding.
        protected void CalcAlongAxis(int axis)
        {
            m_TotalMin = m_TotalPreferred = (axis == 0 ? padding.horizontal : padding.vertical) - (rectChildren.Count > 0 ? spacing : 0f);
            m_TotalFlexible = 0f;
            foreach (var child in rectChildren)
            {
                GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                m_TotalMin += min + spacing;
                m_TotalPreferred += preferred + spacing;
                m_TotalFlexible += flexible;
            }
            m_TotalPreferred = Mathf.Max(m_TotalMin, m_TotalPreferred);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis], padding = axis == 0 ? this.padding.horizontal : this.padding.vertical;
            if (isVertical ^ (axis == 1))
            {
                foreach (var child in rectChildren)
                {
                    GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(size - padding, min, flexible > 0f ? size : preferred);
                    SetChildAlongAxis(child, axis, GetStartOffset(axis, required), required);
                }
                return;
            }
            float pos = axis == 0 ? this.padding.left : this.padding.top, itemFlexibleMultiplier = 0f;
            float surplus = size - m_TotalPreferred;
            if (surplus > 0f)
            {
                if (m_TotalFlexible == 0f) pos = GetStartOffset(axis, m_TotalPreferred - padding);
                else if (m_TotalFlexible > 0f) itemFlexibleMultiplier = surplus / m_TotalFlexible;
            }
            float minMaxLerp = m_TotalMin != m_TotalPreferred ? Mathf.Clamp01((size - m_TotalMin) / (m_TotalPreferred - m_TotalMin)) : 0f;
            foreach (var child in rectChildren)
            {
                GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexibleMultiplier;
                SetChildAlongAxis(child, axis, pos, childSize);
                pos += childSize + spacing;
            }
        }

        // A child's sizes come from its enabled LayoutElements (the largest value set; none set: 0;
        // widths are never set). Forced expansion makes flexible at least 1.
        void GetChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            // A child that is itself a layout group adds no size of its own here, unlike Unity,
            // where a group's computed min and preferred sizes feed the group above it.
            min = preferred = flexible = 0f;
            if (axis == 1)
                foreach (var e in child.GetComponents<LayoutElement>())
                {
                    if (!e.isActiveAndEnabled) continue;
                    min = Mathf.Max(min, e.minHeight);
                    preferred = Mathf.Max(preferred, e.preferredHeight);
                    flexible = Mathf.Max(flexible, e.flexibleHeight);
                }
            preferred = Mathf.Max(min, preferred);
            if (axis == 0 || m_ChildForceExpandHeight) flexible = Mathf.Max(flexible, 1f);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0);
        }

        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    // Cells fill rows of constraintCount columns left to right from the upper left (Unity's
    // default start corner and axis; the fixed column count is the one constraint set here).
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount = 1 }

        Vector2 m_CellSize = new Vector2(100f, 100f), m_Spacing;
        int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        /// <summary>
        /// This value is never read: columns always come from constraintCount, unlike Unity, whose
        /// default Flexible constraint fits as many columns as the width allows.
        /// </summary>
        public Constraint constraint { get; set; }
        public int constraintCount { get => m_ConstraintCount; set => SetProperty(ref m_ConstraintCount, Mathf.Max(1, value)); }

        public override void SetLayoutHorizontal()
        {
            foreach (var rect in rectChildren)
            {
                if (rect.anchorMin != Vector2.up) rect.anchorMin = Vector2.up;
                if (rect.anchorMax != Vector2.up) rect.anchorMax = Vector2.up;
                if (rect.sizeDelta != m_CellSize) rect.sizeDelta = m_CellSize;
            }
        }

        public override void SetLayoutVertical()
        {
            int count = rectChildren.Count, columns = m_ConstraintCount;
            if (count == 0) return;
            int x = Mathf.Min(columns, count), y = (count + columns - 1) / columns;
            var required = new Vector2(x * m_CellSize.x + (x - 1) * m_Spacing.x, y * m_CellSize.y + (y - 1) * m_Spacing.y);
            var start = new Vector2(GetStartOffset(0, required.x), GetStartOffset(1, required.y));
            for (int i = 0; i < count; i++)
            {
                SetChildAlongAxis(rectChildren[i], 0, start.x + (m_CellSize.x + m_Spacing.x) * (i % columns), m_CellSize.x);
                SetChildAlongAxis(rectChildren[i], 1, start.y + (m_CellSize.y + m_Spacing.y) * (i / columns), m_CellSize.y);
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        float m_MinHeight = -1f, m_PreferredHeight = -1f, m_FlexibleHeight = -1f;

        public float minHeight { get => m_MinHeight; set => Set(ref m_MinHeight, value); }
        public float preferredHeight { get => m_PreferredHeight; set => Set(ref m_PreferredHeight, value); }
        public float flexibleHeight { get => m_FlexibleHeight; set => Set(ref m_FlexibleHeight, value); }

        void Set(ref float field, float value)
        {
            if (field == value) return;
            field = value;
            if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }

        internal override void OnEnableInternal() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        internal override void OnDisableInternal() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { EnvelopeParent = 4 }

        AspectMode m_AspectMode;
        float m_AspectRatio = 1f;
        [NonSerialized] bool m_Updating;

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; UpdateRect(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; UpdateRect(); } }

        internal override void OnEnableInternal() => UpdateRect();
        protected override void OnRectTransformDimensionsChange() => UpdateRect();

        // Envelope: the rect spans its parent and grows on one axis to keep the ratio, covering it.
        void UpdateRect()
        {
            if (!IsActive() || m_Updating || m_AspectMode != AspectMode.EnvelopeParent) return;
            m_Updating = true;
            var rect = (RectTransform)transform;
            Vector2 parent = transform.parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height), sizeDelta = Vector2.zero;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.anchoredPosition = Vector2.zero;
            if (parent.y * m_AspectRatio < parent.x) sizeDelta.y = parent.x / m_AspectRatio - parent.y;
            else sizeDelta.x = parent.y * m_AspectRatio - parent.x;
            rect.sizeDelta = sizeDelta;
            m_Updating = false;
        }
    }

    // Holds its settings: the stand-in's root canvas keeps the screen's size (no scale is applied).
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
