// Stand-in for UnityEngine physics geometry: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;

namespace UnityEngine
{
    public static partial class Physics
    {
        // A collider in world space: a capsule (segment a-b, radius r; a sphere when a == b) or an oriented box
        // (center c, rotation q, half extents h).
        internal struct Shape
        {
            public bool box; public Vector3 a, b, c, h; public float r; public Quaternion q;
            public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r, c = (a + b) * 0.5f };
            public static Shape Box(Vector3 c, Quaternion q, Vector3 h) => new Shape { box = true, c = c, q = q, h = h };

            static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
            static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
            static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
            static Vector3 Axis(int i, float s) => new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
            internal static Vector3 SegPoint(Vector3 a, Vector3 b, Vector3 p)
            {
                var ab = b - a; float l2 = Vector3.Dot(ab, ab);
                return l2 < 1e-12f ? a : a + ab * Clamp(Vector3.Dot(p - a, ab) / l2, 0f, 1f);
            }

            // Nearest point of the solid shape; p itself when p is inside (Collider.ClosestPoint's rule).
            public Vector3 Closest(Vector3 p)
            {
                if (box)
                {
                    var l = Quaternion.Inverse(q) * (p - c);
                    var k = new Vector3(Clamp(l.x, -h.x, h.x), Clamp(l.y, -h.y, h.y), Clamp(l.z, -h.z, h.z));
                    return k.x == l.x && k.y == l.y && k.z == l.z ? p : c + q * k;
                }
                var s = SegPoint(a, b, p); var v = p - s; float m = v.magnitude;
                return m <= r ? p : s + v * (r / m);
            }
            public float Dist(Vector3 p) => (p - Closest(p)).magnitude;
            // Distance from segment p0-p1 to the shape (0 when they meet); u = parameter of the nearest segment point.
            public float SegDist(Vector3 p0, Vector3 p1, out float u)
            {
                u = 0f;
                if ((p1 - p0).sqrMagnitude < 1e-12f) return Dist(p0);
                if (!box) return Math.Max(0f, SegSeg(p0, p1, a, b, out u) - r);
                // Box: in its frame the squared distance is a sum of per-axis max(0,|x|-h)^2, a quadratic in u between the
                // points where the segment crosses a face plane; minimise it on each piece.
                var iq = Quaternion.Inverse(q); var A = iq * (p0 - c); var D = iq * (p1 - p0);
                var cuts = new float[8]; int n = 0; cuts[n++] = 0f; cuts[n++] = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float ai = Get(A, i), di = Get(D, i), hi = Get(h, i);
                    if (Math.Abs(di) < 1e-12f) continue;
                    float x = (hi - ai) / di, y = (-hi - ai) / di;
                    if (x > 0f && x < 1f) cuts[n++] = x;
                    if (y > 0f && y < 1f) cuts[n++] = y;
                }
                Array.Sort(cuts, 0, n);
                float best = float.PositiveInfinity;
                for (int k = 0; k + 1 < n; k++)
                {
                    float u0 = cuts[k], u1 = cuts[k + 1], mid = (u0 + u1) * 0.5f, a2 = 0f, a1 = 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        float ai = Get(A, i), di = Get(D, i), hi = Get(h, i), x = ai + di * mid;
                        if (x > hi || x < -hi) { float o = x > hi ? ai - hi : ai + hi; a2 += di * di; a1 += 2f * di * o; }
                    }
                    float uu = a2 > 1e-20f ? Clamp(-a1 / (2f * a2), u0, u1) : u0, f = 0f;
                    for (int i = 0; i < 3; i++) { float x = Math.Abs(Get(A, i) + Get(D, i) * uu) - Get(h, i); if (x > 0f) f += x * x; }
                    if (f < best) { best = f; u = uu; }
                }
                return (float)Math.Sqrt(best);
            }
            // Closest points of segments p1-q1 and p2-q2 (s on the first); returns their distance.
            static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s)
            {
                Vector3 d1 = q1 - p1, d2 = q2 - p2, w = p1 - p2; float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, w), t;
                s = 0f;
                if (e <= 1e-12f) { t = 0f; s = a <= 1e-12f ? 0f : Clamp(-Vector3.Dot(d1, w) / a, 0f, 1f); }
                else
                {
                    float cc = Vector3.Dot(d1, w), bb = Vector3.Dot(d1, d2), den = a * e - bb * bb;
                    s = den > 1e-12f ? Clamp((bb * f - cc * e) / den, 0f, 1f) : 0f;
                    t = (bb * s + f) / e;
                    if (t < 0f) { t = 0f; s = Clamp(-cc / a, 0f, 1f); } else if (t > 1f) { t = 1f; s = Clamp((bb - cc) / a, 0f, 1f); }
                }
                return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
            }
            public Bounds Bounds()
            {
                if (!box)
                {
                    var mn = new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)) - new Vector3(r, r, r);
                    var mx = new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)) + new Vector3(r, r, r);
                    return new Bounds((mn + mx) * 0.5f, mx - mn);
                }
                var e = Abs(q * Axis(0, h.x)) + Abs(q * Axis(1, h.y)) + Abs(q * Axis(2, h.z));
                return new Bounds(c, e * 2f);
            }
            float Extent => box ? h.magnitude : (b - a).magnitude * 0.5f + r;

            // Ray entry (d unit length): false when o starts inside the shape (Unity's Raycast skips those).
            public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n)
            {
                t = 0f; n = default;
                if (Dist(o) <= 0f) return false;
                if (box)
                {
                    var iq = Quaternion.Inverse(q);
                    if (!Slab(iq * (o - c), iq * d, h, out t, out int ax)) return false;
                    n = q * Axis(ax, Get(iq * d, ax) > 0f ? -1f : 1f);
                    return true;
                }
                if (!RayCapsule(o, d, a, b, r, out t)) return false;
                var p = o + d * t; n = (p - SegPoint(a, b, p)).normalized;
                return true;
            }
            static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float tn, out int ax)
            {
                tn = float.NegativeInfinity; float tf = float.PositiveInfinity; ax = -1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = Get(o, i), di = Get(d, i), hi = Get(h, i);
                    if (Math.Abs(di) < 1e-12f) { if (oi < -hi || oi > hi) return false; continue; }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    if (t1 > t2) { var x = t1; t1 = t2; t2 = x; }
                    if (t1 > tn) { tn = t1; ax = i; }
                    if (t2 < tf) tf = t2;
                    if (tn > tf) return false;
                }
                return ax >= 0 && tn >= 0f;
            }
            static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
            {
                t = 0f; var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
                if (cc > 0f && b > 0f) return false;
                float disc = b * b - cc; if (disc < 0f) return false;
                t = -b - (float)Math.Sqrt(disc);
                return t >= 0f;
            }
            // Entry of a ray (from outside) into the capsule a-b of radius r.
            static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
            {
                t = float.PositiveInfinity; bool hit = false;
                var ab = b - a; float l2 = Vector3.Dot(ab, ab);
                if (l2 > 1e-12f)
                {
                    var ao = o - a; float abd = Vector3.Dot(ab, d), abo = Vector3.Dot(ab, ao);
                    var dp = d - ab * (abd / l2); var op = ao - ab * (abo / l2);
                    float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r, disc = B * B - 4f * A * C;
                    if (A > 1e-12f && disc >= 0f)
                    {
                        float t0 = (-B - (float)Math.Sqrt(disc)) / (2f * A), s = (abo + t0 * abd) / l2;
                        if (t0 >= 0f && s >= 0f && s <= 1f) { t = t0; hit = true; }
                    }
                }
                if (RaySphere(o, d, a, r, out var ta) && ta < t) { t = ta; hit = true; }
                if (l2 > 1e-12f && RaySphere(o, d, b, r, out var tb) && tb < t) { t = tb; hit = true; }
                return hit;
            }

            // First distance t in [0,max] at which segment p0-p1 (moved by d*t) comes within R of the shape; the
            // caller has checked that it does not start within R. Sphere vs sphere/capsule: exact (ray vs the capsule
            // inflated by R). Otherwise: the distance along the sweep is convex in t, so its minimum is found by
            // golden-section search and the first contact by bisection (to float precision).
            public bool Sweep(Vector3 p0, Vector3 p1, float R, Vector3 d, float max, out float t)
            {
                t = 0f;
                bool point = (p1 - p0).sqrMagnitude < 1e-12f;
                if (point && !box) return RayCapsule(p0, d, a, b, r + R, out t) && t <= max;
                float hiT = Math.Min(max, (c - p0).magnitude + Extent + (p1 - p0).magnitude + R + 1f);
                var self = this;
                float F(float x) => (point ? self.Dist(p0 + d * x) : self.SegDist(p0 + d * x, p1 + d * x, out _)) - R;
                // Golden-section search for the minimum, stopping at the first point found in contact.
                const float g = 0.381966f;
                float lo = 0f, hi = hiT, x1 = hi * g, x2 = hi - hi * g, f1 = F(x1), f2 = F(x2), tin = -1f;
                for (int i = 0; i < 40 && tin < 0f; i++)
                {
                    if (f1 <= 0f) tin = x1; else if (f2 <= 0f) tin = x2;
                    else if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = lo + (hi - lo) * g; f1 = F(x1); }
                    else { lo = x1; x1 = x2; f1 = f2; x2 = hi - (hi - lo) * g; f2 = F(x2); }
                }
                if (tin < 0f) { tin = (lo + hi) * 0.5f; if (F(tin) > 0f) return false; }
                lo = 0f; hi = tin;
                for (int i = 0; i < 32; i++) { float m = (lo + hi) * 0.5f; if (F(m) > 0f) lo = m; else hi = m; }
                t = lo;
                return t <= max;
            }
        }
    }
}
