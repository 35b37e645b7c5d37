// Stand-in for uGUI's graphics: Graphic, Image, RawImage, their meshes (VertexHelper, UIVertex, BaseMeshEffect), RectMask2D and GraphicRaycaster.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();

        public int currentVertCount => m_Verts.Count;
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;
        internal void AddVert(Vector3 position, Color32 color) => m_Verts.Add(new UIVertex { position = position, color = color });
    }

    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        [NonSerialized] bool m_VertsDirty = true;

        protected Graphic() { UIUpdate.RequireRect(); }

        public Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        // The nearest active and enabled canvas above (this object included).
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>())
                        if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        internal override void OnEnableInternal() => SetVerticesDirty();
        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        public void SetVerticesDirty()
        {
            m_VertsDirty = true;
            if (IsActive()) UIUpdate.Mesh(this);
        }

        // A quad over the rect in the graphic's colour (sprites, slicing and tiling are not drawn).
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            foreach (var p in new[] { r.min, new Vector2(r.xMin, r.yMax), r.max, new Vector2(r.xMax, r.yMin) }) vh.AddVert(p, m_Color);
        }

        // Regenerates the mesh: OnPopulateMesh, then every enabled BaseMeshEffect on the
        // GameObject. Nothing renders it, so it is not kept.
        internal void Rebuild()
        {
            if (!m_VertsDirty) return;
            m_VertsDirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var m in GetComponents<BaseMeshEffect>()) if (m.enabled) m.ModifyMesh(vh);
        }

        // Whether a world point falls on this graphic and no enabled RectMask2D above clips it away.
        internal bool Hit(Vector3 world)
        {
            if (!rectTransform.rect.Contains(rectTransform.InverseTransformPoint(world))) return false;
            foreach (var m in GetComponentsInParent<RectMask2D>()) if (m.isActiveAndEnabled && !m.Contains(world)) return false;
            return true;
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Image : Graphic
    {
        public enum Type { Sliced = 1, Tiled = 2 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; }
    }

    public class RectMask2D : UIBehaviour
    {
        internal bool Contains(Vector3 world) => ((RectTransform)transform).rect.Contains(transform.InverseTransformPoint(world));
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class GraphicRaycaster : UIBehaviour
    {
        // The topmost raycast target of this canvas under a screen point (the root canvas spans the
        // screen) and its depth in drawing order, or null.
        internal GameObject Raycast(Vector2 screenPosition, out int depth)
        {
            var canvas = GetComponent<Canvas>();
            GameObject top = null;
            int count = 0, found = 0;
            if (canvas && canvas.isActiveAndEnabled)
            {
                Transform root = canvas.transform;
                while (root.parent is RectTransform p) root = p;
                var rect = (RectTransform)root;
                Vector3 world = rect.TransformPoint((Vector3)(screenPosition + rect.rect.min));
                Visit(canvas.transform);

                void Visit(Transform t)
                {
                    if (!t.gameObject.activeInHierarchy) return;
                    foreach (var g in t.GetComponents<Graphic>())
                    {
                        count++;
                        if (g.raycastTarget && g.IsActive() && g.canvas == canvas && g.Hit(world)) (top, found) = (g.gameObject, count);
                    }
                    foreach (Transform child in t) Visit(child);
                }
            }
            depth = found;
            return top;
        }
    }
}
