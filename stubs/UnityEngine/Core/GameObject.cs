// Stand-in for UnityEngine.GameObject: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        bool m_Active = true, m_Prefab;
        internal bool live, dying, suspended, dontDestroy;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool suspend)
        {
            _name = name ?? ""; suspended = suspend;
            tr = new Transform { go = this };
            components.Add(tr);
            all.Add(this);
            live = ComputeLive();
        }

        public Transform transform => tr;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !destroyed && (tr.parent is null || tr.parent.go.activeInHierarchy);

        // Prefabs (R2API InstantiateClone with registerNetwork, vanilla prefabs built by the stand-in) are not live:
        // no lifecycle messages, not in World.Live; everything below a prefab root is likewise not live.
        internal bool isPrefab { get => m_Prefab; set { if (m_Prefab == value) return; m_Prefab = value; Lifecycle.RefreshTree(this); } }

        internal bool ComputeLive() => m_Active && !m_Prefab && !destroyed && !dying && !suspended && (tr.parent is null || tr.parent.go.live);

        public void SetActive(bool value)
        {
            if (destroyed || m_Active == value) return;
            m_Active = value;
            Lifecycle.RefreshTree(this);
        }
        internal void SetActiveRaw(bool value) => m_Active = value;
        internal void SetPrefabRaw(bool value) => m_Prefab = value;

        // ---- components ---------------------------------------------------------------------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            // [RequireComponent] adds what the type needs first, whether or not the object is active (as Unity does).
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && !need.IsAbstract && GetComponent(need) == null) AddComponent(need);
            var c = AddRaw(type);
            Lifecycle.Refresh(c);
            return c;
        }
        internal Component AddRaw(Type type)
        {
            if (type == typeof(Transform)) return tr;
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("AddComponent: " + type + " is not a concrete Component");
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        IEnumerable<GameObject> Down(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in tr.children.ToArray()) foreach (var g in ch.go.Down(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Up(bool includeInactive)
        {
            for (var t = tr; t is object; t = t.parent) if (includeInactive || t.go.activeInHierarchy) yield return t.go;
        }
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Down(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Down(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Up(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }

        // ---- primitives ---------------------------------------------------------------------------
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var mesh = Primitives.Mesh(type);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }
    }

    // Unity's built-in primitive meshes: same shapes and sizes (unit cube, 0.5 radius sphere, 1x1 quad in XY, 10x10 plane in XZ,
    // capsule and cylinder 2 tall and 0.5 in radius). Each primitive shares one mesh, as Unity's built-ins do.
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material material;
        internal static Material DefaultMaterial => material ? material : (material = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        internal static Mesh Mesh(PrimitiveType t)
        {
            if (meshes.TryGetValue(t, out var m) && m) return m;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            void Quad(Vector3 c, Vector3 u, Vector3 r, Vector3 normal)
            {
                int b = v.Count;
                v.Add(c - r - u); v.Add(c + r - u); v.Add(c - r + u); v.Add(c + r + u);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1));
                for (int i = 0; i < 4; i++) n.Add(normal);
                tri.AddRange(new[] { b, b + 2, b + 1, b + 2, b + 3, b + 1 });
            }
            void Lathe(int rings, int seg, Func<float, Vector2> profile)
            {
                for (int i = 0; i <= rings; i++)
                {
                    var p = profile((float)i / rings); // (radius, y)
                    for (int j = 0; j <= seg; j++)
                    {
                        float a = 2 * Mathf.PI * j / seg;
                        var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        v.Add(new Vector3(d.x * p.x, p.y, d.z * p.x)); uv.Add(new Vector2((float)j / seg, (float)i / rings));
                        n.Add(new Vector3(d.x * p.x, p.y, d.z * p.x).normalized);
                        if (i < rings && j < seg) { int a0 = i * (seg + 1) + j, a1 = a0 + seg + 1; tri.AddRange(new[] { a0, a1, a0 + 1, a0 + 1, a1, a1 + 1 }); }
                    }
                }
            }
            switch (t)
            {
                case PrimitiveType.Quad: Quad(Vector3.zero, new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0, 0), Vector3.back); break;
                case PrimitiveType.Plane: Quad(Vector3.zero, new Vector3(0, 0, 5), new Vector3(5, 0, 0), Vector3.up); break;
                case PrimitiveType.Cube:
                    foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var u = Mathf.Abs(d.y) > 0 ? Vector3.forward : Vector3.up;
                        Quad(d * 0.5f, u * 0.5f, Vector3.Cross(u, d) * 0.5f, d);
                    }
                    break;
                // The sphere (12 rings of 24 segments) and the capsule below (14 by 24) are
                // coarser than Unity's built-in meshes. Their sizes match, but their vertex and
                // triangle counts differ.
                case PrimitiveType.Sphere: Lathe(12, 24, f => new Vector2(0.5f * Mathf.Sin(Mathf.PI * f), -0.5f * Mathf.Cos(Mathf.PI * f))); break;
                case PrimitiveType.Cylinder:
                    // The cylinder's caps are square 1x1 quads, not discs as in Unity, so their
                    // corners stick out past the round side. Its side normals also tilt up or
                    // down, since Lathe normalizes the vertex position, whose y is -1 or 1;
                    // Unity's side normals point straight out.
                    Lathe(1, 24, f => new Vector2(0.5f, -1f + 2f * f));
                    Quad(Vector3.up, new Vector3(0, 0, 0.5f), new Vector3(0.5f, 0, 0), Vector3.up);
                    Quad(Vector3.down, new Vector3(0, 0, 0.5f), new Vector3(-0.5f, 0, 0), Vector3.down);
                    break;
                // Lathe builds these normals from the vertex position around the origin, not
                // around each hemisphere's centre. At the upper equator, for example, position
                // (0.5, 0.5) gives a normal tilted 45 degrees, while Unity's capsule has a
                // horizontal normal there.
                case PrimitiveType.Capsule:
                    Lathe(14, 24, f => f < 0.5f
                        ? new Vector2(0.5f * Mathf.Sin(Mathf.PI * f), -0.5f - 0.5f * Mathf.Cos(Mathf.PI * f))
                        : new Vector2(0.5f * Mathf.Sin(Mathf.PI * f), 0.5f - 0.5f * Mathf.Cos(Mathf.PI * f)));
                    break;
            }
            m = new Mesh { name = t.ToString() };
            m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = tri.ToArray();
            m.RecalculateBounds();
            return meshes[t] = m;
        }
    }
}
