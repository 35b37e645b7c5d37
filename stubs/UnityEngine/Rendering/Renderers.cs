// Stand-in for UnityEngine's renderers, MeshFilter, Camera, Light, RenderSettings and ParticleSystem:
// they hold their data; bounds and camera projections use real math; Camera.Render clears its target.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        // Materials this renderer instantiated through material(s); Unity does not copy them again.
        [NonSerialized] HashSet<Material> m_Owned;
        bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public uint renderingLayerMask { get; set; } = 1;

        internal virtual Mesh RenderedMesh => null;

        // The mesh bounds in world space; a renderer with no mesh is a point at its position.
        public Bounds bounds
        {
            get
            {
                var mesh = RenderedMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                return WorldBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds WorldBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)),
                az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            return new Bounds(c, 2f * new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z)));
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // Reading material(s) gives this renderer its own copies of shared materials, as Unity does.
        public Material material
        {
            get => m_Materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Own(i);
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        Material Own(int i)
        {
            var m = m_Materials[i];
            if (!m) return m;
            m_Owned ??= new HashSet<Material>();
            if (m_Owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Owned.Add(copy);
            return m_Materials[i] = copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        [NonSerialized] Mesh m_Instance;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        // Reading mesh gives this filter its own copy of the shared mesh (or a new one), as Unity does.
        public Mesh mesh
        {
            get
            {
                if (!m_Mesh) return m_Mesh = m_Instance = new Mesh();
                if (ReferenceEquals(m_Mesh, m_Instance)) return m_Mesh;
                var copy = Instantiate(m_Mesh);
                copy.name = m_Mesh.name + " Instance";
                return m_Mesh = m_Instance = copy;
            }
            set => m_Mesh = value;
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public sealed class Camera : Behaviour
    {
        // What cameras without a target draw into; ReadPixels reads it when RenderTexture.active is null.
        static RenderTexture s_Screen;
        float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect { get => m_Aspect ?? (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in LiveObjects<Camera>())
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        internal static RenderTexture Screen
        {
            get
            {
                if (!s_Screen || s_Screen.width != UnityEngine.Screen.width || s_Screen.height != UnityEngine.Screen.height)
                    s_Screen = new RenderTexture(UnityEngine.Screen.width, UnityEngine.Screen.height, 24) { hideFlags = HideFlags.HideAndDontSave };
                return s_Screen;
            }
        }

        // Nothing is drawn: the target is left cleared to the background colour (Skybox clears
        // like SolidColor here), or untouched for Depth / Nothing.
        public void Render()
        {
            var target = targetTexture ? targetTexture : Screen;
            if (clearFlags == CameraClearFlags.Skybox || clearFlags == CameraClearFlags.SolidColor) target.Clear(backgroundColor);
        }

        // Screen pixels from the bottom-left; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float nx, ny;
            if (orthographic)
            {
                nx = v.x / (orthographicSize * aspect);
                ny = v.y / orthographicSize;
            }
            else
            {
                float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                nx = v.x / (v.z * t * aspect);
                ny = v.y / (v.z * t);
            }
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, v.z);
        }
    }

    public sealed class Light : Behaviour { }

    public static class RenderSettings
    {
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    // Only its type is looked at by the parts.
    public sealed class ParticleSystem : Component { }
}
