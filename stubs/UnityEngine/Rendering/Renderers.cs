// Stand-in for UnityEngine's renderers, MeshFilter, Camera, Light and RenderSettings:
// they hold their data; bounds and camera projections use real math; Camera.Render clears its target.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;

        internal virtual Mesh RenderedMesh => null;

        // The mesh bounds in world space; a renderer with no mesh is a point at its position.
        public Bounds bounds
        {
            get
            {
                var mesh = RenderedMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                return Physics.Transform(mesh.bounds, transform.localToWorldMatrix);
            }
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

        // Only set by the parts (Unity's getter would copy the shared materials first).
        public Material[] materials { set => sharedMaterials = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        // What cameras without a target draw into; ReadPixels reads it when RenderTexture.active is null.
        static RenderTexture s_Screen;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        RenderTexture Target => targetTexture ? targetTexture : Screen;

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

        // Nothing is drawn: the target is left cleared to Unity's default background colour.
        public void Render() => Target.Clear(new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f));

        // Screen pixels from the bottom-left; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            RenderTexture target = Target;
            float nx, ny, aspect = (float)target.width / target.height;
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
            return new Vector3((nx + 1f) * 0.5f * target.width, (ny + 1f) * 0.5f * target.height, v.z);
        }
    }

    public sealed class Light : Behaviour { }

    public static class RenderSettings
    {
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }
}
