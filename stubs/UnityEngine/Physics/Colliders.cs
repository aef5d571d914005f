// Stand-in for UnityEngine colliders: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal override bool EnabledSelf => m_Enabled;
        public bool isTrigger { get; set; }
        // World-space axis-aligned box around the shape (transform position, rotation and lossyScale applied).
        public Bounds bounds => GetShape(out var s) ? s.Bounds() : new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => GetShape(out var s) ? s.Closest(position) : position;
        /// <summary>
        /// The shape is built whatever enabled holds and whether or not the object is active, so
        /// bounds here still gives the shape's box for a disabled collider, where Unity's bounds is
        /// an empty box.
        /// </summary>
        internal virtual bool GetShape(out Physics.Shape s) { s = default; return false; }
        internal static float Abs(float v) => Math.Abs(v);
        internal static Vector3 AbsScale(Transform t) { var s = t.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        internal override bool GetShape(out Physics.Shape s)
        {
            var t = transform; var k = AbsScale(t);
            s = Physics.Shape.Box(t.TransformPoint(center), t.rotation, new Vector3(Abs(size.x) * k.x, Abs(size.y) * k.y, Abs(size.z) * k.z) * 0.5f);
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool GetShape(out Physics.Shape s)
        {
            var t = transform; var k = AbsScale(t); var c = t.TransformPoint(center);
            s = Physics.Shape.Capsule(c, c, Abs(radius) * Math.Max(k.x, Math.Max(k.y, k.z)));
            return true;
        }
    }

    // direction: 0 = X, 1 = Y, 2 = Z (local axis). Height includes the end caps.
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override bool GetShape(out Physics.Shape s)
        {
            var t = transform; var k = AbsScale(t);
            float sa = direction == 0 ? k.x : direction == 2 ? k.z : k.y;
            float sr = direction == 0 ? Math.Max(k.y, k.z) : direction == 2 ? Math.Max(k.x, k.y) : Math.Max(k.x, k.z);
            float rw = Abs(radius) * sr, half = Math.Max(Abs(height) * sa * 0.5f, rw) - rw;
            var axis = t.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            var c = t.TransformPoint(center);
            s = Physics.Shape.Capsule(c - axis * half, c + axis * half, rw);
            return true;
        }
    }

    // Treated as the oriented box of its mesh's bounds (convex or not).
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override bool GetShape(out Physics.Shape s)
        {
            s = default;
            if (sharedMesh == null) return false;
            var t = transform; var k = AbsScale(t); var b = sharedMesh.bounds;
            s = Physics.Shape.Box(t.TransformPoint(b.center), t.rotation, new Vector3(b.extents.x * k.x, b.extents.y * k.y, b.extents.z * k.z));
            return true;
        }
    }
}
