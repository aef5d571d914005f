// Stand-in for UnityEngine.Random: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;

namespace UnityEngine
{
    // One seedable generator (fixed default seed, so runs repeat); InitState reseeds it.
    public static partial class Random
    {
        static System.Random rng = new System.Random(12345);

        static float Next01() => (float)rng.NextDouble();
        public static float value => Next01();
        public static float Range(float min, float max) => min + (max - min) * Next01();

        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector2 insideUnitCircle
        {
            get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector3 onUnitSphere
        {
            get { Vector3 v; float s; do { v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); s = v.sqrMagnitude; } while (s > 1f || s < 1e-6f); return v / (float)Math.Sqrt(s); }
        }
    }
}
