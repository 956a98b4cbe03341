// Stand-in for the engine's Mesh: vertex data and index lists held on the CPU; bounds and normals are computed from them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// Always true in this stub; in Unity it is false for a mesh imported without Read/Write
        /// enabled, whose vertex data cannot be read from scripts.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Only stored here; Unity's default is UInt16, which limits a mesh to 65535 vertices, and
        /// this stub enforces no such limit.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[_colors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = _colors[i];
                return result;
            }
            set
            {
                _colors = new Color[value == null ? 0 : value.Length];
                for (int i = 0; i < _colors.Length; i++) _colors[i] = value[i];
            }
        }

        // All sub-meshes' triangles, one after another; setting it leaves one sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in _subMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                _subMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > Math.Max(0, value)) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
            }
        }

        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        private static T[] Slice<T>(IList<T> source, int start, int length)
        {
            var result = new T[length];
            for (int i = 0; i < length; i++) result[i] = source[start + i];
            return result;
        }

        // Only a hint to the engine's upload; nothing is uploaded here.
        public void MarkDynamic() { }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored because the stub keeps no vertex layout. Unlike every other
        /// array, the bindposes are left as they were.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _boneWeights = new BoneWeight[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default(Bounds);
        }

        public void SetVertices(IList<Vector3> inVertices) => SetVertices(inVertices, 0, inVertices.Count);

        public void SetVertices(IList<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            _vertices = Slice(inVertices, start, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void SetNormals(IList<Vector3> inNormals) => _normals = Slice(inNormals, 0, inNormals.Count);

        public void SetUVs(int channel, IList<Vector2> uvs) => SetUVs(channel, uvs, 0, uvs.Count);

        // Only the first channel is kept.
        public void SetUVs(int channel, IList<Vector2> uvs, int start, int length)
        {
            // Unity keeps channels 0 to 7, readable through uv to uv8 and GetUVs; here any other
            // channel is dropped without an error.
            if (channel == 0) _uv = Slice(uvs, start, length);
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles, 0, triangles.Count, submesh, calculateBounds, baseVertex);

        public void SetTriangles(IList<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            // Indices are not checked against vertexCount and need not come in multiples of three;
            // Unity refuses both cases and logs a "Failed setting triangles" error.
            int[] indices = Slice(triangles, trianglesStart, trianglesLength);
            for (int i = 0; i < indices.Length; i++) indices[i] += baseVertex;
            _subMeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }

        // The box around every vertex.
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the sum of its triangles' area-weighted face normals, normalised.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        // Tangents follow the direction in which the first uv coordinate grows across each triangle.
        public void RecalculateTangents()
        {
            var tan = new Vector3[_vertices.Length];
            var bitan = new Vector3[_vertices.Length];
            if (_uv.Length == _vertices.Length)
                foreach (int[] tris in _subMeshes)
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                        Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 t = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 bt = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                        bitan[a] += bt; bitan[b] += bt; bitan[c] += bt;
                    }
            _tangents = new Vector4[_vertices.Length];
            for (int i = 0; i < _tangents.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.zero;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                _tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }
    }

    public partial struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public enum IndexFormat { UInt16, UInt32 }
}
