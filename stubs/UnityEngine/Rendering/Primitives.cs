// Stand-in for UnityEngine's GameObject.CreatePrimitive: the shapes the parts make (Cube, Sphere, Capsule,
// Cylinder; meshes of Unity's sizes, shared between calls) with a MeshFilter, a MeshRenderer and the
// matching collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new();
        static Material s_DefaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            if (!s_DefaultMaterial) s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                // A Plane or Quad, if asked for, would land here and get the sphere mesh with a
                // CapsuleCollider, whereas Unity gives those types flat meshes and a MeshCollider.
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (s_PrimitiveMeshes.TryGetValue(type, out var cached) && cached) return cached;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Bottom-left, top-left, top-right / bottom-left, top-right, bottom-right: clockwise as seen
            // from outside (Unity's front faces).
            void Quad(int bl, int tl, int tr, int br) => triangles.AddRange(new[] { bl, tl, tr, bl, tr, br });
            const float r = 0.5f;
            var rings = new List<(float r, float y)>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 up = (n.y != 0f ? Vector3.forward : Vector3.up) * r, right = Vector3.Cross(up, -n), c = n * r;
                        Quad(vertices.Count, vertices.Count + 1, vertices.Count + 2, vertices.Count + 3);
                        vertices.AddRange(new[] { c - right - up, c - right + up, c + right + up, c + right - up });
                    }
                    break;
                case PrimitiveType.Cylinder:
                    rings.AddRange(new[] { (0f, -1f), (r, -1f), (r, 1f), (0f, 1f) });
                    break;
                default:
                    // Sphere of radius 0.5; the capsule is the same sphere split at the equator, halves 1 apart.
                    bool capsule = type == PrimitiveType.Capsule;
                    for (int i = 0; i <= 16; i++)
                    {
                        float a = (i / 16f - 0.5f) * Mathf.PI, shift = capsule ? (i < 8 ? -0.5f : 0.5f) : 0f;
                        if (capsule && i == 8) rings.AddRange(new[] { (r, -0.5f), (r, 0.5f) });
                        else rings.Add((r * Mathf.Cos(a), r * Mathf.Sin(a) + shift));
                    }
                    break;
            }
            // Rings (radius, height), bottom to top, turned around the Y axis in 24 segments.
            const int seg = 24;
            for (int i = 0; i < rings.Count; i++)
            {
                for (int j = 0; j <= seg; j++)
                {
                    float a = j * 2f * Mathf.PI / seg;
                    vertices.Add(new Vector3(rings[i].r * Mathf.Cos(a), rings[i].y, rings[i].r * Mathf.Sin(a)));
                }
                for (int j = 0; i > 0 && j < seg; j++)
                {
                    int bl = (i - 1) * (seg + 1) + j;
                    Quad(bl, bl + seg + 1, bl + seg + 2, bl + 1);
                }
            }
            var mesh = new Mesh { name = type.ToString() };
            // Only positions and triangle indices are set, so these meshes have no normals or UVs,
            // unlike Unity's primitive meshes, which carry both.
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            return s_PrimitiveMeshes[type] = mesh;
        }
    }
}
