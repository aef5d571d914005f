/*
 * Builds and animates procedural hit effects chosen by an integer kind. PolishEffects.Build gives
 * an effect root its named line renderers, mesh sheets and particle systems. When an instance
 * starts, Burst re-seeds every particle system, and TobiEffect.Update then reshapes the children
 * by age until End returns the root to its pool or destroys it. Child names tie the three
 * together: Particle and Burst tune systems by name, and Update finds the sheets and ring by name,
 * so a rename must be made in all of them. WaterWake separately lends out at most 16 trail
 * objects, which requeue themselves after release.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    public static class PolishEffects
    {
        /// <summary>
        /// The generated materials and the sheet mesh are built on first use and then shared by
        /// every effect root. Nothing in this class frees them.
        /// </summary>
        static Material fireMat;
        static Material smokeMat;
        static Mesh splashSheet;
        static Material sheetMat;

        // Packs delay and visual duration into the effect data's color,
        // each as 0.01s centiseconds over two bytes.
        public static Color32 TimingColor(float delay, float span)
        {
            // Each value is clamped to 0–65535 hundredths, so the range is 0 to 655.35 s. Negative
            // inputs become 0.
            int d = Mathf.Clamp(Mathf.RoundToInt(delay * 100f), 0, ushort.MaxValue);
            int s = Mathf.Clamp(Mathf.RoundToInt(span * 100f), 0, ushort.MaxValue);
            // Worked example: span 3.0 becomes 300, which is stored as b = 44 (300 & 255) and a =
            // 1 (300 >> 8). Delay 1.5 becomes r = 150 and g = 0.
            return new Color32((byte)d, (byte)(d >> 8), (byte)s, (byte)(s >> 8));
        }

        public static void Timing(Color32 c, out float delay, out float span)
        {
            // This is the inverse of TimingColor: 44 + (1 << 8) = 300, and 300 × 0.01 gives back
            // 3.0 s. Only the hundredths survive the round trip.
            delay = (c.r + (c.g << 8)) * 0.01f;
            span = (c.b + (c.a << 8)) * 0.01f;
        }

        public static LineRenderer Line(GameObject root, string name, int points,
            float width, Color color)
        {
            // Points are in the child's local space, so moving or scaling the child moves or
            // scales the whole line.
            GameObject g = new GameObject(name); g.transform.SetParent(root.transform, false);
            LineRenderer line = g.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.sharedMaterial = KitVfx.glow;
            line.startColor = color;
            // The end color is the same hue at zero alpha, so every line fades out toward its last
            // point.
            line.endColor = new Color(color.r, color.g, color.b, 0f);
            return line;
        }

        // Procedural cloud texture: additive for fire, alpha-blended for smoke.
        static Material Cloud(bool fire)
        {
            // Fire and smoke each get one cached material, so the 128×128 texture is generated at
            // most once per mode.
            if (fire && fireMat) return fireMat;
            if (!fire && smokeMat) return smokeMat;
            Material m = new Material(KitVfx.glow);
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // dx and dy map the pixel to −1..1 from the texture centre. Two Perlin octaves
                // give n, weighted 0.6 and 0.25, so n stays within about 0..0.85.
                float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
                float n = Mathf.PerlinNoise(x * 0.061f, y * 0.061f) * 0.6f
                    + Mathf.PerlinNoise(x * 0.143f + 9, y * 0.143f) * 0.25f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha falls off with the radius, and the noise roughens the edge. At r = 0 the
                // alpha saturates at 1. At r = 1 it is at most −0.65 + 0.85 × 0.6, which is below
                // zero, so the rim is fully transparent. Near r = 0.8 the base is only 0.01, so
                // the noise alone decides the outline.
                float a = Mathf.Clamp01((1f - r) * 3.3f - 0.65f + n * 0.6f);
                float v = fire ? Mathf.Lerp(0.55f, 1f, n) : Mathf.Lerp(0.45f, 0.85f, n);
                // Color is multiplied by alpha, which is what the blend modes below expect: One
                // for additive fire and OneMinusSrcAlpha for smoke.
                t.SetPixel(x, y, new Color(v * a, v * a, v * a, a));
            }
            t.wrapMode = TextureWrapMode.Clamp; t.Apply();
            m.mainTexture = t;
            m.SetInt("_DstBlend", fire ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_Boost", fire ? 2.5f : 1f);
            if (fire) fireMat = m; else smokeMat = m;
            return m;
        }

        static void Particle(GameObject g, string name, Color color, float life, int max)
        {
            // The name is the key that Burst later reads to pick size, speed and emit count.
            // Passing a name this method does not test gives the default values.
            var particles = KitVfx.Particles(g, color, 0.5f, life, 1f, false);
            particles.name = name;
            var main = particles.main;
            main.maxParticles = max;
            // Only Droplets and Debris fall. Every other system floats.
            main.gravityModifier = name == "Droplets" ? 0.7f : name == "Debris" ? 1.5f : 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var size = particles.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, name == "Smoke" ? 2f : 1.25f));
            // Fire, HotCore and Sparks share the additive cloud, and Smoke uses the alpha one. For
            // these four the passed color is replaced by white, so the lifetime gradient alone
            // sets their tint.
            bool fire = name == "Fire" || name == "HotCore" || name == "Sparks";
            bool smoke = name == "Smoke";
            if (fire || smoke)
            {
                main.startColor = Color.white;
                var r = particles.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = Cloud(fire);
                if (name == "Sparks") { r.renderMode = ParticleSystemRenderMode.Stretch; r.lengthScale = 2.5f; r.velocityScale = 0.06f; }
                var col = particles.colorOverLifetime;
                col.color = new ParticleSystem.MinMaxGradient(
                    new Gradient
                    {
                        colorKeys = fire
                            ? new GradientColorKey[]
                            {
                                new GradientColorKey(new Color(1f, 0.96f, 0.6f), 0f),
                                new GradientColorKey(new Color(1f, 0.64f, 0.12f), 0.25f),
                                new GradientColorKey(new Color(1f, 0.24f, 0.015f), 0.7f),
                                new GradientColorKey(new Color(0.35f, 0.1f, 0.025f), 1f),
                            }
                            : new GradientColorKey[]
                            {
                                new GradientColorKey(new Color(0.35f, 0.29f, 0.23f), 0f),
                                new GradientColorKey(new Color(0.24f, 0.25f, 0.27f), 1f),
                            },
                        alphaKeys = new GradientAlphaKey[]
                        {
                            new GradientAlphaKey(fire ? 0.95f : 0.38f, 0f),
                            new GradientAlphaKey(fire ? 0.8f : 0.28f, 0.5f),
                            new GradientAlphaKey(0f, 1f),
                        },
                    });
                // Adds a random spin of up to ±1.5 per second. Other systems keep only their
                // random start angle.
                var rot = particles.rotationOverLifetime; rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            }
        }

        static Material SheetMaterial()
        {
            // The texture is built once, like Cloud's. No blend mode is set, so it keeps the glow
            // material's.
            if (sheetMat) return sheetMat;
            sheetMat = new Material(KitVfx.glow);
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float u = x / 127f, v = y / 127f;
                // body is the product of sines that vanish at u = 0, u = 1, v = 0 and v = 1, so
                // the texture fades to nothing on all four borders.
                float body = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.8f) * Mathf.Sin(v * Mathf.PI);
                float curl = Mathf.PerlinNoise(x * 0.065f, y * 0.13f);
                float bands = 0.55f + 0.45f * Mathf.Sin(y * 0.24f + x * 0.07f + curl * 4f);
                float a = body * (0.2f + 0.65f * curl);
                // The color is premultiplied by alpha. Green and blue stay high and red is lower,
                // so the diagonal bands read as light and dark streaks of blue-white.
                t.SetPixel(x, y, new Color(a * (0.3f + 0.5f * bands), a * (0.75f + 0.25f * bands), a, a));
            }
            t.wrapMode = TextureWrapMode.Clamp; t.Apply();
            sheetMat.mainTexture = t; sheetMat.SetFloat("_Boost", 1.8f);
            return sheetMat;
        }

        // Eight overlapping curved sheets, rotated around the vertical axis,
        // form one liquid mass.
        static void WaterSheets(GameObject root)
        {
            // The mesh is built once and shared by every root that calls this method.
            if (!splashSheet)
            {
                var vertices = new List<Vector3>();
                var uvs = new List<Vector2>();
                var triangles = new List<int>();
                const int radialCount = 9;
                const int angularCount = 7;
                // 9 × 7 = 63 vertices and 8 × 6 quads. The inner loop runs over the angle, so
                // index = radial * angularCount + angular.
                for (int radial = 0; radial < radialCount; radial++) for (int angular = 0; angular < angularCount; angular++)
                {
                    // ny runs from 0 to 1 along the radius, so the radius runs from 0.13 to 1.
                    float ny = radial / (float)(radialCount - 1);
                    // nx is an angle from −0.3 to 0.3 radians across the sheet's width.
                    float nx = (angular / (float)(angularCount - 1) - 0.5f) * 0.6f;
                    float baseRadius = 0.13f + ny * 0.87f;
                    float widening = 1f + 0.07f * Mathf.Sin(angular * 2.4f);
                    // The height follows sin(ny·π), so it is 0 at both the inner and outer edge.
                    // It peaks mid-radius at 0.44, varied by ±0.09 across the width.
                    vertices.Add(new Vector3(Mathf.Cos(nx) * baseRadius * widening,
                        Mathf.Sin(ny * Mathf.PI) * (0.44f + 0.09f * Mathf.Cos(nx * 7f)),
                        Mathf.Sin(nx) * baseRadius * widening));
                    uvs.Add(new Vector2(angular / (float)(angularCount - 1), ny));
                    if (radial < radialCount - 1 && angular < angularCount - 1)
                    {
                        int i = radial * angularCount + angular;
                        // Each grid cell becomes two triangles, one from the corners i, i+7, i+1
                        // and one from i+1, i+7, i+8.
                        triangles.AddRange(new[] { i, i + angularCount, i + 1, i + 1, i + angularCount, i + angularCount + 1 });
                    }
                }
                splashSheet = new Mesh { name = "Curved water mass sheets" };
                splashSheet.SetVertices(vertices); splashSheet.SetUVs(0, uvs); splashSheet.SetTriangles(triangles, 0);
                splashSheet.RecalculateNormals();
            }
            // The children are named MassSheet0–7, and Update finds them by those names to scale
            // them.
            for (int i = 0; i < 8; i++)
            {
                GameObject g = new GameObject("MassSheet" + i); g.transform.SetParent(root.transform, false);
                g.AddComponent<MeshFilter>().sharedMesh = splashSheet;
                g.AddComponent<MeshRenderer>().sharedMaterial = SheetMaterial();
                g.transform.localRotation = Quaternion.Euler(0, i * 45, 0);
            }
        }

        public static void Build(GameObject g, int kind)
        {
            // Kind 4 gets exactly 128 quad children named Tag0–127. Their colliders are removed at
            // once. Update reaches them with GetChild(i), so they must stay the first 128
            // children.
            if (kind == 4) { for (int i = 0; i < 128; i++) { GameObject t = GameObject.CreatePrimitive(PrimitiveType.Quad); Object.DestroyImmediate(t.GetComponent<Collider>()); t.name = "Tag" + i; t.transform.SetParent(g.transform, false); t.GetComponent<Renderer>().sharedMaterial = KitVfx.paper; t.transform.localScale = new Vector3(0.22f, 0.44f, 1f); } return; }
            if (kind == 5) return;
            // All remaining kinds get a ring: yellow-green for kind 6, orange for kind 1, cyan
            // otherwise. Its radius is 1, and Update sets its real size through localScale.
            LineRenderer ring = Line(g, "Ring", 49, 0.1f,
                kind == 6 ? new Color(0.8f, 0.9f, 0.3f, 0.8f)
                : kind == 1 ? new Color(1f, 0.35f, 0.02f, 0.8f) : new Color(0.55f, 0.93f, 1f, 0.9f));
            // 49 points over 48 steps put the last point on the first, which closes the loop.
            for (int i = 0; i < 49; i++) { float a = i * Mathf.PI * 2f / 48f; ring.SetPosition(i, new Vector3(Mathf.Cos(a), 0.06f, Mathf.Sin(a))); }
            // Kind 6 is the ring alone. Kind 5 returned earlier with no children, because Update
            // ends it at once.
            if (kind == 6) return;

            // Kind 0 is the only kind with both mesh sheets and line sheets. It uses 12 line
            // sheets where kind 3 uses 7, and Update relies on these same counts.
            if (kind == 0) { WaterSheets(g); Particle(g, "WaterCore", new Color(0.5f, 0.9f, 1f, 0.7f), 0.43f, 16); }
            if (kind == 0 || kind == 3)
            {
                int sheets = kind == 0 ? 12 : 7;
                for (int i = 0; i < sheets; i++) Line(g, "Sheet" + i, 12, kind == 0 ? 0.3f : 0.23f, new Color(0.55f, 0.93f, 1f, 0.85f));
                Particle(g, "Droplets", new Color(0.65f, 0.94f, 1f), 0.85f, 160);
                Particle(g, "Foam", new Color(0.86f, 0.98f, 1f), 0.65f, 80);
                Particle(g, "Mist", new Color(0.55f, 0.82f, 0.88f, 0.3f), 0.9f, 32);
            }
            else if (kind == 1)
            {
                Particle(g, "Debris", new Color(0.24f, 0.14f, 0.06f), 0.65f, 14);
                Particle(g, "Fire", new Color(1f, 0.36f, 0.025f, 0.9f), 0.65f, 40);
                Particle(g, "HotCore", new Color(1f, 0.85f, 0.35f, 0.8f), 0.22f, 14);
                Particle(g, "Sparks", new Color(1f, 0.61f, 0.13f), 0.7f, 48);
                Particle(g, "Smoke", new Color(0.22f, 0.25f, 0.28f, 0.38f), 1.05f, 28);
            }
            else Particle(g, "Flash", new Color(0.6f, 0.9f, 1f), 0.35f, 32);
        }

        public static void Burst(GameObject root, int kind, float scale)
        {
            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping with clear first discards particles left over from the root's previous
                // use in the pool.
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = p.main;
                string xn = p.name;
                // e is the maximum start size per unit of scale, and the minimum is half of it.
                // Names not listed, such as Droplets, Sparks, Debris and Flash, get 0.035.
                float e = xn == "WaterCore" ? 0.62f : xn == "Fire" ? 0.83f
                    : xn == "HotCore" ? 0.57f : xn == "Smoke" ? 0.62f
                    : xn == "Mist" ? 0.4f : xn == "Foam" ? 0.19f : 0.035f;
                float ss = xn == "WaterCore" ? 0.55f
                    : xn == "Sparks" ? 1.05f : xn == "Droplets" ? 1f
                    : xn == "Smoke" ? 0.35f : xn == "Mist" ? 0.45f
                    : xn == "Fire" ? 0.48f : 1.1f;
                // Worked example: Droplets at scale 2 start at speeds of 0.8–2, with sizes of
                // 0.035–0.07, from a hemisphere of radius 0.24.
                main.startSpeed = new ParticleSystem.MinMaxCurve(scale * ss * 0.4f, scale * ss);
                main.startSize = new ParticleSystem.MinMaxCurve(scale * e * 0.5f, scale * e);
                var shape = p.shape;
                // The emission shape is a hemisphere tilted −90° about X, and its radius grows
                // with the scale.
                shape.shapeType = ParticleSystemShapeType.Hemisphere;
                shape.rotation = new Vector3(-90f, 0f, 0f);
                shape.radius = scale * 0.12f;
                // Each count fits under the maxParticles that Particle set, for example 140
                // Droplets against 160. A name with no entry emits 25.
                int n = xn == "WaterCore" ? 14 : xn == "Droplets" ? 140 : xn == "Foam" ? 72 : xn == "Mist" ? 24 : xn == "Fire" ? 32 : xn == "HotCore" ? 8 : xn == "Sparks" ? 44 : xn == "Smoke" ? 21 : xn == "Debris" ? 12 : 25;
                p.Play(); p.Emit(n);
            }
        }
    }

    // Rented from a bounded pool of trail renderers.
    public class WaterWake : MonoBehaviour
    {
        /// <summary>
        /// The queue holds only released, inactive wakes. live counts every wake that exists, and
        /// OnDestroy decrements it.
        /// </summary>
        static readonly Queue<WaterWake> pool = new Queue<WaterWake>();
        static int live;
        TrailRenderer trail;
        float until;
        bool following;

        public static WaterWake Rent()
        {
            // Queued wakes that Unity has already destroyed compare as null, so the loop skips
            // them.
            WaterWake w = null;
            while (pool.Count > 0 && !w) w = pool.Dequeue();
            if (!w)
            {
                // Once 16 wakes exist and none is free, the method returns null, and callers must
                // handle that.
                if (live >= 16) return null;
                GameObject g = new GameObject("Tobirama pooled water wake");
                w = g.AddComponent<WaterWake>();
                w.trail = g.AddComponent<TrailRenderer>();
                w.trail.sharedMaterial = KitVfx.glow;
                w.trail.time = 0.22f;
                w.trail.widthCurve = new AnimationCurve(new Keyframe(0f, 2.4f), new Keyframe(0.45f, 1.4f), new Keyframe(1f, 0f));
                w.trail.startColor = new Color(0.42f, 0.78f, 1f, 0.42f);
                w.trail.time = 0.3f; w.trail.endColor = Color.clear;
                w.trail.minVertexDistance = 0.12f;
                live++;
            }
            w.gameObject.layer = 0;
            w.gameObject.SetActive(true);
            // A rented wake starts with an empty trail and draws nothing until the first Follow
            // call.
            w.trail.Clear(); w.trail.emitting = false;
            w.following = true;
            return w;
        }

        public void Follow(Vector3 p) { transform.position = p; trail.emitting = true; }

        public void Release()
        {
            following = false; trail.emitting = false;
            // The wake waits 0.25 s before Update recycles it, which gives the trail time to fade.
            until = Time.time + 0.25f;
        }

        void Update()
        {
            // SetActive(false) stops Update, so a wake is queued only once per release.
            if (!following && Time.time >= until)
            {
                trail.Clear(); gameObject.SetActive(false); pool.Enqueue(this);
            }
        }

        void OnDestroy() { live--; }
    }

    public class TobiEffect : MonoBehaviour
    {
        /// <summary>
        /// kind selects what Build creates and how Update animates it. It must be the same value
        /// that was used to build this root.
        /// </summary>
        public int kind;
        bool initialized;
        bool counted;
        /// <summary>
        /// activeBursts counts live kind 1 instances. PeakBursts records the highest count seen.
        /// </summary>
        static int activeBursts;
        public static int PeakBursts;
        float born, scale, nextBurst;
        EffectData data;
        CharacterBody owner;
        string key;
        int decor;
        /// <summary>
        /// This holds kind 4 instances, keyed by owner and generic id. A later instance with the
        /// same key replaces the earlier one.
        /// </summary>
        static readonly Dictionary<string, TobiEffect> fields = new Dictionary<string, TobiEffect>();
        public static int ActiveFields { get { return fields.Count; } }

        // Pooled effect roots are reused, so state resets on enable.
        void OnEnable()
        {
            initialized = false;
            born = Time.time;
            decor = 0;
            nextBurst = 0f;
        }

        void OnDisable()
        {
            // counted makes sure each kind 1 instance decrements activeBursts exactly once.
            if (counted) { activeBursts--; counted = false; }
            // The entry is removed only if it still points to this instance, so a newer field that
            // took over the key stays registered.
            if (key != null && fields.ContainsKey(key) && fields[key] == this) fields.Remove(key);
            key = null;
        }

        void End()
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            var helper = GetComponent<EffectManagerHelper>();
            if (helper && helper.OwningPool != null) helper.ReturnToPool();
            else Destroy(gameObject);
        }

        void Update()
        {
            // The effect stays idle until EffectComponent supplies effectData, and it checks again
            // each frame.
            if (!initialized)
            {
                var comp = GetComponent<EffectComponent>();
                if (!comp || comp.effectData == null) return;
                if (kind == 1)
                {
                    // Once 40 kind 1 effects are live, any new one ends at once and is never
                    // counted.
                    if (activeBursts >= 40) { End(); return; }
                    counted = true; activeBursts++;
                    PeakBursts = Mathf.Max(PeakBursts, activeBursts);
                }
                data = comp.effectData;
                scale = data.scale;
                GameObject creator = data.ResolveNetworkedObjectReference();
                owner = creator ? creator.GetComponent<CharacterBody>() : null;
                // If there is no owner, the key falls back to 0 plus the generic id.
                key = (owner ? owner.GetInstanceID() : 0) + ":" + data.genericUInt;
                initialized = true;
                born = Time.time;
                if (kind == 4) fields[key] = this;
                // Kind 5 only signals: it stops the TandemField with the same key and then ends.
                if (kind == 5) { TandemField.Stop(key); End(); return; }
                // Kind 3 always bursts at scale 2.1, which matches the fixed limit of 2 that
                // Update uses for its sheets and ring.
                if (kind != 4) PolishEffects.Burst(gameObject, kind, kind == 3 ? 2.1f : scale);
                Kit.Log("FX_INIT kind=" + kind + " at=" + transform.position);
            }
            float age = Time.time - born;
            if (kind == 4)
            {
                // Age is measured from the creator's run timestamp, stored in genericFloat, rather
                // than from local spawn time.
                age = Mathf.Max(0f, RoR2.Run.FixedTimeStamp.now.t - data.genericFloat);
                if (!owner || !owner.healthComponent.alive) { End(); return; }
                // Every observer derives the same timing from the creator's
                // run timestamp, so a late joiner starts mature.
                float delay, span;
                PolishEffects.Timing(data.color, out delay, out span);
                // t is the progress through the window from delay to delay + span. A span of at
                // least 0.1 avoids dividing by zero.
                float t = Mathf.Clamp01((age - delay) / Mathf.Max(0.1f, span));
                const int pearls = 128;
                // Three tags show for the first half second, then 12 plus 30 per second,
                // capped at 128. At age 2 that is 12 + 45 = 57, and all 128 show at about 4.37 s.
                int target = age < 0.5f ? 3 : Mathf.Clamp(12 + Mathf.FloorToInt((age - 0.5f) * 30f), 3, pearls);
                for (int i = 0; i < pearls; i++)
                {
                    // Sunflower phyllotaxis spreads the tags evenly over a disk.
                    var child = transform.GetChild(i);
                    child.gameObject.SetActive(i < target);
                    float angle = i * 2.399963f;
                    // The square root spaces the tags evenly by area. Tag 127 sits near 0.86 ×
                    // scale from the centre.
                    float radial = scale * 0.86f * Mathf.Sqrt((i + 0.5f) / pearls);
                    // (i × 17 % 11) gives heights in 11 steps of 0.96 from 0.45, and each tag bobs
                    // by ±0.22. For example, tag 1 gets 17 % 11 = 6, which puts it at 6.21.
                    Vector3 at = new Vector3(Mathf.Cos(angle) * radial,
                        0.45f + (i * 17 % 11) * 0.96f + Mathf.Sin(age * 6f + i) * 0.22f,
                        Mathf.Sin(angle) * radial);
                    // Tags start at the emitter and move out over half a second.
                    if (age < 0.5f) at = Vector3.Lerp(data.start - transform.position, at, age / 0.5f);
                    child.localPosition = at;
                    child.localRotation = Quaternion.Euler(65f + Mathf.Sin(age * 8f + i) * 35f,
                        angle * Mathf.Rad2Deg + age * 160f, i * 37);
                }
                // Explosions fire only inside the timing window and at most 96 times. Their
                // spacing shrinks from 0.1 s to 0.045 s as t rises.
                if (age >= delay && age < delay + span && age >= nextBurst && decor < 96)
                {
                    float angle = decor * 2.399963f;
                    float radial = scale * Mathf.Lerp(0.35f, 0.65f, t);
                    // decor % 4 picks one of four height levels. At t = 1 the top level is 0.6 + 3
                    // × 2.5333 ≈ 8.2.
                    float height = 0.6f + (decor % 4) * 2.5333333f * Mathf.Lerp(0.65f, 1f, t);
                    Vector3 at = transform.position + new Vector3(Mathf.Cos(angle) * radial, height, Mathf.Sin(angle) * radial);
                    // The last argument false keeps the spawn local, so every client spawns its
                    // own decorative explosions.
                    EffectManager.SpawnEffect(KitVfx.explosion,
                        new EffectData { origin = at, scale = scale * Mathf.Lerp(0.26f, 0.36f, t) * (1f + 0.15f * Mathf.Sin(decor * 3.7f)) }, false);
                    // Even steps add a second, smaller explosion, 1.65 radians further round and
                    // two height levels higher.
                    if ((decor & 1) == 0)
                    {
                        float a2 = angle + 1.65f;
                        float height2 = 0.6f + ((decor + 2) % 4) * 2.5333333f * Mathf.Lerp(0.65f, 1f, t);
                        EffectManager.SpawnEffect(KitVfx.explosion,
                            new EffectData { origin = transform.position + new Vector3(Mathf.Cos(a2) * radial, height2, Mathf.Sin(a2) * radial), scale = scale * Mathf.Lerp(0.16f, 0.23f, t) }, false);
                    }
                    decor++;
                    nextBurst = age + Mathf.Lerp(0.1f, 0.045f, t);
                }
                // The field ends 0.95 s after its window closes, and never later than 60 s of age.
                if (age > delay + span + 0.95f || age > 60f) End();
                return;
            }
            if (kind == 0)
            {
                // The mass sheets grow over 0.23 s and flatten between 0.18 s and 0.73 s. They are
                // hidden at 0.73 s, when dissolve reaches 0.
                float grow = Mathf.Clamp01(age / 0.23f);
                float dissolve = 1f - Mathf.Clamp01((age - 0.18f) / 0.55f);
                for (int i = 0; i < 8; i++)
                {
                    Transform sheet = transform.Find("MassSheet" + i);
                    sheet.gameObject.SetActive(age < 0.73f);
                    sheet.localScale = new Vector3(scale * grow * (0.88f + 0.08f * Mathf.Sin(i)),
                        scale * (0.38f + 0.62f * grow) * dissolve, scale * grow);
                }
            }
            // Kind 0 sheets reach out to scale, and kind 3 sheets to a fixed 2.
            if (kind == 0 || kind == 3)
            {
                float limit = kind == 0 ? scale : 2f;
                int n = kind == 0 ? 12 : 7;
                for (int i = 0; i < n; i++)
                {
                    Transform st = transform.Find("Sheet" + i);
                    LineRenderer line = st.GetComponent<LineRenderer>();
                    float a = i * Mathf.PI * 2f / n;
                    // The line sheets reach full length at 0.44 s. Their width fades from 0.2 s to
                    // 0.75 s, and they are hidden at 0.76 s.
                    float edge = limit * Mathf.Clamp01(age / 0.44f);
                    float dissolve = 1f - Mathf.Clamp01((age - 0.2f) / 0.55f);
                    line.widthMultiplier = (kind == 0 ? 0.06f : 0.1f) * limit * dissolve;
                    st.gameObject.SetActive(age < 0.76f);
                    // Each line is an arch 0.22, 0.30 or 0.38 times the limit high, chosen by i %
                    // 3, and the arch sinks to flat by 1.1 s.
                    for (int p = 0; p < 12; p++)
                    {
                        float u = p / 11f;
                        float radial = edge * u;
                        line.SetPosition(p, new Vector3(Mathf.Cos(a) * radial,
                            Mathf.Sin(u * Mathf.PI) * limit * (0.22f + 0.08f * (i % 3)) * (1f - Mathf.Clamp01(age / 1.1f)),
                            Mathf.Sin(a) * radial));
                    }
                }
            }
            Transform ring = transform.Find("Ring");
            if (ring)
            {
                // Kind 6 keeps its ring at full scale for its whole 0.65 s life. Other kinds
                // expand from 0.1 to their limit over 0.4 s and hide it at 0.5 s. Ring width
                // reaches zero at 0.6 s for every kind.
                ring.gameObject.SetActive(kind == 6 || age < 0.5f);
                ring.localScale = Vector3.one * (kind == 6 ? scale : Mathf.Lerp(0.1f, kind == 3 ? 2f : scale, Mathf.Clamp01(age / 0.4f)));
                ring.GetComponent<LineRenderer>().widthMultiplier =
                    (kind == 0 ? 0.24f : 0.1f) * (1f - Mathf.Clamp01(age / 0.6f));
            }
            // Kind 6 ends at 0.65 s and the other non-field kinds at 1.2 s. Kind 4 returned
            // earlier, and kind 5 never reaches this line.
            if (age > (kind == 6 ? 0.65f : 1.2f)) End();
        }
    }
}
