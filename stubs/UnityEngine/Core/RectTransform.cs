// Stand-in for UnityEngine's RectTransform: anchors, pivot, sizes and the rect computed from the parent's.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        [NonSerialized] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        [NonSerialized] Vector2 m_Pivot = new Vector2(0.5f, 0.5f), m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f);
        [NonSerialized] Rect m_LastRect;

        RectTransform() { m_LastRect = rect; }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; RectMaybeChanged(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; RectMaybeChanged(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; RectMaybeChanged(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; RectMaybeChanged(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                RectMaybeChanged();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                RectMaybeChanged();
            }
        }

        // A RectTransform without a RectTransform parent spans the screen.
        Rect ParentRect => m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                // Without a RectTransform parent, the size here is always the screen's, and
                // sizeDelta and the anchors are ignored. In Unity, a root RectTransform that no
                // Canvas drives takes sizeDelta as its size.
                Vector2 size = m_Parent is RectTransform p
                    ? Vector2.Scale(p.rect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta
                    : new Vector2(Screen.width, Screen.height);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Where anchoredPosition is measured from, in the parent's local space.
        Vector2 AnchorReference
        {
            get
            {
                if (m_Parent is not RectTransform) return Vector2.zero;
                Rect p = ParentRect;
                Vector2 min = p.min + Vector2.Scale(p.size, m_AnchorMin), max = p.min + Vector2.Scale(p.size, m_AnchorMax);
                return min + Vector2.Scale(max - min, m_Pivot);
            }
        }

        internal override Vector3 LocalPos
        {
            get
            {
                Vector2 xy = AnchorReference + m_AnchoredPosition;
                return new Vector3(xy.x, xy.y, m_LocalPosition.z);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorReference;
                m_LocalPosition.z = value.z;
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // Sends OnRectTransformDimensionsChange to this object and descendants whose rect changed.
        internal void RectMaybeChanged()
        {
            Rect r = rect;
            if (r != m_LastRect)
            {
                m_LastRect = r;
                if (m_GameObject is not null && m_GameObject.activeInHierarchy)
                    Messages.Send(m_GameObject, "OnRectTransformDimensionsChange", null, true);
            }
            foreach (var child in m_Children.ToArray())
                if (child is RectTransform crt) crt.RectMaybeChanged();
        }

        internal override void CopyPose(Transform source)
        {
            base.CopyPose(source);
            if (source is not RectTransform s) return;
            m_AnchorMin = s.m_AnchorMin;
            m_AnchorMax = s.m_AnchorMax;
            m_Pivot = s.m_Pivot;
            m_AnchoredPosition = s.m_AnchoredPosition;
            m_SizeDelta = s.m_SizeDelta;
            m_LastRect = rect;
        }
    }
}
