// Stand-in for UnityEngine Material, MaterialPropertyBlock, Shader: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>
        /// Every shader in this stub reports queue 2000 unless this public field is written,
        /// whereas Unity's Shader.renderQueue is read-only and comes from the shader's own tags; a
        /// Material left at its default queue of -1 passes this value on.
        /// </summary>
        public int renderQueue = 2000;
        // Every shader name is known to the stand-in: Find returns one shared Shader per name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found) { if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name }; return s; }
        }
    }

    // Property values by name, shared by Material and MaterialPropertyBlock. Floats and ints are stored as
    // float (as Unity does); colours and vectors as Vector4; textures as Texture.
    [Serializable] internal sealed class PropertySheet
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal PropertySheet Copy() { var p = new PropertySheet(); foreach (var kv in values) p.values[kv.Key] = kv.Value; return p; }
        internal void Set(string n, object v) => values[n] = v;
        internal Vector4 V(string n, Vector4 dflt = default) => values.TryGetValue(n, out var v) && v is Vector4 x ? x : dflt;
        internal Texture T(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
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
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        // The stand-in's shaders declare every property, so the plugin's guarded settings always apply.
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);
        public void SetFloat(string n, float v) => props.Set(n, v);
        public void SetInt(string n, int v) => props.Set(n, (float)v);
        public void SetColor(string n, Color c) => props.Set(n, PropertySheet.V4(c));
        public Color GetColor(string n) => PropertySheet.C(props.V(n));
        public void SetTexture(string n, Texture t) => props.Set(n, t);
        public Texture GetTexture(string n) => props.T(n);
        Vector4 ST(string n) => props.V(n + "_ST", new Vector4(1, 1, 0, 0));
        public void SetTextureOffset(string n, Vector2 o) { var st = ST(n); props.Set(n + "_ST", new Vector4(st.x, st.y, o.x, o.y)); }
        public Vector2 GetTextureOffset(string n) { var st = ST(n); return new Vector2(st.z, st.w); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertySheet props = new PropertySheet();
        public void SetColor(string n, Color c) => props.Set(n, PropertySheet.V4(c));
        public void SetVector(string n, Vector4 v) => props.Set(n, v);
    }
}
