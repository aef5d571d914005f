// Stand-in for UnityEngine Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer, TrailRenderer, Camera: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Linq;
using StandIn;
using UnityEngine.Rendering;
namespace UnityEngine
{
    // Draws nothing; keeps what is set and answers bounds from the transform.
    public partial class Renderer : Component
    {
        bool m_enabled = true;
        Material[] m_materials = new Material[0];
        MaterialPropertyBlock m_block; // replaced, never changed in place
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// Unlike Unity, where isVisible means some camera sees the renderer, this only checks that
        /// it is enabled, active and not forced off; no camera culling is done.
        /// </summary>
        public bool isVisible => m_enabled && gameObject.activeInHierarchy && !forceRenderingOff;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = m_materials.Length > 1 ? Replace0(value) : new[] { value }; }
        Material[] Replace0(Material m) { var a = (Material[])m_materials.Clone(); a[0] = m; return a; }
        public void SetPropertyBlock(MaterialPropertyBlock b) { m_block = b == null ? null : new MaterialPropertyBlock { props = b.props.Copy() }; }
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.props = m_block != null ? m_block.props.Copy() : new PropertySheet(); }
        // World bounds: the local box of what is drawn, through the transform. Renderers without a mesh
        // give an empty box at their position.
        public Bounds bounds => LocalBox(out var frame) is Bounds b ? World(b, frame) : new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// ParticleSystemRenderer and TrailRenderer keep this default, so their bounds are an empty
        /// box at the transform's position, while Unity's cover the live particles or trail.
        /// </summary>
        internal virtual Bounds? LocalBox(out Transform frame) { frame = transform; return null; }
        internal static Bounds World(Bounds b, Transform t)
        {
            Vector3 c = b.center, e = b.extents; Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
                if (i == 0) min = max = p; else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * .5f, max - min);
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBox(out Transform frame)
        {
            frame = transform; var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Mesh m_mesh;
        Transform[] m_bones = new Transform[0];
        Bounds m_localBounds; bool m_hasLocalBounds;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        // Until set, the mesh's own bounds.
        public Bounds localBounds { get => m_hasLocalBounds || m_mesh == null ? m_localBounds : m_mesh.bounds; set { m_localBounds = value; m_hasLocalBounds = true; } }
        internal override Bounds? LocalBox(out Transform frame)
        {
            frame = rootBone != null ? rootBone : transform;
            return m_hasLocalBounds || m_mesh != null ? localBounds : (Bounds?)null;
        }
        // Snapshots the current pose: each vertex moved by its bones (bone * bindpose), in this renderer's space.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            if (m_mesh == null) { mesh.Clear(); return; }
            var vs = m_mesh.vertices; var ns = m_mesh.normals; var bw = m_mesh.boneWeights; var bp = m_mesh.bindposes;
            bool skin = bw.Length == vs.Length && bp.Length > 0 && m_bones.Length > 0;
            if (skin)
            {
                var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var mats = new Matrix4x4[bp.Length];
                for (int i = 0; i < bp.Length; i++) mats[i] = i < m_bones.Length && m_bones[i] != null ? toLocal * m_bones[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
                Matrix4x4 M(int i) => i >= 0 && i < mats.Length ? mats[i] : Matrix4x4.identity;
                for (int i = 0; i < vs.Length; i++)
                {
                    var w = bw[i]; Vector3 v = vs[i], p = Vector3.zero, n = Vector3.zero; bool hasN = i < ns.Length;
                    void Add(int bi, float wt) { if (wt == 0) return; var m = M(bi); p += m.MultiplyPoint3x4(v) * wt; if (hasN) n += m.MultiplyVector(ns[i]) * wt; }
                    Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                    vs[i] = p; if (hasN) ns[i] = n.normalized;
                }
            }
            mesh.Clear(); mesh.vertices = vs; mesh.normals = ns; mesh.uv = m_mesh.uv; mesh.colors = m_mesh.colors;
            mesh.subMeshCount = m_mesh.subMeshCount;
            for (int s = 0; s < m_mesh.subMeshCount; s++) mesh.SetTriangles(m_mesh.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set { var a = m_positions; Array.Resize(ref a, Math.Max(0, value)); m_positions = a; } }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int i, Vector3 p) { if (i < 0 || i >= m_positions.Length) throw new IndexOutOfRangeException(); var a = (Vector3[])m_positions.Clone(); a[i] = p; m_positions = a; }
        internal override Bounds? LocalBox(out Transform frame)
        {
            frame = transform; if (m_positions.Length == 0) return null;
            var pts = useWorldSpace ? m_positions.Select(transform.InverseTransformPoint).ToArray() : m_positions;
            Vector3 min = pts[0], max = pts[0]; foreach (var p in pts) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            return new Bounds((min + max) * .5f, max - min);
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = .1f;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public partial class Camera : Behaviour
    {
        // The first enabled live camera tagged MainCamera, else null.
        public static Camera main => World.Live<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}
