/*
 * Builds and plays the comic-style impact effect for melee hits, with its paired hit sound and hit
 * stop. On the server, Prepare loads the materials and registers a networked effect prefab. Spawn
 * then packs the variant, finisher, sound, victim order, attack speed and a random seed into one
 * EffectData per struck target. On every client, MangaSpawn decodes that data into a pooled
 * MangaImpact, an optional MangaSound call and a hit-stop deadline on the striker's Visual.
 * MangaImpact animates camera-facing quads in LateUpdate until its lifetime ends, then returns
 * itself to a shared stack.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace TobiramaSenju
{
    public static class MangaFx
    {
        /// <summary>
        /// Networked effect template; it stays null until Prepare runs, and Spawn does nothing
        /// while it is unset.
        /// </summary>
        public static GameObject prefab;
        /// <summary>
        /// Slots 0 to 2 hold the three regular variants and slot 3 holds the finisher look; halo
        /// uses the same slot layout.
        /// </summary>
        internal static Material[] burst = new Material[4];
        internal static Material[] halo = new Material[4];
        internal static Material core;
        internal static Material ring;
        internal static Material shock;
        internal static Material speed;
        /// <summary>
        /// Last variant sent, so consecutive Spawn calls never repeat the same regular burst.
        /// </summary>
        static int lastVariant = -1;
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// Base hit-stop seconds before HitStop divides them by attack speed.
        /// </summary>
        public const float RegularHitStop = 0.055f;
        public const float FinisherHitStop = 0.11f;

        /// <summary>
        /// Must run before Spawn or MangaImpact.Rent, because both read the prefab and materials
        /// set here.
        /// </summary>
        public static void Prepare()
        {
            for (int i = 0; i < 4; i++)
            {
                // Index 3 maps to the "F" textures, so the loop loads burst0, burst1, burst2 and
                // burstF along with their halos.
                burst[i] = Mat("burst" + (i < 3 ? i.ToString() : "F"), 3104);
                halo[i] = Mat("burst" + (i < 3 ? i.ToString() : "F") + "_halo", 3103);
            }
            core = Mat("core", 3105);
            ring = Mat("ring", 3102);
            shock = Mat("shock", 3102);
            speed = Mat("speed", 3103);

            var go = new GameObject("TobiramaMangaImpact");
            var ec = go.AddComponent<EffectComponent>();
            ec.applyScale = false;
            // Each instance only decodes its data in MangaSpawn and then destroys itself, so the
            // effect pool is bypassed.
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            go.AddComponent<MangaSpawn>();
            // The registered prefab is a clone, so the temporary template is destroyed straight
            // after cloning.
            prefab = PrefabAPI.InstantiateClone(go, "TobiramaMangaImpact", false);
            Object.DestroyImmediate(go);
            // Adding the EffectDef to the shared list lets EffectManager resolve this prefab when
            // it sends the effect over the network.
            KitVfx.effects.Add(new EffectDef(prefab));
        }

        static Material Mat(string name, int queue)
        {
            // Clamp wrap stops the edges of the billboard texture from bleeding into each other.
            var tex = StormFx.Tex("Manga/" + name + ".png", TextureWrapMode.Clamp);
            tex.anisoLevel = 4;
            var m = StormFx.Mat(tex, false, Color.white, 1f, queue);
            // Depth test Always draws the impact over any geometry; render queues 3102 to 3105
            // then set the layer order of ring, halo/speed, burst and core.
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            m.SetFloat("_Boost", 1f);
            return m;
        }

        /// <summary>
        /// Only the finisher (hit 2) gets the longer stop, and attack speeds below 1 never lengthen
        /// it; for example, HitStop(2, 4) = 0.11 / 2 = 0.055 and HitStop(0, 0.5) = 0.055.
        /// </summary>
        public static float HitStop(int hit, float attackSpeed)
        {
            return (hit == 2 ? FinisherHitStop : RegularHitStop) / Mathf.Sqrt(Mathf.Max(1f, attackSpeed));
        }

        // One network message per struck target.
        public static void Spawn(CharacterBody attacker, GameObject source, HealthComponent victim, Vector3 point, Vector3 forward, int hit, int index, bool sound = false)
        {
            // Runs only on the server; clients receive the effect through EffectManager.
            if (!NetworkServer.active || !prefab) return;
            if (victim && victim.body && attacker)
            {
                var corePos = victim.body.corePosition;
                // Pulls the contact point 35% of the way toward the victim's core.
                point = Vector3.Lerp(point, corePos, 0.35f);
                var cap = attacker.footPosition.y + 1.3f;
                // Raises the point to at least the lower of the attacker's foot height plus 1.3
                // and the core height plus half the radius; with the foot at 0, core at 1 and
                // radius 1, this gives min(1.3, 1.5) = 1.3.
                point.y = Mathf.Max(point.y, Mathf.Min(cap, corePos.y + 0.5f * victim.body.radius));
            }
            // Index counts the victims of one ResolveAt call, so only the first four get an
            // impact.
            if (index >= 4)
            {
                Kit.Log("MANGA_SKIP index=" + index + " (4+ victims in one swing: no extra bursts, vanilla hit flash only)");
                return;
            }
            int v = rng.Next(3);
            // Shifting by 1 or 2 modulo 3 always lands on a different value from lastVariant.
            if (v == lastVariant) v = (v + 1 + rng.Next(2)) % 3;
            lastVariant = v;
            bool fin = hit == 2;
            float aspd = attacker ? Mathf.Max(0.1f, attacker.attackSpeed) : 1f;
            float vr = victim && victim.body ? victim.body.radius : 1f;
            // A victim radius of 1 gives 1.05; radii of 0.4 or less clamp to 0.9 and radii of 2.4
            // or more clamp to 1.4.
            float scale = Mathf.Clamp(0.8f + 0.25f * vr, 0.9f, 1.4f);
            // Bits 0 to 1 hold the variant, bit 2 sound, bit 4 the finisher, bit 5 a secondary
            // victim, bits 6 to 7 the hit, bits 8 to 15 the attack speed times 20 (1.75 becomes
            // 35) and bits 16 to 31 the seed that MangaImpact uses for spin and speed lines.
            uint g = (uint)(v | (sound ? 4 : 0) | (fin ? 16 : 0) | (index >= 1 ? 32 : 0) | (hit << 6)
                | (Mathf.Clamp(Mathf.RoundToInt(aspd * 20f), 1, 255) << 8) | (rng.Next(65536) << 16));
            var data = new EffectData
            {
                origin = point,
                rotation = Util.QuaternionSafeLookRotation(forward),
                scale = scale,
                genericUInt = g,
                genericFloat = index
            };
            // The source reference lets clients find the striker for sound throttling and hit
            // stop.
            if (source) data.SetNetworkedObjectReference(source);
            // Passing true transmits the effect to clients, and each client's MangaSpawn decodes
            // it.
            EffectManager.SpawnEffect(prefab, data, true);
            Kit.Log("MANGA_SEND hit=" + (hit + 1) + " fin=" + fin + " variant=" + v + " index=" + index
                + " size=" + scale.ToString("0.00") + " aspd=" + aspd.ToString("0.00")
                + " hitstop=" + HitStop(hit, aspd).ToString("0.000") + " sound=" + sound + " t=" + Time.time.ToString("0.000"));
        }
    }

    public class MangaSpawn : MonoBehaviour
    {
        /// <summary>
        /// Runs on every peer that instantiates the effect; it reverses the bit packing from Spawn
        /// and destroys this carrier object whether or not decoding succeeded.
        /// </summary>
        void Start()
        {
            var ec = GetComponent<EffectComponent>();
            var d = ec ? ec.effectData : null;
            if (d != null)
            {
                try
                {
                    uint g = d.genericUInt;
                    int v = (int)(g & 3);
                    int hit = (int)((g >> 6) & 3);
                    // An encoded value of 35 decodes to 1.75; the 0.05 floor matches the smallest
                    // encodable value, 1.
                    float aspd = Mathf.Max(0.05f, ((g >> 8) & 255u) / 20f);
                    // The seed in the upper 16 bits is identical on every client, so spin and line
                    // layout match across clients.
                    MangaImpact.Rent().Play(d.origin, d.rotation * Vector3.forward, v, (g & 16) != 0, (g & 32) != 0, hit, aspd, d.scale, (int)(g >> 16));
                    var striker = d.ResolveNetworkedObjectReference();
                    if ((g & 4) != 0) MangaSound.Play(d.origin, (g & 16) != 0, striker);
                    var cb = striker ? striker.GetComponent<CharacterBody>() : null;
                    var visual = cb && cb.modelLocator && cb.modelLocator.modelTransform
                        ? cb.modelLocator.modelTransform.GetComponentInChildren<Visual>() : null;
                    // genericFloat carries the victim index, so only index 0 extends the striker's
                    // hit stop; Max keeps a longer stop that is already pending.
                    if (visual && d.genericFloat < 0.5f) // primary victim only
                    {
                        float stop = MangaFx.HitStop(hit, aspd);
                        visual.hitStopUntil = Mathf.Max(visual.hitStopUntil, Time.time + stop);
                        Kit.Log("MANGA_SHOW hit=" + (hit + 1) + " hitstop=" + stop.ToString("0.000") + " t=" + Time.time.ToString("0.000"));
                    }
                }
                catch (System.Exception e) { Plugin.instance.Log.LogWarning("Tobirama manga impact: " + e.Message); }
            }
            Destroy(gameObject);
        }
    }

    // Pooled, camera-facing impact: burst + halo per variant, core, finisher flash, shockwave ring and speed lines.
    public class MangaImpact : MonoBehaviour
    {
        /// <summary>
        /// Holds idle instances; an entry can be a destroyed object, which Rent skips.
        /// </summary>
        static readonly Stack<MangaImpact> pool = new Stack<MangaImpact>();
        /// <summary>
        /// Active impacts across all instances; Play switches to the reduced look once this exceeds
        /// 12.
        /// </summary>
        public static int Live;
        static int camFrame = -1;
        static Camera cachedCam;
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        MeshRenderer burstR, haloR, coreR, ringR, flashR;
        readonly MeshRenderer[] lines = new MeshRenderer[4];
        readonly float[] lineOff = new float[4], linePerp = new float[4], lineLen = new float[4];
        Vector3 point, strike;
        bool fin, reduced, showLines;
        int variant, hit;
        float born, life, R, spin, lineLife;
        bool active;

        /// <summary>
        /// Pops until it finds a live instance; otherwise it builds a new object that survives
        /// scene loads, with ring, halo, burst, core, flash and four speed-line quads.
        /// </summary>
        public static MangaImpact Rent()
        {
            while (pool.Count > 0) { var m = pool.Pop(); if (m) return m; }
            var go = new GameObject("Tobirama manga impact");
            Object.DontDestroyOnLoad(go);
            var f = go.AddComponent<MangaImpact>();
            f.ringR = StormFx.Part(go, "Ring", StormFx.quad, MangaFx.ring);
            f.haloR = StormFx.Part(go, "Halo", StormFx.quad, MangaFx.halo[0]);
            f.burstR = StormFx.Part(go, "Burst", StormFx.quad, MangaFx.burst[0]);
            f.coreR = StormFx.Part(go, "Core", StormFx.quad, MangaFx.core);
            f.flashR = StormFx.Part(go, "Flash", StormFx.quad, MangaFx.core);
            for (int i = 0; i < 4; i++) f.lines[i] = StormFx.Part(go, "Speed" + i, StormFx.quad, MangaFx.speed);
            return f;
        }

        /// <summary>
        /// Resets every per-play field, because a pooled instance carries state from its last use.
        /// </summary>
        public void Play(Vector3 p, Vector3 forward, int v, bool finisher, bool small, int step, float aspd, float size, int seed)
        {
            gameObject.SetActive(true);
            active = true; Live++;
            point = p; strike = forward;
            variant = Mathf.Clamp(v, 0, 2); fin = finisher; hit = step;
            born = Time.time;
            // A secondary victim or more than 12 live impacts gives the reduced look: smaller,
            // with no finisher flash, ring or speed lines.
            reduced = small || Live > 12;
            if (reduced) fin = false;
            // The floor caps how far attack speed shortens the effect; for example, aspd 2 gives
            // 0.707, so a regular life is 0.15 × 0.707 ≈ 0.106 s, and aspd 4 gives 0.5, raised to
            // 0.62.
            float speedScale = Mathf.Clamp(1f / Mathf.Sqrt(Mathf.Max(1f, aspd)), fin ? 0.70f : 0.62f, 1f);
            life = (fin ? 0.26f : 0.15f) * speedScale;
            R = (fin ? 0.73f : 0.54f) * Mathf.Max(0.5f, size) * (reduced ? 0.65f : 1f);
            // The Random is seeded from the networked seed, so spin and line offsets can be
            // reproduced from it.
            var rnd = new System.Random(seed);
            spin = ((float)rnd.NextDouble() * 2f - 1f) * (fin ? 11f : 24f);
            burstR.sharedMaterial = fin ? MangaFx.burst[3] : MangaFx.burst[variant];
            haloR.sharedMaterial = fin ? MangaFx.halo[3] : MangaFx.halo[variant];
            ringR.sharedMaterial = MangaFx.shock;
            ringR.enabled = fin && !reduced;
            flashR.enabled = fin;
            showLines = !fin && !reduced && aspd < 1.95f;
            lineLife = life * 0.62f * Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(aspd - 1f));
            // Below 1.45 attack speed, the seed's low bit picks 3 or 4 bands; above it there are 2
            // bands. The loop still draws random values for all four slots.
            int bands = showLines ? (aspd < 1.45f ? 3 + (seed & 1) : 2) : 0;
            for (int i = 0; i < 4; i++)
            {
                lines[i].enabled = i < bands;
                lineOff[i] = 1.05f + (float)rnd.NextDouble() * 0.3f;  // trail extends back past the impact side
                // Centres the enabled bands on the strike axis; for example, with 3 bands the
                // offsets are -0.17, 0 and 0.17 before jitter.
                linePerp[i] = (i - (bands - 1) * 0.5f) * 0.17f
                            + ((float)rnd.NextDouble() - 0.5f) * 0.06f;
                lineLen[i] = 0.7f + (float)rnd.NextDouble() * 0.3f;
                lineLen[i] *= aspd < 1.45f ? 1f : 0.7f; // shorter bands at high attack speed
            }
            // Places and tints the quads at once, so the first rendered frame is not at the
            // default transform.
            LateUpdate();
        }

        /// <summary>
        /// Caches the camera once per frame; it prefers a rig with a local user viewer, then any
        /// rig with a scene camera, then Camera.main.
        /// </summary>
        static Camera Cam()
        {
            if (camFrame == Time.frameCount && cachedCam) return cachedCam;
            camFrame = Time.frameCount;
            cachedCam = null;
            foreach (var r in CameraRigController.readOnlyInstancesList)
                if (r && r.sceneCam && r.localUserViewer != null) { cachedCam = r.sceneCam; break; }
            if (!cachedCam)
                foreach (var r in CameraRigController.readOnlyInstancesList)
                    if (r && r.sceneCam) { cachedCam = r.sceneCam; break; }
            if (!cachedCam) cachedCam = Camera.main;
            return cachedCam;
        }

        /// <summary>
        /// Cubic ease-out, clamped: 0 maps to 0, 0.5 to 0.875 and 1 to 1.
        /// </summary>
        static float Ease(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t) * (1f - t); }

        /// <summary>
        /// Clearing active before SetActive(false) makes the OnDisable that follows a no-op, so the
        /// instance is pushed and Live is decremented only once.
        /// </summary>
        void Release()
        {
            if (!active) return;
            active = false; Live = Mathf.Max(0, Live - 1);
            gameObject.SetActive(false);
            pool.Push(this);
        }

        /// <summary>
        /// Covers deactivation by anything other than Release, such as a parent or scene change, so
        /// the instance still returns to the pool.
        /// </summary>
        void OnDisable()
        {
            if (active) { active = false; Live = Mathf.Max(0, Live - 1); pool.Push(this); }
        }

        void LateUpdate()
        {
            if (!active) return;
            float age = Time.time - born;
            if (age >= life) { Release(); return; }
            var cam = Cam();
            if (!cam) { Release(); return; }
            // Nudge toward the camera so the impact draws in front of the hurtboxes.
            Vector3 toCam = cam.transform.position - point;
            float dist = toCam.magnitude;
            // With the camera almost on the point, the direction is undefined, so the frame is
            // skipped and the last transform is kept.
            if (dist < 0.01f) return;
            toCam /= dist;
            transform.position = point + toCam * Mathf.Min(0.35f, dist * 0.3f);
            transform.rotation = Quaternion.LookRotation(-toCam, cam.transform.up);
            // Fade out when very close to or far from the camera.
            float cull = Mathf.Clamp01((dist - 1.2f) / 1.3f) * Mathf.Clamp01((90f - dist) / 30f);
            float a = age / life;
            float swell = fin ? 0.045f : 0.032f;
            // Swells from 50% (finisher) or 60% to full size within about 0.03 to 0.045 s, then
            // grows 10% or 14% more over the rest of the life.
            float size = Mathf.Lerp(fin ? 0.50f : 0.6f, 1f, Ease(age / swell))
                       * (1f + (fin ? 0.1f : 0.14f) * Mathf.Clamp01((age - swell) / (life - swell)));
            // Regular impacts stay fully opaque until 55% of their life and finishers until 38%,
            // then fade linearly to zero at the end.
            float alpha = 1f - Mathf.Clamp01((a - (fin ? 0.38f : 0.55f)) / (fin ? 0.62f : 0.45f));
            // Variant 1 rolls with the strike direction; variants 0 and 2 use fixed offsets of 0°
            // and 74°; finishers use only the seeded spin.
            float rot = spin + (fin ? 0f : (variant == 1 ? Angle(cam) : variant * 37f));
            Set(burstR, R * 2f * size, rot, alpha * cull);
            Set(haloR, R * 2f * size, rot, alpha * alpha * cull); // halo fades faster than the burst
            float coreSize = Mathf.Lerp(0.55f, 1f, Ease(age / 0.03f));
            float coreA = 1f - Mathf.Clamp01((a - 0.3f) / 0.3f);
            Set(coreR, R * (fin ? 0.8f : 0.78f) * coreSize, spin * 2f, coreA * cull);
            if (fin) // brief flash on the finisher
            {
                // Holds 0.7 alpha for 0.02 s, then fades to zero by 0.045 s.
                float fa = age < 0.02f ? 0.7f : 0.7f * (1f - Mathf.Clamp01((age - 0.02f) / 0.025f));
                Set(flashR, R * 1.1f * Mathf.Lerp(0.7f, 1.1f, Ease(age / 0.03f)), 0f, fa * cull);
            }
            if (ringR.enabled)
            {
                // The ring finishes expanding from 45% to 130% at 70% of the life, and its alpha
                // falls as (1 − k)^1.5.
                float k = Mathf.Clamp01(a / 0.7f);
                float rs = Mathf.Lerp(0.45f, 1.3f, Ease(k));
                float ra = 0.8f * Mathf.Pow(1f - k, 1.5f) * cull;
                Set(ringR, R * 2f * rs / 0.86f, 0f, ra);
            }
            if (showLines)
            {
                float lineRot = Angle(cam);
                var q = Quaternion.Euler(0f, 0f, lineRot);
                float l = Mathf.Clamp01(age / lineLife);
                // Line alpha ramps up over the first 15% of the line life, holds until 35%, then
                // fades to zero.
                float la = (l < 0.15f ? l / 0.15f : 1f - Mathf.Clamp01((l - 0.35f) / 0.65f)) * cull;
                for (int i = 0; i < 4; i++)
                {
                    if (!lines[i].enabled) continue;
                    var t = lines[i].transform;
                    float cr = Mathf.Lerp(-0.25f, 0.12f, Ease(l));
                    // Places each band behind the impact along the strike roll; cr slides from
                    // -0.25 to 0.12, which moves the trail toward the point as it fades.
                    t.localPosition = q * new Vector3(-(lineOff[i] - cr) * R, linePerp[i] * R, 0f);
                    t.localRotation = q;
                    t.localScale = new Vector3(lineLen[i] * R, lineLen[i] * R * 0.15f, 1f);
                    Tint(lines[i], la);
                }
            }
        }

        // Roll along the screen-space strike direction; a fixed roll per hit when the strike points at the camera.
        float Angle(Camera cam)
        {
            Vector3 x = cam.transform.right, y = cam.transform.up;
            float sx = Vector3.Dot(strike, x), sy = Vector3.Dot(strike, y);
            // A projected length above 0.5 means the strike is readable on screen; a strike aimed
            // mostly toward or away from the camera falls through to the fixed roll for its hit.
            if (sx * sx + sy * sy > 0.25f) return Mathf.Atan2(sy, sx) * Mathf.Rad2Deg;
            return hit == 0 ? 195f : hit == 1 ? 35f : 90f;
        }

        static void Set(MeshRenderer r, float size, float rollDeg, float alpha)
        {
            var t = r.transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.Euler(0f, 0f, rollDeg);
            t.localScale = new Vector3(size, size, 1f);
            Tint(r, alpha);
        }

        static void Tint(MeshRenderer r, float alpha)
        {
            // Reads the renderer's existing block first, so only _TintColor changes; one static
            // block is reused for every renderer.
            r.GetPropertyBlock(block);
            block.SetColor("_TintColor", new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
            r.SetPropertyBlock(block);
        }
    }
    // Positional hit sound, limited per striker and per short burst window.
    public static class MangaSound
    {
        /// <summary>
        /// Last play time for each striker instance ID; every striker-less hit shares key 0.
        /// </summary>
        static readonly Dictionary<int, float> lastBy = new Dictionary<int, float>();
        static readonly Queue<float> recent = new Queue<float>();
        public const float MinGap = 0.06f;
        public const float MaxBurstWindow = 0.1f;
        public const int MaxBurst = 3;
        static int lastRegular = -1;
        public static int Played, Skipped;
        static readonly System.Random rng = new System.Random();

        public static void Play(Vector3 point, bool finisher, GameObject striker)
        {
            float now = Time.unscaledTime;
            // Uses unscaled time, so hit stop or time scaling does not change the throttling.
            int id = striker ? striker.GetInstanceID() : 0;
            if (lastBy.TryGetValue(id, out float prev) && now - prev < MinGap) { Skipped++; Kit.Log("HITSFX_SKIP striker_gap t=" + now.ToString("0.000")); return; }
            while (recent.Count > 0 && now - recent.Peek() > MaxBurstWindow) recent.Dequeue();
            if (recent.Count >= MaxBurst) { Skipped++; Kit.Log("HITSFX_SKIP burst t=" + now.ToString("0.000")); return; }
            // The map is cleared once it passes 64 strikers, which also resets every per-striker
            // gap.
            lastBy[id] = now; recent.Enqueue(now); if (lastBy.Count > 64) lastBy.Clear();
            string evt;
            if (finisher) evt = "Play_TBH10_fin" + rng.Next(2);
            else
            {
                int v = rng.Next(4);
                // Shifting by 1 to 3 modulo 4 always picks a regular hit sound different from the
                // previous one.
                if (v == lastRegular) v = (v + 1 + rng.Next(3)) % 4;
                lastRegular = v;
                evt = "Play_TBH10_hit" + v;
            }
            var go = new GameObject("Tobirama hit sound");
            go.transform.position = point;
            var obj = go.AddComponent<AkGameObj>();
            // Volume comes from the effect-level config when it exists and falls back to 0.8,
            // clamped to 0 to 2.
            AkSoundEngine.SetGameObjectOutputBusVolume(go, null, Mathf.Clamp(TobiAudio.EffectLevel != null ? TobiAudio.EffectLevel.Value : 0.8f, 0f, 2f));
            uint playingId = AkSoundEngine.PostEvent(evt, go);
            // The temporary emitter is destroyed after 2 seconds.
            Object.Destroy(go, 2f);
            Played++;
            Kit.Log("HITSFX " + evt + " id=" + playingId + " fin=" + finisher + " played=" + Played + " t=" + now.ToString("0.000"));
        }
    }
}
