// Stand-in for Unity's object cloning (Instantiate): not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // Field rule: types in the stand-in assembly copy every instance field except [NonSerialized] and delegates;
    // other (plugin) types follow Unity's rule (public or [SerializeField], of a serializable type).
    // References to objects inside the cloned hierarchy are re-pointed; arrays/List<T> (and dictionaries) are copied
    // element-wise; [Serializable] plain classes are deep-copied; other references are shared.
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
        static readonly Assembly standIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> plainStruct = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, bool asPrefab, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays)
        {
            var map = new Dictionary<object, object>(new RefEq());
            if (!(original is GameObject) && !(original is Component))
            {
                var o = (Object)Create(original.GetType());
                map[original] = o;
                CopyFields(original, o, map);
                o._name = original._name + "(Clone)";
                return o;
            }
            var src = original as GameObject ?? ((Component)original).go;
            var pairs = new List<(Component from, Component to)>();
            var tree = new List<GameObject>();
            GameObject Build(GameObject s)
            {
                var d = new GameObject(s._name, true) { layer = s.layer, tag = s.tag };
                d.SetActiveRaw(s.activeSelf);
                tree.Add(d);
                map[s] = d; map[s.tr] = d.tr;
                d.tr.lp = s.tr.lp; d.tr.lr = s.tr.lr; d.tr.ls = s.tr.ls;
                foreach (var c in s.components)
                {
                    if (c is Transform || c.destroyed) continue;
                    var n = d.AddRaw(c.GetType());
                    map[c] = n; pairs.Add((c, n));
                }
                foreach (var ch in s.tr.children)
                {
                    if (ch.go.destroyed) continue;
                    var dc = Build(ch.go);
                    dc.tr.parentRaw = d.tr; d.tr.children.Add(dc.tr);
                }
                return d;
            }
            var root = Build(src);
            root._name = src._name + "(Clone)";
            root.SetPrefabRaw(asPrefab);
            var rt = root.tr;
            if (parent) { rt.parentRaw = parent; parent.children.Add(rt); }
            if (pos.HasValue) { rt.rotation = rot ?? Quaternion.identity; rt.position = pos.Value; }
            else if (worldStays) { rt.rotation = src.tr.rotation; rt.position = src.tr.position; }
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            foreach (var g in tree) { g.suspended = false; g.live = false; }
            Lifecycle.RefreshTree(root);
            return (Object)map[original];
        }

        static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(t); }
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Transform) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Copied(f)) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }
        static bool Copied(FieldInfo f)
        {
            if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (f.DeclaringType.Assembly == standIn) return true;
            if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) return false;
            return UnitySerializable(f.FieldType);
        }
        static bool IsSerializableClass(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && !t.IsPrimitive && t != typeof(string);
        static bool UnitySerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && UnitySerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var e = t.GetGenericArguments()[0]; return !e.IsArray && UnitySerializable(e); }
            if (t.IsValueType && t.Assembly == standIn) return true;
            if (t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition) return false;
            return (t.IsClass || t.IsValueType) && (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        }
        static bool PlainStruct(Type t)
        {
            if (plainStruct.TryGetValue(t, out var p)) return p;
            plainStruct[t] = true; // recursion guard
            p = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || (f.FieldType.IsValueType && PlainStruct(f.FieldType)));
            return plainStruct[t] = p;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map));
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            // A null field stays null in the copy, even when it is a field of a plugin
            // [Serializable] class type. Unity's Instantiate instead gives such a field a new
            // default instance, because its serializer cannot store null for plain classes.
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (t.IsValueType)
            {
                if (PlainStruct(t)) return v;
                var box = Create(t);
                CopyFields(v, box, map);
                return box;
            }
            // The map keeps shared references shared. Two fields that point to one [Serializable]
            // plain object, list or array end up pointing to one copy. Unity's serializer stores
            // such objects by value, so after Instantiate in Unity each field holds its own
            // separate copy.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var e = t.GetElementType();
                if (e.IsPrimitive || e.IsEnum || e == typeof(string) || (e.IsValueType && PlainStruct(e))) return map[v] = a.Clone();
                var n = (Array)a.Clone(); map[v] = n;
                if (a.Rank == 1) for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t); map[v] = l;
                foreach (var x in (IList)v) l.Add(Copy(x, map));
                return l;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var d = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v)); map[v] = d;
                foreach (DictionaryEntry x in (IDictionary)v) d[Copy(x.Key, map)] = Copy(x.Value, map);
                return d;
            }
            if (IsSerializableClass(t) && t.Assembly != typeof(object).Assembly)
            {
                var c = Create(t); map[v] = c;
                CopyFields(v, c, map);
                return c;
            }
            return v;
        }
    }
}
