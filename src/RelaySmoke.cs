/*
 * Builds and plays a one-shot smoke puff. Prepare generates a radial smoke texture, a material and
 * a particle prefab, then registers the prefab as an effect; Emit spawns that prefab at a foot
 * position through KitVfx, so Prepare must run first or the prefab is still null. Each spawned
 * instance waits until its EffectComponent carries effect data, then bursts particles and posts a
 * sound once. About a second later it clears itself and goes back to its pool or is destroyed, and
 * disabling it stops the sound.
 */
using System.IO;
using UnityEngine;
using R2API;
using RoR2;



namespace TobiramaSenju
{
    public class RelaySmoke : MonoBehaviour
    {
        static GameObject prefab;

        ParticleSystem ps;
        float born;
        bool emitted;
        uint sound;

        /// <summary>
        /// LoadImage replaces the 2x2 placeholder size with the PNG's own size. The sprite covers
        /// the whole image, with a centred pivot and 100 pixels per unit.
        /// </summary>
        public static Sprite Icon()
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(File.ReadAllBytes(Path.Combine(Visual.Assets, "Icons", "ShadowClone.png")));
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        public static void Prepare()
        {
            // the one texture, soft across, edge going ragged by a threshold
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Maps pixel centres to the range -1..1, so x=0 gives u=-1 and x=255 gives
                    // u=1.
                    float u = (x - 127.5f) / 127.5f, v = (y - 127.5f) / 127.5f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Ramps from 0 at r=0.98 up to 1 at r=0.73 and below, so the corners beyond
                    // r=0.98 get zero alpha.
                    float soft = Mathf.Clamp01((0.98f - r) * 4f);
                    // Perlin noise scaled into roughly 0.55..1, so it thins the alpha but never
                    // fully cuts it.
                    float judder = Mathf.PerlinNoise(u * 3f + 4f, v * 3f + 7f) * 0.45f + 0.55f;
                    // At the centre r=0, soft clamps to 1 and the falloff is 1, so alpha equals
                    // the noise value alone.
                    float a = Mathf.Pow(soft, 2f) * Mathf.Clamp01(1f - r * r) * judder;
                    px[y * 256 + x] = new Color(0.84f, 0.87f, 0.89f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();

            var mat = new Material(KitVfx.glow);
            mat.mainTexture = tex;
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetColor("_TintColor", Color.white);

            var go = new GameObject("Shadow Clone smoke");
            // Kept inactive while components are added and configured, before it is cloned.
            go.SetActive(false);
            go.AddComponent<EffectComponent>();
            go.AddComponent<VFXAttributes>().DoNotPool = false;
            go.AddComponent<EffectManagerHelper>();
            go.AddComponent<AkGameObj>();
            go.AddComponent<RelaySmoke>();
            var p = go.AddComponent<ParticleSystem>();
            // Clears anything the new system may have started, since particles should come only
            // from the burst in Update.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var b = p.main;
            b.loop = false;
            b.playOnAwake = false;
            b.duration = 0.9f;
            b.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.9f);
            b.startSize = new ParticleSystem.MinMaxCurve(1.0f, 1.65f);
            b.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            b.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // Leaves room for the 60-particle burst.
            b.maxParticles = 64;
            b.simulationSpace = ParticleSystemSimulationSpace.World;
            b.startColor = new Color(0.83f, 0.86f, 0.89f, 0.8f);

            var e = p.emission;
            e.enabled = false;

            var s = p.shape;
            s.shapeType = ParticleSystemShapeType.Box;
            s.scale = new Vector3(1.05f, 1.8f, 1.05f);
            s.position = Vector3.up * 1.05f;

            var c = p.colorOverLifetime;
            c.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0.4 to full within the first 8% of a particle's life, then fades to
            // 0 at its end.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.4f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
            c.color = g;

            var z = p.sizeOverLifetime;
            z.enabled = true;
            // Particles grow from 0.7 to 1.6 times their start size over their lifetime.
            z.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));

            p.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;

            prefab = PrefabAPI.InstantiateClone(go, "TobiramaShadowCloneSmoke", false);
            prefab.SetActive(true);
            DestroyImmediate(go);
            KitVfx.effects.Add(new EffectDef(prefab));
        }

        public static void Emit(Vector3 foot) => KitVfx.Emit(prefab, foot, 1f);

        void OnEnable()
        {
            born = Time.time;
            emitted = false;
            ps = GetComponent<ParticleSystem>();
        }

        void Update()
        {
            // A spawned or reused instance can be enabled before its effect data is set, so the
            // burst and sound wait for that data.
            if (!emitted)
            {
                var e = GetComponent<EffectComponent>();
                if (!e || e.effectData == null) return;
                emitted = true;
                born = Time.time;
                ps.Emit(60);
                // The configured effect volume is clamped to 0..2 before it is applied to this
                // object's output.
                AkSoundEngine.SetGameObjectOutputBusVolume(gameObject, null, Mathf.Clamp(TobiAudio.EffectLevel.Value, 0f, 2f));
                sound = AkSoundEngine.PostEvent("Play_TBS0161_clone_smoke", gameObject);
                Kit.Log("SHADOW_SMOKE sound=" + sound);
            }

            // 1.05 s is longer than the longest particle lifetime of 0.9 s, so every particle has
            // faded before the clear.
            if (Time.time - born > 1.05f)
            {
                // A pooled instance can be reused later, while an unpooled one is simply
                // destroyed.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var h = GetComponent<EffectManagerHelper>();
                if (h && h.OwningPool != null) h.ReturnToPool();
                else Destroy(gameObject);
            }
        }

        void OnDisable()
        {
            // Stops the posted sound with a 30 ms fade. The ID is then reset, so a reused instance
            // does not stop a stale ID.
            if (sound != 0) AkSoundEngine.StopPlayingID(sound, 30);
            sound = 0;
        }
    }
}
