// Stand-in for UnityEngine Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer, TrailRenderer, Camera, Light: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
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
        // Materials this renderer made by reading .material(s); a copy of the renderer makes its own again.
        [NonSerialized] List<Material> m_owned;
        MaterialPropertyBlock m_block; // replaced, never changed in place
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isVisible => m_enabled && gameObject.activeInHierarchy && !forceRenderingOff;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Transform probeAnchor { get; set; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = m_materials.Length > 1 ? Replace0(value) : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        Material[] Replace0(Material m) { var a = (Material[])m_materials.Clone(); a[0] = m; return a; }
        // Reading .material gives this renderer its own copy of the shared material (once), as Unity does.
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < m_materials.Length; i++) Own(i); return (Material[])m_materials.Clone(); } set => sharedMaterials = value; }
        Material Own(int i)
        {
            if (i >= m_materials.Length || m_materials[i] == null) return null;
            if (m_owned == null) m_owned = new List<Material>();
            if (m_owned.Contains(m_materials[i])) return m_materials[i];
            var src = m_materials[i]; var m = new Material(src) { name = src.name + " (Instance)" };
            var a = (Material[])m_materials.Clone(); a[i] = m; m_materials = a; m_owned.Add(m); return m;
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) { m_block = b == null ? null : new MaterialPropertyBlock { props = b.props.Copy() }; }
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => SetPropertyBlock(b);
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.props = m_block != null ? m_block.props.Copy() : new PropertySheet(); }
        public void GetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => GetPropertyBlock(b);
        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;
        // World bounds: the local box of what is drawn, through the transform. Renderers without a mesh
        // give an empty box at their position.
        public Bounds bounds => LocalBox(out var frame) is Bounds b ? World(b, frame) : new Bounds(transform.position, Vector3.zero);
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
        [NonSerialized] bool m_owned;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_owned = false; } }
        // Reading .mesh gives this filter its own copy of the shared mesh (once).
        public Mesh mesh
        {
            get { if (m_mesh != null && !m_owned) { var c = new Mesh(); c.CopyFrom(m_mesh); c.name = m_mesh.name + " Instance"; m_mesh = c; m_owned = true; } return m_mesh; }
            set { m_mesh = value; m_owned = true; }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Bounds? LocalBox(out Transform frame)
        {
            frame = transform; var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public partial class SkinnedMeshRenderer : Renderer
    {
        Mesh m_mesh;
        Transform[] m_bones = new Transform[0];
        Bounds m_localBounds; bool m_hasLocalBounds;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public SkinQuality quality { get; set; }
        // Until set, the mesh's own bounds.
        public Bounds localBounds { get => m_hasLocalBounds || m_mesh == null ? m_localBounds : m_mesh.bounds; set { m_localBounds = value; m_hasLocalBounds = true; } }
        internal override Bounds? LocalBox(out Transform frame)
        {
            frame = rootBone != null ? rootBone : transform;
            return m_hasLocalBounds || m_mesh != null ? localBounds : (Bounds?)null;
        }
        public float GetBlendShapeWeight(int i) => 0f;
        public void SetBlendShapeWeight(int i, float w) { }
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

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public partial class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set { var a = m_positions; Array.Resize(ref a, Math.Max(0, value)); m_positions = a; } }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int i, Vector3 p) { if (i < 0 || i >= m_positions.Length) throw new IndexOutOfRangeException(); var a = (Vector3[])m_positions.Clone(); a[i] = p; m_positions = a; }
        public Vector3 GetPosition(int i) => m_positions[i];
        public void SetPositions(Vector3[] p) { var a = (Vector3[])m_positions.Clone(); Array.Copy(p, a, Math.Min(p.Length, a.Length)); m_positions = a; }
        public int GetPositions(Vector3[] into) { int n = Math.Min(into.Length, m_positions.Length); Array.Copy(m_positions, into, n); return n; }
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
        public Gradient colorGradient { get; set; }
        public float minVertexDistance { get; set; } = .1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        // No trail points are simulated.
        public int positionCount => 0;
        public void Clear() { }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int pixelWidth => targetTexture ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture ? targetTexture.height : 1080;
        // The first enabled live camera tagged MainCamera, else null.
        public static Camera main => World.Live<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => World.Live<Camera>().Where(c => c.enabled).ToArray();
        // Nothing is drawn by the stand-in.
        public void Render() { }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }
}
