/*
 * Builds the kit's shared visual assets: materials, procedural textures, dragon meshes read from a
 * JSON file, and seven network effect prefabs collected in effects. Projectile ghost prefabs are
 * built on demand by Ghost. Prepare must run before Ghost, Emit, Field or StopField, since those
 * use the meshes, materials and prefabs it fills. Field and StopField spawn the tag-field start
 * and stop effects, tied to the owner and paired by an id. WaterFlow runs on each ghost: for the
 * dragon it slides the model out from behind the spawn point, wobbles body segments, scrolls the
 * shared water texture and steers a rented WaterWake.
 */
using System;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using EntityStates;

namespace TobiramaSenju
{
    public static class KitVfx
    {
        /// <summary>
        /// Null until Prepare creates them.
        /// </summary>
        public static GameObject splash, explosion, teleport, emerge, indicator, tagField, tagStop;
        public static readonly List<EffectDef> effects = new List<EffectDef>();
        public static Material water, foam, paper, metal, gold, glow;
        /// <summary>
        /// Filled from WaterDragon.json in Prepare and reused by every dragon ghost.
        /// </summary>
        static Mesh[] dragonMeshes;

        public static Material Material(Color color)
        {
            // Falls back to Unity's Standard shader when the game shader is not found. Properties
            // are set only if that shader has them, and _Cull 0 turns off backface culling.
            var m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard")) { color = color };
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", .5f); if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0);
            return m;
        }

        public static void Prepare()
        {
            water = Material(new Color(.32f, .76f, .88f).gamma);
            water.SetColor("_EmColor", new Color(.08f, .38f, .48f)); water.SetFloat("_EmPower", .8f); water.SetTexture("_EmTex", Texture2D.whiteTexture);
            foam = Material(new Color(.75f, .96f, 1f)); metal = Material(new Color(.18f, .22f, .26f)); gold = Material(new Color(1f, .74f, .1f));
            paper = Material(new Color(.94f, .86f, .65f));
            glow = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
            // In Unity's BlendMode, 5 and 10 are SrcAlpha and OneMinusSrcAlpha, which gives
            // ordinary alpha blending. The queue of 3001 draws just after the transparent queue.
            glow.SetColor("_TintColor", Color.white); glow.SetInt("_SrcBlend", 5); glow.SetInt("_DstBlend", 10);
            glow.SetInt("_ZWrite", 0); glow.SetInt("_Cull", 0);
            glow.SetFloat("_AlphaBoost", 1f); glow.SetFloat("_AlphaBias", 0f); glow.SetFloat("_Boost", 1f); glow.SetFloat("_InvFade", 0f);
            glow.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            glow.EnableKeyword("DISABLEREMAP"); glow.DisableKeyword("USE_CLOUDS"); glow.DisableKeyword("CALCTEXTUREALPHA");
            glow.renderQueue = 3001;
            var halo = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // d is 0 at the centre and 1 at the edge midpoints. Alpha is clamp((1−d)×1.8), so
                // it is full out to d ≈ 0.44, is 0.9 at d = 0.5, and is zero at and beyond d = 1,
                // including the corners.
                float d = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                float a = Mathf.Clamp01((1f - d) * 1.8f); halo.SetPixel(x, y, new Color(a, a, a, a));
            }
            halo.wrapMode = TextureWrapMode.Clamp; halo.Apply(); glow.mainTexture = halo;
            glow.SetTexture("_Cloud1Tex", Texture2D.whiteTexture); glow.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            var noise = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // The two sines sum within ±2, so n stays within ±0.3 around the base tint. Repeat
                // wrap lets WaterFlow's scrolling offset tile.
                float n = (Mathf.Sin(x * .36f + y * .54f) + Mathf.Sin(x * .9f - y * .13f)) * .15f;
                noise.SetPixel(x, y, new Color(.3f + n, .75f + n, .9f + n));
            }
            noise.wrapMode = TextureWrapMode.Repeat; noise.Apply(); water.mainTexture = noise;
            var dress = new Texture2D(32, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 32; x++)
            {
                // Dark where the band or columns 3 and 28 apply. The band covers x 10 to 22 and y
                // 9 to 55, with two-row stripes every 8 rows and a strip shifted −4, 0 or +4 per
                // 8-row block. At y = 20 the block term is 1, so x 19 to 21 is dark.
                bool band = x > 9 && x < 23 && y > 8 && y < 56 && (y % 8 < 2 || Mathf.Abs(x - 16 - (y / 8 % 3 - 1) * 4) < 2);
                bool obi = x == 3 || x == 28;
                dress.SetPixel(x, y, band || obi ? new Color(.1f, .06f, .04f) : new Color(.94f, .86f, .65f));
            }
            dress.Apply(); paper.mainTexture = dress;
            DragonData data;
            // File.OpenRead throws if the file is missing, which stops Prepare before any effect
            // prefab is made.
            using (var stream = File.OpenRead(Path.Combine(Visual.Assets, "WaterDragon.json")))
                data = (DragonData)new DataContractJsonSerializer(typeof(DragonData)).ReadObject(stream);
            dragonMeshes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(data.meshes, d =>
            {
                var mesh = new Mesh { name = d.name };
                // v holds flat xyz triples and uv flat pairs. The vertex count is v.Length/3, and
                // uv needs two values per vertex.
                var vertices = new Vector3[d.v.Length / 3]; var uvs = new Vector2[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    float z = d.v[3 * i + 2];
                    // On meshes named with body0 but not body01, z below −0.65 is stretched by
                    // 1.45 from that point. For example, −1.05 becomes −0.65 + (−0.4 × 1.45) =
                    // −1.23.
                    if (d.name.Contains("body0") && !d.name.Contains("body01") && z < -0.65f) z = -0.65f + (z + 0.65f) * 1.45f;
                    vertices[i] = new Vector3(d.v[3 * i], d.v[3 * i + 1], z); uvs[i] = new Vector2(d.uv[2 * i], d.uv[2 * i + 1]);
                }
                // Vertices are set before triangles, because Unity rejects indices outside the
                // current vertex count.
                mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = d.tri;
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                return mesh;
            }));
            // The kind numbers passed here are what TobiEffect and PolishEffects.Build receive for
            // each prefab.
            splash = Effect("TobiramaSplash", 0); explosion = Effect("TobiramaTagExplosion", 1);
            teleport = Effect("TobiramaTeleport", 2); emerge = Effect("TobiramaWaterEmergence", 3);
            tagField = Effect("TobiramaTagField", 4); tagStop = Effect("TobiramaTagStop", 5);
            indicator = Effect("TobiramaTargetArea", 6);
        }
        private static void Dragon(GameObject root)
        {
            // One child per mesh. Beard meshes get foam and all others water, shared materials, so
            // WaterFlow's texture offset moves every copy.
            foreach (var mesh in dragonMeshes)
            {
                var part = new GameObject(mesh.name); part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = mesh.name.Contains("beard") ? foam : water;
            }
            // A looping spray with its emission sphere widened to 0.45.
            var spray = Particles(root, new Color(.62f, .94f, 1f, .8f), .16f, .3f, 1.5f, true);
            var shape = spray.shape; shape.radius = .45f;
        }
        /// <summary>
        /// Kind 0 builds the dragon at 1.5× scale, and every other kind builds a kunai. Kind 2 gets
        /// gold metal and a wider gold trail. The temporary root is cloned with PrefabAPI and
        /// destroyed, and the clone is the prefab returned.
        /// </summary>
        public static GameObject Ghost(int kind)
        {
            var root = new GameObject("TobiramaGhost" + kind); root.AddComponent<ProjectileGhostController>();
            if (kind == 0)
            {
                var mesh = new GameObject("SingleDragon"); mesh.transform.SetParent(root.transform, false);
                mesh.transform.localScale = Vector3.one * 1.5f;
                Dragon(mesh);
	            }
	            else
            {
                var blade = new GameObject("KunaiBlade"); blade.transform.SetParent(root.transform, false);
                // A flat diamond-section blade with its point along local Z.
                var m = new Mesh();
                // Tip at z 0.5, a diamond cross-section at z 0 and a tail at z −0.2. The first
                // four triangles fan from the tip and the last four from the tail.
                m.vertices = new[]
                {
                    new Vector3(0f, 0f, .5f), new Vector3(-.12f, 0f, 0f), new Vector3(0f, .07f, 0f),
                    new Vector3(.12f, 0f, 0f), new Vector3(0f, -.07f, 0f), new Vector3(0f, 0f, -.2f)
                };
                m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1, 5, 2, 1, 5, 3, 2, 5, 4, 3, 5, 1, 4 };
                m.RecalculateNormals(); blade.AddComponent<MeshFilter>().sharedMesh = m;
                blade.AddComponent<MeshRenderer>().sharedMaterial = kind == 2 ? gold : metal;
                var trail = root.AddComponent<TrailRenderer>();
                trail.sharedMaterial = glow;
                trail.startColor = kind == 2 ? new Color(1f, .75f, .1f, .9f) : new Color(.6f, .8f, 1f, .6f);
                trail.endColor = Color.clear; trail.time = .14f; trail.startWidth = kind == 2 ? .14f : .04f; trail.endWidth = 0f;
            }
            // Added to every ghost, though WaterFlow's motion and wake apply only to kind 0.
            root.AddComponent<WaterFlow>().kind = kind;
            var clone = PrefabAPI.InstantiateClone(root, "TobiramaFlightGhost" + kind, false);
            UnityEngine.Object.DestroyImmediate(root); return clone;
        }
        public static ParticleSystem Particles(GameObject root, Color color, float size, float life, float speed, bool loop)
        {
            var o = new GameObject("Spray"); o.transform.SetParent(root.transform, false);
            // Stopped and cleared at creation, since Unity refuses a duration change while a
            // system plays. WaterFlow starts it again on enable.
            var ps = o.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = loop; main.duration = 1f; main.startLifetime = life;
            // Start size is random between half and full size. World simulation leaves particles
            // behind a moving parent.
            main.startSize = new ParticleSystem.MinMaxCurve(size * .5f, size);
            main.startSpeed = speed; main.startColor = color; main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            // Non-looping systems get no continuous emission.
            emission.rateOverTime = loop ? 30 : 0;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .15f;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = glow;
            var a = ps.colorOverLifetime; a.enabled = true;
            // Colour holds constant while alpha fades from 0.75 to 0 over each particle's life.
            a.color = new Gradient { colorKeys = new[] { new GradientColorKey(color, 0), new GradientColorKey(color, 1) },
                alphaKeys = new[] { new GradientAlphaKey(.75f, 0), new GradientAlphaKey(0f, 1) } };
            return ps;
        }
        static GameObject Effect(string name, int kind)
        {
            var prefab = new GameObject(name);
            // Each prefab carries the effect components, and TobiEffect holds its kind. The clone
            // is registered as an EffectDef and the temporary object destroyed.
            prefab.AddComponent<EffectComponent>().applyScale = false;
            prefab.AddComponent<VFXAttributes>().DoNotPool = false;
            prefab.AddComponent<EffectManagerHelper>();
            prefab.AddComponent<TobiEffect>().kind = kind;
            PolishEffects.Build(prefab, kind);
            var clone = PrefabAPI.InstantiateClone(prefab, name, false);
            UnityEngine.Object.DestroyImmediate(prefab);
            effects.Add(new EffectDef(clone)); return clone;
        }
        public static void Emit(GameObject prefab, Vector3 p, float scale, Vector3? end = null, Vector3? normal = null)
        {
            // start defaults to the origin when no end is given. Rotation maps up onto the normal,
            // and true sends the effect over the network.
            EffectManager.SpawnEffect(prefab, new EffectData { origin = p, scale = scale, start = end ?? p,
                rotation = normal.HasValue ? Quaternion.FromToRotation(Vector3.up, normal.Value) : Quaternion.identity }, true);
        }
        public static void Field(CharacterBody owner, Vector3 p, uint id, float start)
        {
            // scale carries the tag radius and genericUInt the id that StopField repeats. The
            // colour packs the delay and the total pulse span from PolishEffects.TimingColor. The
            // span is (pulses clamped to 1..32, minus 1) × interval floored at 0.1, so 5 pulses at
            // 0.5s gives 2s.
            var e = new EffectData { origin = p, start = owner.corePosition, scale = KitTuning.TagRadius.Value, genericUInt = id,
                genericFloat = start,
                color = PolishEffects.TimingColor(KitTuning.TagDelay.Value, (Mathf.Clamp(KitTuning.TagPulses.Value, 1, 32) - 1) * Mathf.Max(.1f, KitTuning.TagInterval.Value)) };
            e.SetNetworkedObjectReference(owner.gameObject); EffectManager.SpawnEffect(tagField, e, true);
        }
        public static void StopField(CharacterBody owner, uint id)
        {
            // Only the id and owner identify which field stops, with the origin at the owner's
            // core.
            var e = new EffectData { origin = owner.corePosition, genericUInt = id };
            e.SetNetworkedObjectReference(owner.gameObject); EffectManager.SpawnEffect(tagStop, e, true);
        }
    }
    public class WaterFlow : MonoBehaviour
    {
        public int kind; float born; float behind; Transform model; WaterWake wake;
        void OnEnable()
        {
            born = Time.time; model = transform.Find("SingleDragon");
            // The dragon starts this far behind the ghost. If a wall lies closer behind, it starts
            // 0.5 short of that wall, floored at 0, so a wall 2m back gives 1.5.
            behind = 3.975f;
            if (kind == 0 && Physics.Raycast(transform.position, -transform.forward, out var wall,
                    behind, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                behind = Mathf.Max(0f, wall.distance - .5f);
            // The wake is rented only for the dragon and returned in OnDisable.
            if (kind == 0) wake = WaterWake.Rent();
            if (PreviewTest.Active)
                foreach (var r in GetComponentsInChildren<Renderer>(true)) r.gameObject.layer = 31;
            // Restarts the particle systems that Particles stopped at creation.
            foreach (var s in GetComponentsInChildren<ParticleSystem>()) s.Play();
            Kit.Log("GHOST_ENABLE kind=" + kind + " singleHead=" + (kind == 0 ? 1 : 0));
        }
        void LateUpdate()
        {
            if (kind != 0 || !model) return;
            float t = Time.time - born;
            // Slides from −behind to 0 over 0.18s with smoothstep, then stays at 0.
            model.localPosition = Vector3.back * behind * (1f - Mathf.SmoothStep(0f, 1f, t / .18f));
            // This sets the shared water material, so every user scrolls with global time.
            KitVfx.water.mainTextureOffset = new Vector2(Time.time * .23f, -Time.time * .65f);
            // Each long body segment yaws ±3°, phase-shifted by sibling index.
            foreach (Transform c in model) if (c.name.Contains("body0") && !c.name.Contains("body01"))
                c.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * 12f + c.GetSiblingIndex()) * 3f, 0f);
            // The wake trails a point 3.8 units behind the model.
            if (wake) wake.Follow(model.TransformPoint(new Vector3(0f, 0f, -3.8f)));
        }
        void OnDisable() { if (wake) { wake.Release(); wake = null; } }
    }
}
