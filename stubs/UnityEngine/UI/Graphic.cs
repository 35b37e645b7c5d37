// Stand-in for uGUI's graphics: Graphic, MaskableGraphic, Image, RawImage, meshes (VertexHelper, UIVertex, BaseMeshEffect), masks and GraphicRaycaster.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255)
        };
    }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Verts.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Verts.Clear();
            m_Indices.Clear();
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;
        public void AddVert(UIVertex v) => m_Verts.Add(v);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            m_Verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = m_Verts.Count;
            for (int i = 0; i < 4; i++) m_Verts.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        // One vertex per index: the triangle list.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices) stream.Add(m_Verts[i]);
        }

        public void Dispose() => Clear();
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    // Masks and clipping rects that limit where their children can be hit.
    internal interface IRaycastClip
    {
        bool Clips(Vector3 worldPoint);
    }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] protected Material m_Material;
        [NonSerialized] bool m_VertsDirty = true;
        static Material s_DefaultUI;
        [NonSerialized] Color m_FadeColor = Color.white;
        [NonSerialized] UIVertex[] m_Mesh = Array.Empty<UIVertex>();

        protected Graphic() { UIUpdate.RequireRect(); }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        // Unity's default UI material (shader "UI/Default") when none is set.
        public virtual Material defaultMaterial =>
            s_DefaultUI ? s_DefaultUI : s_DefaultUI = new Material(Shader.Find("UI/Default") ?? Shader.Register("UI/Default", "_MainTex", "_Color")) { name = "Default UI Material" };

        public virtual Material material
        {
            get => m_Material ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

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

        internal override void OnEnableInternal() => SetAllDirty();
        internal override void OnDisableInternal() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        public virtual void SetVerticesDirty()
        {
            m_VertsDirty = true;
            if (IsActive()) UIUpdate.Mesh(this);
        }

        public virtual void SetMaterialDirty() { }

        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        // The canvas renderer's colour: Selectable transitions tint it without touching color.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            m_FadeColor = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, m_FadeColor.a);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => m_FadeColor.a = alpha;

        // A plain quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            AddGrid(vh, new[] { r.xMin, r.xMax }, new[] { r.yMin, r.yMax }, color, r, new Rect(0f, 0f, 1f, 1f), true);
        }

        // Quads over the cells of a grid of x and y edges; uvs map rect onto uvRect.
        internal static void AddGrid(VertexHelper vh, float[] xs, float[] ys, Color32 c, Rect rect, Rect uvRect, bool center)
        {
            for (int j = 0; j + 1 < ys.Length; j++)
                for (int i = 0; i + 1 < xs.Length; i++)
                {
                    if (!center && i > 0 && j > 0 && i + 2 < xs.Length && j + 2 < ys.Length) continue;
                    int start = vh.currentVertCount;
                    foreach (var (x, y) in new[] { (xs[i], ys[j]), (xs[i], ys[j + 1]), (xs[i + 1], ys[j + 1]), (xs[i + 1], ys[j]) })
                    {
                        float u = rect.width != 0f ? (x - rect.xMin) / rect.width : 0f, v = rect.height != 0f ? (y - rect.yMin) / rect.height : 0f;
                        vh.AddVert(new Vector3(x, y, 0f), c, new Vector4(uvRect.xMin + u * uvRect.width, uvRect.yMin + v * uvRect.height, 0f, 0f));
                    }
                    vh.AddTriangle(start, start + 1, start + 2);
                    vh.AddTriangle(start + 2, start + 3, start);
                }
        }

        // Regenerates the mesh: OnPopulateMesh, then every enabled IMeshModifier on the GameObject.
        internal void Rebuild()
        {
            if (!m_VertsDirty) return;
            m_VertsDirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var m in GetComponents<IMeshModifier>())
                if (m is not Behaviour b || b.enabled) m.ModifyMesh(vh);
            var stream = new List<UIVertex>();
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                UIVertex v = default;
                vh.PopulateUIVertex(ref v, i);
                stream.Add(v);
            }
            m_Mesh = stream.ToArray();
        }

        // --- Stand-in only (not Unity API): what the canvas renderer would draw. ---

        // The vertices of the current mesh (rebuilt first if dirty), in the graphic's local space.
        public IReadOnlyList<UIVertex> builtMesh
        {
            get
            {
                Rebuild();
                return m_Mesh;
            }
        }

        // The tint Selectable transitions and CrossFade* gave the canvas renderer.
        public Color rendererColor => m_FadeColor;

        // Whether a world point (on a screen-space canvas, screen pixels) falls on this graphic
        // and no mask, clipping rect or non-blocking CanvasGroup above it rules it out.
        internal bool Hit(Vector3 world)
        {
            if (!rectTransform.rect.Contains(rectTransform.InverseTransformPoint(world))) return false;
            for (var t = transform; t; t = t.parent)
                foreach (var c in t.GetComponents<Component>())
                    if (c is IRaycastClip clip && (c is not Behaviour b || b.isActiveAndEnabled) && clip.Clips(world)) return false;
            return CanvasGroup.Allows(transform, g => g.blocksRaycasts);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set
            {
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            AddGrid(vh, new[] { r.xMin, r.xMax }, new[] { r.yMin, r.yMax }, color, r, m_UVRect, true);
        }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect, m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f, m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { m_FillCenter = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { m_FillMethod = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }

        // Sprite pixels per canvas unit (the canvas's reference pixels per unit is 100 by default).
        public float pixelsPerUnit => (m_Sprite ? m_Sprite.pixelsPerUnit : 100f) / (canvas ? canvas.referencePixelsPerUnit : 100f);
        float MultipliedPixelsPerUnit => pixelsPerUnit * m_PixelsPerUnitMultiplier;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => PreferredSize(0);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => PreferredSize(1);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        // The sprite's size in canvas units; sliced and tiled images need only their borders.
        float PreferredSize(int axis)
        {
            if (!m_Sprite) return 0f;
            Vector4 b = m_Sprite.border;
            float pixels = m_Type == Type.Sliced || m_Type == Type.Tiled ? (axis == 0 ? b.x + b.z : b.y + b.w) : m_Sprite.rect.size[axis];
            return pixels / pixelsPerUnit;
        }

        public virtual void SetNativeSize()
        {
            if (!m_Sprite) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = m_Sprite.rect.size / pixelsPerUnit;
            SetAllDirty();
        }

        // Simple: one quad (aspect kept if asked); Sliced: the nine cells of the sprite's borders;
        // Tiled: a quad per tile of the sprite's centre (size / pixels per unit x multiplier);
        // Filled: horizontal/vertical fills shrink the quad (radial ones keep it whole). UVs are
        // spread linearly over the sprite's rect.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (!m_Sprite)
            {
                base.OnPopulateMesh(vh);
                return;
            }
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            Texture2D tex = m_Sprite.texture;
            Rect sr = m_Sprite.rect;
            Rect uv = tex ? new Rect(sr.x / tex.width, sr.y / tex.height, sr.width / tex.width, sr.height / tex.height) : new Rect(0f, 0f, 1f, 1f);
            Vector4 border = m_Sprite.border / MultipliedPixelsPerUnit;
            bool hasBorder = border.sqrMagnitude > 0f;
            switch (m_Type)
            {
                case Type.Sliced when hasBorder:
                    float sx = Mathf.Min(1f, r.width / Mathf.Max(0.0001f, border.x + border.z)), sy = Mathf.Min(1f, r.height / Mathf.Max(0.0001f, border.y + border.w));
                    AddGrid(vh, new[] { r.xMin, r.xMin + border.x * sx, r.xMax - border.z * sx, r.xMax },
                        new[] { r.yMin, r.yMin + border.y * sy, r.yMax - border.w * sy, r.yMax }, color, r, uv, m_FillCenter);
                    break;
                case Type.Tiled:
                    Vector2 tile = (sr.size - new Vector2(m_Sprite.border.x + m_Sprite.border.z, m_Sprite.border.y + m_Sprite.border.w)) / MultipliedPixelsPerUnit;
                    AddGrid(vh, Edges(r.xMin, r.xMax, border.x, border.z, tile.x), Edges(r.yMin, r.yMax, border.y, border.w, tile.y), color, r, uv, true);
                    break;
                case Type.Filled:
                    if (m_FillAmount <= 0f) break;
                    if (m_FillMethod == FillMethod.Horizontal) r.width *= m_FillAmount;
                    else if (m_FillMethod == FillMethod.Vertical) r.height *= m_FillAmount;
                    AddGrid(vh, new[] { r.xMin, r.xMax }, new[] { r.yMin, r.yMax }, color, r, uv, true);
                    break;
                default:
                    if (m_PreserveAspect && sr.height > 0f && r.height > 0f)
                    {
                        float spriteRatio = sr.width / sr.height, rectRatio = r.width / r.height;
                        Vector2 pivot = rectTransform.pivot;
                        if (spriteRatio > rectRatio)
                        {
                            float h = r.width / spriteRatio;
                            r.y += (r.height - h) * pivot.y;
                            r.height = h;
                        }
                        else
                        {
                            float w = r.height * spriteRatio;
                            r.x += (r.width - w) * pivot.x;
                            r.width = w;
                        }
                    }
                    AddGrid(vh, new[] { r.xMin, r.xMax }, new[] { r.yMin, r.yMax }, color, r, uv, true);
                    break;
            }
        }

        // Cell edges along one axis: the borders, then whole tiles (the last one cut) between them.
        static float[] Edges(float min, float max, float borderMin, float borderMax, float tile)
        {
            var edges = new List<float> { min };
            float from = min + borderMin, to = max - borderMax;
            if (borderMin > 0f) edges.Add(from);
            if (tile > 0f)
                for (float x = from + tile; x < to - 0.001f && edges.Count < 512; x += tile) edges.Add(x);
            if (borderMax > 0f && to > from) edges.Add(to);
            edges.Add(max);
            return edges.ToArray();
        }
    }

    public class RectMask2D : UIBehaviour, IRaycastClip
    {
        [SerializeField] Vector4 m_Padding;

        public RectMask2D() { UIUpdate.RequireRect(); }

        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public RectTransform rectTransform => transform as RectTransform;

        // The rect in canvas (root) space that children are clipped to.
        public Rect canvasRect
        {
            get
            {
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                return Rect.MinMaxRect(corners[0].x + m_Padding.x, corners[0].y + m_Padding.y, corners[2].x - m_Padding.z, corners[2].y - m_Padding.w);
            }
        }

        bool IRaycastClip.Clips(Vector3 worldPoint)
        {
            Vector3 local = rectTransform.InverseTransformPoint(worldPoint);
            Rect r = rectTransform.rect;
            return local.x < r.xMin + m_Padding.x || local.x > r.xMax - m_Padding.z || local.y < r.yMin + m_Padding.y || local.y > r.yMax - m_Padding.w;
        }
    }

    public class Mask : UIBehaviour, IRaycastClip
    {
        [SerializeField] bool m_ShowMaskGraphic = true;

        public Mask() { UIUpdate.RequireRect(); }

        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() => IsActive() && graphic != null;

        bool IRaycastClip.Clips(Vector3 worldPoint) =>
            MaskEnabled() && !rectTransform.rect.Contains(rectTransform.InverseTransformPoint(worldPoint));
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        [NonSerialized] Graphic m_Graphic;

        protected Graphic graphic => m_Graphic ? m_Graphic : m_Graphic = GetComponent<Graphic>();

        internal override void OnEnableInternal() { if (graphic) graphic.SetVerticesDirty(); }
        internal override void OnDisableInternal() { if (graphic) graphic.SetVerticesDirty(); }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        [SerializeField] bool m_IgnoreReversedGraphics = true;

        public GraphicRaycaster() { UIUpdate.Require(typeof(Canvas)); }

        public bool ignoreReversedGraphics { get => m_IgnoreReversedGraphics; set => m_IgnoreReversedGraphics = value; }

        // Screen-space hit test: the screen point is placed on the root canvas (which spans the
        // screen) and tested against every raycast target of this canvas, in drawing order.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (!canvas || !canvas.isActiveAndEnabled) return;
            Transform top = canvas.transform;
            while (top.parent is RectTransform p) top = p;
            var root = (RectTransform)top;
            Vector3 world = root.TransformPoint((Vector3)(eventData.position + root.rect.min));
            int depth = 0;
            Visit(canvas.transform);

            void Visit(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                foreach (var g in t.GetComponents<Graphic>())
                {
                    depth++;
                    if (!g.raycastTarget || !g.IsActive() || g.canvas != canvas || !g.Hit(world)) continue;
                    resultAppendList.Add(new RaycastResult
                    {
                        gameObject = g.gameObject, module = this, depth = depth, sortingOrder = canvas.EffectiveOrder,
                        index = resultAppendList.Count, screenPosition = eventData.position, worldPosition = world,
                        worldNormal = -g.transform.forward
                    });
                }
                foreach (Transform child in t) Visit(child);
            }
        }
    }
}
