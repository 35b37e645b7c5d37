/*
 * Rebuilds the vertex positions and triangle indices of meshes and caches them per mesh. Prefetch
 * opens readbacks for many meshes at once; TryGet takes the prefetched request, or starts one and
 * waits on it, then decodes, checks the result against the mesh bounds and caches it. A failure is
 * cached as nulls, so each mesh is read at most once, and only the first failure is logged.
 * Pending requests own their GPU buffers, which are released when the read finishes or fails.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanleVo.MapKit.Loader
{
    // Asset-bundle meshes are not CPU-readable by the time the loader sees them, so the loader
    // rebuilds their triangles by reading the vertex and index buffers back from the GPU.
    internal static class MeshGeometry
    {
        /// <summary>
        /// A (null, null) entry marks a mesh that could not be read.
        /// </summary>
        static readonly Dictionary<Mesh, (Vector3[] vertices, int[] triangles)> Cache =
            new Dictionary<Mesh, (Vector3[], int[])>();

        /// <summary>
        /// Each pending entry owns the two GraphicsBuffers it reads from until Finish or Fail
        /// releases them.
        /// </summary>
        static readonly Dictionary<Mesh, Pending> InFlight = new Dictionary<Mesh, Pending>();

        sealed class Pending
        {
            public GraphicsBuffer VertexBuffer;
            public GraphicsBuffer IndexBuffer;
            public AsyncGPUReadbackRequest Vertices;
            public AsyncGPUReadbackRequest Indices;
        }

        /// <summary>
        /// Only the first unreadable mesh is logged, so a map with many of them does not flood the
        /// log.
        /// </summary>
        static bool _warned;

        // Opens readback requests for every collider mesh at once, so the GPU copies and DMA
        // transfers overlap instead of being driven one mesh at a time.
        public static void Prefetch(IEnumerable<Mesh> meshes)
        {
            foreach (var mesh in meshes)
            {
                // Meshes already cached or already being read are not requested twice.
                if (mesh == null || Cache.ContainsKey(mesh) || InFlight.ContainsKey(mesh))
                {
                    continue;
                }

                try
                {
                    InFlight[mesh] = Start(mesh);
                }
                catch (Exception ex)
                {
                    Fail(mesh, ex);
                }
            }
        }

        public static bool TryGet(Mesh mesh, out Vector3[] vertices, out int[] triangles)
        {
            if (!Cache.TryGetValue(mesh, out var data))
            {
                try
                {
                    // A mesh that was not prefetched is requested now and waited for at once.
                    if (!InFlight.TryGetValue(mesh, out var pending))
                    {
                        pending = Start(mesh);
                    }

                    // The entry is removed before Finish runs, so if Finish throws, Fail won't
                    // release buffers that Finish has already released.
                    InFlight.Remove(mesh);
                    data = Finish(mesh, pending);
                }
                catch (Exception ex)
                {
                    data = Fail(mesh, ex);
                }

                Cache[mesh] = data;
            }

            vertices = data.vertices;
            triangles = data.triangles;
            // The result is true only when decoding succeeded; failed meshes come back as nulls.
            return vertices != null;
        }

        static (Vector3[] vertices, int[] triangles) Fail(Mesh mesh, Exception ex)
        {
            if (InFlight.TryGetValue(mesh, out var pending))
            {
                pending.VertexBuffer?.Dispose();
                pending.IndexBuffer?.Dispose();
                InFlight.Remove(mesh);
            }

            if (!_warned)
            {
                LoaderPlugin.Log.LogWarning($"Can't read mesh '{mesh.name}' back from the GPU: {ex.Message}");
            }

            _warned = true;
            Cache[mesh] = (null, null);
            return (null, null);
        }

        static Pending Start(Mesh mesh)
        {
            var stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            if (stream < 0)
            {
                throw new NotSupportedException("no positions");
            }

            // Only the stream that holds positions is read; other vertex streams are not needed.
            var pending = new Pending { VertexBuffer = mesh.GetVertexBuffer(stream) };
            try
            {
                pending.IndexBuffer = mesh.GetIndexBuffer();
                if (pending.VertexBuffer == null || pending.IndexBuffer == null)
                {
                    throw new InvalidOperationException("no GPU buffer");
                }

                pending.Vertices = AsyncGPUReadback.Request(pending.VertexBuffer);
                pending.Indices = AsyncGPUReadback.Request(pending.IndexBuffer);
                return pending;
            }
            catch
            {
                // Buffers taken so far are released before the error reaches the caller.
                pending.VertexBuffer?.Dispose();
                pending.IndexBuffer?.Dispose();
                throw;
            }
        }

        static (Vector3[] vertices, int[] triangles) Finish(Mesh mesh, Pending pending)
        {
            byte[] vertexData, indexData;
            try
            {
                // Both waits block until the copy is done; the finally releases the buffers
                // whether the readback succeeds or not.
                vertexData = Wait(pending.Vertices);
                indexData = Wait(pending.Indices);
            }
            finally
            {
                pending.VertexBuffer.Dispose();
                pending.IndexBuffer.Dispose();
            }

            var positionStream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            var positionOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
            var format = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
            // Positions sit between the other attributes in the same stream, so each one is found
            // by stride and offset.
            var stride = mesh.GetVertexBufferStride(positionStream);
            var vertexCount = mesh.vertexCount;

            if (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16)
            {
                throw new NotSupportedException($"position format {format}");
            }

            // The last vertex's position must fit in the buffer: with stride 32, 100 vertices,
            // offset 0 and Float32 that takes 32 * 99 + 0 + 12 = 3180 bytes.
            if (vertexData.Length < stride * (vertexCount - 1) + positionOffset +
                (format == VertexAttributeFormat.Float32 ? 12 : 6))
            {
                throw new InvalidOperationException($"vertex buffer of {vertexData.Length} bytes for {vertexCount} vertices");
            }

            var vertices = new Vector3[vertexCount];
            for (var i = 0; i < vertexCount; i++)
            {
                // With stride 32 and offset 12, vertex 2 starts at byte 76.
                var p = i * stride + positionOffset;
                vertices[i] = format == VertexAttributeFormat.Float32
                    ? new Vector3(BitConverter.ToSingle(vertexData, p), BitConverter.ToSingle(vertexData, p + 4), BitConverter.ToSingle(vertexData, p + 8))
                    : new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(vertexData, p)), Mathf.HalfToFloat(BitConverter.ToUInt16(vertexData, p + 2)), Mathf.HalfToFloat(BitConverter.ToUInt16(vertexData, p + 4)));
            }

            if (vertexCount > 0)
            {
                var min = vertices[0];
                var max = vertices[0];
                foreach (var v in vertices)
                {
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }

                var bounds = mesh.bounds;
                // The decoded extents must match the mesh bounds to within 1 cm plus 1% of the
                // bounds' diagonal, which is 1.01 m for a diagonal of 100 m; a misread layout
                // shows up here.
                var tolerance = 0.01f + 0.01f * bounds.size.magnitude;
                if ((min - bounds.min).magnitude > tolerance || (max - bounds.max).magnitude > tolerance)
                {
                    throw new InvalidOperationException($"decoded vertices span {min}..{max}, the mesh bounds are {bounds.min}..{bounds.max}");
                }
            }

            // 32-bit indices take 4 bytes, 16-bit ones take 2.
            var wide = mesh.indexFormat == IndexFormat.UInt32;
            var triangles = new List<int>();
            for (var sub = 0; sub < mesh.subMeshCount; sub++)
            {
                var descriptor = mesh.GetSubMesh(sub);
                // Only triangle submeshes are read; lines and points are skipped.
                if (descriptor.topology != MeshTopology.Triangles)
                {
                    continue;
                }

                for (var i = 0; i < descriptor.indexCount; i++)
                {
                    // With 16-bit indices, indexStart 30 and i = 2, the index sits at byte (30 +
                    // 2) * 2 = 64.
                    var offset = (descriptor.indexStart + i) * (wide ? 4 : 2);
                    if (offset + (wide ? 4 : 2) > indexData.Length)
                    {
                        throw new InvalidOperationException($"index buffer of {indexData.Length} bytes");
                    }

                    // baseVertex moves the submesh's indices into the shared vertex array, and the
                    // result must land inside that array.
                    var index = (wide ? BitConverter.ToInt32(indexData, offset) : BitConverter.ToUInt16(indexData, offset))
                                + descriptor.baseVertex;
                    if (index < 0 || index >= vertexCount)
                    {
                        throw new InvalidOperationException($"index {index} of {vertexCount} vertices");
                    }

                    triangles.Add(index);
                }
            }

            return (vertices, triangles.ToArray());
        }

        static byte[] Wait(AsyncGPUReadbackRequest request)
        {
            request.WaitForCompletion();
            if (request.hasError)
            {
                throw new InvalidOperationException("GPU readback error");
            }

            // GetData gives a native view of the readback, and ToArray copies it into a managed
            // array.
            return request.GetData<byte>().ToArray();
        }
    }
}
