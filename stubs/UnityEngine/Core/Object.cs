// Stand-in for UnityEngine.Object: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// This stub has only the one-type constructor, unlike Unity, which also has constructors
        /// for two and three types that fill m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public partial class TrackedReference
    {
        internal bool released;
        public static implicit operator bool(TrackedReference r) => r is object && !r.released;
    }

    public partial class Object
    {
        static int nextId;
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal string _name = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c && c.go is object ? c.go._name : _name;
            set { if (this is Component c && c.go is object) c.go._name = value; else _name = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => (object)this == null ? "null" : name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // ---- destruction -------------------------------------------------------------------------
        static readonly List<(Object obj, float due)> pending = new List<(Object, float)>();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            pending.Add((obj, t > 0 ? Time.time + t : float.NegativeInfinity));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.go;
            // For a child object this stub marks its root as kept, unlike Unity, which applies
            // DontDestroyOnLoad only to root GameObjects and warns when given a child.
            if (g is object) g.transform.root.gameObject.dontDestroy = true;
        }

        // Called by the frame loop at the end of each frame.
        internal static void ProcessDestroys()
        {
            if (pending.Count == 0) return;
            float now = Time.time;
            var due = pending.Where(p => p.due <= now).ToList();
            pending.RemoveAll(p => p.due <= now);
            foreach (var p in due) DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Dead(obj)) return;
            switch (obj)
            {
                case GameObject g: Lifecycle.DestroyGameObject(g); break;
                case Transform t: DestroyNow(t.go); break; // Unity refuses this; destroying the object is the closest harmless reading
                case Component c: Lifecycle.DestroyComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }

        // ---- finding ------------------------------------------------------------------------------
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type)
        {
            if (type == typeof(GameObject)) return GameObject.all.Where(g => g.live).ToArray();
            return GameObject.all.Where(g => g.live).SelectMany(g => g.components).Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        }

        // ---- instantiation ------------------------------------------------------------------------
        public static T Instantiate<T>(T original) where T : Object => (T)Place(original, null, null, null, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Place(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Place(original, parent, position, rotation, true);

        // Deep clone (Instantiate with asPrefab false; R2API PrefabAPI.InstantiateClone with true).
        internal static T Clone<T>(T original, bool asPrefab) where T : Object => (T)Cloner.Clone(original, asPrefab, null, null, null, true);

        static Object Place(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloner.Clone(original, false, parent, pos, rot, worldStays);
        }
    }
}
