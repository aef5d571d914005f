// Stand-in for UnityEngine.Random: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;

namespace UnityEngine
{
    // One seedable generator (fixed default seed, so runs repeat); InitState reseeds it.
    public static partial class Random
    {
        static System.Random rng = new System.Random(12345);
        public static void InitState(int seed) => rng = new System.Random(seed);

        static float Next01() => (float)rng.NextDouble();
        public static float value => Next01();
        public static float Range(float min, float max) => min + (max - min) * Next01();
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            return min < max ? (int)(min + (long)(rng.NextDouble() * ((long)max - min))) : (int)(min - (long)(rng.NextDouble() * ((long)min - max)));
        }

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
        public static Quaternion rotation => rotationUniform;
        public static Quaternion rotationUniform
        {
            get
            {
                double u1 = rng.NextDouble(), u2 = rng.NextDouble() * 2 * Math.PI, u3 = rng.NextDouble() * 2 * Math.PI;
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f);
        public static Color ColorHSV(float hMin, float hMax, float sMin, float sMax, float vMin, float vMax)
            => Color.HSVToRGB(Range(hMin, hMax), Range(sMin, sMax), Range(vMin, vMax), true);
    }
}
