// Stand-in for UnityEngine.Physics: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Queries answered from the enabled colliders of live scene objects. No simulation, no collision response.
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        sealed class PairEq : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) x, (Collider, Collider) y) => ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);
            public int GetHashCode((Collider, Collider) p) => RuntimeHelpers.GetHashCode(p.Item1) * 31 ^ RuntimeHelpers.GetHashCode(p.Item2);
        }
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>(new PairEq());
        static int prune = 4096;
        // Recorded only (nothing collides here); queries are not affected, as in Unity.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
            if (ignored.Count > prune) { ignored.RemoveWhere(p => p.Item1 == null || p.Item2 == null); prune = Math.Max(4096, ignored.Count * 2); }
        }

        static IEnumerable<(Collider c, Shape s)> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in global::StandIn.World.Live<Collider>())
                if (c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger) && c.GetShape(out var s)) yield return (c, s);
        }

        // ---- rays ----
        internal static bool RayOne(Collider c, in Shape s, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            if (!s.Ray(o, d, out float t, out Vector3 n) || t > max) return false;
            hit = new RaycastHit { m_Point = o + d * t, m_Normal = n, m_Distance = t, m_Collider = c };
            return true;
        }
        static List<RaycastHit> RayHits(Vector3 o, Vector3 d, float max, int mask, QueryTriggerInteraction q, bool nearestOnly)
        {
            var list = new List<RaycastHit>();
            float len = d.magnitude; if (len < 1e-12f || float.IsNaN(len)) return list; d = d / len;
            foreach (var (c, s) in Candidates(mask, q))
                if (RayOne(c, s, o, d, max, out var h))
                {
                    if (nearestOnly) { if (list.Count == 0) list.Add(h); else if (h.m_Distance < list[0].m_Distance) list[0] = h; }
                    else list.Add(h);
                }
            list.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return list;
        }
        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, true), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        // Sorted nearest first.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// RayHits sorts these hits nearest first, and SweepHits does the same for SphereCastAll,
        /// unlike Unity, which leaves the order of RaycastAll and SphereCastAll results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start; float len = d.magnitude;
            if (len < 1e-6f) { hitInfo = default; return false; }
            return Raycast(start, d / len, out hitInfo, len, layerMask, queryTriggerInteraction);
        }

        // ---- sweeps (sphere: p0 == p1; capsule: segment p0-p1) ----
        // A shape already overlapping at the start: Unity leaves it out of SphereCast/CapsuleCast and reports it in the
        // *All variants with distance 0, point (0,0,0) and normal -direction; so does this.
        static List<RaycastHit> SweepHits(Vector3 p0, Vector3 p1, float radius, Vector3 d, float max, int mask, QueryTriggerInteraction q, bool all)
        {
            var list = new List<RaycastHit>();
            float len = d.magnitude; if (len < 1e-12f || float.IsNaN(len)) return list; d = d / len;
            foreach (var (c, s) in Candidates(mask, q))
            {
                if (s.SegDist(p0, p1, out _) <= radius) { if (all) list.Add(new RaycastHit { m_Normal = -d, m_Collider = c }); continue; }
                if (!s.Sweep(p0, p1, radius, d, max, out float t)) continue;
                Vector3 a = p0 + d * t, b = p1 + d * t;
                s.SegDist(a, b, out float u);
                Vector3 center = a + (b - a) * u, contact = s.Closest(center), n = center - contact;
                float m = n.magnitude;
                list.Add(new RaycastHit { m_Point = contact, m_Normal = m > 1e-7f ? n / m : -d, m_Distance = t, m_Collider = c });
            }
            list.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            return list;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        // Sorted nearest first.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        // ---- overlaps ----
        static List<Collider> Overlaps(Vector3 p0, Vector3 p1, float radius, int mask, QueryTriggerInteraction q, bool any)
        {
            var list = new List<Collider>();
            foreach (var (c, s) in Candidates(mask, q))
                if (s.SegDist(p0, p1, out _) <= radius) { list.Add(c); if (any) break; }
            return list;
        }
        static int Fill(List<Collider> l, Collider[] results) { int n = Math.Min(l.Count, results.Length); l.CopyTo(0, results, 0, n); return n; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(position, position, radius, layerMask, queryTriggerInteraction, true).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(start, end, radius, layerMask, queryTriggerInteraction, true).Count > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(position, position, radius, layerMask, queryTriggerInteraction, false).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction, false).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction, false), results);
    }
}
