// Stand-in for UnityEngine.Transform: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // A real hierarchy of local translation, rotation and scale; world values compose exactly as the TRS matrices do.
    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }

        static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public Transform parent { get => parentRaw; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRaw is object) t = t.parentRaw; return t; } }
        /// <summary>
        /// An index that is out of range throws the list's ArgumentOutOfRangeException in this
        /// stub, unlike Unity, which throws a UnityException about the child being out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => parentRaw is null ? lp : parentRaw.TransformPoint(lp);
            set => lp = parentRaw is null ? value : parentRaw.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRaw is null ? lr : parentRaw.rotation * lr;
            set => lr = parentRaw is null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }
        // Scale along the object's own (world-rotated) axes, read back from the composed matrix.
        public Vector3 lossyScale
        {
            get
            {
                if (parentRaw is null) return ls;
                var r = rotation;
                return new Vector3(Vector3.Dot(r * Vector3.right, TransformVector(Vector3.right)), Vector3.Dot(r * Vector3.up, TransformVector(Vector3.up)), Vector3.Dot(r * Vector3.forward, TransformVector(Vector3.forward)));
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix => parentRaw is null ? Matrix4x4.TRS(lp, lr, ls) : parentRaw.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) { var q = lp + lr * Vector3.Scale(ls, p); return parentRaw is null ? q : parentRaw.TransformPoint(q); }
        public Vector3 InverseTransformPoint(Vector3 p) { var q = parentRaw is null ? p : parentRaw.InverseTransformPoint(p); return Div(Quaternion.Inverse(lr) * (q - lp), ls); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) { var q = lr * Vector3.Scale(ls, v); return parentRaw is null ? q : parentRaw.TransformVector(q); }

        // ---- hierarchy ----------------------------------------------------------------------------
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null;
            if (p == (object)parentRaw) return;
            if (p is object && p.IsChildOf(this)) { StandIn.Log.Write("SetParent: '" + name + "' cannot become a child of its own child '" + p.name + "'"); return; }
            Vector3 wp = default, wsc = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; wsc = lossyScale; }
            parentRaw?.children.Remove(this);
            parentRaw = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                ls = p is null ? wsc : Div(wsc, p.lossyScale);
            }
            Lifecycle.RefreshTree(go);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t is object; t = t.parentRaw) if (t == (object)p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.go._name == part);
                if (t is null) return null;
            }
            return t;
        }
        public int GetSiblingIndex() => parentRaw is null ? GameObject.all.Where(g => !g.destroyed && g.tr.parentRaw is null).ToList().IndexOf(go) : parentRaw.children.IndexOf(this);
        /// <summary>
        /// Enumerates a copy of the child list, so reparenting children inside a foreach reaches
        /// every original child, unlike Unity, whose enumerator reads children by index and can
        /// skip some when the list changes.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
