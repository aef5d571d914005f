// Stand-in for UnityEngine.JsonUtility: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    // Unity's rule: public or [SerializeField] instance fields (not [NonSerialized]); primitives, strings, enums (as numbers),
    // arrays, List<T>, nested [Serializable] classes and structs (never null after reading: missing ones are created, like Unity).
    public static partial class JsonUtility
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            var tree = new Parser(json).Document();
            if (!(tree is Dictionary<string, object> d)) throw new ArgumentException("JSON must represent an object type.");
            return Bind(d, type, null, 0);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType) && c != typeof(Object) && c != typeof(Component) && c != typeof(Behaviour) && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject); c = c.BaseType) chain.Insert(0, c);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Supported(f.FieldType));
        }
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type Elem(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.IsArray || IsList(t)) { var e = Elem(t); return !(t.IsArray && t.GetArrayRank() != 1) && !e.IsArray && !IsList(e) && Supported(e); }
            return (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly;
        }
        static bool Nested(Type t) => !(t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || IsList(t));

        // ---- reading ------------------------------------------------------------------------------
        static object Bind(object v, Type t, object existing, int depth)
        {
            if (t == typeof(string)) return v == null ? null : v is string s ? s : Convert.ToString(v, Inv);
            if (t == typeof(bool)) return v is bool b ? b : v is double dd ? dd != 0 : false;
            if (t == typeof(char)) return v is string cs && cs.Length > 0 ? cs[0] : v is double cd ? (char)cd : '\0';
            if (t.IsEnum) return Enum.ToObject(t, v is double ed ? Convert.ToInt64(ed) : v is string es ? Convert.ToInt64(Enum.Parse(t, es)) : 0L);
            if (t.IsPrimitive) return v is double d ? Convert.ChangeType(d, t, Inv) : v is string ns && double.TryParse(ns, NumberStyles.Float, Inv, out var pd) ? Convert.ChangeType(pd, t, Inv) : Activator.CreateInstance(t);
            if (t.IsArray || IsList(t))
            {
                var items = (v as List<object> ?? new List<object>()).Select(x => Bind(x, Elem(t), null, depth + 1)).ToList();
                if (t.IsArray) { var a = Array.CreateInstance(Elem(t), items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var l = (IList)Activator.CreateInstance(t); foreach (var x in items) l.Add(x); return l;
            }
            // A MonoBehaviour or ScriptableObject type is simply constructed and filled here.
            // Unity's FromJson refuses such types with an ArgumentException and needs
            // FromJsonOverwrite on an existing instance.
            var o = existing ?? Activator.CreateInstance(t, true);
            if (v is Dictionary<string, object> map) o = Fill(map, o, depth);
            else if (depth < 7) o = Fill(new Dictionary<string, object>(), o, depth);
            return o;
        }
        static object Fill(Dictionary<string, object> map, object o, int depth)
        {
            foreach (var f in Fields(o.GetType()))
            {
                if (map.TryGetValue(f.Name, out var v)) f.SetValue(o, Bind(v, f.FieldType, Nested(f.FieldType) ? f.GetValue(o) : null, depth + 1));
                else if (f.GetValue(o) == null && depth < 7 && !f.FieldType.IsValueType)
                    f.SetValue(o, f.FieldType == typeof(string) ? "" : Bind(null, f.FieldType, null, depth + 1));
            }
            return o;
        }

        sealed class Parser
        {
            readonly string s; int i;
            public Parser(string s) { this.s = s; }
            public object Document() { var v = Value(); Ws(); if (i < s.Length) throw Err("trailing characters"); return v; }
            Exception Err(string what) => new ArgumentException("JSON parse error at " + i + ": " + what);
            void Ws() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            object Value()
            {
                Ws();
                if (i >= s.Length) throw Err("unexpected end");
                char c = s[i];
                if (c == '{')
                {
                    i++; var d = new Dictionary<string, object>();
                    Ws(); if (i < s.Length && s[i] == '}') { i++; return d; }
                    while (true)
                    {
                        Ws(); var k = Str(); Ws();
                        if (i >= s.Length || s[i++] != ':') throw Err("':' expected");
                        d[k] = Value(); Ws();
                        if (i < s.Length && s[i] == ',') { i++; continue; }
                        if (i < s.Length && s[i] == '}') { i++; return d; }
                        throw Err("',' or '}' expected");
                    }
                }
                if (c == '[')
                {
                    i++; var l = new List<object>();
                    Ws(); if (i < s.Length && s[i] == ']') { i++; return l; }
                    while (true)
                    {
                        l.Add(Value()); Ws();
                        if (i < s.Length && s[i] == ',') { i++; continue; }
                        if (i < s.Length && s[i] == ']') { i++; return l; }
                        throw Err("',' or ']' expected");
                    }
                }
                if (c == '"') return Str();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                int st = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                if (st == i) throw Err("value expected");
                return double.Parse(s.Substring(st, i - st), NumberStyles.Float, Inv);
            }
            bool Word(string w) { if (string.CompareOrdinal(s, i, w, 0, w.Length) == 0) { i += w.Length; return true; } return false; }
            string Str()
            {
                if (i >= s.Length || s[i] != '"') throw Err("string expected");
                i++; var sb = new StringBuilder();
                while (i < s.Length && s[i] != '"')
                {
                    char c = s[i++];
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                if (i >= s.Length) throw Err("unterminated string");
                i++;
                return sb.ToString();
            }
        }
    }
}
