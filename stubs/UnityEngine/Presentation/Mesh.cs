// Stand-in for UnityEngine Mesh, BoneWeight: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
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

    // Arrays are never changed in place: every setter stores a fresh copy and every getter hands one out
    // (as Unity does), so a field-by-field copy of a Mesh is an independent mesh.
    public sealed partial class Mesh : Object
    {
        /// <summary>
        /// Indices are not checked against the vertex count here, so a triangle may point past the
        /// last vertex, while Unity refuses such indices with an error and keeps the old triangles.
        /// </summary>
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector2[][] m_uvs = new Vector2[8][];
        Color[] m_colors = new Color[0];
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        int[][] m_submeshes = { new int[0] };
        Bounds m_bounds;
        public Mesh() { name = ""; }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => Copy(m_vertices); set => m_vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_normals); set => m_normals = Copy(value); }
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        Vector2[] GetUV(int ch) => Copy(m_uvs[ch]);
        void SetUV(int ch, Vector2[] v) { var u = (Vector2[][])m_uvs.Clone(); u[ch] = Copy(v); m_uvs = u; }
        public Color[] colors { get => Copy(m_colors); set => m_colors = Copy(value); }
        public Color32[] colors32 { get => m_colors.Select(Texture2D.To32).ToArray(); set => m_colors = (value ?? new Color32[0]).Select(Texture2D.From32).ToArray(); }
        public BoneWeight[] boneWeights { get => Copy(m_boneWeights); set => m_boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(m_bindposes); set => m_bindposes = Copy(value); }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public int subMeshCount
        {
            get => m_submeshes.Length;
            set { var s = new int[Math.Max(0, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < m_submeshes.Length ? m_submeshes[i] : new int[0]; m_submeshes = s; }
        }
        public int[] triangles
        {
            get => m_submeshes.SelectMany(s => s).ToArray();
            set { m_submeshes = new[] { Copy(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => Copy(m_submeshes[submesh]);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds)
        {
            // A submesh index at or past subMeshCount grows the mesh here to submesh + 1
            // submeshes, while Unity reports an out-of-bounds submesh error and changes nothing.
            if (submesh >= m_submeshes.Length) subMeshCount = submesh + 1;
            var s = (int[][])m_submeshes.Clone(); s[submesh] = Copy(t); m_submeshes = s;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh, true);
        public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.ToArray());
        public void SetColors(List<Color32> c) => m_colors = c.Select(Texture2D.From32).ToArray();
        public void MarkDynamic() { }
        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, and bindposes survive the clear because only the other
        /// arrays are reset.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uvs = new Vector2[8][];
            m_colors = new Color[0]; m_boneWeights = new BoneWeight[0]; m_submeshes = new[] { new int[0] }; m_bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var sub in m_submeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    var f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
    }
}
