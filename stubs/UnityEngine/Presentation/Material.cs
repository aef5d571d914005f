// Stand-in for UnityEngine Material, MaterialPropertyBlock, Shader: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        public int renderQueue = 2000;
        // Every shader name is known to the stand-in: Find returns one shared Shader per name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found) { if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name }; return s; }
        }
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out var id)) { id = names.Count; names.Add(name); ids[name] = id; } return id; }
        }
        internal static string NameOf(int id) { lock (ids) return id >= 0 && id < names.Count ? names[id] : ""; }
        public bool isSupported => true;
    }

    // Property values by name, shared by Material and MaterialPropertyBlock. Floats and ints are stored as
    // float (as Unity does); colours and vectors as Vector4; textures as Texture.
    [Serializable] internal sealed class PropertySheet
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal PropertySheet Copy() { var p = new PropertySheet(); foreach (var kv in values) p.values[kv.Key] = kv.Value; return p; }
        internal void Set(string n, object v) => values[n] = v;
        internal float F(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        internal Vector4 V(string n, Vector4 dflt = default) => values.TryGetValue(n, out var v) && v is Vector4 x ? x : dflt;
        internal Texture T(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        internal bool Has(string n) => values.ContainsKey(n);
        internal static Vector4 V4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        internal static Color C(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public partial class Material : Object
    {
        internal PropertySheet props = new PropertySheet();
        readonly List<string> keywords = new List<string>();
        Shader m_shader;
        int m_renderQueue = -1;
        public Material(Shader shader) { m_shader = shader; name = ""; }
        public Material(Material source)
        {
            m_shader = source.m_shader; m_renderQueue = source.m_renderQueue; name = source.name;
            props = source.props.Copy(); keywords = new List<string>(source.keywords);
        }
        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); foreach (var k in value ?? new string[0]) EnableKeyword(k); } }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        // The stand-in's shaders declare every property, so the plugin's guarded settings always apply.
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetFloat(string n, float v) => props.Set(n, v);
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => props.F(n);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string n, int v) => props.Set(n, (float)v);
        public void SetInt(int id, int v) => SetInt(Shader.NameOf(id), v);
        public int GetInt(string n) => (int)props.F(n);
        public void SetColor(string n, Color c) => props.Set(n, PropertySheet.V4(c));
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => PropertySheet.C(props.V(n));
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetVector(string n, Vector4 v) => props.Set(n, v);
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string n) => props.V(n);
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetTexture(string n, Texture t) => props.Set(n, t);
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string n) => props.T(n);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        Vector4 ST(string n) => props.V(n + "_ST", new Vector4(1, 1, 0, 0));
        public void SetTextureOffset(string n, Vector2 o) { var st = ST(n); props.Set(n + "_ST", new Vector4(st.x, st.y, o.x, o.y)); }
        public void SetTextureScale(string n, Vector2 s) { var st = ST(n); props.Set(n + "_ST", new Vector4(s.x, s.y, st.z, st.w)); }
        public Vector2 GetTextureOffset(string n) { var st = ST(n); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(string n) { var st = ST(n); return new Vector2(st.x, st.y); }
        public void CopyPropertiesFromMaterial(Material m) { props = m.props.Copy(); keywords.Clear(); keywords.AddRange(m.keywords); }
        public void SetOverrideTag(string tag, string value) => props.Set("tag:" + tag, value);
        public string GetTag(string tag, bool searchFallbacks, string dflt = "") => props.values.TryGetValue("tag:" + tag, out var v) ? (string)v : dflt;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertySheet props = new PropertySheet();
        public bool isEmpty => props.values.Count == 0;
        public void Clear() => props.values.Clear();
        public void SetFloat(string n, float v) => props.Set(n, v);
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => props.F(n);
        public void SetInt(string n, int v) => props.Set(n, (float)v);
        public void SetColor(string n, Color c) => props.Set(n, PropertySheet.V4(c));
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => PropertySheet.C(props.V(n));
        public void SetVector(string n, Vector4 v) => props.Set(n, v);
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string n) => props.V(n);
        public void SetTexture(string n, Texture t) => props.Set(n, t);
        public Texture GetTexture(string n) => props.T(n);
        public bool HasProperty(string n) => props.Has(n);
    }
}
