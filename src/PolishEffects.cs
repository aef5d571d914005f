/*
 * Builds procedural effect visuals under a given root object. Build adds a ring line, tag quads,
 * curved water sheets and named particle systems depending on an integer kind, and Burst restarts
 * every particle system under a root and emits a burst. The particle names chosen in Build are the
 * keys that Particle and Burst match on to pick gravity, size, speed, colors and counts, so
 * renaming one silently changes its look. Generated textures, materials and the sheet mesh are
 * created on first use, cached in static fields and shared by all effects. TimingColor and Timing
 * pack two times into a color and read them back.
 */
using UnityEngine;

namespace TobiramaSenju
{
    public static class PolishEffects
    {
        /// <summary>
        /// Lazily created caches, shared by every effect built after the first request.
        /// </summary>
        private static Material fireMat, smokeMat;
        private static Mesh splashSheet;
        private static Material sheetMat;

        /// <summary>
        /// Stores each time as whole centiseconds in 16 bits, low byte first; delay 3.5 becomes
        /// 350, so r = 94 and g = 1. Negative values clamp to 0 and anything over 655.35 clamps to
        /// 65535.
        /// </summary>
        public static Color32 TimingColor(float delay, float span)
        {
            int d = Mathf.Clamp(Mathf.RoundToInt(delay * 100f), 0, 65535);
            int s = Mathf.Clamp(Mathf.RoundToInt(span * 100f), 0, 65535);
            return new Color32((byte)d, (byte)(d >> 8), (byte)s, (byte)(s >> 8));
        }
        /// <summary>
        /// Exact inverse of TimingColor at 0.01 resolution: r 94 and g 1 give (94 + 256) × 0.01 =
        /// 3.5.
        /// </summary>
        public static void Timing(Color32 c, out float delay, out float span)
        {
            delay = (c.r + (c.g << 8)) * 0.01f;
            span = (c.b + (c.a << 8)) * 0.01f;
        }

        /// <summary>
        /// Creates a local-space line child whose color fades to zero alpha at its end; only the
        /// point count is set, so callers must fill positions.
        /// </summary>
        public static LineRenderer Line(GameObject root, string name, int points, float width, Color color)
        {
            var o = new GameObject(name);
            o.transform.SetParent(root.transform, false);
            var l = o.AddComponent<LineRenderer>();
            l.useWorldSpace = false;
            l.positionCount = points;
            l.widthMultiplier = width;
            l.sharedMaterial = KitVfx.glow;
            l.startColor = color;
            l.endColor = new Color(color.r, color.g, color.b, 0f);
            return l;
        }

        /// <summary>
        /// One material per flavor, built on the first call and returned from cache afterwards.
        /// </summary>
        private static Material Cloud(bool fire)
        {
            if (fire && fireMat) return fireMat;
            if (!fire && smokeMat) return smokeMat;
            var m = new Material(KitVfx.glow);
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // Maps the pixel to -1..1 around the texture centre.
                float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
                // Two octaves of perlin noise roughen the round silhouette.
                float n = Mathf.PerlinNoise(x * 0.061f, y * 0.061f) * 0.6f
                    + Mathf.PerlinNoise(x * 0.143f + 9f, y * 0.143f) * 0.25f;
                float field = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha fades with distance; at the centre it clamps to 1, at the edge it is at
                // most -0.65 + 0.85 × 0.6 < 0 and clamps to 0, and at distance 0.7 with noise 0.5
                // it is 0.99 - 0.65 + 0.3 = 0.64.
                float a = Mathf.Clamp01((1f - field) * 3.3f - 0.65f + n * 0.6f);
                float shade = fire ? Mathf.Lerp(0.55f, 1f, n) : Mathf.Lerp(0.45f, 0.85f, n);
                // Colour channels are premultiplied by alpha, so transparent pixels are also
                // black.
                tex.SetPixel(x, y, new Color(shade * a, shade * a, shade * a, a));
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            m.mainTexture = tex;
            // Fire is a bright additive volume; smoke is darker and translucent.
            m.SetInt("_DstBlend", fire ? (int)UnityEngine.Rendering.BlendMode.One
                : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_Boost", fire ? 2.5f : 1f);
            // Caches by flavor so later calls return the same material.
            if (fire) fireMat = m; else smokeMat = m;
            return m;
        }

        /// <summary>
        /// Creates a particle system from KitVfx.Particles and tunes it by its name; the names are
        /// also what Burst matches later.
        /// </summary>
        private static void Particle(GameObject g, string name, Color color, float life, int max)
        {
            var p = KitVfx.Particles(g, color, 0.5f, life, 1f, false);
            p.name = name;
            var main = p.main;
            main.maxParticles = max;
            // Only Droplets and Debris fall; every other name floats with zero gravity.
            main.gravityModifier = name == "Droplets" ? 0.7f : name == "Debris" ? 1.5f : 0f;
            // Random starting spin over a full turn (0 to about 2π radians).
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var size = p.sizeOverLifetime; size.enabled = true;
            // Particles grow from 0.6 of their start size to 2 for Smoke and 1.25 for all others.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, name == "Smoke" ? 2f : 1.25f));
            // Names outside these four keep the colour and material set by KitVfx.Particles.
            bool fire = name == "Fire" || name == "HotCore" || name == "Sparks";
            bool smoke = name == "Smoke";
            if (fire || smoke)
            {
                // Procedural fire/smoke cards: velocity-stretched sparks and feathered smoke.
                main.startColor = Color.white;
                var ren = p.GetComponent<ParticleSystemRenderer>();
                ren.sharedMaterial = Cloud(fire);
                // Sparks render stretched along their velocity instead of as camera-facing cards.
                if (name == "Sparks") { ren.renderMode = ParticleSystemRenderMode.Stretch; ren.lengthScale = 2.5f; ren.velocityScale = 0.06f; }
                var col = p.colorOverLifetime;
                var grad = new Gradient();
                // Fire runs from pale yellow through orange to dark red, smoke from brown to grey;
                // both fade to zero alpha by end of life.
                grad.SetKeys(fire ? new[] {
                    new GradientColorKey(new Color(1f, 0.96f, 0.6f), 0f),
                    new GradientColorKey(new Color(1f, 0.64f, 0.12f), 0.25f),
                    new GradientColorKey(new Color(1f, 0.24f, 0.015f), 0.7f),
                    new GradientColorKey(new Color(0.35f, 0.1f, 0.025f), 1f) } : new[] {
                    new GradientColorKey(new Color(0.35f, 0.29f, 0.23f), 0f),
                    new GradientColorKey(new Color(0.24f, 0.25f, 0.27f), 1f) }, new[] {
                    new GradientAlphaKey(fire ? 0.95f : 0.38f, 0f),
                    new GradientAlphaKey(fire ? 0.8f : 0.28f, 0.5f),
                    new GradientAlphaKey(0f, 1f) });
                col.color = grad;
                var rot = p.rotationOverLifetime; rot.enabled = true;
                // Random spin between -1.5 and 1.5 radians per second over each particle's life.
                rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            }
        }

        /// <summary>
        /// Built once and cached; every water sheet shares this material and texture.
        /// </summary>
        private static Material SheetMaterial()
        {
            if (sheetMat) return sheetMat;
            sheetMat = new Material(KitVfx.glow);
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Normalized coordinates 0..1, so the sine terms below reach zero on all four
                    // edges.
                    float u = x / 127f, v = y / 127f;
                    // Thickness peaks near the middle of the sheet.
                    float body = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.8f) * Mathf.Sin(v * Mathf.PI);
                    // Noise drives both opacity streaks and a wavy band that shifts the tint.
                    float streak = Mathf.PerlinNoise(x * 0.065f, y * 0.13f);
                    float band = 0.55f + 0.45f * Mathf.Sin(y * 0.24f + x * 0.07f + streak * 4f);
                    float a = body * (0.2f + 0.65f * streak);
                    // Blue equals alpha while green and red are lower, giving a premultiplied
                    // blue-white tint that varies with the band.
                    tex.SetPixel(x, y, new Color(a * (0.3f + 0.5f * band), a * (0.75f + 0.25f * band), a, a));
                }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            sheetMat.mainTexture = tex;
            sheetMat.SetFloat("_Boost", 1.8f);
            return sheetMat;
        }

        /// <summary>
        /// Builds the shared arc mesh on the first call, then adds eight rotated renderer children
        /// to root on every call.
        /// </summary>
        private static void WaterSheets(GameObject root)
        {
            if (!splashSheet)
            {
                var verts = new System.Collections.Generic.List<Vector3>();
                var uvs = new System.Collections.Generic.List<Vector2>();
                var tris = new System.Collections.Generic.List<int>();
                // Curved arc: rising body and falling terminus.
                for (int ring = 0; ring < 9; ring++)
                    for (int cell = 0; cell < 7; cell++)
                    {
                        // Nine rings of seven vertices form a 9×7 grid, with height running 0 to 1
                        // along the arc.
                        float height = ring / 8f;
                        // Cells span -0.3 to 0.3 radians across the sheet's width.
                        float angle = (cell / 6f - 0.5f) * 0.6f;
                        // The sheet widens outward from radius 0.13 at its base to 1 at its tip.
                        float radius = 0.13f + height * 0.87f;
                        // Ragged edges.
                        radius *= 1f + 0.07f * Mathf.Sin(cell * 2.4f);
                        // Height follows sin(height × π), zero at both ends and highest midway, so
                        // the sheet rises and falls back down.
                        verts.Add(new Vector3(Mathf.Cos(angle) * radius,
                            Mathf.Sin(height * Mathf.PI)
                            * (0.44f + 0.09f * Mathf.Cos(angle * 7f)),
                            Mathf.Sin(angle) * radius));
                        uvs.Add(new Vector2(cell / 6f, height));
                        // Each grid cell becomes two triangles; ring 0 cell 0 gives b = 0 and
                        // triangles (0, 7, 1) and (1, 7, 8), for 48 quads in all.
                        if (ring < 8 && cell < 6)
                        {
                            int b = ring * 7 + cell;
                            tris.AddRange(new[] { b, b + 7, b + 1, b + 1, b + 7, b + 8 });
                        }
                    }
                splashSheet = new Mesh();
                splashSheet.name = "Curved water mass sheets";
                splashSheet.SetVertices(verts);
                splashSheet.SetUVs(0, uvs);
                splashSheet.SetTriangles(tris, 0);
                splashSheet.RecalculateNormals();
            }
            // Eight copies 45 degrees apart cover the full circle around the root.
            for (int i = 0; i < 8; i++)
            {
                var sheet = new GameObject("MassSheet" + i);
                sheet.transform.SetParent(root.transform, false);
                sheet.AddComponent<MeshFilter>().sharedMesh = splashSheet;
                sheet.AddComponent<MeshRenderer>().sharedMaterial = SheetMaterial();
                sheet.transform.localRotation = Quaternion.Euler(0f, i * 45f, 0f);
            }
        }

        /// <summary>
        /// Kind 4 adds only 128 tag quads, kind 5 adds nothing, and kind 6 adds only the ring;
        /// kinds 0 and 3 add water parts, kind 1 fire parts, and every other kind a ring plus
        /// Flash.
        /// </summary>
        public static void Build(GameObject g, int kind)
        {
            if (kind == 4)
            {
                for (int i = 0; i < 128; i++)
                {
                    var tag = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // Each quad's collider is removed so the tags are visual only.
                    Object.DestroyImmediate(tag.GetComponent<Collider>());
                    tag.name = "Tag" + i; tag.transform.SetParent(g.transform, false);
                    tag.GetComponent<Renderer>().sharedMaterial = KitVfx.paper;
                    tag.transform.localScale = new Vector3(0.22f, 0.44f, 1);
                }
                return;
            }
            if (kind == 5) return;
            // Kind 1 gets an orange ring, kind 6 yellow-green, and all other kinds pale blue.
            var ring = Line(g, "Ring", 49, 0.1f,
                kind == 1 ? new Color(1, 0.35f, 0.02f, 0.8f) : kind == 6 ? new Color(0.8f, 0.9f, 0.3f, 0.8f) : new Color(0.55f, 0.93f, 1, 0.9f));
            // 49 points with a 2π/48 step make the last point equal the first, closing the circle.
            for (int i = 0; i < 49; i++)
            {
                float a = i * Mathf.PI * 2f / 48f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a), 0.06f, Mathf.Sin(a)));
            }
            if (kind == 6) return;
            if (kind == 0)
            {
                WaterSheets(g);
                Particle(g, "WaterCore", new Color(0.5f, 0.9f, 1f, 0.7f), 0.43f, 16);
            }
            if (kind == 0 || kind == 3)
            {
                // Kind 0 gets 12 wider lines and kind 3 gets 7; their positions are left unset
                // here.
                for (int i = 0; i < (kind == 0 ? 12 : 7); i++) Line(g, "Sheet" + i, 12,
                    kind == 0 ? 0.3f : 0.23f, new Color(0.55f, 0.93f, 1, 0.85f));
                Particle(g, "Droplets", new Color(0.65f, 0.94f, 1), 0.85f, 160);
                Particle(g, "Foam", new Color(0.86f, 0.98f, 1), 0.65f, 80);
                Particle(g, "Mist", new Color(0.55f, 0.82f, 0.88f, 0.3f), 0.9f, 32);
            }
            else if (kind == 1)
            {
                Particle(g, "Debris", new Color(0.24f, 0.14f, 0.06f), 0.65f, 14);
                Particle(g, "Fire", new Color(1, 0.36f, 0.025f, 0.9f), 0.65f, 40);
                Particle(g, "HotCore", new Color(1, 0.85f, 0.35f, 0.8f), 0.22f, 14);
                Particle(g, "Sparks", new Color(1, 0.61f, 0.13f), 0.7f, 48);
                Particle(g, "Smoke", new Color(0.22f, 0.25f, 0.28f, 0.38f), 1.05f, 28);
            }
            else Particle(g, "Flash", new Color(0.6f, 0.9f, 1), 0.35f, 32);
        }

        /// <summary>
        /// Restarts every particle system under root, scaling speed, size and emitter radius by
        /// scale but not the particle count; names not listed take size 0.035, speed 1.1 and count
        /// 25.
        /// </summary>
        public static void Burst(GameObject root, int kind, float scale)
        {
            foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stop and clear first so a replayed effect does not add to particles left from an
                // earlier burst.
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = p.main;
                string n = p.name;
                float size = n == "WaterCore" ? 0.62f : n == "Fire" ? 0.83f : n == "HotCore" ? 0.57f : n == "Smoke" ? 0.62f : n == "Mist" ? 0.4f : n == "Foam" ? 0.19f : 0.035f;
                float speed = n == "WaterCore" ? 0.55f : n == "Sparks" ? 1.05f : n == "Droplets" ? 1f
                    : n == "Smoke" ? 0.35f : n == "Mist" ? 0.45f : n == "Fire" ? 0.48f : 1.1f;
                // With scale 2, WaterCore gets speed 0.44 to 1.1 and size 0.62 to 1.24 from a
                // radius 0.24 hemisphere.
                main.startSpeed = new ParticleSystem.MinMaxCurve(scale * speed * 0.4f, scale * speed);
                main.startSize = new ParticleSystem.MinMaxCurve(scale * size * 0.5f, scale * size);
                var shape = p.shape; shape.shapeType = ParticleSystemShapeType.Hemisphere;
                // Rotating the hemisphere by -90 degrees on x turns its dome to face up along the
                // root's y axis.
                shape.rotation = new Vector3(-90, 0, 0);
                shape.radius = scale * (0.12f);
                int count = n == "WaterCore" ? 14 : n == "Droplets" ? 140 : n == "Foam" ? 72 : n == "Mist" ? 24 : n == "Fire" ? 32 : n == "HotCore" ? 8 : n == "Sparks" ? 44 : n == "Smoke" ? 21 : n == "Debris" ? 12 : 25;
                p.Play(); p.Emit(count);
            }
        }
    }
}
