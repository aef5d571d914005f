/*
 * Builds procedural and loaded textures, meshes and materials for water and seal effects, plus
 * helpers that configure particles and fade by camera distance. SplashLook.Prepare calls
 * FxArt.Prepare first, because FxArt.Prepare fills the static textures that several SplashLook
 * materials then read. It then builds tapered revolution meshes through Profile, Cylinder and
 * Splash, and a flat annulus. Every field is static and shared, and stays null until Prepare has
 * run. The particle and camera helpers keep no state between calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using RoR2.Audio; using R2API.Networking.Interfaces;
using R2API.Networking; using RoR2.Skills;

namespace TobiramaSenju
{
    /// <summary>
    /// Texture and mesh generators; each returns a new Unity object, and Prepare stores its results
    /// in the static fields below.
    /// </summary>
    public static class FxArt {
        /// <summary>
        /// Null until Prepare assigns them; readers must run after it.
        /// </summary>
        public static Texture2D ring, column, droplet, foam, sealRing, decal;
        /// <summary>
        /// Copies the w by h block whose lower-left corner is (x,y) into a new clamped texture
        /// without mipmaps; Unity's GetPixels needs a readable source and a rectangle that lies
        /// inside it.
        /// </summary>
        public static Texture2D Crop(Texture2D src,int x,int y,int w,int h){var t=new Texture2D(w,h,TextureFormat.RGBA32,false);t.SetPixels(src.GetPixels(x,y,w,h));t.wrapMode=TextureWrapMode.Clamp;t.Apply();return t;}
        public static void Prepare() {
            ring = new Texture2D(128, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 128; x++) {
                // Gaussian band across the height: v is 1 where y/31 is 0.55 (about row 17) and
                // about 0.37 seven rows either side; at y=0 the term (-2.5)^2 gives about 0.002.
                float v = Mathf.Exp(-Mathf.Pow((y / 31f - 0.55f) / 0.22f, 2f));
                float n = Mathf.PerlinNoise(x * 0.11f, y * 0.25f);
                // Noise scales the band by 0.55 to 1.15, and the clamp caps the peak at 1.
                float a = Mathf.Clamp01(v * (0.55f + 0.6f * n));
                ring.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            // Repeat lets U tile around a ring; Apply uploads the SetPixel writes, which would
            // otherwise not reach the GPU.
            ring.wrapMode = TextureWrapMode.Repeat; ring.Apply();
            column = new Texture2D(64, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 64; x++) {
                // Two noise octaves weighted 0.7 and 0.3, with low Y frequencies so streaks run
                // along the height.
                float n = Mathf.PerlinNoise(x * 0.21f, y * 0.035f) * 0.7f + Mathf.PerlinNoise(x * 0.5f + 7f, y * 0.09f) * 0.3f;
                float a = Mathf.Clamp01(0.35f + 0.75f * n);
                // Only noise above 0.55 whitens the tint: n=0.7 gives f=0.45 and colour (0.86,
                // 0.945, 1).
                float f = Mathf.Clamp01((n - 0.55f) * 3f);
                column.SetPixel(x, y, new Color(0.75f + 0.25f * f, 0.9f + 0.1f * f, 1, a));
            }
            column.wrapMode = TextureWrapMode.Repeat; column.Apply();
            // Packed game texture; take its round droplet element as-is. Never stretch
            // the sheet to a square - that smears every raindrop into a brick.
            var atlas = StormFx.Tex("Water/awa01.png", TextureWrapMode.Clamp);
            // Unity rows start at the bottom, so y = height-64 takes the top-left 64x64 block;
            // sheets smaller than 64x128 fall back to StormFx.soft.
            droplet = atlas.width >= 64 && atlas.height >= 128 ? Crop(atlas, 0, atlas.height - 64, 64, 64) : StormFx.soft;
            foam = Masked(StormFx.Tex("Water/eff20.png", TextureWrapMode.Repeat));
            // Soft round decal: feathered fade to transparent at the rim plus
            // low-frequency noise so the spill has an uneven edge.
            decal = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // Maps pixel 0 and pixel 63 to -1 and +1 so the centre is 0.
                float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float n = Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
                // Centre with n=0.5 gives 1.5, clamped to 1; d=0.7 gives 0.38; noise moves the
                // edge by up to ±0.3; corners (d about 1.41) clamp to 0.
                float a = Mathf.Clamp01((1f - d) * 1.6f - 0.1f + (n - 0.5f) * 0.6f);
                // Smoothstep keeps 0 and 1 fixed and softens between them: 0.38 becomes about
                // 0.32.
                a = a * a * (3f - 2f * a);
                decal.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            decal.wrapMode = TextureWrapMode.Clamp; decal.Apply();
            sealRing = Seal(StormFx.Tex("Raijin/mark.png", TextureWrapMode.Clamp));
        }
        /// <summary>
        /// Returns a copy whose alpha is multiplied by a radial smoothstep mask: 1 at the centre, 0
        /// at the inscribed circle or ellipse and beyond, so corners become transparent.
        /// </summary>
        public static Texture2D Masked(Texture2D src) {
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            var px = src.GetPixels();
            int w = src.width, h = src.height;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                // Pixel centres map to -1..1 on each axis, so a non-square source gets an
                // elliptical mask.
                float dx = (x + 0.5f) / w * 2f - 1f, dy = (y + 0.5f) / h * 2f - 1f;
                float m = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                m = m * m * (3f - 2f * m);
                // y*w+x matches the bottom-up row order of GetPixels and SetPixels.
                var p = px[y * w + x]; p.a *= m; px[y * w + x] = p;
            }
            t.SetPixels(px); t.wrapMode = TextureWrapMode.Clamp; t.Apply();
            return t;
        }
        // Circular seal: the game's glyphs around a ring, in the same gold. The strip
        // holds four glyph rows; glyph i sits upright at quarter turn i, between an
        // outer and an inner golden band.
        static Texture2D Seal(Texture2D glyphs) {
            // 192-pixel square with mipmaps; only alpha varies, since every pixel gets the same
            // gold.
            int N = 192;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true);
            var px = new Color[N * N];
            // Each glyph row is a quarter of the strip height; Max keeps gh at least 1 for strips
            // under 4 pixels tall.
            int gw = glyphs.width, gh = Mathf.Max(1, glyphs.height / 4);
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) {
                float dx = (x + 0.5f) / N * 2f - 1f, dy = (y + 0.5f) / N * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float band = 0f;
                // Outer golden band and the inner thin band that border the glyph ring.
                band = Mathf.Max(band, Mathf.Clamp01(1f - Mathf.Abs(r - 0.93f) / 0.022f));
                band = Mathf.Max(band, Mathf.Clamp01(1f - Mathf.Abs(r - 0.42f) / 0.018f) * 0.9f);
                // Glyph i centered at angle i*PI/2; nearest center wins, drawn upright.
                int i = Mathf.RoundToInt(Mathf.Atan2(dy, dx) / (Mathf.PI / 2f));
                float ca = i * Mathf.PI / 2f;
                // Radius 0.675 is the midpoint of the inner (0.42) and outer (0.93) bands.
                var center = new Vector2(Mathf.Cos(ca), Mathf.Sin(ca)) * 0.675f;
                var lp = new Vector2(dx, dy) - center;
                float th = -(ca - Mathf.PI / 2f); // tangential-up orientation
                // Rotating by th sends the outward radial direction to +y: for i=0, th=π/2 turns
                // (1,0) into (0,1), so each glyph's top faces away from the centre.
                var rot = new Vector2(lp.x * Mathf.Cos(th) - lp.y * Mathf.Sin(th), lp.x * Mathf.Sin(th) + lp.y * Mathf.Cos(th));
                // The box spans 0.675±0.2 radially, from 0.475 to 0.875, inside both bands.
                rot /= 0.20f; // glyph box half-extent
                if (Mathf.Abs(rot.x) < 1f && Mathf.Abs(rot.y) < 1f) {
                    // Maps i to 0..3: -1→3 and -2→2, so the two codes for the left side share row
                    // 2.
                    int row = ((i % 4) + 4) % 4;
                    int tx = Mathf.Clamp((int)((rot.x * 0.5f + 0.5f) * gw), 0, gw - 1);
                    // Adding row*gh selects that glyph's quarter of the strip, counted from the
                    // bottom.
                    int ty = Mathf.Clamp((int)((rot.y * 0.5f + 0.5f) * gh), 0, gh - 1) + row * gh;
                    var g = glyphs.GetPixel(tx, ty);
                    // Coverage is alpha times the brighter of red and green; blue is ignored.
                    band = Mathf.Max(band, g.a * Mathf.Max(g.r, g.g));
                }
                px[y * N + x] = new Color(1f, 0.86f, 0.32f, band);
            }
            t.SetPixels(px); t.wrapMode = TextureWrapMode.Clamp; t.Apply();
            return t;
        }
        // Revolution profile: rows of (cos,sin) directions scaled by radius(h), with
        // per-row vertex alpha fading out toward the top and the bottom.
        public static Mesh Profile(int sides, int rows, Func<float, float> radius, float fadeTop, float fadeBottom) {
            var m = new Mesh();
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color32>(); var tri = new List<int>();
            for (int r = 0; r <= rows; r++) {
                float h = r / (float)rows;
                float rad = radius(h);
                for (int s = 0; s <= sides; s++) {
                    float a = (float)s / sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad));
                    uv.Add(new Vector2((float)s / sides * 3f, h * 1.5f));
                    // The top factor reaches 0 at h=1 over the last fadeTop of height, and the
                    // bottom factor ramps up over fadeBottom. With fadeTop 0.35, h=0.9 gives
                    // 0.1/0.35 ≈ 0.29. Max(0.01) avoids dividing by zero.
                    float al = Mathf.Clamp01((1f - h) / Mathf.Max(0.01f, fadeTop)) * Mathf.Clamp01(h / Mathf.Max(0.01f, fadeBottom));
                    col.Add(new Color32(255, 255, 255, (byte)(255 * al)));
                }
            }
            for (int r = 0; r < rows; r++) for (int s = 0; s < sides; s++) {
                // a is column s in row r and b is the same column one row up; each quad becomes
                // two triangles sharing the a+1 to b edge.
                int a = r * (sides + 1) + s, b = a + sides + 1;
                tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            // Index counts stay small (for example 25*13 vertices), well inside Unity's default
            // 16-bit index limit.
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(col); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
        // Ring main splash: radius(h) scales each row, with a slightly wavy flank;
        // uv repeats around the ring and alpha ramps up from the base.
        public static Mesh Splash(int sides, int rows, Func<float, float> radius, int repeats) {
            var m = new Mesh();
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color32>(); var tri = new List<int>();
            for (int r = 0; r <= rows; r++) {
                float h = r / (float)rows;
                float rad = radius(h);
                for (int s = 0; s <= sides; s++) {
                    float a = (float)s / sides * Mathf.PI * 2f;
                    // ±8% radius wobble with five lobes around the ring, whose phase drifts with
                    // height so the lobes twist.
                    float w = 1f + 0.08f * Mathf.Sin(a * 5f + h * 3f); // irregular flank
                    v.Add(new Vector3(Mathf.Cos(a) * rad * w, h, Mathf.Sin(a) * rad * w));
                    // V spans 0.01..0.99 instead of 0..1, keeping samples off the texture's
                    // outermost rows.
                    uv.Add(new Vector2((float)s / sides * repeats, h * 0.98f + 0.01f));
                    // Alpha is 0.2 at the base and full from h≈0.133, so with 6 rows only the base
                    // row is faded.
                    col.Add(new Color32(255, 255, 255, (byte)(255 * Mathf.Clamp01(h * 6f + 0.2f))));
                }
            }
            for (int r = 0; r < rows; r++) for (int s = 0; s < sides; s++) {
                int a = r * (sides + 1) + s, b = a + sides + 1;
                tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(col); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
        // Soft crown texture: a noise-drawn upper edge above which alpha fades out,
        // a little brighter just below the edge, with perlin streaks so the sheet
        // never reads as solid.
        public static Texture2D SoftCrown() {
            int N = 128;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true);
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) {
                float fy = y / 127f;
                // Samples noise at fixed Y values, so the rim height depends only on the column
                // and ranges 0.62..0.92.
                float n = Mathf.PerlinNoise(x * .09f, 3.1f) * .6f + Mathf.PerlinNoise(x * .23f, 7.7f) * .4f;
                float rim = 0.62f + 0.30f * n;
                // Fully opaque below rim-0.22 and transparent above rim+0.06.
                float crown = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rim - 0.22f, rim + 0.06f, fy));
                // Rises toward the rim and is multiplied by crown, giving a brighter band just
                // under the edge.
                float bottom = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rim - .25f, rim, fy)) * crown;
                float nn = Mathf.PerlinNoise(x * .3f, y * .04f);
                float v = .7f + .3f * nn + .2f * bottom;
                // Alpha is crown scaled by 0.55..1 of the streak noise.
                t.SetPixel(x, y, new Color(Mathf.Clamp01(.55f * v + .20f), Mathf.Clamp01(.82f * v + .10f), 1f, crown * (.55f + .45f * nn)));
            }
            t.wrapMode = TextureWrapMode.Repeat; t.Apply();
            return t;
        }
        // Open cylinder mesh, straight height with slight inward taper, vertex alpha falloff.
        public static Mesh Cylinder(int sides, int rows, float topAlpha) {
            var m = new Mesh();
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color32>(); var tri = new List<int>();
            for (int r = 0; r <= rows; r++) {
                float h = r / (float)rows;
                // Radius tapers from 1 at the base to 0.62 at the top.
                float rad = Mathf.Lerp(1f, 0.62f, h);
                for (int s = 0; s <= sides; s++) {
                    float a = (float)s / sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad));
                    uv.Add(new Vector2((float)s / sides * 3f, h * 2f));
                    // With topAlpha 0 the top reaches 0 and h=0.5 gives about 0.78; the base
                    // starts at 0.25 and reaches full by h≈0.094.
                    float al = Mathf.Clamp01(1f - Mathf.Pow(h, 2.2f) * (1f - topAlpha)) * Mathf.Clamp01(h * 8f + 0.25f);
                    col.Add(new Color32(255, 255, 255, (byte)(255 * al)));
                }
            }
            for (int r = 0; r < rows; r++) for (int s = 0; s < sides; s++) {
                int a = r * (sides + 1) + s, b = a + sides + 1;
                tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(col); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    // Water look: shared materials and meshes for the pillar, crown, skirt,
    // splashes and ground ring, plus particle and camera helpers.
    public static class SplashLook {
        /// <summary>
        /// Null until Prepare runs; Prepare must be called before any effect reads these fields.
        /// </summary>
        public static Material column, columnRim, ring, droplet, foam, mist, decal, mass, massRim, sheet, crownMat, splash;
        public static Mesh cyl, geyser, crown, skirt, splashCrown, splashSpout;
        public static Material wave, splashUp, splashCrownSprite;
        public static Mesh ringThin;

        public static void Prepare() {
            // Must run first, because the materials below read FxArt fields that stay null until
            // it has.
            FxArt.Prepare();
            // topAlpha 0 fades the cylinder out completely at its top.
            cyl = FxArt.Cylinder(22, 10, 0f);
            // Revolution profiles: the geyser narrows and flares again at the top,
            // the crown widens upward, the skirt narrows from a wide base.
            geyser = FxArt.Profile(24, 12, h => Mathf.Lerp(1f, 0.72f, h) + 0.3f * Mathf.Pow(h, 5f), 0.35f, 0.02f);
            crown = FxArt.Profile(24, 6, h => Mathf.Lerp(0.75f, 2.3f, Mathf.Pow(h, 0.7f)), 0.55f, 0.15f);
            skirt = FxArt.Profile(28, 6, h => Mathf.Lerp(2.4f, 0.9f, Mathf.Pow(h, 0.6f)), 0.6f, 0.02f);
            column = StormFx.Mat(StormFx.Tex("Water/eff04.png", TextureWrapMode.Repeat), false, new Color(0.85f, 0.96f, 1f, 0.82f), 1.15f, 3002);
            crownMat = StormFx.Mat(StormFx.Tex("Water/srd00.png", TextureWrapMode.Repeat), false, new Color(0.9f, 0.98f, 1, 0.85f), 1.2f, 3003);
            columnRim = StormFx.Mat(DragonWaterLook.FoamTex(StormFx.Tex("Water/sjh_wtr02.png", TextureWrapMode.Repeat)), true, new Color(0.9f, 0.97f, 1f, 0.45f), 1.3f, 3003);
            ring = StormFx.Mat(FxArt.ring, false, new Color(0.7f, 0.9f, 1f, 0.5f), 1.1f, 3003);
            droplet = StormFx.Mat(StormFx.soft, false, new Color(0.58f, 0.84f, 1f, 0.7f), 1.2f, 3004);
            foam = StormFx.Mat(FxArt.foam, false, new Color(0.9f, 0.97f, 1f, 0.8f), 1.15f, 3004);
            mist = StormFx.Mat(FxArt.Masked(StormFx.Tex("Tandem/smoke.png", TextureWrapMode.Clamp)), false, new Color(0.85f, 0.94f, 1f, 0.32f), 1f, 3005);
            decal = StormFx.Mat(FxArt.decal, false, new Color(0.05f, 0.15f, 0.22f, 0.5f), 1f, 2999);
            mass = StormFx.Mat(StormFx.Tex("Water/srd07.png", TextureWrapMode.Repeat), false, new Color(0.5f, 0.8f, 1f, 0.7f), 1.15f, 3002);
            massRim = StormFx.Mat(DragonWaterLook.FoamTex(StormFx.Tex("Water/sjh_wtr02.png", TextureWrapMode.Repeat)), true, new Color(0.95f, 0.99f, 1f, 0.6f), 1.3f, 3003);
            sheet = StormFx.Mat(FxArt.Masked(StormFx.Tex("Water/eff12.png", TextureWrapMode.Clamp)), false, new Color(0.82f, 0.95f, 1, 0.85f), 1.2f, 3004);
            splash = StormFx.Mat(FxArt.SoftCrown(), false, new Color(0.72f, 0.9f, 1f, 0.85f), 1.1f, 3003);
            // Ring main splash shapes (heights normalized 0..1): a widening crown
            // and a narrowing spout.
            splashCrown = FxArt.Splash(30, 6, h => Mathf.Lerp(0.45f, 2.7f, Mathf.Pow(h, 1.2f)), 5);
            splashSpout = FxArt.Splash(20, 8, h => Mathf.Lerp(1f, 0.35f, h), 2);
            wave = StormFx.Mat(StormFx.Tex("Water/srd07.png", TextureWrapMode.Repeat), false, new Color(0.62f, 0.86f, 1f, 0.9f), 1.15f, 3003);
            splashUp = StormFx.Mat(StormFx.Tex("Water/srd02.png", TextureWrapMode.Clamp), false, new Color(0.86f, 0.95f, 1, 0.92f), 1.1f, 3004);
            splashCrownSprite = StormFx.Mat(StormFx.Tex("Water/srd06.png", TextureWrapMode.Clamp), false, new Color(0.86f, 0.95f, 1, 0.9f), 1.1f, 3004);
            // Thin annulus for the ground ring.
            ringThin = new Mesh();
            var rv = new List<Vector3>(); var ruv = new List<Vector2>(); var rti = new List<int>();
            // 49 stations, each with an inner vertex at 0.94 and an outer one at 1; station 48
            // repeats station 0 so U can reach 4 without wrapping.
            for (int s = 0; s <= 48; s++) {
                float a = s * Mathf.PI * 2f / 48f;
                var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                rv.Add(d * 0.94f); rv.Add(d);
                ruv.Add(new Vector2(s / 12f, 0)); ruv.Add(new Vector2(s / 12f, 1));
                // Even indices are inner and odd indices are outer; each segment joins station s
                // to s+1 with two triangles.
                if (s < 48) { int q = s * 2; rti.AddRange(new[] { q, q + 1, q + 2, q + 1, q + 3, q + 2 }); }
            }
            ringThin.SetVertices(rv); ringThin.SetUVs(0, ruv); ringThin.SetTriangles(rti, 0);
            StormFx.White(ringThin); ringThin.RecalculateNormals(); ringThin.RecalculateBounds();
        }

        // Particle helpers: sheet frames played once over the lifetime, upright
        // emission, and a cap on the on-screen particle size.
        public static void Strip(ParticleSystem ps, int rows) {
            // Particle modules are handles, so these assignments change the system itself. With
            // one column and `rows` tiles, the linear curve plays each frame once per lifetime.
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true; tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = 1; tsa.numTilesY = rows;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
            tsa.cycleCount = 1;
            var rot = ps.rotationOverLifetime;
            // With rotation over lifetime disabled, frames keep their emitted orientation.
            rot.enabled = false;
        }
        public static void EmitUpright(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c) {
            // applyShapeToPosition false places the particle exactly at p, not offset by the shape
            // module; rotation 0 keeps it upright.
            var ep = new ParticleSystem.EmitParams { position = p, velocity = v, startSize = size, startLifetime = life, startColor = c, rotation = 0, applyShapeToPosition = false };
            ps.Emit(ep, 1);
        }
        public static void Cap(ParticleSystem ps, float max) {
            // maxParticleSize is a fraction of the viewport; the system's object must carry a
            // ParticleSystemRenderer.
            ps.GetComponent<ParticleSystemRenderer>().maxParticleSize = max;
        }
        public static Camera Cam() {
            // The first rig with a live scene camera wins; otherwise Camera.main is used, which
            // may be null.
            foreach (var rig in CameraRigController.readOnlyInstancesList) if (rig && rig.sceneCam) return rig.sceneCam;
            return Camera.main;
        }
        // Fade-in-close: body stays fully opaque until just before the lens, so
        // close-up camera angles dissolve instead of filling the viewport.
        public static float CameraFade(Vector3 p, float near, float floor) {
            var cam = Cam();
            // With no camera, full opacity is returned.
            if (!cam) return 1f;
            float d = Vector3.Distance(cam.transform.position, p);
            // For near=6 and floor=0.2: d≤2 gives 0.2, d=4 gives 0.6, and d≥6 gives 1. Max(0.1)
            // keeps near≤2 from dividing by zero or a negative.
            return Mathf.Lerp(floor, 1f, Mathf.Clamp01((d - 2f) / Mathf.Max(0.1f, near - 2f)));
        }
    }
}
