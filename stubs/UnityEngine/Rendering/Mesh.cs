// Stand-in for UnityEngine's Mesh: vertex/index data held on the CPU, with the GPU-side views
// (vertex/index GraphicsBuffers, submesh descriptors, attribute layout) built from the same data.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = Array.Empty<Vector3>();
        internal Vector3[] m_Normals = Array.Empty<Vector3>();
        internal Vector2[] m_UV = Array.Empty<Vector2>();
        // Index lists per submesh (all triangle topology).
        [NonSerialized] internal List<int[]> m_SubMeshes = new() { Array.Empty<int>() };
        internal IndexFormat m_IndexFormat;
        internal Bounds m_Bounds;
        // False for meshes loaded from a bundle without Read/Write (stand-in: the bundle's "readable").
        internal bool m_Readable = true;

        public Mesh() { }

        internal override void CopyFrom(Object source, Dictionary<Object, Object> map)
        {
            base.CopyFrom(source, map);
            m_SubMeshes = ((Mesh)source).m_SubMeshes.ConvertAll(s => (int[])s.Clone());
        }

        bool CanRead(string what)
        {
            if (m_Readable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set => m_IndexFormat = value;
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
            }
        }

        public Vector3[] vertices
        {
            get => CanRead("vertices") ? (Vector3[])m_Vertices.Clone() : Array.Empty<Vector3>();
            set => AssignVertices(value);
        }

        public Vector3[] normals
        {
            get => CanRead("normals") ? (Vector3[])m_Normals.Clone() : Array.Empty<Vector3>();
            set => AssignNormals(value);
        }

        public Vector2[] uv
        {
            get => CanRead("uv") ? (Vector2[])m_UV.Clone() : Array.Empty<Vector2>();
            set => AssignUVs(0, value);
        }

        // All submeshes' indices in order; setting makes one submesh.
        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles")) return Array.Empty<int>();
                var all = new List<int>();
                foreach (var s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => AssignVertices(inVertices.ToArray());
        void AssignVertices(Vector3[] v)
        {
            m_Vertices = (Vector3[])(v ?? Array.Empty<Vector3>()).Clone();
            // Other attributes keep their data, resized to the new vertex count.
            if (m_Normals.Length > 0) Array.Resize(ref m_Normals, m_Vertices.Length);
            if (m_UV.Length > 0) Array.Resize(ref m_UV, m_Vertices.Length);
        }

        public void SetNormals(List<Vector3> inNormals) => AssignNormals(inNormals.ToArray());
        void AssignNormals(Vector3[] n)
        {
            n ??= Array.Empty<Vector3>();
            if (n.Length != 0 && n.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh.normals is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            m_Normals = (Vector3[])n.Clone();
        }

        public void SetUVs(int channel, List<Vector2> uvs) => AssignUVs(channel, uvs.ToArray());
        void AssignUVs(int channel, Vector2[] uvs)
        {
            uvs ??= Array.Empty<Vector2>();
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "The stand-in keeps UV channel 0 only.");
            if (uvs.Length != 0 && uvs.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            m_UV = (Vector2[])uvs.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            triangles ??= Array.Empty<int>();
            if (triangles.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + triangles.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            if (m_IndexFormat == IndexFormat.UInt16 && m_Vertices.Length > 65536)
            {
                Debug.LogError("Failed setting triangles. The number of vertices exceeds the 16-bit index format; set indexFormat to UInt32.");
                return;
            }
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return Array.Empty<int>();
            }
            return CanRead("triangles") ? (int[])m_SubMeshes[submesh].Clone() : Array.Empty<int>();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex (Unity's clockwise front faces).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var s in m_SubMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = m_Vertices[s[i]], b = m_Vertices[s[i + 1]], c = m_Vertices[s[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[s[i]] += f;
                    n[s[i + 1]] += f;
                    n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // --- GPU-side views: one interleaved stream 0 of Position, Normal, TexCoord0 (Float32). ---

        int AttributeOffset(VertexAttribute attr) => attr switch
        {
            VertexAttribute.Position => m_Vertices.Length > 0 ? 0 : -1,
            VertexAttribute.Normal => m_Normals.Length > 0 ? 12 : -1,
            VertexAttribute.TexCoord0 => m_UV.Length > 0 ? 12 + (m_Normals.Length > 0 ? 12 : 0) : -1,
            _ => -1
        };

        public int GetVertexAttributeStream(VertexAttribute attr) => AttributeOffset(attr) < 0 ? -1 : 0;
        public int GetVertexAttributeOffset(VertexAttribute attr) => AttributeOffset(attr);
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) =>
            stream != 0 || m_Vertices.Length == 0 ? 0 : 12 + (m_Normals.Length > 0 ? 12 : 0) + (m_UV.Length > 0 ? 8 : 0);

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index > 0) throw new ArgumentOutOfRangeException(nameof(index), $"Mesh '{name}' has 1 vertex buffer stream.");
            if (m_Vertices.Length == 0) return null;
            int stride = GetVertexBufferStride(0);
            var data = new byte[stride * m_Vertices.Length];
            for (int i = 0; i < m_Vertices.Length; i++)
            {
                int p = i * stride;
                Put(data, ref p, m_Vertices[i].x, m_Vertices[i].y, m_Vertices[i].z);
                if (m_Normals.Length > 0) Put(data, ref p, m_Normals[i].x, m_Normals[i].y, m_Normals[i].z);
                if (m_UV.Length > 0) Put(data, ref p, m_UV[i].x, m_UV[i].y);
            }
            return new GraphicsBuffer(data);
        }

        static void Put(byte[] data, ref int p, params float[] values)
        {
            foreach (float f in values)
            {
                BitConverter.TryWriteBytes(new Span<byte>(data, p, 4), f);
                p += 4;
            }
        }

        // Every submesh's indices back to back, 16 or 32 bits each as indexFormat says.
        public GraphicsBuffer GetIndexBuffer()
        {
            int size = m_IndexFormat == IndexFormat.UInt32 ? 4 : 2, count = 0;
            foreach (var s in m_SubMeshes) count += s.Length;
            if (count == 0) return null;
            var data = new byte[count * size];
            int p = 0;
            foreach (var s in m_SubMeshes)
                foreach (int i in s)
                {
                    if (size == 4) BitConverter.TryWriteBytes(new Span<byte>(data, p, 4), i);
                    else BitConverter.TryWriteBytes(new Span<byte>(data, p, 2), (ushort)i);
                    p += size;
                }
            return new GraphicsBuffer(data);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"Specified submesh ({index}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({m_SubMeshes.Count}).");
            int start = 0;
            for (int s = 0; s < index; s++) start += m_SubMeshes[s].Length;
            return new SubMeshDescriptor { indexStart = start, indexCount = m_SubMeshes[index].Length, topology = MeshTopology.Triangles, baseVertex = 0 };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
    }

    // A GPU buffer holding a snapshot of the mesh data it was taken from.
    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] m_Data;

        internal GraphicsBuffer(byte[] data) { m_Data = data; }

        public void Dispose() => m_Data = null;
    }

    // The copy is taken when the request is made; it is done one frame later or on WaitForCompletion.
    public struct AsyncGPUReadbackRequest
    {
        sealed class State
        {
            public byte[] data;
            public int frame;
            public bool forced;
        }

        State m_State;

        internal AsyncGPUReadbackRequest(byte[] data) { m_State = new State { data = data, frame = Time.frameCount }; }

        public bool done => m_State != null && (m_State.forced || Time.frameCount > m_State.frame);
        public bool hasError => m_State == null || m_State.data == null;
        public void WaitForCompletion()
        {
            if (m_State != null) m_State.forced = true;
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!done) throw new InvalidOperationException("Cannot access the data as it is not available");
            if (hasError) throw new InvalidOperationException("Cannot access the data as the readback failed");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_State.data).ToArray(), Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            return new AsyncGPUReadbackRequest(src.m_Data == null ? null : (byte[])src.m_Data.Clone());
        }
    }
}
