/*
 * Tracks which bodies carry a timed seal mark and draws the short-lived visuals of the teleport
 * kit. Marks keeps a table of marked objects with expiry times. Apply and Consume change that
 * table on the server and spawn a networked seal effect. AimTarget picks a slash target from the
 * live entries. Prepare has to run before anything is spawned: it builds the materials first and
 * then the effect prefabs that read them. On each client, SealFx reads the effect data.
 * genericUInt 1 starts a seal and records the mark locally, and 0 ends the live seal. FlashFx,
 * SlashLineFx and Afterimage animate from their spawn time and destroy themselves.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Networking;
using TobiramaSenju;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class Marks
    {
        /// <summary>
        /// Maps each marked object to the Time.time at which its mark expires. Has checks the
        /// expiry itself, so a stale entry reads as unmarked until Unregister or AimTarget removes
        /// it.
        /// </summary>
        static readonly Dictionary<GameObject, float> until = new Dictionary<GameObject, float>();
        public static GameObject sealFx, flashFx, slashFx;
        public static Material sealMat, flashMat, ghostMat, lineMat;

        public static void Prepare()
        {
            // The materials are created before the prefabs because FlashFx.Build and
            // SlashLineFx.Build assign sealMat, flashMat and lineMat while the prefabs below are
            // being built.
            sealMat = StormFx.Mat(FxArt.sealRing, true, new Color(1f, .82f, .35f, 1f), 2.2f, 3006);
            flashMat = StormFx.Mat(StormFx.soft, true, new Color(1f, .95f, .7f, 1f), 3f, 3006);
            ghostMat = StormFx.Mat(Texture2D.whiteTexture, true, new Color(1f, .9f, .45f, .5f), 1.5f, 3005);
            lineMat = StormFx.Mat(StormFx.Tex("Raijin/line.png", TextureWrapMode.Clamp), true, new Color(1f, .95f, .7f, 1f), 3f, 3006);
            sealFx = Effect("TobiramaFormulaSeal", g => g.AddComponent<SealFx>());
            flashFx = Effect("TobiramaHiraishinFlash", FlashFx.Build);
            slashFx = Effect("TobiramaRaijinSlash", SlashLineFx.Build);
        }

        /// <summary>
        /// Builds a throwaway template, lets build add parts, clones it into a prefab and destroys
        /// the template, then registers the prefab as an effect. Pooling is off because the
        /// components below set init once and never reset it, so a reused instance would skip
        /// reading its new effect data.
        /// </summary>
        static GameObject Effect(string name, System.Action<GameObject> build)
        {
            var g = new GameObject(name);
            g.AddComponent<EffectComponent>().applyScale = false;
            g.AddComponent<VFXAttributes>().DoNotPool = true;
            build(g);
            GameObject p = R2API.PrefabAPI.InstantiateClone(g, name, false);
            Object.DestroyImmediate(g);
            KitVfx.effects.Add(new EffectDef(p));
            return p;
        }

        public static bool Has(GameObject o)
        {
            // A registered object counts as marked only until Time.time reaches its stored end.
            // For example, registered at 10 s for 4 s, it reads true until 14 s. A destroyed or
            // unknown object reads false.
            float end; return o && until.TryGetValue(o, out end) && Time.time < end;
        }
        /// <summary>
        /// Overwrites any existing entry, so marking again restarts the timer rather than stacking.
        /// </summary>
        public static void Register(GameObject o, float seconds) { if (o) until[o] = Time.time + seconds; }
        public static void Unregister(GameObject o) { if (o) until.Remove(o); }

        public static void Apply(HealthComponent h)
        {
            // Runs on the server only and only for a living body. The duration goes into
            // genericFloat and genericUInt 1 means start, so each client's SealFx can register the
            // same mark and draw it for that long.
            if (!NetworkServer.active || !h || !h.alive || !h.body) return;
            Register(h.gameObject, KitTuning.MarkDuration.Value);
            // The seal scale is the body radius, but never below 0.6.
            var fx = new EffectData { origin = h.body.corePosition, genericFloat = KitTuning.MarkDuration.Value, genericUInt = 1, scale = Mathf.Max(.6f, h.body.radius) };
            fx.SetNetworkedObjectReference(h.gameObject);
            EffectManager.SpawnEffect(sealFx, fx, true);
            Kit.Log("MARK_APPLY victim=" + h.body.name + "#" + h.GetInstanceID());
        }

        /// <summary>
        /// Returns the damage multiplier for a hit. It is 1 when not on the server or when the
        /// target isn't marked. Otherwise the mark is removed, a genericUInt 0 effect tells clients
        /// to fade the seal, and the result is 1 + MarkBonus, e.g. a bonus of 0.5 gives 1.5.
        /// </summary>
        public static float Consume(HealthComponent h, string why)
        {
            if (!NetworkServer.active || !h || !Has(h.gameObject)) return 1f;
            Unregister(h.gameObject);
            // Falls back to the transform position when the body is gone, since corePosition needs
            // a body.
            var fx = new EffectData { origin = h.body ? h.body.corePosition : h.transform.position, genericUInt = 0 };
            fx.SetNetworkedObjectReference(h.gameObject);
            EffectManager.SpawnEffect(sealFx, fx, true);
            Kit.Log("MARK_CONSUME by=" + why + " victim=" + (h.body ? h.body.name : h.name) + "#" + h.GetInstanceID());
            return 1f + KitTuning.MarkBonus.Value;
        }

        /// <summary>Picks the marked, living, opposing body best matching the aim (angle first, then distance)
        /// within slash range and with a clear line of sight. Expired or destroyed marks are dropped.</summary>
        public static CharacterBody AimTarget(CharacterBody owner, Ray aim)
        {
            Kit.Log("SLASH_AIM marks=" + until.Count + " origin=" + aim.origin + " dir=" + aim.direction);
            CharacterBody best = null;
            // cosCone is compared against alignment. For example, a 30° cone gives about 0.866,
            // and any target whose alignment reaches that value is inside the cone.
            float bestScore = float.MaxValue, range = KitTuning.SlashRange.Value, cosCone = Mathf.Cos(KitTuning.SlashCone.Value * Mathf.Deg2Rad);
            // Iterates over a snapshot because expired or destroyed entries are removed from the
            // table inside the loop.
            foreach (var pair in until.ToArray())
            {
                var go = pair.Key;
                if (!go || Time.time >= pair.Value) { until.Remove(go); continue; }
                var tb = go.GetComponent<CharacterBody>();
                if (!tb || !tb.healthComponent || !tb.healthComponent.alive || tb == owner) continue;
                if (owner.teamComponent && tb.teamComponent && tb.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;

                var distV = tb.corePosition - aim.origin;
                float dist = distV.magnitude;
                // alignment is the cosine between the aim and the direction to the target. The
                // 0.01 floor avoids dividing by zero when the aim starts at the target's core.
                float alignment = Vector3.Dot(distV / Mathf.Max(.01f, dist), aim.direction);
                Kit.Log("SLASH_AIM candidate " + tb.name + " dist=" + dist.ToString("0.0") + " angle=" + (Mathf.Acos(Mathf.Clamp(alignment, -1f, 1f)) * Mathf.Rad2Deg).ToString("0.0"));
                if (dist > range) continue;
                // Targets within 5 m plus their radius horizontally of the owner are accepted
                // whatever the aim, unless they sit clearly behind the aim direction (dot at or
                // below -0.1).
                var toMark = Vector3.ProjectOnPlane(tb.corePosition - owner.corePosition, Vector3.up);
                bool nearIgnoringAim = toMark.magnitude < 5f + tb.radius &&
                    Vector3.Dot(toMark.normalized, Vector3.ProjectOnPlane(aim.direction, Vector3.up).normalized) > -.1f;
                // The cross product with the unit aim direction gives the target's distance from
                // the aim line. Outside the cone, a target still passes if that line runs within
                // radius + 1.2 of its core. Anything behind the aim (alignment ≤ 0) is rejected
                // unless it is near.
                float perp = Vector3.Cross(aim.direction, distV).magnitude;
                if (!nearIgnoringAim && (alignment <= 0f || (alignment < cosCone && perp > tb.radius + 1.2f))) continue;
                // Only world geometry blocks the line of sight, and trigger colliders are ignored.
                if (Physics.Linecast(aim.origin, tb.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    Kit.Log("SLASH_AIM blocked " + tb.name);
                    continue;
                }
                // Angle outweighs distance. Alignment 0.95 at 20 m scores 0.05×40+2 = 4, while
                // alignment 1.0 at 50 m scores 5, so the nearer, slightly off-axis target wins.
                float score = (1f - alignment) * 40f + dist * .1f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = tb;
                }
            }
            return best;
        }

        public static void Flash(Vector3 p, float scale)
        {
            // Server only. The effect is networked, and FlashFx uses the scale with a floor of
            // 0.3.
            if (NetworkServer.active) EffectManager.SpawnEffect(flashFx, new EffectData { origin = p, scale = scale }, true);
        }
    }

    public class SealFx : MonoBehaviour
    {
        /// <summary>
        /// Holds one live seal per target. A newer start destroys the older one, and a consume
        /// effect finds the one to fade here.
        /// </summary>
        static readonly Dictionary<GameObject, SealFx> live = new Dictionary<GameObject, SealFx>();
        GameObject target;
        CharacterBody body;
        Transform quad;
        MeshRenderer r;
        float born, ending = -1f, life, size;
        bool init;

        void Update()
        {
            // Reads the effect data once, on the first Update. Missing data or an unresolvable
            // target discards the effect.
            if (!init)
            {
                init = true;
                var ec = GetComponent<EffectComponent>();
                var d = ec ? ec.effectData : null;
                if (d == null) { Destroy(gameObject); return; }
                target = d.ResolveNetworkedObjectReference();
                if (!target) { Destroy(gameObject); return; }
                // genericUInt 0 is a consume. It clears the local mark, starts a 0.25 s fade on
                // the seal already showing, and removes this carrier effect without drawing
                // anything.
                if (d.genericUInt == 0)
                {
                    Marks.Unregister(target);
                    if (live.TryGetValue(target, out SealFx dying) && dying) dying.ending = Time.time;
                    Destroy(gameObject);
                    return;
                }
                // Records the mark in this process's table as well, so Has and AimTarget see it on
                // clients where Apply did not run.
                Marks.Register(target, d.genericFloat);
                if (live.TryGetValue(target, out var old) && old && old != this) Destroy(old.gameObject);
                live[target] = this;
                body = target.GetComponent<CharacterBody>();
                life = d.genericFloat;
                size = Mathf.Clamp(d.scale, .6f, 3f);
                born = Time.time;
                var q = new GameObject("Seal"); q.transform.SetParent(transform, false);
                q.AddComponent<MeshFilter>().sharedMesh = StormFx.quad;
                r = q.AddComponent<MeshRenderer>(); r.sharedMaterial = Marks.sealMat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                quad = q.transform;
            }
            // The seal ends as soon as the target is gone or its body is dead.
            if (!target || !body || !body.healthComponent || !body.healthComponent.alive) { End(); return; }
            float t = Time.time - born;
            // After a consume, the seal fades over 0.25 s from the moment it was consumed.
            // Otherwise it fades over the last 0.6 s of its life, e.g. with life 5 it is full
            // until 4.4 s and gone at 5 s.
            float visible = ending >= 0 ? 1f - Mathf.Clamp01((Time.time - ending) / .25f) : 1f - Mathf.Clamp01((t - (life - .6f)) / .6f);
            if (visible <= 0) { End(); return; }
            Camera cam = SplashLook.Cam();
            Vector3 center = body.corePosition + Vector3.up * body.radius * .2f;
            transform.position = center;
            if (cam)
            {
                var toCam = cam.transform.position - center;
                // Moves the quad toward the camera by up to 0.9 of the body radius, but never more
                // than halfway there, so it draws in front of the body. LookRotation(-toCam) turns
                // it to face the camera.
                transform.position = center + toCam.normalized * Mathf.Min(body.radius * .9f, toCam.magnitude * .5f);
                transform.rotation = Quaternion.LookRotation(-toCam, cam.transform.up);
            }
            // The quad starts at 1.4× scale and settles to 1× by 0.18 s. It spins at 40° per
            // second.
            float pop = t < .18f ? 1.4f - .4f * (t / .18f) : 1f;
            quad.localRotation = Quaternion.Euler(0, 0, t * 40f);
            quad.localScale = Vector3.one * (.75f + .35f * size) * pop;
            float pulse = .85f + .15f * Mathf.Sin(t * 6f);
            // Alpha ramps up over 0.08 s and is multiplied by the fade and by a pulse that swings
            // between 0.7 and 1.0.
            StormFx.Tint(r, new Color(1f, .82f, .35f, Mathf.Clamp01(t / .08f) * visible * pulse));
        }

        void End()
        {
            // Removes the table entry only if it still points to this instance, so a replaced seal
            // cannot drop its successor's entry.
            if (target && live.ContainsKey(target) && live[target] == this) live.Remove(target);
            Destroy(gameObject);
        }
    }

    public class FlashFx : MonoBehaviour
    {
        public Renderer core, seal, ring;
        float born, scale;
        bool init;

        /// <summary>
        /// The renderers are built into the prefab here, and Update animates them on each spawned
        /// copy.
        /// </summary>
        public static void Build(GameObject g)
        {
            var f = g.AddComponent<FlashFx>();
            f.core = StormFx.Part(g, "Core", StormFx.sphere, Marks.flashMat);
            f.seal = StormFx.Part(g, "Seal", StormFx.quad, Marks.sealMat);
            f.ring = StormFx.Part(g, "Ring", StormFx.ring, KitVfx.glow);
        }

        void Update()
        {
            // Scale comes from the effect data with a floor of 0.3, or is 1 when there is no data.
            if (!init) { init = true; born = Time.time; var ec = GetComponent<EffectComponent>(); scale = ec && ec.effectData != null ? Mathf.Max(.3f, ec.effectData.scale) : 1f; }
            float t = Time.time - born;
            float vis = SplashLook.CameraFade(transform.position, 8f, .1f);
            // The core sphere grows over 0.06 s and fades by 0.14 s. The seal under it spins at
            // 90° per second, grows over 0.15 s and fades between 0.2 and 0.55 s. The ring grows
            // over 0.3 s and fades by 0.35 s.
            core.transform.localScale = Vector3.one * (.25f + .75f * StormFx.Ease(t / .06f)) * scale;
            StormFx.Tint(core, new Color(1, .9f, .55f, .45f * (1 - Mathf.Clamp01(t / .14f)) * vis));
            seal.transform.localPosition = Vector3.down * .95f * scale;
            seal.transform.localRotation = Quaternion.Euler(90, t * 90f, 0);
            seal.transform.localScale = Vector3.one * (1.2f + 1.4f * StormFx.Ease(t / .15f)) * scale;
            StormFx.Tint(seal, new Color(1, .82f, .35f, (1 - Mathf.Clamp01((t - .2f) / .35f)) * vis));
            ring.transform.localPosition = Vector3.down * .9f * scale;
            ring.transform.localScale = Vector3.one * (.5f + 3f * StormFx.Ease(t / .3f)) * scale;
            StormFx.Tint(ring, new Color(1, .9f, .5f, .8f * (1 - Mathf.Clamp01(t / .35f)) * vis));
            // Every part's fade reaches zero by .55 s, before the .6 s teardown.
            if (t > .6f) Destroy(gameObject);
        }
    }

    public class SlashLineFx : MonoBehaviour
    {
        public LineRenderer line, glow;
        float born;
        bool init;
        Vector3 a, b;

        public static void Build(GameObject g)
        {
            var s = g.AddComponent<SlashLineFx>();
            s.line = PolishEffects.Line(g, "Slash", 2, .5f, new Color(1f, .95f, .75f, 1f));
            s.line.sharedMaterial = Marks.lineMat;
            s.line.useWorldSpace = true;
            s.glow = PolishEffects.Line(g, "SlashGlow", 2, 1.4f, new Color(1f, .8f, .35f, .6f));
            s.glow.useWorldSpace = true;
        }

        void Update()
        {
            // The line is drawn from the effect's start point to its origin. Both parts use
            // world-space positions.
            if (!init) { init = true; born = Time.time; var d = GetComponent<EffectComponent>().effectData; a = d.start; b = d.origin; }
            float t = Time.time - born;
            float a1 = 1 - Mathf.Clamp01(t / .3f);
            foreach (var l in new[] { line, glow })
            {
                // The tail retracts toward the origin. At t = 0 it sits at the start, and by 0.3 s
                // it is a quarter of the way from the origin toward the start, with its width
                // shrunk to zero.
                l.SetPosition(0, Vector3.Lerp(b, a, .25f + .75f * a1));
                l.SetPosition(1, b);
                l.widthMultiplier = (l == line ? .4f : 1.1f) * a1;
            }
            if (t > .32f) Destroy(gameObject);
        }
    }

    public class Afterimage : MonoBehaviour
    {
        readonly List<MeshRenderer> parts = new List<MeshRenderer>();
        float born;

        /// <summary>
        /// Bakes every enabled skinned mesh in its current pose into a new static mesh, so the copy
        /// stays frozen where the character was.
        /// </summary>
        public static void Spawn(Visual v)
        {
            if (!v) return;
            var g = new GameObject("Tobirama afterimage");
            var a = g.AddComponent<Afterimage>();
            a.born = Time.time;
            foreach (var s in v.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!s.enabled) continue;
                var m = new Mesh();
                s.BakeMesh(m);
                var p = new GameObject("Part"); p.transform.SetParent(g.transform, false);
                p.transform.position = s.transform.position;
                p.transform.rotation = s.transform.rotation;
                p.AddComponent<MeshFilter>().sharedMesh = m;
                var r = p.AddComponent<MeshRenderer>();
                r.sharedMaterial = Marks.ghostMat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                a.parts.Add(r);
            }
            // The ghost's alpha reaches zero at 0.45 s, just before the object is destroyed at 0.5
            // s.
            Destroy(g, .5f);
        }

        void Update()
        {
            float k = 1 - Mathf.Clamp01((Time.time - born) / .45f);
            foreach (var r in parts) if (r) StormFx.Tint(r, new Color(1f, .9f, .45f, .55f * k));
        }

        // parts own baked meshes: clean them up
        void OnDestroy()
        {
            foreach (var r in parts) if (r) Destroy(r.GetComponent<MeshFilter>().sharedMesh);
        }
    }
}
