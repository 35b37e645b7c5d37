// Stand-in for UnityEngine's Mesh: vertex/index data held on the CPU, with the GPU-side views
// (vertex/index GraphicsBuffers, submesh descriptors, position layout) built from the same data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only triangle topology is declared here; Unity's MeshTopology also has Quads, Lines,
    /// LineStrip and Points.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = Array.Empty<Vector3>();
        // Held only: nothing here reads normals or UVs back.
        internal Vector3[] m_Normals = Array.Empty<Vector3>();
        internal Vector2[] m_UV = Array.Empty<Vector2>();
        // Index lists per submesh (all triangle topology).
        [NonSerialized] internal List<int[]> m_SubMeshes = new() { Array.Empty<int>() };
        internal IndexFormat m_IndexFormat;
        internal Bounds m_Bounds;
        // False for meshes loaded from a bundle (no Read/Write).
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
        public Bounds bounds => m_Bounds;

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

        public Vector3[] vertices => CanRead("vertices") ? (Vector3[])m_Vertices.Clone() : Array.Empty<Vector3>();

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        /// <summary>
        /// The channel argument is ignored here and every call replaces the one UV set, unlike
        /// Unity, where each channel from 0 to 7 holds its own UVs.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => m_UV = uvs.ToArray();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Count % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + triangles.Count + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            if (m_IndexFormat == IndexFormat.UInt16 && m_Vertices.Length > 65536)
            {
                Debug.LogError("Failed setting triangles. The number of vertices exceeds the 16-bit index format; set indexFormat to UInt32.");
                return;
            }
            m_SubMeshes[submesh] = triangles.ToArray();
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
            m_Bounds = m_Vertices.Length == 0 ? default : new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) m_Bounds.Encapsulate(v);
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

        // --- GPU-side views: one vertex stream 0 of Float32 positions, 12 bytes each. ---

        public int GetVertexAttributeStream(VertexAttribute attr) => m_Vertices.Length > 0 ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => m_Vertices.Length > 0 ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => stream != 0 || m_Vertices.Length == 0 ? 0 : 12;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index), $"Mesh '{name}' has 1 vertex buffer stream.");
            return m_Vertices.Length == 0 ? null : new GraphicsBuffer(MemoryMarshal.AsBytes(m_Vertices.AsSpan()).ToArray());
        }

        // Every submesh's indices back to back, 16 or 32 bits each as indexFormat says.
        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = m_SubMeshes.SelectMany(s => s).ToArray();
            if (all.Length == 0) return null;
            return new GraphicsBuffer(m_IndexFormat == IndexFormat.UInt32 ? MemoryMarshal.AsBytes(all.AsSpan()).ToArray()
                : MemoryMarshal.AsBytes(Array.ConvertAll(all, i => (ushort)i).AsSpan()).ToArray());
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

    /// <summary>
    /// Only Position is declared here, unlike Unity, whose VertexAttribute also lists Normal,
    /// Tangent, Color, the TexCoord channels and the blend attributes.
    /// </summary>
    public enum VertexAttribute
    {
        Position = 0
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1
    }

    /// <summary>
    /// Unity's SubMeshDescriptor also carries bounds, firstVertex and vertexCount, which this
    /// struct lacks.
    /// </summary>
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

    // The copy is taken when the request is made, so it is done from the start.
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data) { m_Data = data; }

        public bool hasError => m_Data == null;
        /// <summary>
        /// The body is empty because the bytes were already copied when the request was made;
        /// Unity's version blocks until the GPU readback finishes.
        /// </summary>
        public void WaitForCompletion() { }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data as the readback failed");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_Data).ToArray(), Allocator.None);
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
