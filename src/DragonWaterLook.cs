/*
 * Builds the textures and per-sample colours for a water effect. FoamTex makes a tileable white
 * texture whose alpha is a foam mask, and caches it in foamTex. Soft copies a readable texture
 * with every pixel pulled toward the texture's mean colour. Shade turns a fresnel-style value, a
 * surface normal, a view vector and time into a translucent blue body colour and a greyscale foam
 * rim colour. The body gets its own alpha, and the rim's alpha equals its brightness.
 */
using UnityEngine;

namespace TobiramaSenju
{
    public static class DragonWaterLook
    {
        public static Texture2D foamTex;

        // Tileable foam mask from octave noise with holes punched in; the streak texture's
        // luminance (RGB thirds, weighted by alpha) mixes in lightly on top.
        public static Texture2D FoamTex(Texture2D streaks)
        {
            // Once a texture has been built, every later call returns it and ignores the streaks
            // argument. Only clearing foamTex makes the next call rebuild.
            if (foamTex) return foamTex;
            int res = 128;
            var t = new Texture2D(res, res, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[res * res];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    float u = x / (float)res, v = y / (float)res;
                    float n = 0f, w = 1f, tw = 0f;
                    // Four octaves at frequencies 4, 8, 16 and 32, with weights 1, 0.55, 0.3025
                    // and about 0.166. Dividing by their sum (about 2.02) keeps n in the range of
                    // a single noise sample. Each octave's seed is shifted by 17.3 so the octaves
                    // are not aligned.
                    for (int o = 0; o < 4; o++)
                    {
                        float f = 4 << o;
                        n += w * TileNoise(u, v, f, o * 17.3f);
                        tw += w;
                        w *= 0.55f;
                    }
                    n /= tw;
                    // SmoothStep clamps its input, so n at or below 0.50 gives no foam and n at or
                    // above 0.60 gives full foam. For example, n = 0.55 gives a ramp input of 0.5
                    // and so cells = 0.5.
                    float cells = Mathf.SmoothStep(0f, 1f, (n - 0.50f) / 0.10f);
                    float holes = Mathf.SmoothStep(0f, 1f, (TileNoise(u, v, 16f, 91f) - 0.62f) / 0.08f);
                    // Where the second noise rises from 0.62 to 0.70, foam is cut by up to 85%,
                    // which opens holes inside the cells.
                    cells *= 1f - 0.85f * holes;
                    float luma = 0f;
                    if (streaks)
                    {
                        Color sc = streaks.GetPixelBilinear(u, v);
                        luma = sc.a * (sc.r + sc.g + sc.b) / 3f;
                    }
                    // The colour stays white and the mask lives only in alpha, with streak
                    // luminance adding at most 0.28.
                    px[y * res + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(cells + 0.28f * luma));
                }
            t.SetPixels(px);
            t.Apply(true);
            foamTex = t;
            return t;
        }

        // pull every sample toward the map average so a map has one reading depth instead of many
        public static Texture2D Soft(Texture2D src, float k)
        {
            // A null or unreadable source is returned as it is, not copied, so callers cannot
            // count on getting a new texture.
            if (!src || !src.isReadable) return src;
            var px = src.GetPixels();
            var avg = Color.clear;
            foreach (var c in px) avg += c;
            // Max(1, ...) stops a divide by zero when the pixel array is empty.
            avg /= Mathf.Max(1, px.Length);
            // Color.Lerp clamps k to the range 0 to 1. A k of 1 keeps every pixel, and a k of 0
            // turns the whole map into its average colour.
            for (int i = 0; i < px.Length; i++) px[i] = Color.Lerp(avg, px[i], k);
            var o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            o.wrapMode = src.wrapMode;
            o.SetPixels(px);
            o.Apply(true);
            return o;
        }

        // noise sampled at 4 offsets and blended so neighboring tiles match on every edge
        private static float TileNoise(float u, float v, float f, float seed)
        {
            float a = Mathf.PerlinNoise(u * f + seed, v * f + seed);
            float b = Mathf.PerlinNoise((u - 1f) * f + seed, v * f + seed);
            float c = Mathf.PerlinNoise(u * f + seed, (v - 1f) * f + seed);
            float d = Mathf.PerlinNoise((u - 1f) * f + seed, (v - 1f) * f + seed);
            // At u = 0 the result is sample a, and at u = 1 it is sample b, which reads the same
            // noise point a reads at u = 0. The left and right edges therefore match, and the c
            // and d samples do the same for v.
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        // A rotating sun key drives the specular, a view-dependent glint adds sheen, and
        // noise-gated foam builds up toward the silhouette.
        private static readonly Vector3 Key = new Vector3(0.35f, 0.85f, 0.4f).normalized;

        public static void Shade(Vector3 n, Vector3 view, float fres, float baseAlpha,
            float edgeA, float foamBoost, float nu, float nv, float time,
            out Color body, out Color rim)
        {
            // band ramps as fres goes from 0.50 to 0.82, and surf as it goes from 0.78 to 0.95.
            // For fres = 0.66, band is 0.5, giving a body colour of about (0.335, 0.56, 0.83) with
            // alpha baseAlpha × 0.775 × edgeA.
            float band = Mathf.SmoothStep(0f, 1f, (fres - 0.50f) / 0.32f);
            float surf = Mathf.SmoothStep(0f, 1f, (fres - 0.78f) / 0.17f);
            body = new Color(
                Mathf.Lerp(0.05f, 0.62f, band),
                Mathf.Lerp(0.24f, 0.88f, band),
                Mathf.Lerp(0.66f, 1.00f, band),
                baseAlpha * (0.55f + 0.45f * band) * edgeA);

            // The key light turns 40 degrees per unit of time around the up axis, so it makes a
            // full turn every 9 units.
            Vector3 key = Quaternion.AngleAxis(time * 40f, Vector3.up) * Key;
            Vector3 refl = Vector3.Reflect(-view, n);
            float spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(refl, key)), 18f);
            Vector3 h = (view + Vector3.up).normalized;
            float glint = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, h)), 28f);
            float ws = Mathf.PerlinNoise(nu * 1.7f + time * 2.1f, nv * 1.7f - time * 1.3f);
            float core = Mathf.SmoothStep(0f, 1f, (fres - 0.6f) / 0.26f);
            // Squaring the specular and glint terms tightens them further. Drifting noise ws
            // (ramped from 0.50 to 0.65) breaks the sheen into patches. core weights the sheen
            // from 15% at low fres up to 100%.
            float sheen = (Mathf.Pow(spec, 2f) + Mathf.Pow(glint, 2f) * 0.5f) * Mathf.SmoothStep(0f, 1f, (ws - 0.50f) / 0.15f) * (0.15f + 0.85f * core) * 1.4f;

            float nd = Mathf.PerlinNoise(nu * 1.1f + 7.1f, nv * 1.1f - time * 2.6f);
            float ws2 = Mathf.SmoothStep(0f, 1f, (nd - 0.36f) / 0.12f);
            // Foam combines the noise-gated core, the sheen and 35% of surf, is clamped to the
            // range 0 to 1, and is then faded by edgeA.
            float foam = Mathf.Clamp01(Mathf.Clamp01(core * (1.15f + foamBoost)) * ws2 * 0.95f + sheen + surf * 0.35f) * edgeA;
            rim = new Color(foam, foam, foam, foam);
        }
    }
}
