/*
 * Builds the two melee hit effects at load and animates each spawned instance. Prepare makes the
 * materials and crescent mesh, then passes each builder to Effect, which produces a registered
 * prefab; impact and waterArc are null until Prepare runs. Each instance sets itself up on its
 * first Update from its EffectComponent data, then scales, tints and fades its parts by age until
 * it destroys itself.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    public static class MeleeFx
    {
        public static GameObject impact;
        public static GameObject waterArc;
        static Material flash, dust, arc;
        static Mesh crescent;

        public static void Prepare()
        {
            flash = StormFx.Mat(StormFx.soft, true, new Color(1, .95f, .85f, 1), 1.4f, 3006);
            dust = StormFx.Mat(FxArt.Masked(StormFx.Tex("Raijin/puff.png", TextureWrapMode.Clamp)), false, new Color(.62f, .56f, .48f, .55f), 1, 3004);
            arc = StormFx.Mat(FxArt.column, false, new Color(.62f, .88f, 1, .85f), 1.3f, 3004);
            crescent = Crescent();
            // The builders run inside Effect straight away, so flash, dust and crescent must
            // already be assigned here.
            impact = Effect("TobiramaStrikeImpact", g => ImpactFx.Build(g, flash, dust));
            waterArc = Effect("TobiramaWaterEdge", g => WaterEdgeFx.Build(g, crescent, arc));
        }

        static GameObject Effect(string name, System.Action<GameObject> build)
        {
            var g = new GameObject(name); g.AddComponent<EffectComponent>().applyScale = false;
            g.AddComponent<VFXAttributes>().DoNotPool = true; build(g);
            // The scratch object is cloned into a prefab and destroyed, so only the clone,
            // carrying the builder's parts, is kept and registered in KitVfx.effects.
            var e = PrefabAPI.InstantiateClone(g, name, false); Object.DestroyImmediate(g);
            KitVfx.effects.Add(new EffectDef(e)); return e;
        }

        /// <summary>
        /// Builds a flat arc of 25 vertex pairs spanning -65° to 65° about +Z at radius 1, joined
        /// into 24 quads. bow is 0 at the tips and 1 mid-arc, so the inner edge pulls in to 0.72
        /// and the outer reaches 1.08 and rises 0.05 at the centre, while both meet at the tips.
        /// </summary>
        static Mesh Crescent()
        {
            var m = new Mesh();
            var v = new List<Vector3>(); var u = new List<Vector2>(); var c = new List<Color32>(); var t = new List<int>();
            const int seg = 24;
            for (int i = 0; i <= seg; i++)
            {
                float f = i / (float)seg, a = Mathf.Lerp(-65f, 65f, f) * Mathf.Deg2Rad, bow = Mathf.Sin(f * Mathf.PI);
                var d = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                v.Add(d * (1f - .28f * bow)); v.Add(d * (1f + .08f * bow) + Vector3.up * .05f * bow);
                // U runs 0 to 2 along the arc, repeating the texture twice; V is 0 inside and 1
                // outside.
                u.Add(new Vector2(f * 2f, 0)); u.Add(new Vector2(f * 2f, 1));
                // Alpha is 0 at the tips and full once bow passes about 0.71, roughly the middle
                // half of the arc.
                var al = (byte)(255 * Mathf.Clamp01(bow * 1.4f));
                c.Add(new Color32(255, 255, 255, al)); c.Add(new Color32(255, 255, 255, al));
                if (i < seg) { int j = i * 2; t.AddRange(new[] { j, j + 1, j + 2, j + 1, j + 3, j + 2 }); }
            }
            m.SetVertices(v); m.SetUVs(0, u); m.SetColors(c); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public class ImpactFx : UnityEngine.MonoBehaviour
    {
        public Renderer core;
        public ParticleSystem dustPs, drops;
        float born, power;
        bool init;

        public static void Build(GameObject g, Material flash, Material dust)
        {
            var fx = g.AddComponent<ImpactFx>();
            fx.core = StormFx.Part(g, "Flash", StormFx.sphere, flash);
            fx.dustPs = StormFx.System(g, "Dust", dust, 30, -.05f, false, 1.2f);
            StormFx.Fade(fx.dustPs, Color.white, Color.white, .6f, .4f, 2);
            SplashLook.Cap(fx.dustPs, .12f);
            fx.drops = StormFx.System(g, "Drops", SplashLook.droplet, 40, 1.4f, false, 0);
            StormFx.Fade(fx.drops, Color.white, Color.white, .9f, .7f, .6f);
            SplashLook.Cap(fx.drops, .03f);
        }

        void Update()
        {
            if (!init)
            {
                init = true; born = Time.time;
                var data = GetComponent<EffectComponent>().effectData; power = Mathf.Max(1, data.scale);
                foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.Play();
                var fwd = data.rotation * Vector3.forward;
                // power is at least 1, so at least 5 dust puffs spawn; a scale of 2 gives 7. Puffs
                // start 0.6 below the hit point with offsets folded upward and flattened.
                for (int i = 0; i < 3 + (int)power * 2; i++)
                {
                    var r = Random.insideUnitSphere; r.y = Mathf.Abs(r.y) * .4f;
                    StormFx.Emit(dustPs, transform.position - Vector3.up * .6f + r * .4f, (r + fwd * .6f) * 2.5f,
                        Random.Range(.7f, 1.2f) * (.8f + .2f * power), Random.Range(.4f, .7f), Color.white);
                }
                if (power >= 3) for (int i = 0; i < 18; i++)
                {
                    var r = Random.insideUnitSphere;
                    StormFx.Emit(drops, transform.position + r * .2f, fwd * 5 + r * 3 + Vector3.up * 2.5f, Random.Range(.06f, .12f), Random.Range(.35f, .6f), Color.white);
                }
            }
            float age = Time.time - born;
            float fs = SplashLook.CameraFade(transform.position, 4f, 0.3f);
            // The flash grows from 0.12 over its first 0.05 s and is sized by power, e.g. factor
            // 1.05 at power 1; its alpha falls from 0.5 to 0 over 0.1 s, times the camera fade.
            core.transform.localScale = Vector3.one * (0.12f + 0.30f * StormFx.Ease(age / 0.05f)) * (0.8f + 0.25f * power);
            StormFx.Tint(core, new Color(1, .95f, .85f, .5f * (1 - Mathf.Clamp01(age / 0.1f)) * fs));
            if (age > 0.9f) Object.Destroy(gameObject);
        }
    }

    public class WaterEdgeFx : UnityEngine.MonoBehaviour
    {
        public Renderer body;
        public ParticleSystem drops;
        float born, reach = 1.2f;
        bool init;

        public static void Build(GameObject g, Mesh m, Material mat)
        {
            var fx = g.AddComponent<WaterEdgeFx>();
            fx.body = StormFx.Part(g, "Edge", m, mat);
            fx.drops = StormFx.System(g, "Drops", SplashLook.droplet, 60, 1.2f, false, 0);
            StormFx.Fade(fx.drops, Color.white, Color.white, .9f, .7f, .6f);
            SplashLook.Cap(fx.drops, .03f);
        }

        void Update()
        {
            if (!init)
            {
                init = true; born = Time.time;
                var ec = GetComponent<EffectComponent>();
                // Scales of 0.1 or less, or missing data, keep the default reach of 1.2.
                if (ec && ec.effectData != null && ec.effectData.scale > .1f) reach = ec.effectData.scale;
                drops.Play();
                // Droplets start at reach within 60° either side of the effect's forward and fly
                // outward and upward.
                for (int i = 0; i < 26; i++)
                {
                    float s = Random.Range(-60f, 60f);
                    var dir = transform.rotation * (Quaternion.Euler(0, s, 0) * Vector3.forward);
                    StormFx.Emit(drops, transform.position + dir * reach, dir * Random.Range(3f, 7f) + Vector3.up * Random.Range(.5f, 2.5f),
                        Random.Range(.06f, .13f), Random.Range(.35f, .6f), Color.white);
                }
            }
            float age = Time.time - born;
            float e = StormFx.Ease(age / 0.10f);
            // The factor 0.85+0.35e widens the edge as e goes from 0 to 1, while it sweeps from
            // -60° to 20° of yaw; alpha holds at 0.85 until 0.08 s and is gone by 0.2 s.
            float r = reach * (0.85f + 0.35f * e);
            body.transform.localScale = new Vector3(r, 1, r);
            body.transform.localRotation = Quaternion.Euler(0, Mathf.Lerp(-60f, 20f, e), 0);
            StormFx.Tint(body, new Color(.62f, .88f, 1, .85f * (1 - Mathf.Clamp01((age - .08f) / .12f))));
            StormFx.Scroll(body, new Vector2(-age * 3, 0), Vector2.one);
            if (age > 0.7f) Object.Destroy(gameObject);
        }
    }
}
