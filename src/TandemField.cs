/*
 * Plays a chained fire effect. A first tag is thrown from a throw point to a centre and bursts at
 * a time carried in the effect data. Each burst flings child tags that fly, land or stick to
 * enemies, then burst in turn, until one large final blast. Build sets up pooled tag quads with
 * trails, six particle systems and two rings once on a prefab; Update lazily calls Init from the
 * EffectComponent's data, then each frame moves tags, bursts due ones, counts waves, throttles
 * camera shake, starts the final once, animates fireballs rented from FireballPool, and calls End
 * to hide everything and destroy the object. A static registry keyed by owner and field id lets
 * Stop end a running field, and tag timing follows the run's fixed clock minus a start time, not
 * the frame count.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// Holds one field's whole state; Init resets it each time the object is enabled and finds its
    /// data, and End tears it down.
    /// </summary>
    public class TandemField : MonoBehaviour
    {
        /// <summary>
        /// One thrown tag. The generation-0 tag follows a fixed path from from to to between launch
        /// and land; later generations use pos and vel, which Fly integrates each frame.
        /// </summary>
        private class Tag
        {
            /// <summary>
            /// Generation, 0 for the first tag; parent is the parent's index in tags, or -1 for the
            /// first tag.
            /// </summary>
            public int gen;
            public int parent;
            public Vector3 from, to, normal, pos, vel;
            /// <summary>
            /// Times are in seconds of field age. Update bursts the tag once age reaches explodeAt;
            /// size is the burst size, and 0 makes Detonate use 3.2.
            /// </summary>
            public float launch, land, explodeAt, size;
            public Transform t;
            /// <summary>
            /// When set, the tag rides this transform: stuckLocal and stuckRot are its position and
            /// rotation in that transform's space, so it moves with the enemy.
            /// </summary>
            public Transform stuckTo;
            public Vector3 stuckLocal;
            public Quaternion stuckRot;
            /// <summary>
            /// Cleared when the tag bursts or the final runs; MoveTag and Detonate skip tags that
            /// are not live.
            /// </summary>
            public bool live;
            public bool landed;
            /// <summary>
            /// spin and wobble are random phases for the tumble and the side sway; zipY is the
            /// height a zip throw steers toward.
            /// </summary>
            public float spin, wobble, zipY;
            public string style;
        }

        /// <summary>
        /// Only the length of this table is read here: it caps the wave count taken from the effect
        /// colour at six.
        /// </summary>
        public static readonly int[] PerGeneration = { 1, 3, 6, 9, 12, 15 };
        /// <summary>
        /// The first tag lands this long before it bursts, but never sooner than 0.15 s after
        /// launch.
        /// </summary>
        public const float ThrowTime = 0.3f;
        /// <summary>
        /// Widest extra flight time for children of the first tag, on top of 0.14 s.
        /// </summary>
        public const float ScatterTime = 0.24f;
        /// <summary>
        /// Size of the tag pool; AddTag and Fling return null once tags holds this many.
        /// </summary>
        private const int MaxTags = 140;
        /// <summary>
        /// Running fields by key, so Stop can reach a field from outside; ActiveFields counts the
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, TandemField> fields = new Dictionary<string, TandemField>();

        /// <summary>
        /// Timing from Init: start is the run time the field counts from, delay is when the first
        /// tag bursts, and interval is the gap between wave starts.
        /// </summary>
        private float start, radius, delay, interval;
        private int waves, wave;
        /// <summary>
        /// final is set once the final blast has run, stopped by Stop, and airField from the top
        /// bit of the data's id.
        /// </summary>
        private bool initialized, final, stopped, airField;
        private EffectData data;
        private CharacterBody owner;
        private string key;
        private Vector3 center, thrower;
        /// <summary>
        /// Tags made per generation, for the summary log; Fling caps gen at 11 so the index stays
        /// in range.
        /// </summary>
        private int[] genCount = new int[12];
        private List<Tag> tags = new List<Tag>();
        private int fullCount, popCount;
        /// <summary>
        /// Time.time of the last camera shake; recentPops counts bursts since then.
        /// </summary>
        private float lastShake;
        private int recentPops;
        private int explodedAir, explodedGround, explodedStuck;
        /// <summary>
        /// Fireballs rented by Spawn that still animate or still show a scorch.
        /// </summary>
        private List<FireballPool.Ball> balls = new List<FireballPool.Ball>();
        /// <summary>
        /// Time.time when the final ran; a negative value tells AnimateShock the final has not
        /// happened.
        /// </summary>
        private float finalAt0 = -1f;
        /// <summary>
        /// Start times of three delayed flame tiers; a slot is set to 0 once it has fired.
        /// </summary>
        private readonly float[] tierT = new float[3];
        /// <summary>
        /// Positions, times and sizes of the secondary pops after the final; a time of 0 means
        /// fired or unset.
        /// </summary>
        private readonly Vector3[] secP = new Vector3[SecN];
        private readonly float[] secT = new float[SecN];
        private readonly float[] secS = new float[SecN];
        private const int SecN = 10;

        public static int ActiveFields { get { return fields.Count; } }

        public Transform[] pool;
        public ParticleSystem glowPs, flamePs, emberPs, smokePs, debrisPs, fusePs;
        /// <summary>
        /// Seeded from the data's id, so the layout draws taken from it repeat for the same id;
        /// particle jitter uses UnityEngine.Random instead.
        /// </summary>
        private System.Random rng;
        /// <summary>
        /// Gravity for lob throws; Fling uses it to pick the launch speed and Fly to move the tag.
        /// </summary>
        private const float LobG = 18f;
        /// <summary>
        /// Set once the smoke column after the final has been emitted.
        /// </summary>
        private bool columnDone;
        /// <summary>
        /// Point the final blast is centred on, used by the flame tiers and the smoke column.
        /// </summary>
        private Vector3 finalGround;
        public MeshRenderer shockR, dustR;

        /// <summary>
        /// Sets up a prefab once: adds the component, makes MaxTags hidden tag quads each with a
        /// fuse trail tapering from full width to none, six particle systems with their fades and
        /// caps, prewarms 60 fireballs and adds two hidden rings for the final. Nothing plays until
        /// the effect is spawned and Update finds its data.
        /// </summary>
        public static void Build(GameObject g)
        {
            TandemField f = g.AddComponent<TandemField>();
            f.pool = new Transform[MaxTags];
            for (int i = 0; i < MaxTags; i++)
            {
                MeshRenderer tag = StormFx.Part(g, "Tag" + i, StormFx.quad, TandemLook.tag);
                tag.transform.localScale = new Vector3(0.55f, 1.1f, 1f);

                TrailRenderer tr = tag.gameObject.AddComponent<TrailRenderer>();
                tr.sharedMaterial = TandemLook.fuse;
                tr.time = 0.06f;
                tr.minVertexDistance = 0.05f;
                tr.widthMultiplier = 0.24f;
                tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                tr.startColor = new Color(1f, 0.86f, 0.66f, 0.8f);
                tr.endColor = new Color(1f, 0.45f, 0.16f, 0f);
                // Trails start off; MoveTag and Fly turn emitting on only while a tag is in
                // flight.
                tr.emitting = false;
                tag.gameObject.SetActive(false);

                f.pool[i] = tag.transform;
            }

            f.glowPs = StormFx.System(g, "Glow", TandemLook.glow, 180, -0.05f, false);
            StormFx.Fade(f.glowPs, new Color(1f, 0.95f, 0.75f), new Color(1f, 0.35f, 0.08f), 1f, 0.8f, 1.25f);
            SplashLook.Cap(f.glowPs, 0.2f);
            f.flamePs = StormFx.System(g, "Flame", TandemLook.flame, 760, -0.35f, false, 0.6f);
            StormFx.Fade(f.flamePs, new Color(1f, 0.88f, 0.5f), new Color(0.5f, 0.13f, 0.03f), 1f, 0.9f, 1.5f);
            SplashLook.Cap(f.flamePs, 0.16f);
            // The flame texture is a 4 by 8 sheet; each particle plays one random row over its
            // life, and the curve ends at 0.999 so the frame index stays within the row.
            ParticleSystem.TextureSheetAnimationModule tsaF = f.flamePs.textureSheetAnimation;
            tsaF.enabled = true;
            tsaF.numTilesX = 4;
            tsaF.numTilesY = 8;
            tsaF.animation = ParticleSystemAnimationType.SingleRow;
            tsaF.rowMode = ParticleSystemAnimationRowMode.Random;
            tsaF.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 0.999f));
            f.emberPs = StormFx.System(g, "Embers", TandemLook.ember, 820, 0.55f, true);
            StormFx.Fade(f.emberPs, new Color(1f, 0.7f, 0.35f), new Color(0.9f, 0.25f, 0.05f), 1f, 1f, 0.4f);
            SplashLook.Cap(f.emberPs, 0.03f);
            f.emberPs.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;
            f.smokePs = StormFx.System(g, "Smoke", TandemLook.smoke, 380, -0.12f, false, 0.35f);
            StormFx.Fade(f.smokePs, new Color(0.2f, 0.17f, 0.15f), new Color(0.08f, 0.08f, 0.09f), 0.3f, 0.88f, 3f);
            SplashLook.Cap(f.smokePs, 0.35f);
            f.debrisPs = StormFx.System(g, "Debris", TandemLook.debris, 200, 2.2f, false);
            StormFx.Fade(f.debrisPs, Color.white, Color.white, 1f, 1f, 0.8f);
            SplashLook.Cap(f.debrisPs, 0.05f);
            f.fusePs = StormFx.System(g, "Fuse", TandemLook.fuse, 460, -0.2f, false);
            StormFx.Fade(f.fusePs, new Color(1f, 0.95f, 0.7f), new Color(1f, 0.4f, 0.1f), 1f, 0.7f, 0.3f);
            SplashLook.Cap(f.fusePs, 0.025f);
            // Fills the shared fireball pool ahead of use so the first bursts need not create
            // objects.
            FireballPool.Prewarm(60);

            f.shockR = StormFx.Part(g, "FinalShock", TandemLook.thinRing, TandemLook.shockThin);
            f.shockR.gameObject.SetActive(false);
            f.dustR = StormFx.Part(g, "FinalDust", TandemLook.dustRing, TandemLook.dust);
            f.dustR.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes the next Update run Init again, so a reused object rereads its effect data.
        /// </summary>
        void OnEnable()
        {
            initialized = false;
        }

        /// <summary>
        /// Removes the registry entry only if it still points here, because Init lets a newer field
        /// take over the same key.
        /// </summary>
        void OnDisable()
        {
            if (key != null && fields.ContainsKey(key) && fields[key] == this)
            {
                fields.Remove(key);
            }
            key = null;
        }

        /// <summary>
        /// Flags the field under k. Before the final, the next Update ends it at once; after the
        /// final, Update ends it when its fireballs and scorches are done. Unknown keys and
        /// destroyed components are ignored.
        /// </summary>
        public static void Stop(string k)
        {
            TandemField f;
            if (fields.TryGetValue(k, out f) && f) f.stopped = true;
        }

        /// <summary>
        /// Age at which wave g starts; for example delay 1.2 and interval 0.35 put wave 2 at 1.9 s.
        /// </summary>
        public static float GenerationTime(int g, float delay, float interval)
        {
            return delay + g * interval;
        }

        /// <summary>
        /// Reads the effect data: origin is the centre, scale the radius (at least 1), genericFloat
        /// the start time and start the throw point. The colour carries timing, and genericUInt
        /// carries the field id in its low 31 bits and the air flag in its top bit.
        /// </summary>
        private void Init()
        {
            data = GetComponent<EffectComponent>().effectData;
            center = data.origin;
            radius = Mathf.Max(1f, data.scale);
            start = data.genericFloat;
            thrower = data.start;
            Color32 cols = data.color;
            // Red and green form a 16-bit delay in hundredths of a second; r 120 and g 1 give (120
            // + 256) * 0.01 = 3.76 s. Blue is the interval, so 35 gives 0.35 s.
            delay = (cols.r + (cols.g << 8)) * 0.01f;
            interval = cols.b * 0.01f;
            // Alpha is the wave count, so 0 becomes 1 and anything above six becomes six.
            waves = Mathf.Clamp(cols.a, 1, PerGeneration.Length);
            GameObject ownerObj = data.ResolveNetworkedObjectReference();
            owner = ownerObj ? ownerObj.GetComponent<CharacterBody>() : null;
            // The key joins the owner's instance id (0 without an owner) and the id with the air
            // bit masked off.
            key = (owner ? owner.GetInstanceID() : 0) + ":" + (data.genericUInt & int.MaxValue);
            // A newer field with the same key replaces this entry, and the older field no longer
            // answers Stop.
            fields[key] = this;
            airField = (data.genericUInt & 1u << 31) != 0;
            initialized = true;
            wave = 0;
            final = false;
            stopped = false;
            balls.Clear();
            tags.Clear();
            transform.rotation = Quaternion.identity;
            rng = new System.Random((int)data.genericUInt * 7919 + 13);
            lastShake = -1f;
            finalAt0 = -1f;
            Array.Clear(secT, 0, SecN);
            Array.Clear(tierT, 0, 3);
            recentPops = 0;
            fullCount = popCount = explodedAir = explodedGround = explodedStuck = 0;
            Array.Clear(genCount, 0, genCount.Length);
            // Puts every pooled tag back under this object and hides it, clearing anything left
            // from an earlier run.
            foreach (Transform t in pool) { t.SetParent(transform, false); t.gameObject.SetActive(false); }
            // Restarts the six particle systems, which End stops and clears.
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) p.Play();
            // The first tag leaves the throw point at age 0 and lands at delay minus ThrowTime, at
            // least 0.15 s; with delay 1.0 it lands at 0.7 s and bursts at 1.0 s. AddTag may stick
            // it to an enemy near the centre.
            Tag first = AddTag(0, -1, thrower, center, 0f, Mathf.Max(0.15f, delay - ThrowTime));
            if (first != null)
            {
                first.explodeAt = delay;
                first.size = 3f;
                first.t.localScale = new Vector3(1f, 2f, 1f);
                TrailRenderer tr = first.t.GetComponent<TrailRenderer>();
                if (tr) { tr.widthMultiplier = 0.45f; tr.time = 0.06f; }
                // AddTag does not count generations, so the first tag is counted here.
                genCount[0]++;
            }
        }

        /// <summary>
        /// Age at which the final may fire: half a second after the last wave starts. With delay
        /// 1.0, interval 0.35 and 4 waves it is 1.0 + 3 * 0.35 + 0.5 = 2.55 s.
        /// </summary>
        private float FinalAt { get { return GenerationTime(waves - 1, delay, interval) + 0.5f; } }

        // Scale of the field relative to one with an 11.25 radius, so small fields get small splashes.
        private float S { get { return Mathf.Max(0.5f, radius / (22.5f * 0.5f)); } }

        /// <summary>
        /// Makes one child of parent starting at from, or returns null when the pool is full or the
        /// child could not burst before the final. It picks a horizontal heading, a throw style
        /// with speeds, a flight time, and a size that shrinks the later it bursts; Fly moves it
        /// from launch on.
        /// </summary>
        private Tag Fling(Tag parent, Vector3 from, float now)
        {
            int idx = tags.Count;
            if (idx >= pool.Length) return null;

            // A child has to resolve before the final blast; one thrown later would burst a frame
            // after it and read as a second burst.
            float childDeadline = FinalAt - 0.14f;
            // Children of the first tag all leave at once; later children are staggered by up to
            // 0.07 s.
            float launch = parent.gen == 0 ? now : now + (float)(rng.NextDouble() * 0.07f);
            // A child needs at least 0.22 s before the deadline; with FinalAt 2.55 the deadline is
            // 2.41, so no child launches after 2.19 s.
            if (launch + 0.22f > childDeadline) return null;

            Vector3 target = owner ? owner.footPosition : thrower;
            Vector3 ground;
            float gY = Ground(from, out ground);
            // Height of the start point above the ground below it, which picks the style and damps
            // upward speed.
            float h = from.y - gY;

            // A tag near the rim is turned back toward the centre, and none is thrown at the thrower.
            Vector3 outward = from - center;
            outward.y = 0f;
            // Within 0.2 of the centre horizontally outward has no direction, so a random heading
            // is used.
            if (outward.sqrMagnitude < 0.04f) outward = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
            outward.Normalize();
            Vector3 rand = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
            float offset = Flat(from - center);
            // Beyond three quarters of the radius the random heading is turned 55% of the way
            // toward the centre; closer in it is turned 40% outward. With radius 10, a tag 8 from
            // the centre is pulled back.
            Vector3 dir = Vector3.Slerp(rand, offset > radius * 0.75f ? -outward : outward, offset > radius * 0.75f ? 0.55f : 0.4f);
            dir.y = 0f;
            dir.Normalize();
            Vector3 toTarget = target - from;
            toTarget.y = 0f;
            // When the owner is within 9 units and the heading points within 60 degrees of them,
            // the heading is mirrored so its part toward them now points away.
            if (toTarget.magnitude < 9f && Vector3.Dot(dir, toTarget.normalized) > 0.5f)
                dir = Vector3.Reflect(dir, toTarget.normalized);

            float roll = (float)rng.NextDouble();
            float hspeed;
            float vspeed;
            string style;
            float apex = 0f;
            // The roll picks the style: below 0.28 a lob, but only when the tag is less than 5 * S
            // above ground, otherwise it becomes a zip; up to 0.55 a zip, up to 0.72 a spin, and
            // above that an arc.
            if (roll < 0.28f && h < 5f * S)
            {
                // An over-hand throw: short and arched.
                hspeed = (2.5f + 2.5f * (float)rng.NextDouble()) * S;
                float up = (6.2f + 2.6f * (float)rng.NextDouble()) * Mathf.Pow(S, 0.6f);
                // up is the peak height above ground, so subtracting h gives the climb from the
                // start point, at least 1.5.
                float rise = Mathf.Max(1.5f, up - h);
                // The speed that just reaches the rise height under LobG is taken 10% faster. The
                // burst time is set at 0.86 of the time to the top, so the tag bursts near its
                // peak. For example, rise 4 gives sqrt(2 * 18 * 4) * 1.1 = 13.2 and 13.2 / 18 *
                // 0.86 = 0.63 s. LobG is also the lob gravity in Fly.
                vspeed = Mathf.Sqrt(2f * LobG * rise) * 1.1f;
                apex = vspeed / LobG * 0.86f;
                style = "lob";
            }
            else if (roll < 0.55f)
            {
                // A skipping throw: low, fast, hardly gaining height.
                hspeed = (10f + 7f * (float)rng.NextDouble()) * S;
                vspeed = 0f;
                style = "zip";
            }
            else if (roll < 0.72f)
            {
                // A short, steep throw; the tag spins faster.
                hspeed = (1.5f + 2f * (float)rng.NextDouble()) * S;
                vspeed = (8.5f + 3f * (float)rng.NextDouble()) * Mathf.Sqrt(S);
                style = "spin";
            }
            else
            {
                hspeed = (6f + 5f * (float)rng.NextDouble()) * S;
                vspeed = (3.5f + 3f * (float)rng.NextDouble()) * Mathf.Sqrt(S);
                style = "arc";
            }
            // Spin and arc throws from more than 3.2 * S up are blended toward a downward speed of
            // 2 to 5, fully once 3 units higher; with S 1 and h 4.7 the blend is 0.5, so high tags
            // drop rather than climb.
            if (h > 3.2f * S && style != "lob" && style != "zip") vspeed = Mathf.Lerp(vspeed, -2f - 3f * (float)rng.NextDouble(), Mathf.Clamp01((h - 3.2f * S) / 3f));

            Tag tg = new Tag
            {
                gen = Mathf.Min(parent.gen + 1, genCount.Length - 1),
                parent = tags.IndexOf(parent),
                from = from, pos = from,
                vel = dir * hspeed + Vector3.up * vspeed,
                launch = launch, land = 0f,
                t = pool[idx], live = true,
                spin = (float)rng.NextDouble() * 360f,
                wobble = (float)rng.NextDouble() * 6.28f,
                style = style,
                zipY = gY + 0.5f + 0.8f * (float)rng.NextDouble()
            };
            // Flight time varies per throw so the children do not burst on a shared beat, but each
            // still bursts before the final.
            float flight = parent.gen == 0 ? 0.14f + ScatterTime * (float)rng.NextDouble() : parent.gen <= 1 ? 0.22f + 0.42f * Mathf.Pow((float)rng.NextDouble(), 1.25f) : 0.26f + 0.58f * Mathf.Pow((float)rng.NextDouble(), 1.25f);
            // A lob bursts at 0.9 to 1.05 of its burst time near the top.
            if (style == "lob") flight = apex * (0.9f + 0.15f * (float)rng.NextDouble());
            // The cap sits up to 0.12 s before the deadline, so late bursts are spread out instead
            // of meeting on it.
            tg.explodeAt = Mathf.Min(launch + flight, childDeadline - 0.12f * (float)rng.NextDouble());
            // How far the burst lies between the first burst and the final, 0 to 1. With delay 1
            // and FinalAt 2.55, a burst at 1.8 s gives 0.52 and a base size of 4.4 to 1.8 at 0.52,
            // about 3.05, before the random and scale factors.
            float shrink = Mathf.Clamp01((tg.explodeAt - delay) / Mathf.Max(0.1f, FinalAt - delay));
            tg.size = Mathf.Lerp(4.4f, 1.8f, shrink) * (0.72f + 0.56f * (float)rng.NextDouble()) * Mathf.Pow(S, 0.4f);
            float w = Mathf.Lerp(1.15f, 0.9f, shrink) * Mathf.Pow(S, 0.3f);
            tg.t.localScale = new Vector3(w, w * 2f, 1f);
            TrailRenderer trl = tg.t.GetComponent<TrailRenderer>();
            // The trail lasts at most 0.06 s and less for fast tags, so it stays near 1.5 units
            // long; at speed 50 it lasts 0.03 s.
            if (trl) { trl.widthMultiplier = 0.3f; trl.time = Mathf.Min(0.06f, 1.5f / Mathf.Max(1f, tg.vel.magnitude)); }
            tg.t.SetParent(transform, false);
            // Hidden until launch; MoveTag shows it when age reaches launch.
            tg.t.gameObject.SetActive(false);
            tags.Add(tg);
            genCount[tg.gen]++;
            return tg;
        }

        // The first tag throws six or seven children, the next generations fewer, and later
        // ones may throw none.
        private int ChildCount(Tag tg)
        {
            float r = (float)rng.NextDouble();
            if (tg.gen == 0) return r < 0.5f ? 6 : 7;
            // Generations 1 and 2 make 3 children (35%), 4 (45%) or 5 (20%); later ones make 0
            // (12%), 1 (28%), 2 (38%) or 3 (22%).
            if (tg.gen <= 2) return r < 0.35f ? 3 : r < 0.8f ? 4 : 5;
            return r < 0.12f ? 0 : r < 0.4f ? 1 : r < 0.78f ? 2 : 3;
        }

        private float R() { return (float)rng.NextDouble(); }

        /// <summary>
        /// Makes a tag that moves on a fixed path from from toward aimed between launch and land;
        /// Init uses it for the first tag. Returns null when the pool is full. Its end point is a
        /// spot on a nearby enemy or the ground under aimed.
        /// </summary>
        private Tag AddTag(int gen, int parent, Vector3 from, Vector3 aimed, float launch, float land)
        {
            int idx = tags.Count;
            if (idx >= pool.Length) return null;
            Tag tg = new Tag { gen = gen, parent = parent, from = from, launch = launch, land = land, t = pool[idx], live = true, spin = (float)rng.NextDouble() * 360f };
            // Scale shrinks from 0.7 at generation 0 to 0.5 at generation 5.
            float size = Mathf.Lerp(0.7f, 0.5f, gen / 5f);
            tg.t.localScale = new Vector3(size, size * 2f, 1f);
            TrailRenderer tr = tg.t.GetComponent<TrailRenderer>();
            if (tr) tr.widthMultiplier = 0.24f;

            // An enemy close to the aimed point catches the tag, and it sticks to them.
            CharacterBody best = null;
            // An enemy counts only if its surface lies within 1.8 of aimed; height differences
            // count at 40%, so a body slightly above or below still catches the tag.
            float bestD = 1.8f;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                // Bodies on the owner's team are skipped; without an owner every living body is a
                // candidate.
                if (owner && b.teamComponent && owner.teamComponent && b.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
                Vector3 d = b.corePosition - aimed;
                d.y *= 0.4f;
                // Distance to the body's surface, negative when aimed is inside its radius.
                float surface = d.magnitude - b.radius;
                if (surface < bestD) { bestD = surface; best = b; }
            }
            if (best)
            {
                // The tag rides the body's model when it has one, otherwise the body's own
                // transform.
                Transform model = best.modelLocator && best.modelLocator.modelTransform ? best.modelLocator.modelTransform : best.transform;
                Vector3 n = aimed - best.corePosition;
                n.y = 0f;
                // When aimed is almost straight above the core, the side facing the throw point is
                // used, and failing that, forward.
                if (n.sqrMagnitude < 0.01f) n = from - best.corePosition;
                n.y = 0f;
                n = n.sqrMagnitude > 0.01f ? n.normalized : Vector3.forward;
                // The spot sits 0.85 of the radius (at least 0.3) out from the core on that side,
                // moved up or down by -0.3 to 0.7 of the radius (at least 0.5).
                Vector3 spot = best.corePosition + n * Mathf.Max(0.3f, best.radius * 0.85f) + Vector3.up * ((float)rng.NextDouble() - 0.3f) * Mathf.Max(0.5f, best.radius);
                tg.to = spot;
                tg.normal = n;
                tg.stuckTo = model;
                tg.stuckLocal = model.InverseTransformPoint(spot);
                // Stored relative to the model's rotation so MoveTag rebuilds the world rotation
                // as model rotation times stuckRot; the tag faces into the body, tilted up to 20
                // degrees either way.
                tg.stuckRot = Quaternion.Inverse(model.rotation) * Quaternion.LookRotation(-n, Vector3.up) * Quaternion.Euler(0f, 0f, (float)rng.NextDouble() * 40f - 20f);
            }
            else
            {
                // Otherwise it lands on the ground under the aimed point; an air field keeps the
                // aimed point itself.
                RaycastHit hit;
                Vector3 spot = aimed;
                Vector3 normal = Vector3.up;
                // The ray starts 3 above aimed and reaches 8 down, so ground up to 5 below aimed
                // is found.
                if (!airField && Physics.Raycast(aimed + Vector3.up * 3f, Vector3.down, out hit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    spot = hit.point;
                    normal = hit.normal;
                }
                // The spot is lifted 0.04 along the surface normal so the quad sits just off the
                // surface.
                tg.to = spot + normal * 0.04f;
                tg.normal = normal;
            }
            tg.t.SetParent(transform, false);
            tg.t.gameObject.SetActive(false);
            tags.Add(tg);
            return tg;
        }

        /// <summary>
        /// Per frame: waits for effect data, then moves tags, bursts due ones, advances waves,
        /// shakes, runs the final once, animates fireballs and the rings, and ends the field. Tag
        /// timing uses field age; fireballs and rings use Time.time.
        /// </summary>
        void Update()
        {
            if (!initialized)
            {
                EffectComponent ec = GetComponent<EffectComponent>();
                // The effect data may not be ready yet, so Init waits for a later frame.
                if (!ec || ec.effectData == null) return;
                Init();
            }

            // Without a run instance age stays 0 and the timeline does not move; the field then
            // ends only through Stop.
            float age = Run.instance ? Run.FixedTimeStamp.now.t - start : 0f;
            float finalAt = FinalAt;

            // A stop before the final ends the field at once; after the final, the stopped check
            // below waits for the fireballs.
            if (stopped && !final)
            {
                End();
                return;
            }

            // Tags move before bursting so Detonate reads each tag's current position.
            for (int i = 0; i < tags.Count; i++) MoveTag(tags[i], age);

            // Each tag bursts once its time has come and throws its children, so the cascade runs
            // independently of the framerate.
            for (int i = 0; i < tags.Count; i++)
            {
                Tag tg = tags[i];
                // Children that Detonate adds during this loop are visited in the same pass but
                // are not due yet, since their burst comes after launch.
                if (tg.live && !final && age >= tg.explodeAt && age >= tg.launch) Detonate(tg, age);
            }

            while (wave < waves && age >= GenerationTime(wave, delay, interval)) wave++;

            // One shake per beat at most, however many popped.
            if (Time.time - lastShake > 0.2f && recentPops > 0)
            {
                // Amplitude runs from 0.49 for one pop to 1.19 for six or more.
                Shake(0.35f + 0.14f * Mathf.Min(recentPops, 6), 0.3f);
                lastShake = Time.time;
                recentPops = 0;
            }

            // Setting final before Final runs also blocks any later Detonate calls.
            if (!final && wave >= waves && age >= finalAt)
            {
                final = true;
                Final();
            }

            // Walks backward so removing a finished fireball does not skip the next one.
            for (int i = balls.Count - 1; i >= 0; i--) if (!Animate(balls[i])) balls.RemoveAt(i);
            AnimateShock();

            // Hard limits: 7 s after the final, 40 s of age, or a stop once every fireball and
            // scorch is done.
            if (age > finalAt + 7f || age > 40f || (stopped && balls.Count == 0)) End();
        }

        /// <summary>
        /// Places one tag for the current age: hidden before launch, then handed to Fly for
        /// children. The first tag follows a straight line to its target with a sine-shaped lift,
        /// then sits at the target throwing sparks until it bursts.
        /// </summary>
        private void MoveTag(Tag tg, float age)
        {
            if (!tg.live || !tg.t) return;
            if (age < tg.launch)
            {
                tg.t.gameObject.SetActive(false);
                return;
            }
            // On first showing, the trail is cleared so it does not streak from the pooled
            // transform's last place.
            if (!tg.t.gameObject.activeSelf)
            {
                tg.t.gameObject.SetActive(true);
                TrailRenderer tr0 = tg.t.GetComponent<TrailRenderer>();
                if (tr0) tr0.Clear();
            }

            if (tg.gen > 0)
            {
                Fly(tg, age);
                return;
            }
            // Progress along the path: with launch 0 and land 0.7, age 0.35 gives 0.5, where the
            // lift sin(pi * 0.5) * 1.4 is at its full 1.4.
            float a = Mathf.Clamp01((age - tg.launch) / Mathf.Max(0.05f, tg.land - tg.launch));
            TrailRenderer tr = tg.t.GetComponent<TrailRenderer>();
            if (tr) tr.emitting = a < 1f;
            if (a < 1f)
            {
                float arc = tg.gen == 0 ? 1.4f : 1.2f + 1.6f * (1f - tg.gen / 6f);
                // A stuck target is re-read from the enemy's model each frame, so the path tracks
                // a moving enemy.
                Vector3 p = Vector3.Lerp(tg.from, tg.stuckTo ? tg.stuckTo.TransformPoint(tg.stuckLocal) : tg.to, a) + Vector3.up * Mathf.Sin(a * Mathf.PI) * arc;
                tg.t.position = p;
                tg.t.rotation = Quaternion.Euler(60f + Mathf.Sin(age * 17f + tg.spin) * 50f, tg.spin + age * 540f, Mathf.Sin(age * 13f + tg.spin) * 60f);
                if (UnityEngine.Random.value < 0.8f) StormFx.Emit(fusePs, p + tg.t.up * 0.4f, UnityEngine.Random.insideUnitSphere * 0.6f, UnityEngine.Random.Range(0.08f, 0.14f), UnityEngine.Random.Range(0.12f, 0.22f), Color.white);
            }
            else
            {
                // The landing sparks are emitted once; after that the tag just fizzes at its spot.
                if (!tg.landed)
                {
                    tg.landed = true;
                    int burst = tg.gen == 0 ? 26 : 6;
                    for (int i = 0; i < burst; i++) StormFx.Emit(fusePs, TagPos(tg) + Vector3.up * 0.3f, UnityEngine.Random.insideUnitSphere * 3f + Vector3.up * 2f, UnityEngine.Random.Range(0.1f, 0.2f), UnityEngine.Random.Range(0.2f, 0.4f), Color.white);
                    if (tg.gen == 0) StormFx.Emit(glowPs, TagPos(tg), Vector3.zero, 1.6f, 0.25f, new Color(1f, 0.7f, 0.4f, 0.6f));
                }
                if (tg.stuckTo)
                {
                    tg.t.position = tg.stuckTo.TransformPoint(tg.stuckLocal);
                    tg.t.rotation = tg.stuckTo.rotation * tg.stuckRot;
                }
                else
                {
                    tg.t.position = tg.to;
                    tg.t.rotation = Quaternion.LookRotation(-tg.normal, Quaternion.Euler(0f, tg.spin, 0f) * Vector3.forward);
                }
                if (UnityEngine.Random.value < 0.6f) StormFx.Emit(fusePs, tg.t.position + tg.t.up * 0.4f, UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up * 1.5f, UnityEngine.Random.Range(0.1f, 0.16f), UnityEngine.Random.Range(0.15f, 0.3f), Color.white);
            }
        }

        /// <summary>
        /// Counts child fireballs in their first 0.65 s, a child's lifetime in Animate; ones
        /// spawned with a lag and not yet born are skipped. Detonate uses the count to cap child
        /// fireballs burning at once.
        /// </summary>
        private int LiveFull()
        {
            int n = 0;
            float t = Time.time;
            foreach (FireballPool.Ball b in balls) if (b.active && b.child && t >= b.born && t - b.born < 0.65f) n++;
            return n;
        }

        /// <summary>
        /// Falls back to the target when the tag's transform is gone.
        /// </summary>
        private Vector3 TagPos(Tag tg) { return tg.t ? tg.t.position : tg.to; }

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        // Effects close to the line from the camera to the owner fade out so they do not block the view.
        private float SightFade(Vector3 p)
        {
            Camera cam = SplashLook.Cam();
            if (!cam || !owner) return 1f;
            Vector3 o = cam.transform.position;
            Vector3 toT = owner.corePosition - o;
            // u is where p falls on the segment from camera to owner, clamped to its ends, and gap
            // is p's distance from that point. No visibility within 2.5 units, full from 6; a gap
            // of 4.25 gives smoothstep of 0.5, which is 0.5.
            float u = Mathf.Clamp01(Vector3.Dot(p - o, toT) / Mathf.Max(0.01f, toT.sqrMagnitude));
            float gap = Vector3.Distance(p, o + toT * u);
            return Mathf.SmoothStep(0f, 1f, (gap - 2.5f) / 3.5f);
        }

        /// <summary>
        /// Returns the ground height under p and sets the surface normal. A ground field casts from
        /// 5 above the centre's height down 12, so ground from 5 above to 7 below the centre's
        /// level counts; with no hit it returns the centre's height and an up normal.
        /// </summary>
        private float Ground(Vector3 p, out Vector3 normal)
        {
            normal = Vector3.up;
            RaycastHit hit;
            if (airField)
            {
                // An air field looks a long way down for ground; with nothing below, the ground is
                // taken far under the point.
                if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out hit, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    normal = hit.normal;
                    return hit.point.y;
                }
                return p.y - 90f;
            }
            if (Physics.Raycast(new Vector3(p.x, center.y + 5f, p.z), Vector3.down, out hit, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                normal = hit.normal;
                return hit.point.y;
            }
            return center.y;
        }

        /// <summary>
        /// Moves a child tag one frame. Once landed it rides its enemy or stays where it hit;
        /// otherwise it applies its style's gravity and drag, checks for world hits and enemies,
        /// and draws the tag with a side sway and fuse sparks.
        /// </summary>
        private void Fly(Tag tg, float age)
        {
            TrailRenderer tr = tg.t.GetComponent<TrailRenderer>();
            if (tg.landed)
            {
                if (tg.stuckTo)
                {
                    tg.t.position = tg.stuckTo.TransformPoint(tg.stuckLocal);
                    tg.t.rotation = tg.stuckTo.rotation * tg.stuckRot;
                }
                else
                {
                    tg.t.position = tg.pos;
                    tg.t.rotation = Quaternion.LookRotation(-tg.normal, Quaternion.Euler(0f, tg.spin, 0f) * Vector3.forward);
                }
                if (tr) tr.emitting = false;
                if (UnityEngine.Random.value < 0.5f) StormFx.Emit(fusePs, tg.t.position + tg.t.up * 0.35f, UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up * 1.5f, UnityEngine.Random.Range(0.1f, 0.16f), UnityEngine.Random.Range(0.15f, 0.3f), Color.white);
                return;
            }

            // A long frame is cut to 0.05 s so the tag cannot jump far, and a zero step, as when
            // time is paused, still moves it by 0.016 s.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float flight = age - tg.launch;
            if (dt <= 0f) dt = 0.016f;
            Vector3 prev = tg.pos;

            // Motion is integrated per frame with gravity and drag for each throw style.
            if (tg.style == "lob")
            {
                tg.vel += Vector3.up * (-LobG) * dt;
                // Lob drag keeps about 74% of the speed per second, e^-0.3.
                tg.vel *= Mathf.Exp(-0.3f * dt);
            }
            else if (tg.style == "zip")
            {
                // Zip throws steer their vertical speed toward zipY at 10 per unit of error, held
                // between -16 and 3; 0.5 below zipY gives 5, cut to 3.
                tg.vel.y = Mathf.Clamp((tg.zipY - tg.pos.y) * 10f, -16f, 3f);
                tg.vel *= Mathf.Exp(-1.1f * dt);
            }
            else
            {
                // Spin and arc throws use gravity 10.5 and drag that keeps about 33% of the speed
                // per second, e^-1.1.
                tg.vel += Vector3.up * (-10.5f) * dt;
                tg.vel *= Mathf.Exp(-1.1f * dt);
            }
            tg.pos += tg.vel * dt;

            RaycastHit hit;
            // A tag that hits a wall or the ground lands there.
            if (flight > 0.03f && Physics.Linecast(prev, tg.pos, out hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                tg.landed = true;
                tg.pos = hit.point + hit.normal * 0.04f;
                tg.normal = hit.normal;
                SparkLand(tg);
            }
            // An enemy in the way catches the tag, and it sticks to them.
            else if (flight > 0.08f)
            {
                foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                {
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    if (owner && b.teamComponent && owner.teamComponent && b.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
                    Vector3 d = tg.pos - b.corePosition;
                    if (d.magnitude > b.radius + 0.55f) continue;
                    Transform model = b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform : b.transform;
                    Vector3 n = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up;
                    Vector3 spot = b.corePosition + n * Mathf.Max(0.3f, b.radius * 0.85f);
                    tg.landed = true;
                    tg.pos = spot;
                    tg.normal = n;
                    tg.stuckTo = model;
                    tg.stuckLocal = model.InverseTransformPoint(spot);
                    tg.stuckRot = Quaternion.Inverse(model.rotation) * Quaternion.LookRotation(-n, Vector3.up) * Quaternion.Euler(0f, 0f, (float)rng.NextDouble() * 40f - 20f);
                    SparkLand(tg);
                    break;
                }
            }
            // Calls itself once more so the landed pose is set this frame; the landed branch
            // returns straight away.
            if (tg.landed) { Fly(tg, age); return; }

            if (tr) tr.emitting = true;
            // Horizontal side axis for the sway; a tag moving straight up uses the world right
            // axis.
            Vector3 side = Vector3.Cross(tg.vel.sqrMagnitude > 0.01f ? tg.vel.normalized : Vector3.forward, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            tg.t.position = tg.pos + side.normalized * Mathf.Sin(age * 11f + tg.wobble) * 0.22f;
            // Spin throws turn at 900 degrees per second, the others at 540.
            tg.t.rotation = Quaternion.Euler(60f + Mathf.Sin(age * 17f + tg.spin) * 50f, tg.spin + age * (tg.style == "spin" ? 900 : 540), Mathf.Sin(age * 13f + tg.spin) * 60f);
            for (int i = 0; i < 2; i++) StormFx.Emit(fusePs, tg.t.position + tg.t.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.15f, UnityEngine.Random.insideUnitSphere * 0.8f - tg.vel * 0.05f, UnityEngine.Random.Range(0.12f, 0.2f), UnityEngine.Random.Range(0.16f, 0.28f), Color.white);
        }

        // Fades in with distance from the camera.
        private static float CamTrailFade(Vector3 p)
        {
            Camera cam = SplashLook.Cam();
            if (!cam) return 1f;
            // Zero within 3 units of the camera, full from 8.
            return Mathf.SmoothStep(0f, 1f, (Vector3.Distance(cam.transform.position, p) - 3f) / 5f);
        }
        /// <summary>
        /// Six sparks thrown up from where a child tag landed.
        /// </summary>
        private void SparkLand(Tag tg)
        {
            for (int i = 0; i < 6; i++) StormFx.Emit(fusePs, tg.pos + Vector3.up * 0.3f, UnityEngine.Random.insideUnitSphere * 3f + Vector3.up * 2f, UnityEngine.Random.Range(0.1f, 0.2f), UnityEngine.Random.Range(0.2f, 0.4f), Color.white);
        }

        /// <summary>
        /// Bursts one tag: hides it, sorts the burst into air, stuck or ground, makes a full
        /// fireball or a small pop, flings its children and logs the burst.
        /// </summary>
        private void Detonate(Tag tg, float age)
        {
            tg.live = false;
            Vector3 pos = TagPos(tg);
            if (tg.t) tg.t.gameObject.SetActive(false);
            Vector3 ground;
            float gY = Ground(pos, out ground);
            float h = pos.y - gY;
            // An air burst needs a child, or any tag in an air field, that is not stuck and is
            // more than 1.1 above ground; so the first tag of a ground field always bursts as
            // ground or stuck.
            bool airBurst = (tg.gen > 0 || airField) && !tg.stuckTo && h > 1.1f;
            if (airBurst) explodedAir++; else if (tg.stuckTo) explodedStuck++; else explodedGround++;
            // A tag with no size set bursts at 3.2.
            float size = tg.size > 0f ? tg.size : 3.2f;

            // Later generations often burst as a small pop instead of a full fireball.
            bool full = tg.gen < 3 || R() < 0.62f;

            // Limits how many child fireballs burn at once; the limit tightens after two seconds.
            if (full && tg.gen > 0 && LiveFull() >= (age >= 2f ? 5 : 8)) full = false;

            if (airBurst)
            {
                if (full)
                {
                    // An airburst's fireball hangs in the air with no scorch under it.
                    Spawn(pos - Vector3.up * size * 0.45f, Vector3.up, size * (tg.gen >= 3 ? 1.15f : 1f), 0f, false, true, true);
                }
                else Pop(pos, size);
            }
            else
            {
                // A ground burst sits no higher than 0.2 above the ground, so a tag lying on the
                // surface scorches at ground level; a stuck one is centred 0.35 of its size below
                // the tag.
                Vector3 at = new Vector3(pos.x, Mathf.Min(pos.y, gY + 0.2f), pos.z);
                if (tg.stuckTo) at = pos - Vector3.up * size * 0.35f;
                // A stuck tag more than 1.1 up spawns as an air fireball, with no scorch.
                if (full) Spawn(at, ground, size * (tg.gen >= 3 ? 1.15f : 1f), 0f, false, tg.stuckTo != null && h > 1.1f, true);
                else Pop(pos + Vector3.up * 0.5f, size);
            }
            if (full) fullCount++; else popCount++;

            int kids = ChildCount(tg);
            int made = 0;
            // Children start 0.3 above the burst; made counts only those that Fling could make.
            for (int i = 0; i < kids; i++) if (Fling(tg, pos + Vector3.up * 0.3f, age) != null) made++;

            recentPops++;
            // The first burst gives its own strong shake and resets the throttle, so no pop shake
            // follows straight after.
            if (tg.gen == 0) { Shake(0.8f, 0.4f); lastShake = Time.time; recentPops = 0; }
            Kit.Log("TANDEM_BURST gen=" + tg.gen + " t=" + age.ToString("0.000") + " h=" + h.ToString("0.0") + " r=" + Flat(pos - center).ToString("0.0")
                + (airBurst ? " AIR" : tg.stuckTo ? " STUCK" : " GROUND") + (tg.style != null ? " " + tg.style : "") + " size=" + size.ToString("0.0")
                + " kids=" + made + (full ? " FULL" : " POP") + " liveFull=" + LiveFull());
        }

        /// <summary>
        /// A small burst with no fireball object: six flame puffs, smoke, 14 embers and a flash
        /// only when clearly visible. vis dims flame near the camera or the owner's line of sight.
        /// </summary>
        private void Pop(Vector3 c, float size)
        {
            float vis = SplashLook.CameraFade(c, size * 3.2f, 0.12f) * SightFade(c);
            Vector3 updraft = Vector3.up;
            // A small burst: a rising spray of flame, some smoke, embers and a flash.
            const int n = 6;
            for (int i = 0; i < n; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere;
                StormFx.Emit(flamePs, c + off * size * 0.2f, off * size * 0.8f + updraft * size * 0.3f, size * UnityEngine.Random.Range(0.35f, 0.7f), UnityEngine.Random.Range(0.35f, 0.55f), new Color(1f, 1f, 1f, vis));
            }
            if (airField)
            {
                // An air field gets a single thin, short-lived puff of smoke.
                if (UnityEngine.Random.value < 0.8f) StormFx.Emit(smokePs, c + UnityEngine.Random.insideUnitSphere * size * 0.25f, updraft * UnityEngine.Random.Range(1.5f, 2.5f), size * UnityEngine.Random.Range(0.5f, 0.8f) * 0.9f, 0.5f, new Color(1f, 1f, 1f, 0.35f * vis));
            }
            else for (int i = 0; i < 2; i++) StormFx.Emit(smokePs, c + UnityEngine.Random.insideUnitSphere * size * 0.25f, updraft * UnityEngine.Random.Range(2f, 3.5f), size * UnityEngine.Random.Range(0.5f, 0.8f) * 0.6f, UnityEngine.Random.Range(3f, 5f), new Color(1f, 1f, 1f, Mathf.Lerp(0.5f, 1f, vis) * 0.6f));
            for (int i = 0; i < 14; i++)
            {
                StormFx.Emit(emberPs, c, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(7f, 16f), UnityEngine.Random.Range(0.08f, 0.18f), UnityEngine.Random.Range(0.35f, 0.9f), Color.white);
            }
            if (vis > 0.85f) StormFx.Emit(glowPs, c, Vector3.zero, size * 1.25f, 0.09f, new Color(1f, 0.95f, 0.78f, 0.85f * vis));
        }

        /// <summary>
        /// The closing blast: one big fireball at the centre with a scorch over most of the field,
        /// glow, rising and spreading flame and smoke, four smaller fireballs and six rim licks. It
        /// schedules three flame tiers and ten secondary pops, starts the rings, and hides any tags
        /// still waiting as unexploded.
        /// </summary>
        private void Final()
        {
            Vector3 ground = Vector3.up;
            Vector3 c = center;
            if (!airField) c.y = Ground(c, out ground);
            float sFull = S;
            // Two scales at least 0.5: S uses radius over 11.25 and s radius over 20. With radius
            // 20, S is 1.78, s is 1 and the main fireball size is 12 * sqrt(1.78) = 16.
            float s = Mathf.Max(0.5f, radius / 20f);
            float up = Mathf.Sqrt(s);
            // In an air field this fireball is an air one, so its scorch stays hidden even though
            // it is sized below.
            FireballPool.Ball f = Spawn(c, ground, 12f * Mathf.Pow(sFull, 0.5f), 0f, true, airField, false);
            // The final's scorch covers most of the field.
            f.scorchSize = radius * 1.2f;
            f.scorchT.localScale = Vector3.one * f.scorchSize;
            Vector3 updraft = Vector3.up;
            float vis = SplashLook.CameraFade(c + updraft * 5f, 16f, 0.12f) * SightFade(c + updraft * 5f);
            for (int i = 0; i < 3; i++) StormFx.Emit(glowPs, c + updraft * (2.5f + 2.5f * i) * up, Vector3.up * 4f, (8f + 3f * i) * s, 0.32f, new Color(1f, 1f, 0.82f, 0.95f * vis));
            for (int i = 0; i < 16; i++)
            {
                Vector2 p = UnityEngine.Random.insideUnitCircle * 2.5f * s;
                StormFx.Emit(flamePs, c + new Vector3(p.x, UnityEngine.Random.Range(0f, 3f) * up, p.y), updraft * UnityEngine.Random.Range(9f, 14f) * up + new Vector3(p.x, 0f, p.y) * 0.6f, UnityEngine.Random.Range(5f, 8f) * s, UnityEngine.Random.Range(0.9f, 1.15f), new Color(1f, 1f, 1f, vis));
            }
            for (int i = 0; i < 14; i++)
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle.normalized;
                StormFx.Emit(flamePs, c + updraft * UnityEngine.Random.Range(6f, 9f) * up + new Vector3(o.x, 0f, o.y) * 2.5f * s, new Vector3(o.x, 0f, o.y) * UnityEngine.Random.Range(4f, 7f) * s + updraft * UnityEngine.Random.Range(4f, 7f) * up, UnityEngine.Random.Range(6f, 9f) * s, UnityEngine.Random.Range(0.85f, 1.1f), new Color(1f, 1f, 1f, vis));
            }
            for (int i = 0; i < 8; i++)
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle.normalized;
                StormFx.Emit(smokePs, c + updraft * UnityEngine.Random.Range(2f, 8f) * up + new Vector3(o.x, 0f, o.y) * UnityEngine.Random.Range(4.5f, 6.5f) * s, new Vector3(o.x, 0f, o.y) * 3f * s + updraft * 3f, UnityEngine.Random.Range(6f, 8f) * s, 2.5f, new Color(1f, 1f, 1f, 0.55f));
            }
            // A few smaller fireballs near the centre, then flame licks around the rim.
            for (int i = 0; i < 4; i++)
            {
                float ang = i * 90 + 45f * (float)rng.NextDouble();
                // One inner fireball per quarter turn with up to 45 degrees of jitter, 10% to 25%
                // of the radius out, born 0.05 to 0.18 s late.
                Vector3 p = center + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * radius * (0.1f + 0.15f * (float)rng.NextDouble());
                if (airField) p.y = center.y + ((float)rng.NextDouble() - 0.5f) * 6f;
                else p.y = Ground(p, out ground);
                Spawn(p, airField ? Vector3.up : ground, (4.5f + 1.5f * (float)rng.NextDouble()) * Mathf.Pow(sFull, 0.2f), 0.05f + 0.13f * (float)rng.NextDouble(), false, airField, false);
            }
            for (int i = 0; i < 6; i++)
            {
                float ang = i * 60 + 30f * (float)rng.NextDouble();
                // Rim licks sit at 80% to 88% of the radius, one per sixth of a turn.
                Vector3 p = center + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * radius * (0.8f + 0.08f * (float)rng.NextDouble());
                if (airField) p.y = center.y + ((float)rng.NextDouble() - 0.6f) * 5f;
                else p.y = Ground(p, out ground) + 0.6f;
                EdgeLick(p, (p - center).normalized, (3.6f + 1.2f * (float)rng.NextDouble()) * Mathf.Pow(s, 0.5f));
            }

            // Delayed flame tiers and secondary pops follow the main blast.
            for (int i = 0; i < 3; i++) tierT[i] = Time.time + 0.12f * (i + 1);
            for (int i = 0; i < SecN; i++)
            {
                Vector2 u = UnityEngine.Random.insideUnitCircle * radius * 0.32f;
                secP[i] = c + new Vector3(u.x, UnityEngine.Random.Range(2f, 9f) * up, u.y);
                // The pops are spread evenly from 0.06 to 0.5 s after the final, each up to 0.04 s
                // later.
                secT[i] = Time.time + 0.06f + 0.44f * (i / (float)(SecN - 1)) + 0.04f * (float)rng.NextDouble();
                secS[i] = (3.2f + 1.6f * (float)rng.NextDouble()) * Mathf.Pow(s, 0.5f);
            }
            // A time of 0 or more lets AnimateShock start running.
            finalAt0 = Time.time;
            columnDone = false;
            finalGround = c;
            shockR.transform.position = c + updraft * 0.25f;
            dustR.transform.position = c + updraft * 0.15f;
            shockR.transform.rotation = dustR.transform.rotation = Quaternion.identity;
            shockR.gameObject.SetActive(true);
            dustR.gameObject.SetActive(!airField);
            // Called now so the rings start at their small size this frame.
            AnimateShock();

            int left = 0;
            // Tags still live here never burst; they are counted for the log and switched off.
            foreach (Tag tg in tags)
            {
                if (tg.live) left++;
                tg.live = false;
                if (tg.t) tg.t.gameObject.SetActive(false);
            }
            Shake(3.2f, 0.8f);
            Kit.Log("TANDEM_SUMMARY airburst=" + airField + " radius=" + radius.ToString("0.0") +
                " tags=" + tags.Count + " perGen=" + string.Join("/", Array.ConvertAll(genCount, x => x.ToString())) +
                " air=" + explodedAir + " ground=" + explodedGround + " stuck=" + explodedStuck +
                " unexploded=" + left + " full=" + fullCount + " pops=" + popCount + " final=" + (Run.instance ? Run.FixedTimeStamp.now.t - start : 0f).ToString("0.000"));
        }

        /// <summary>
        /// Runs each frame after the final: fires each secondary pop and flame tier once its time
        /// passes, zeroing its time so it fires once. It grows and fades the rings, adds the smoke
        /// column once at 0.2 s and hides the rings after 0.9 s.
        /// </summary>
        private void AnimateShock()
        {
            if (finalAt0 < 0f || !shockR) return;
            float a = Time.time - finalAt0;
            for (int i = 0; i < SecN; i++) if (secT[i] > 0f && Time.time >= secT[i]) { secT[i] = 0f; Pop(secP[i], secS[i]); }
            for (int i = 0; i < 3; i++) if (tierT[i] > 0f && Time.time >= tierT[i])
            {
                // A tier of flame rising higher above the centre each time.
                tierT[i] = 0f;
                // Tiers stand at 0.35, 0.55 and 0.75 of the radius above the final's centre.
                float tierR = radius * (0.35f + 0.2f * i);
                float up = Mathf.Sqrt(Mathf.Max(0.5f, radius / 20f));
                float v = SplashLook.CameraFade(finalGround + Vector3.up * tierR, 16f, 0.12f);
                for (int k = 0; k < 7; k++)
                {
                    Vector2 o = UnityEngine.Random.insideUnitCircle * 2.6f * up * (1.3f - 0.25f * i);
                    StormFx.Emit(flamePs, finalGround + new Vector3(o.x, tierR + UnityEngine.Random.Range(-1.5f, 1.5f), o.y), Vector3.up * UnityEngine.Random.Range(3f, 5f) + new Vector3(o.x, 0f, o.y) * 0.8f, UnityEngine.Random.Range(5f, 7.5f) * up * (1.15f - 0.15f * i), UnityEngine.Random.Range(0.6f, 0.8f), new Color(1f, 1f, 1f, v));
                }
            }

            // The ground ring races out to the field's radius, then fades.
            float grow = radius * (0.08f + 0.92f * StormFx.Ease(Mathf.Clamp01(a / 0.25f)));
            shockR.transform.localScale = new Vector3(grow, 1f, grow);
            dustR.transform.localScale = new Vector3(grow, 1f, grow);
            // The shock ring fades out from 0.22 to 0.52 s and the dust ring from 0.25 to 0.8 s.
            StormFx.Tint(shockR, new Color(1f, 0.82f, 0.55f, 0.95f * (1f - Mathf.Clamp01((a - 0.22f) / 0.3f))));
            StormFx.Tint(dustR, new Color(0.42f, 0.36f, 0.3f, 0.4f * (1f - Mathf.Clamp01((a - 0.25f) / 0.55f))));

            if (!columnDone && a >= 0.2f)
            {
                // A column of smoke rising over the centre.
                columnDone = true;
                for (int i = 0; i < 10; i++)
                {
                    Vector2 o = UnityEngine.Random.insideUnitCircle * radius * 0.1f;
                    // Ten puffs stacked from 8 units up, 1.7 apart, scaled by the square root of
                    // radius over 20 (at least 0.5).
                    StormFx.Emit(smokePs, finalGround + new Vector3(o.x, (8f + i * 1.7f) * Mathf.Sqrt(Mathf.Max(0.5f, radius / 20f)), o.y), Vector3.up * UnityEngine.Random.Range(7f, 11f), UnityEngine.Random.Range(7f, 10f) * (1f + i * 0.05f), UnityEngine.Random.Range(5f, 6.5f), new Color(1f, 1f, 1f, 0.9f));
                }
            }
            if (a > 0.9f) { shockR.gameObject.SetActive(false); dustR.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Makes a temporary ShakeEmitter at the centre reaching 4.5 radii, and destroys its object
        /// 0.2 s after the shake ends; each call makes a new object.
        /// </summary>
        private void Shake(float amplitude, float duration)
        {
            GameObject g = new GameObject("Tobirama tandem shake"); g.transform.position = center;
            ShakeEmitter sh = g.AddComponent<ShakeEmitter>();
            sh.wave = new Wave { amplitude = amplitude, frequency = 26f, cycleOffset = 0f };
            sh.duration = duration; sh.radius = radius * 4.5f;
            sh.amplitudeTimeDecay = true; sh.shakeOnStart = true;
            UnityEngine.Object.Destroy(g, duration + 0.2f);
        }

        /// <summary>
        /// Rents a fireball, resets it, adds it to balls and counts it live, then emits its one-off
        /// particles. lag delays its birth; big marks the final's fireball, with a fixed 13 scorch,
        /// no core or puffs and more embers and rocks; air hides the scorch and drops debris; child
        /// marks cascade fireballs, which live 0.65 s.
        /// </summary>
        private FireballPool.Ball Spawn(Vector3 ground, Vector3 normal, float size, float lag, bool big = false, bool air = false, bool child = false)
        {
            FireballPool.Ball b = FireballPool.Rent();
            b.root.SetActive(true);
            b.active = true;
            b.scorchActive = !air;
            b.air = air;
            b.born = Time.time + lag;
            b.scorchBorn = b.born;
            b.size = size;
            b.ringMax = 0f;
            b.ground = ground;
            b.normal = normal;
            b.child = child;
            b.root.transform.position = ground;
            b.root.transform.rotation = Quaternion.identity;
            b.scorchT.gameObject.SetActive(!air);
            b.scorchT.position = ground + normal * 0.05f;
            // The scorch quad faces into the surface; its up axis comes from the normal crossed
            // with right, or forward when the normal lies along right.
            b.scorchT.rotation = Quaternion.LookRotation(-normal, Vector3.Cross(normal, Vector3.right).sqrMagnitude > 0.01f ? Vector3.Cross(normal, Vector3.right) : Vector3.forward);
            b.scorchT.localScale = Vector3.one * (big ? 13f : size * 0.6f);
            // The scorch starts clear; Animate fades it in.
            StormFx.Tint(b.scorch, new Color(1f, 1f, 1f, 0f));
            b.ring.enabled = false;
            balls.Add(b);
            FireballPool.Live++;
            FireballPool.Peak = Mathf.Max(FireballPool.Peak, FireballPool.Live);
            // Animated once at once so its first pose is set this frame.
            Animate(b);

            Vector3 updraft = Vector3.up;

            // A bright core first, then flame, smoke, embers and debris.
            Vector3 c = ground + updraft * size * 0.45f;
            float vis = SplashLook.CameraFade(c, size * 3.2f, 0.12f) * SightFade(c);
            if (vis > 0.9f) StormFx.Emit(glowPs, c, Vector3.zero, size, 0.28f, new Color(1f, 1f, 1f, 0.55f * vis));
            // The final gets no core flame or smoke puffs of its own.
            int core = big ? 0 : 10;
            for (int i = 0; i < core; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere;
                off.y = Mathf.Abs(off.y) * 0.8f + 0.2f;
                StormFx.Emit(flamePs, c + off * size * 0.28f, off * size * 0.9f + updraft * size * 0.5f, size * UnityEngine.Random.Range(0.45f, 1f), UnityEngine.Random.Range(0.5f, 0.8f), new Color(1f, 1f, 1f, vis));
            }
            // An air fireball in an air field gets two thin, short puffs; other fireballs get
            // five.
            int puffs = big ? 0 : (airField && air ? 2 : 5);
            for (int i = 0; i < puffs; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere;
                off.y = Mathf.Abs(off.y);
                // Child fireballs make smoke at 60% size and opacity.
                float k = child ? 0.6f : 1f;
                if (airField && air)
                {
                    StormFx.Emit(smokePs, c + off * size * 0.3f + updraft * size * 0.3f, updraft * UnityEngine.Random.Range(1.5f, 3f) + off * 0.8f, size * UnityEngine.Random.Range(0.7f, 1.05f) * k * 1.5f, 0.5f, new Color(1f, 1f, 1f, 0.35f * vis));
                }
                else
                {
                    StormFx.Emit(smokePs, c + off * size * 0.3f + updraft * size * 0.3f, updraft * UnityEngine.Random.Range(2.6f, 4.6f) + off * 0.8f, size * UnityEngine.Random.Range(0.7f, 1.05f) * k, UnityEngine.Random.Range(4.5f, 7f), new Color(1f, 1f, 1f, Mathf.Lerp(0.5f, 1f, vis) * k));
                }
            }
            // An airburst still throws embers, but no debris.
            int embers = big ? 70 : 14;
            for (int i = 0; i < embers; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere;
                off.y = Mathf.Abs(off.y) + 0.3f;
                // The final's embers fly 1.5 * sqrt(S) times faster.
                StormFx.Emit(emberPs, c, off.normalized * UnityEngine.Random.Range(6f, 18f) * (big ? 1.5f * Mathf.Sqrt(S) : 1f), UnityEngine.Random.Range(0.08f, 0.2f), UnityEngine.Random.Range(0.5f, 1.3f), Color.white);
            }
            int rocks = air ? 0 : big ? 36 : 5;
            for (int i = 0; i < rocks; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere;
                off.y = Mathf.Abs(off.y) + 0.6f;
                StormFx.Emit(debrisPs, ground + updraft * 0.4f, off.normalized * UnityEngine.Random.Range(7f, 15f) * (big ? Mathf.Sqrt(S) : 1f), UnityEngine.Random.Range(0.25f, 0.6f), UnityEngine.Random.Range(1f, 1.6f), Color.white);
            }

            return b;
        }

        // Flame and embers thrown outward at the field's rim.
        private void EdgeLick(Vector3 c, Vector3 outward, float size)
        {
            outward.y = 0f;
            outward.Normalize();
            float vis = SplashLook.CameraFade(c, size * 3.2f, 0.12f) * SightFade(c);
            for (int i = 0; i < 4; i++)
            {
                // Each flame leans outward and upward with some random spread.
                Vector3 d = (outward + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * 0.5f).normalized;
                StormFx.Emit(flamePs, c + d * size * 0.2f, d * size * 1.1f, size * UnityEngine.Random.Range(0.6f, 1f), UnityEngine.Random.Range(0.22f, 0.28f), new Color(1f, 1f, 1f, vis));
            }
            for (int i = 0; i < 5; i++)
            {
                StormFx.Emit(emberPs, c, (outward + UnityEngine.Random.onUnitSphere * 0.6f + Vector3.up * 0.4f).normalized * UnityEngine.Random.Range(8f, 16f), UnityEngine.Random.Range(0.08f, 0.18f), UnityEngine.Random.Range(0.4f, 0.9f), Color.white);
            }
        }

        /// <summary>
        /// Advances one fireball and its scorch, and returns false once both are done so Update
        /// drops it from balls. Lifetime is 1.5 s for sizes above 10, 0.65 s for children and 0.8 s
        /// otherwise.
        /// </summary>
        private bool Animate(FireballPool.Ball b)
        {
            float age = Time.time - b.born;
            float life = b.size > 10f ? 1.5f : b.child ? 0.65f : 0.8f;

            if (b.active)
            {
                // Before its lagged birth time the fireball stays hidden.
                if (age < 0f)
                {
                    b.root.SetActive(false);
                }
                else
                {
                    b.root.SetActive(true);
                    float grow = StormFx.Ease(age / 0.22f);
                    float climb = age * b.size * 0.18f;
                    // A fireball near the camera or in its line of sight fades so it does not block the view.
                    float vis = SplashLook.CameraFade(b.ground + Vector3.up * b.size * 0.4f, b.size * 3.2f, 0.1f) * SightFade(b.ground + Vector3.up * b.size * 0.4f);
                    Transform d = b.dome.transform;
                    d.localPosition = Vector3.up * (b.size * 0.38f + climb);
                    // The dome swells over 0.22 s and wobbles on two sine waves while it rises by
                    // 0.18 of its size per second.
                    d.localScale = new Vector3(1f + 0.12f * Mathf.Sin(age * 9f), 1.12f, 1f - 0.1f * Mathf.Sin(age * 7f)) * b.size * 0.56f * (0.35f + 0.65f * grow);
                    d.localRotation = Quaternion.Euler(0f, age * 40f, 0f);
                    b.dome.enabled = false;
                    StormFx.Scroll(b.dome, new Vector2(age * 0.25f, -age * 0.6f), Vector2.one);
                    Transform ci = b.inner.transform;
                    ci.localPosition = d.localPosition;
                    ci.localScale = d.localScale * 0.5f;
                    // The inner core shows only when vis is above 0.9 and fades out over its first
                    // 0.2 s.
                    StormFx.Tint(b.inner, new Color(1f, 0.8f, 0.5f, (vis > 0.9f ? 0.3f : 0f) * Mathf.Clamp01(1f - age / 0.2f) * vis));

                    Transform r = b.ring.transform;
                    r.localPosition = Vector3.up * 0.15f;
                    if (b.ringMax > 0f)
                    {
                        r.localScale = new Vector3(1f, 0.5f, 1f) * b.ringMax * (0.12f + 0.88f * StormFx.Ease(age / 0.36f));
                        StormFx.Tint(b.ring, new Color(1f, 0.72f, 0.42f, 0.62f * Mathf.Clamp01(1f - (age - 0.3f) / 0.4f)));
                    }
                    else
                    {
                        r.localScale = Vector3.one * b.size * (0.3f + 1.1f * StormFx.Ease(age / 0.4f));
                        // The ring is invisible for air fireballs and fades over 0.4 s for the
                        // rest.
                        StormFx.Tint(b.ring, new Color(1f, 0.7f, 0.4f, (b.air ? 0f : 0.3f) * Mathf.Clamp01(1f - age / 0.4f) * vis));
                    }

                    // The live count drops here, when active goes false, so each fireball is
                    // counted out once.
                    if (age > life)
                    {
                        b.active = false;
                        b.root.SetActive(false);
                        FireballPool.Live--;
                    }
                }
            }
            if (b.scorchActive)
            {
                // The scorch fades in quickly, holds, then fades out over a few seconds.
                float sa = Time.time - b.scorchBorn;
                // Opacity ramps to 0.55 over 0.25 s, holds until 1.5 s, then fades to 0 by 6 s; at
                // 3.75 s it is 0.55 * 0.5 = 0.275. The scorch is switched off after 6.2 s.
                float sh = Mathf.Clamp01(sa / 0.25f) * 0.55f * (1f - Mathf.Clamp01((sa - 1.5f) / 4.5f));
                StormFx.Tint(b.scorch, new Color(1f, 1f, 1f, sh));
                if (sa > 6.2f)
                {
                    b.scorchActive = false;
                    b.scorchT.gameObject.SetActive(false);
                }
            }
            return b.active || b.scorchActive;
        }

        /// <summary>
        /// Hides every fireball, scorch and tag, stops and clears the particles, drops the registry
        /// entry if it is still this field's, and destroys the object.
        /// </summary>
        private void End()
        {
            foreach (FireballPool.Ball b in balls)
            {
                // Only fireballs still active are counted out here, since Animate already counted
                // out the rest.
                if (b.active) FireballPool.Live--;
                b.active = false;
                b.scorchActive = false;
                if (b.root) b.root.SetActive(false);
                if (b.scorchT) b.scorchT.gameObject.SetActive(false);
            }
            balls.Clear();
            foreach (Transform t in pool) if (t) { t.SetParent(transform, false); t.gameObject.SetActive(false); }
            tags.Clear();
            foreach (ParticleSystem p in new[] { glowPs, flamePs, emberPs, smokePs, debrisPs, fusePs })
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            initialized = false;
            if (key != null && fields.ContainsKey(key) && fields[key] == this) fields.Remove(key);
            key = null;
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
