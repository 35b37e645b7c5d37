// Stand-in for UnityEngine's GameObject.CreatePrimitive: Unity's primitive shapes (real meshes with
// normals and UVs, shared between calls) with a MeshFilter, a MeshRenderer and the matching collider.
using System;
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
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (s_PrimitiveMeshes.TryGetValue(type, out var cached) && cached) return cached;
            var b = new ShapeBuilder();
            const float r = 0.5f;
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 up = n.y != 0f ? Vector3.forward : Vector3.up;
                        b.Face(n * r, Vector3.Cross(up, -n), up, 1);
                    }
                    break;
                case PrimitiveType.Plane: b.Face(Vector3.zero, new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 10f), 10); break;
                case PrimitiveType.Quad: b.Face(Vector3.zero, Vector3.right, Vector3.up, 1); break;
                case PrimitiveType.Cylinder:
                    // Flat caps: rings repeated at the rims so caps and side keep their own normals.
                    b.Lathe(new[] { (0f, -1f, 0f, -1f), (r, -1f, 0f, -1f), (r, -1f, 1f, 0f), (r, 1f, 1f, 0f), (r, 1f, 0f, 1f), (0f, 1f, 0f, 1f) });
                    break;
                default:
                    // Sphere of radius 0.5; the capsule is the same sphere split at the equator, halves 1 apart.
                    var rings = new List<(float, float, float, float)>();
                    bool capsule = type == PrimitiveType.Capsule;
                    for (int i = 0; i <= 16; i++)
                    {
                        float a = (i / 16f - 0.5f) * Mathf.PI, c = Mathf.Cos(a), s = Mathf.Sin(a);
                        float shift = capsule ? (i < 8 ? -0.5f : i > 8 ? 0.5f : 0f) : 0f;
                        if (capsule && i == 8)
                        {
                            rings.Add((r, -0.5f, 1f, 0f));
                            rings.Add((r, 0.5f, 1f, 0f));
                        }
                        else rings.Add((r * c, r * s + shift, c, s));
                    }
                    b.Lathe(rings);
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(b.vertices);
            mesh.SetNormals(b.normals);
            mesh.SetUVs(0, b.uvs);
            mesh.SetTriangles(b.triangles, 0);
            return s_PrimitiveMeshes[type] = mesh;
        }

        sealed class ShapeBuilder
        {
            public readonly List<Vector3> vertices = new(), normals = new();
            public readonly List<Vector2> uvs = new();
            public readonly List<int> triangles = new();

            // Bottom-left, top-left, top-right / bottom-left, top-right, bottom-right: clockwise as
            // seen from the side the normal points to (Unity's front faces).
            void Quad(int bl, int tl, int tr, int br) => triangles.AddRange(new[] { bl, tl, tr, bl, tr, br });

            // A grid of n x n cells centred at center, spanning right and up; it faces cross(up, right).
            public void Face(Vector3 center, Vector3 right, Vector3 up, int n)
            {
                int start = vertices.Count;
                Vector3 normal = Vector3.Cross(up, right).normalized;
                for (int j = 0; j <= n; j++)
                    for (int i = 0; i <= n; i++)
                    {
                        vertices.Add(center + right * ((float)i / n - 0.5f) + up * ((float)j / n - 0.5f));
                        normals.Add(normal);
                        uvs.Add(new Vector2((float)i / n, (float)j / n));
                    }
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                    {
                        int bl = start + j * (n + 1) + i;
                        Quad(bl, bl + n + 1, bl + n + 2, bl + 1);
                    }
            }

            // Turns a profile of rings (radius, height, normal's radial and vertical parts), bottom
            // to top, around the Y axis in 24 segments.
            public void Lathe(IList<(float r, float y, float nr, float ny)> rings)
            {
                const int seg = 24;
                int start = vertices.Count;
                for (int i = 0; i < rings.Count; i++)
                    for (int j = 0; j <= seg; j++)
                    {
                        float a = j * 2f * Mathf.PI / seg, c = Mathf.Cos(a), s = Mathf.Sin(a);
                        var (r, y, nr, ny) = rings[i];
                        vertices.Add(new Vector3(r * c, y, r * s));
                        normals.Add(new Vector3(nr * c, ny, nr * s).normalized);
                        uvs.Add(new Vector2((float)j / seg, (float)i / (rings.Count - 1)));
                    }
                for (int i = 0; i + 1 < rings.Count; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        int bl = start + i * (seg + 1) + j;
                        Quad(bl, bl + seg + 1, bl + seg + 2, bl + 1);
                    }
            }
        }
    }
}
