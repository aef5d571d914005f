/*
 * Binds the skill kit's tunable values and builds the shared visual assets and effect prefabs.
 * KitTuning binds every config entry, then runs one-time migrations that replace only values still
 * at an earlier default, each guarded by a persisted flag. KitVfx creates materials and procedural
 * textures, then builds effect prefabs and adds each one to a shared effect list; Ghost builds
 * projectile ghosts from those materials. Emit, Field and StopField send networked effects, and
 * Field packs tag timing into the effect data. WaterFlow animates a kind-0 ghost model and drives
 * a rented wake. Init must run before any entry is read, and Prepare must run before Ghost, Emit
 * or Field, because all of them read the statics these calls fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using EntityStates;
using RoR2.Navigation;

namespace TobiramaSenju
{
    public static class KitTuning
    {
        /// <summary>
        /// Each entry stays null until Init binds it, so any read before Init throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<float> WaterDamage, WaterPathDamage, WaterRadius, WaterSpeed, WaterLife, WaterCooldown, WaterProc;
        public static ConfigEntry<float> KunaiDamage, KunaiSpeed, AnchorLife, RaijinCooldown, KunaiProc, ArrivalRadius;
        public static ConfigEntry<float> TagDamage, TagBonusDamage, TagFinalDamage, TagRadius, TagCooldown, TagInterval, TagDelay, TagRange, TagProc, TagHeight;
        public static ConfigEntry<float> SlashDamage, SlashRange, SlashCone, MarkDuration, MarkBonus;
        public static ConfigEntry<int> TagPulses;
        public static ConfigEntry<bool> Verbose;

        /// <summary>
        /// Returns true when a stored value is within 0.0005 of an earlier default. For example,
        /// 7.5001 counts as the earlier 7.5 and is migrated, while a user value of 7.6 is kept.
        /// </summary>
        private static bool Old(ConfigEntry<float> e, float v) { return Math.Abs(e.Value - v) < 0.0005f; }

        /// <summary>
        /// Binds every entry first and only then runs the migrations, because each migration reads
        /// entries bound above it. The migrations run in order within one call, so an old file can
        /// pass through several of them: WaterSpeed 38 becomes 34 at the 0.17 step and then 52 at
        /// the 0.20 step, and TagDelay 1 becomes 0.75 and then 0.62.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            WaterDamage = c.Bind("Water Dragon", "Damage", 16f, "Burst damage coefficient (16 = 1600%) when the dragon bursts at the end of its path, on terrain or on a boss.");
            WaterPathDamage = c.Bind("Water Dragon", "PathDamage", 6f, "Damage coefficient (6 = 600%) dealt once to each enemy the dragon plows through.");
            WaterRadius = c.Bind("Water Dragon", "Playable03Radius", 9f, "Burst radius in metres.");
            WaterSpeed = c.Bind("Water Dragon", "Speed", 52f, "Dragon travel speed in metres per second.");
            WaterLife = c.Bind("Water Dragon", "Lifetime", 3f, "Seconds of travel before the dragon bursts (range = Speed x Lifetime).");
            WaterCooldown = c.Bind("Water Dragon", "Cooldown", 7f, "Seconds; starts when the cast ends.");
            WaterProc = c.Bind("Water Dragon", "Proc", 1f, "Proc coefficient for path and burst hits.");
            KunaiDamage = c.Bind("Flying Raijin", "KunaiDamage", 8f, "Each of the first two projectiles. 0.15 default: 800%; the third is a teleport anchor only.");
            // This flag is a persisted config entry. Once it is true, the kunai check never runs
            // again, even if the user later types 4 back in.
            ConfigEntry<bool> migrated = c.Bind("Migration", "Kunai015Applied", false, "One-time migration of the former default 400% kunai; custom values are retained.");
            if (!migrated.Value)
            {
                // Only a value within 0.0001 of 4 is treated as the old default. Any other value
                // is left alone, and the flag is set whether or not a change was made.
                if (Math.Abs(KunaiDamage.Value - 4f) < 0.0001f) KunaiDamage.Value = 8f;
                migrated.Value = true;
            }
            KunaiSpeed = c.Bind("Flying Raijin", "Speed", 48f, "Projectile m/s.");
            AnchorLife = c.Bind("Flying Raijin", "AnchorLifetime", 3f, "Expires without teleport.");
            RaijinCooldown = c.Bind("Flying Raijin", "Cooldown", 9f, "Two base charges. One consumed per burst; free recast. Sequential recharge begins on state end.");
            KunaiProc = c.Bind("Flying Raijin", "Proc", 0.8f, "First two kunai.");
            ArrivalRadius = c.Bind("Flying Raijin", "ArrivalSearchRadius", 3f, "Maximum clearance search around impact, never through a wall.");
            SlashDamage = c.Bind("Flying Raijin", "SlashDamage", 12f, "Flying Raijin Slash damage coefficient (12 = 1200%) on a marked enemy, times the mark bonus.");
            SlashRange = c.Bind("Flying Raijin", "SlashRange", 40f, "Maximum distance to a marked enemy for Flying Raijin Slash.");
            SlashCone = c.Bind("Flying Raijin", "SlashAimCone", 14f, "Half-angle in degrees around the aim within which a marked enemy is chosen for the slash.");
            MarkDuration = c.Bind("Flying Thunder God Formula", "MarkSeconds", 8f, "How long a kunai or slash brand lasts on an enemy.");
            MarkBonus = c.Bind("Flying Thunder God Formula", "MarkBonus", 0.25f, "Extra damage fraction (0.25 = +25%) a marked enemy takes from the next Water Dragon burst, Tandem final blast or Raijin slash (consumes the mark).");
            TagHeight = c.Bind("Tandem Tags", "FinalPlaytestVerticalSpan", 7f, "Height in metres of the blast area above the target surface.");
            TagDamage = c.Bind("Tandem Tags", "FinalPlaytestDamagePerPulse", 10f, "Damage coefficient of each detonation wave (10 = 1000%) to enemies in that wave's ring.");
            TagBonusDamage = c.Bind("Tandem Tags", "StuckTagBonusDamage", 8f, "Extra coefficient (8 = 800%) each wave deals to enemies with tags stuck on them that are inside the wave.");
            TagFinalDamage = c.Bind("Tandem Tags", "FinalBlastDamage", 40f, "Damage coefficient (40 = 4000%) of the final blast to everything in the area.");
            TagRadius = c.Bind("Tandem Tags", "Playable03Radius", 28f, "Area radius in metres.");
            TagCooldown = c.Bind("Tandem Tags", "Cooldown", 28f, "Seconds.");
            TagPulses = c.Bind("Tandem Tags", "Playable03Pulses", 6, "Number of tag generations before the final blast (1..6).");
            TagInterval = c.Bind("Tandem Tags", "Playable03PulseInterval", 0.36f, "Seconds between tag generations (each detonation scatters the next generation).");
            TagDelay = c.Bind("Tandem Tags", "FirstPulseDelay", 0.62f, "Seconds from the throw until the thrown tag detonates (generation 1).");
            TagRange = c.Bind("Tandem Tags", "MaxRange", 30f, "Aimed valid surface search range.");
            TagProc = c.Bind("Tandem Tags", "Playable03ProcPerPulse", 1f, "Proc coefficient of each wave and the final blast.");
            Verbose = c.Bind("Debug", "VerboseLog", false, "Write detailed hit and timing lines to the BepInEx log. No gameplay effect.");
            ConfigEntry<bool> migrated017 = c.Bind("Migration", "Kit017Applied", false, "One-time 0.17.0 migration of old Water Dragon and Tandem defaults; custom values are retained.");
            if (!migrated017.Value)
            {
                if (Old(WaterDamage, 18)) WaterDamage.Value = 16;
                if (Old(WaterRadius, 7.5f)) WaterRadius.Value = 9f;
                if (Old(WaterSpeed, 38)) WaterSpeed.Value = 34f;
                if (Old(WaterLife, 4)) WaterLife.Value = 1.4f;
                if (Old(TagDamage, 4.457143f)) TagDamage.Value = 10f;
                // TagPulses is an int, so this is an exact match rather than an Old tolerance
                // check.
                if (TagPulses.Value == 21) TagPulses.Value = 6;
                if (Old(TagInterval, 0.3f)) TagInterval.Value = 0.28f;
                if (Old(TagDelay, 1f)) TagDelay.Value = 0.75f;
                if (Old(TagProc, 0.06666666f)) TagProc.Value = 1f;
                migrated017.Value = true;
            }
            ConfigEntry<bool> migrated018 = c.Bind("Migration", "Kit018Applied", false, "One-time 0.18.0 migration of the Tandem cascade timing; custom values are retained.");
            if (!migrated018.Value)
            {
                if (Old(TagDelay, 0.75f)) TagDelay.Value = 0.62f;
                if (Old(TagInterval, 0.28f)) TagInterval.Value = 0.36f;
                migrated018.Value = true;
            }
            ConfigEntry<bool> migrated020 = c.Bind("Migration", "Kit020Applied", false, "One-time 0.20.0 migration of the Water Dragon range and Tandem area defaults; custom values are retained.");
            if (!migrated020.Value)
            {
                if (Old(WaterSpeed, 34f)) WaterSpeed.Value = 52f;
                if (Old(WaterLife, 1.4f)) WaterLife.Value = 3f;
                if (Old(TagRadius, 11.25f)) TagRadius.Value = 20f;
                migrated020.Value = true;
            }
            // This runs after the 0.20 step, so a radius of 11.25 that step has just moved to 20
            // also ends at 28 here.
            ConfigEntry<bool> migrated021 = c.Bind("Migration", "Kit021Applied", false, "One-time 0.21.0 migration of the Tandem area default (20 -> 28 m); custom values are retained.");
            if (!migrated021.Value)
            {
                // Accepts either earlier default, so the radius reaches 28 whether or not the 0.20
                // step ever changed it.
                if (Old(TagRadius, 20) || Old(TagRadius, 11.25f)) TagRadius.Value = 28;
                migrated021.Value = true;
            }
        }

        /// <summary>
        /// Clamps the configured pulse count into 1..6, so 0 gives 1 and an unmigrated 21 gives 6.
        /// Field packs this value into a single colour byte.
        /// </summary>
        public static int Waves { get { return Mathf.Clamp(TagPulses.Value, 1, 6); } }
    }

    /// <summary>
    /// Unity's serializer fills these public fields by name, so renaming a field changes which data
    /// binds to it.
    /// </summary>
    [Serializable]
    public class DragonData
    {
        public DragonMesh[] meshes;
    }

    [Serializable]
    public class DragonMesh
    {
        public string name;
        public float[] v;
        public float[] uv;
        public int[] tri;
    }

    /// <summary>
    /// Holds the materials and effect prefabs that Prepare fills. These fields are null until
    /// Prepare has run.
    /// </summary>
    public static class KitVfx
    {
        public static GameObject splash;
        public static GameObject explosion;
        public static GameObject teleport;
        public static GameObject emerge;
        public static GameObject indicator;
        public static GameObject tagField;
        public static GameObject tagStop;
        public static Material water;
        public static Material foam;
        public static Material paper;
        public static Material metal;
        public static Material gold;
        public static Material glow;

        /// <summary>
        /// Falls back to Unity's Standard shader if the game shader is not found. The HasProperty
        /// checks skip properties the fallback shader lacks, and a _Cull of 0 turns culling off so
        /// both faces of thin meshes render.
        /// </summary>
        public static Material Material(Color color)
        {
            Material result = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            result.color = color;
            if (result.HasProperty("_SpecularStrength")) result.SetFloat("_SpecularStrength", 0.5f);
            if (result.HasProperty("_Cull")) result.SetInt("_Cull", 0);
            return result;
        }

        /// <summary>
        /// Builds the local materials and textures first, then the other material groups, and
        /// creates the effect prefabs last, after every material group exists.
        /// </summary>
        public static void Prepare()
        {
            // .gamma converts the linear colour into gamma space before it is assigned.
            water = Material(new Color(0.32f, 0.76f, 0.88f).gamma);
            water.SetColor("_EmColor", new Color(0.08f, 0.38f, 0.48f));
            water.SetFloat("_EmPower", 0.8f);
            water.SetTexture("_EmTex", Texture2D.whiteTexture);
            foam = Material(new Color(0.75f, 0.96f, 1f));
            metal = Material(new Color(0.18f, 0.22f, 0.26f));
            gold = Material(new Color(1f, 0.74f, 0.1f));
            paper = Material(new Color(0.94f, 0.86f, 0.65f));
            // Sets up an alpha-blended, unlit material that does not write depth. Render queue
            // 3001 draws it just after the standard transparent queue (3000).
            glow = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
            glow.SetColor("_TintColor", Color.white);
            glow.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            glow.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            glow.SetInt("_ZWrite", 0);
            glow.SetInt("_Cull", 0);
            glow.SetFloat("_AlphaBoost", 1);
            glow.SetFloat("_AlphaBias", 0);
            glow.SetFloat("_Boost", 1);
            glow.SetFloat("_InvFade", 0);
            glow.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            glow.EnableKeyword("DISABLEREMAP");
            glow.DisableKeyword("USE_CLOUDS");
            glow.DisableKeyword("CALCTEXTUREALPHA");
            glow.renderQueue = 3001;
            // Draws a soft radial disc, where r is the distance from the texture centre normalized
            // to 1 at the edge midpoints. Alpha is (1 - r) * 1.8, clamped. The centre and anything
            // within r of about 0.44 are opaque, r = 0.5 gives 0.9, and the corners (r > 1) are
            // fully transparent.
            Texture2D cloudMask = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float r = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                float a = Mathf.Clamp01((1f - r) * 1.8f);
                cloudMask.SetPixel(x, y, new Color(a, a, a, a));
            }
            cloudMask.wrapMode = TextureWrapMode.Clamp;
            cloudMask.Apply();
            glow.mainTexture = cloudMask;
            // White cloud textures leave the colour unchanged wherever the shader samples them.
            glow.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            glow.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            Texture2D waterTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // n stays within ±0.3, so the channels range about 0..0.6, 0.45..1.05 and
                // 0.6..1.2 before storage.
                float n = (Mathf.Sin(x * .36f + y * .54f) + Mathf.Sin(x * .9f - y * .13f)) * .15f;
                waterTexture.SetPixel(x, y, new Color(.3f + n, .75f + n, .9f + n));
            }
            // Repeat wrapping tiles the pattern when UVs fall outside 0..1.
            waterTexture.wrapMode = TextureWrapMode.Repeat;
            waterTexture.Apply();
            water.mainTexture = waterTexture;
            // Builds a 32x64 paper strip with dark strokes. Inside the box x 10..22, y 9..55, rows
            // where y % 8 < 2 form bars, and a vertical stroke sits at 16 + ((y / 8) % 3 - 1) * 4.
            // Columns 3 and 28 form border lines. For example, at y = 20 the offset is +4, so the
            // stroke covers x 19..21.
            Texture2D ofuda = new Texture2D(32, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 32; x++)
            {
                bool kanji = (x > 9 && x < 23 && y > 8 && y < 56 && (y % 8 < 2 || Mathf.Abs(x - 16 - ((y / 8) % 3 - 1) * 4) < 2)) || x == 3 || x == 28;
                ofuda.SetPixel(x, y, kanji ? new Color(.1f, .06f, .04f) : new Color(.94f, .86f, .65f));
            }
            ofuda.Apply();
            paper.mainTexture = ofuda;
            StormFx.Prepare();
            WaterLook.Prepare();
            SplashLook.Prepare();
            DragonRig.Prepare();
            Marks.Prepare();
            MangaFx.Prepare();
            TandemLook.Prepare();
            // NewEffect prefabs are built by a custom builder and never pooled, while Effect
            // prefabs carry a TobiEffect kind and may be pooled.
            splash = NewEffect("TobiramaWaterBurst", WaterBurstFx.Build);
            teleport = Effect("TobiramaTeleport", 2);
            emerge = NewEffect("TobiramaWaterLaunch", WaterLaunchFx.Build);
            tagField = NewEffect("TobiramaTandemField", TandemField.Build);
            tagStop = Effect("TobiramaTagStop", 5);
            indicator = Effect("TobiramaTargetArea", 6);
        }

        /// <summary>
        /// Kind 0 gets only a ghost controller plus a DragonFlight added after cloning. Any other
        /// kind gets a kunai blade, a tag, two glints, a trail and a WaterFlow. Kind 2 uses gold,
        /// larger glints and a wider golden trail, and the rest use metal.
        /// </summary>
        public static GameObject Ghost(int kind)
        {
            GameObject root = new GameObject("TobiramaGhost" + kind);
            root.AddComponent<ProjectileGhostController>();
            if (kind != 0)
            {
                GameObject blade = new GameObject("KunaiBlade");
                blade.transform.SetParent(root.transform, false);
                Mesh mesh = new Mesh();
                // Describes a double pyramid: a tip at z 0.5, a back point at z -0.2 and four ring
                // points. Each of its eight triangles fans from the tip or the back point.
                mesh.vertices = new[] { new Vector3(0, 0, .5f), new Vector3(-.12f, 0, 0), new Vector3(0, .07f, 0), new Vector3(.12f, 0, 0), new Vector3(0, -.07f, 0), new Vector3(0, 0, -.2f) };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1, 5, 2, 1, 5, 3, 2, 5, 4, 3, 5, 1, 4 };
                mesh.RecalculateNormals();
                blade.AddComponent<MeshFilter>().sharedMesh = mesh;
                blade.AddComponent<MeshRenderer>().sharedMaterial = kind == 2 ? gold : metal;
                Component tag = StormFx.Part(blade, "FormulaTag", StormFx.quad, TandemLook.tag);
                tag.transform.localPosition = new Vector3(0, 0, -.32f);
                tag.transform.localRotation = Quaternion.Euler(90, 0, 0);
                tag.transform.localScale = new Vector3(.12f, .24f, 1);
                for (int i = 0; i < 2; i++)
                {
                    Component glint = StormFx.Part(blade, "Glint" + i, StormFx.quad, Marks.flashMat);
                    glint.transform.localPosition = new Vector3(0, 0, -.05f);
                    glint.transform.localRotation = Quaternion.Euler(0, i * 90, 0);
                    glint.transform.localScale = Vector3.one * (kind == 2 ? .34f : .22f);
                }
                TrailRenderer trail = root.AddComponent<TrailRenderer>();
                trail.sharedMaterial = glow;
                trail.startColor = kind == 2 ? new Color(1, .75f, .1f, .9f) : new Color(.6f, .8f, 1, .6f);
                trail.endColor = Color.clear;
                trail.time = .14f;
                trail.startWidth = kind == 2 ? .14f : .04f;
                trail.endWidth = 0;
            }
            if (kind != 0) root.AddComponent<WaterFlow>().kind = kind;
            // The template is cloned into a prefab without network registration and then destroyed
            // immediately, so no stray object stays in the scene.
            GameObject result = PrefabAPI.InstantiateClone(root, "TobiramaFlightGhost" + kind, false);
            UnityEngine.Object.DestroyImmediate(root);
            if (kind == 0) result.AddComponent<DragonFlight>();
            return result;
        }

        /// <summary>
        /// Stops and clears the system before configuring it, because Unity rejects a duration
        /// change while the system is playing. A non-looping system gets an emission rate of 0, so
        /// it emits nothing on its own. World simulation space leaves particles behind as the root
        /// moves, and alpha fades from 0.75 to 0 over each particle's life.
        /// </summary>
        public static ParticleSystem Particles(GameObject root, Color color, float size, float life, float speed, bool loop)
        {
            GameObject parts = new GameObject("Spray");
            parts.transform.SetParent(root.transform, false);
            ParticleSystem ps = parts.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = loop;
            main.duration = 1f;
            main.startLifetime = life;
            main.startSize = new ParticleSystem.MinMaxCurve(size * .5f, size);
            main.startSpeed = speed;
            main.startColor = color;
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = loop ? 30 : 0;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .15f;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = glow;
            ParticleSystem.ColorOverLifetimeModule cbl = ps.colorOverLifetime;
            cbl.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(color, 0), new GradientColorKey(color, 1) }, new[] { new GradientAlphaKey(.75f, 0), new GradientAlphaKey(0, 1) });
            cbl.color = gradient;
            return ps;
        }

        /// <summary>
        /// Builds a template, lets PolishEffects.Build add its visuals, clones it into a prefab and
        /// records its EffectDef. EffectManager finds prefabs through the effect catalog, so each
        /// def in effects must be registered before its first spawn.
        /// </summary>
        private static GameObject Effect(string name, int kind)
        {
            GameObject template = new GameObject(name);
            template.AddComponent<EffectComponent>().applyScale = false;
            template.AddComponent<VFXAttributes>().DoNotPool = false;
            template.AddComponent<EffectManagerHelper>();
            template.AddComponent<TobiEffect>().kind = kind;
            PolishEffects.Build(template, kind);
            GameObject prefab = PrefabAPI.InstantiateClone(template, name, false);
            UnityEngine.Object.DestroyImmediate(template);
            effects.Add(new EffectDef(prefab));
            return prefab;
        }

        private static GameObject NewEffect(string name, Action<GameObject> build)
        {
            GameObject template = new GameObject(name);
            template.AddComponent<EffectComponent>().applyScale = false;
            template.AddComponent<VFXAttributes>().DoNotPool = true;
            build(template);
            GameObject prefab = PrefabAPI.InstantiateClone(template, name, false);
            UnityEngine.Object.DestroyImmediate(template);
            effects.Add(new EffectDef(prefab));
            return prefab;
        }

        /// <summary>
        /// start defaults to the origin. The rotation is taken from the explicit rotation first,
        /// then from a turn of world up onto the given normal, and otherwise is identity. Passing
        /// true makes EffectManager transmit the effect to clients.
        /// </summary>
        public static void Emit(GameObject prefab, Vector3 p, float scale, Vector3? end = null, Vector3? normal = null, Quaternion? rotation = null, float generic = 0)
        {
            EffectManager.SpawnEffect(prefab, new EffectData { origin = p, scale = scale, start = end ?? p, genericFloat = generic, rotation = rotation ?? (normal != null ? Quaternion.FromToRotation(Vector3.up, normal.Value) : Quaternion.identity) }, true);
        }

        /// <summary>
        /// Packs the tag timing into the effect data: scale carries the radius, and the top bit of
        /// genericUInt marks an airborne throw, so id must fit in 31 bits. The colour bytes hold
        /// the delay in centiseconds (low byte, then high byte), the interval in centiseconds
        /// clamped to 1..255 with a 0.05 s floor, and the wave count. With the defaults 0.62, 0.36
        /// and 6, the bytes are 62, 0, 36 and 6. An interval above 2.55 s is stored as 255.
        /// </summary>
        public static void Field(CharacterBody owner, Vector3 p, uint id, float start, Vector3 hand, bool air = false)
        {
            EffectData data = new EffectData
            {
                origin = p,
                start = hand,
                scale = KitTuning.TagRadius.Value,
                genericUInt = id | (air ? 0x80000000u : 0),
                genericFloat = start,
                color = new Color32((byte)(Mathf.Clamp(Mathf.RoundToInt(KitTuning.TagDelay.Value * 100), 0, 65535) & 255),
                (byte)(Mathf.Clamp(Mathf.RoundToInt(KitTuning.TagDelay.Value * 100), 0, 65535) >> 8),
                (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(.05f, KitTuning.TagInterval.Value) * 100), 1, 255),
                (byte)KitTuning.Waves)
            };
            data.SetNetworkedObjectReference(owner.gameObject);
            EffectManager.SpawnEffect(tagField, data, true);
        }

        /// <summary>
        /// Sends the same id that Field used along with the owner reference, so the stop effect can
        /// be matched to that owner's field.
        /// </summary>
        public static void StopField(CharacterBody owner, uint id)
        {
            EffectData data = new EffectData { origin = owner.corePosition, genericUInt = id };
            data.SetNetworkedObjectReference(owner.gameObject);
            EffectManager.SpawnEffect(tagStop, data, true);
        }

        /// <summary>
        /// Collects the def of every prefab that Effect and NewEffect create.
        /// </summary>
        public static readonly List<EffectDef> effects = new List<EffectDef>();
    }

    /// <summary>
    /// Animates the kind-0 dragon model under a ghost and moves its water wake. For any other kind,
    /// LateUpdate returns at once.
    /// </summary>
    public class WaterFlow : MonoBehaviour
    {
        public int kind;
        private float born;
        private float behind;
        private Transform model;
        private WaterWake wake;
        private UnityEngine.Renderer[] parts;
        private static readonly MaterialPropertyBlock fadeBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Runs on every enable, so a reused ghost restarts its timing. For kind 0, a backward ray
        /// shortens the 1.6 m start offset so the model does not begin inside a wall: a hit at 1.2
        /// m gives 0.7 m, and a hit within 0.5 m gives 0. The wake rented here is returned in
        /// OnDisable.
        /// </summary>
        private void OnEnable()
        {
            born = Time.time;
            model = transform.Find("SingleDragon");
            behind = 1.6f;
            RaycastHit hit;
            if (kind == 0 && UnityEngine.Physics.Raycast(transform.position, -transform.forward, out hit, behind, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) behind = Mathf.Max(0, hit.distance - .5f);
            if (kind == 0) wake = WaterWake.Rent();
            foreach (UnityEngine.ParticleSystem particle in GetComponentsInChildren<UnityEngine.ParticleSystem>()) particle.Play();
            Kit.Log("GHOST_ENABLE kind=" + kind + " singleHead=" + (kind == 0 ? 1 : 0));
        }

        /// <summary>
        /// Over 0.22 s the model slides forward from behind to the ghost's position. A sway that
        /// fades out over 0.35 s is added, along with a vertical arc of 0.9 * sin(pi * t / 0.35),
        /// which peaks at 0.9 m at t = 0.175 s and is back to 0 from 0.35 s on.
        /// </summary>
        private void LateUpdate()
        {
            if (kind != 0 || !model) return;
            float t = Time.time - born;
            model.localPosition = Vector3.back * behind * (1 - Mathf.SmoothStep(0, 1, t / .22f));
            float taper = 1 - Mathf.SmoothStep(0, 1, t / .35f);
            model.localRotation = Quaternion.Euler(-14 * taper, Mathf.Sin(t * 9) * 9 * taper + Mathf.Sin(t * 5) * 2, Mathf.Sin(t * 7) * 4 * taper);
            model.localPosition += Vector3.up * (.9f * Mathf.Sin(Mathf.Clamp01(t / .35f) * Mathf.PI));
            RoR2.CameraRigController cameraRig = null;
            foreach (RoR2.CameraRigController controller in RoR2.CameraRigController.readOnlyInstancesList)
                if (controller && controller.sceneCam) { cameraRig = controller; break; }
            // Uses the first camera rig that has a scene camera, and falls back to Camera.main if
            // there is none.
            Camera eye = cameraRig ? cameraRig.sceneCam : Camera.main;
            if (eye)
            {
                if (parts == null) parts = model.GetComponentsInChildren<UnityEngine.MeshRenderer>(true);
                foreach (UnityEngine.Renderer renderer in parts)
                    if (renderer)
                    {
                        // Fades each mesh by its distance from the camera: fully transparent
                        // within 1.5 m and fully visible from 6.5 m, so 4 m gives 0.5. The alpha
                        // scales the material's own tint each frame, so the fade does not compound
                        // across frames.
                        float fade = Mathf.Clamp01((Vector3.Distance(eye.transform.position, renderer.bounds.ClosestPoint(eye.transform.position)) - 1.5f) / 5);
                        // The shared static block is overwritten by GetPropertyBlock for each
                        // renderer, so reusing it cannot carry values from one renderer to
                        // another.
                        renderer.GetPropertyBlock(fadeBlock);
                        Color color = renderer.sharedMaterial.GetColor("_TintColor");
                        color.a *= fade;
                        fadeBlock.SetColor("_TintColor", color);
                        renderer.SetPropertyBlock(fadeBlock);
                    }
            }
            // Scrolls the shared WaterLook materials by absolute time. Every active flow writes
            // the same offsets, so several dragons stay in step.
            WaterLook.body.mainTextureOffset = new Vector2(Time.time * .05f, -Time.time * 1.1f);
            WaterLook.shell.mainTextureOffset = new Vector2(-Time.time * .08f, -Time.time * 1.7f);
            WaterLook.foam.mainTextureOffset = new Vector2(0f, -Time.time * .9f);
            foreach (Transform child in model)
            {
                // Only children named with body0 but not body01 get a small jitter, phased by
                // sibling index so neighbouring segments move out of step.
                if (child.name.Contains("body0") && !child.name.Contains("body01"))
                    child.localRotation = Quaternion.Euler(Mathf.Cos(t * 9 + child.GetSiblingIndex()) * 2, Mathf.Sin(t * 12 + child.GetSiblingIndex()) * 3, 0);
            }
            // Keeps the wake at a point 4.2 m behind the model in the model's local space.
            if (wake) wake.Follow(model.TransformPoint(new Vector3(0, 0, -4.2f)));
        }

        private void OnDisable()
        {
            // Returns the rented wake and clears the reference, so a later enable rents a fresh
            // one.
            if (wake) { wake.Release(); wake = null; }
        }
    }
}
