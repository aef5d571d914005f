/*
 * Sets the per-hit parameters of the three-step primary combo and applies one melee contact on the
 * server. Init binds damage, reach, cone, origin height and contact timing to config, and corrects
 * the third-hit values once through a stored flag. ResolveAt uses those values to sweep a sphere
 * at the given foot position and keep hurtboxes inside the vertical band and forward cone that
 * have a clear line past world geometry. Each kept victim then takes damage, proc events and a
 * MangaFx impact. The shared victims set stops any target from being hit twice while the same set
 * is reused.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class MeleeTuning
    {
        /// <summary>
        /// Every per-hit array is indexed by hit 0 to 2, so callers must pass a hit in that range.
        /// </summary>
        public static readonly float[] Durations = { 0.30f, 0.40f, 0.56666666f };
        public static readonly float[] Force = { 260f, 320f, 1750f };
        public static readonly float[] Lift = { 60f, 80f, 470f };
        public static BepInEx.Configuration.ConfigEntry<float>[] Damage;
        public static BepInEx.Configuration.ConfigEntry<float>[] Reach;
        public static BepInEx.Configuration.ConfigEntry<float>[] Angle;
        public static BepInEx.Configuration.ConfigEntry<float>[] Start, End, OriginHeight;
        public static BepInEx.Configuration.ConfigEntry<float> Proc, Height, Buffer;

        /// <summary>
        /// Must run before ResolveAt; until then the config arrays are null.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile c)
        {
            Damage = new BepInEx.Configuration.ConfigEntry<float>[3];
            Reach = new BepInEx.Configuration.ConfigEntry<float>[3];
            Angle = new BepInEx.Configuration.ConfigEntry<float>[3];
            Start = new BepInEx.Configuration.ConfigEntry<float>[3];
            End = new BepInEx.Configuration.ConfigEntry<float>[3];
            OriginHeight = new BepInEx.Configuration.ConfigEntry<float>[3];
            float[] dmg = { 3.3f, 4.8f, 7.2f }, reach = { 2.5f, 2.4f, 2.4f };
            float[] ang = { 90f, 105f, 110f }, start = { 0.1f, 0.16666667f, 0.2f }, end = { 0.2f, 0.26666668f, 0.33333334f };
            for (int i = 0; i < 3; i++)
            {
                string s = "Primary hit " + (i + 1);
                Damage[i] = c.Bind(s, "DamageCoefficient", dmg[i], "Provisional multiplier of body damage.");
                // The third hit uses a different key, so its value is stored apart from the reach
                // of the first two hits.
                string reachName = i == 2 ? "Playable02ReachMetres" : "Pass04ReachMetres";
                Reach[i] = c.Bind(s, reachName, reach[i], "Forward melee reach, independent of visual model spin.");
                Angle[i] = c.Bind(s, "FullConeDegrees", ang[i], "Full cone angle; targets behind are excluded.");
                OriginHeight[i] = c.Bind(s, "Pass04OriginHeight", (new float[] { 1.1f, 1.5f, 1.2f })[i], "Melee origin above feet, aligned to the revised contact pose; facing remains gameplay aim.");
                Start[i] = c.Bind(s, "StormContactStartSeconds", start[i], "Base-speed animation seconds; scales with attack speed.");
                End[i] = c.Bind(s, "StormContactEndSeconds", end[i], "Base-speed window end; each enemy once across the window.");
            }
            Proc = c.Bind("Primary", "ProcCoefficient", 1.0f, "Per enemy per swing.");
            Height = c.Bind("Primary", "VerticalReach", 2.6f, "Vertical reach around chest; varied enemy sizes.");
            Buffer = c.Bind("Primary", "BufferStartSeconds", 0.08f, "Earliest held/repeated primary input queued per hit, scales with attack speed.");

            // One-time migration: only the old unedited third-hit reach and timing are replaced.
            var migrated = c.Bind("Migration", "Melee018Applied", false,
                "One-time 0.18.0 migration of the third strike timing and reach.");
            // Runs while the flag is false; each value is replaced only if it still equals its
            // specific earlier number within 0.001, so user-edited values are kept, and the flag
            // is then set.
            if (!migrated.Value)
            {
                if (Math.Abs(Reach[2].Value - 1.3f) < 0.001f) Reach[2].Value = 2.4f;
                // The matched start is 0.24 / 1.8 ≈ 0.1333 s, which becomes 0.2 s.
                if (Math.Abs(Start[2].Value - (0.24f / 1.8f)) < 0.001f) Start[2].Value = 0.2f;
                if (Math.Abs(End[2].Value - (0.42f / 1.8f)) < 0.001f) End[2].Value = 0.33333334f;
                migrated.Value = true;
            }
        }
    }

    public static class MeleeContact
    {
        /// <summary>
        /// Applies a plain primary hit from the body's own feet, with full damage and proc scaling
        /// and the body as inflictor.
        /// </summary>
        public static bool Resolve(CharacterBody b, Vector3 forward, int hit, HashSet<HealthComponent> victims, bool crit)
        {
            return ResolveAt(b, b.footPosition, forward, hit, victims, crit, 1f, 1f, b.gameObject, false, DamageSource.Primary);
        }

        public static bool ResolveAt(CharacterBody b, Vector3 foot, Vector3 forward, int hit, HashSet<HealthComponent> victims, bool crit, float damageScale, float procScale, GameObject inflictor, bool hostileOnly, DamageSource source = DamageSource.NoneSpecified)
        {
            // Runs only on the server and returns false elsewhere, which also means nothing was
            // hit.
            if (!NetworkServer.active) return false;
            bool any = false;
            Vector3 pos = foot + Vector3.up * MeleeTuning.OriginHeight[hit].Value;
            float reach = Mathf.Max(0.1f, MeleeTuning.Reach[hit].Value);
            // Clamps the half-angle to 1 to 89 degrees; a 110° cone gives a 55° half-angle and cos
            // ≈ 0.574.
            float cos = Mathf.Cos(Mathf.Clamp(MeleeTuning.Angle[hit].Value * 0.5f, 1f, 89f) * Mathf.Deg2Rad);
            int manga = 0;
            // Triggers are included so hurtbox colliders are found; several hurtboxes of one
            // victim are deduplicated through the victims set.
            foreach (var col in Physics.OverlapSphere(pos, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurt = col.GetComponent<HurtBox>();
                // Skips anything Kit.AttackTarget rejects and any health component already in
                // victims, including ones added earlier in this same loop.
                if (!Kit.AttackTarget(b, hurt) || victims.Contains(hurt.healthComponent)) continue;
                Vector3 victimPoint = col.ClosestPoint(pos);
                Vector3 delta = victimPoint - pos;
                // When the origin lies inside the collider, ClosestPoint returns the origin
                // itself, so the bounds centre stands in as the contact point.
                if (delta.sqrMagnitude < 0.0001f) { victimPoint = col.bounds.center; delta = victimPoint - pos; }
                Vector3 flatDelta = Vector3.ProjectOnPlane(delta, Vector3.up);
                // Inside the vertical reach and the forward cone; targets behind are excluded.
                if (Mathf.Abs(delta.y) <= MeleeTuning.Height.Value && Vector3.Dot(flatDelta, forward) > 0f
                    && Vector3.Dot(flatDelta.normalized, forward) >= cos)
                {
                    var vb = hurt.healthComponent.body;
                    Vector3 corePoint = vb ? vb.corePosition : hurt.transform.position;
                    // No world geometry at the origin or between the origin and the contact point or core.
                    if (Physics.CheckSphere(pos, 0.035f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        || Physics.Linecast(pos, victimPoint, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        || Physics.Linecast(pos, corePoint, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    // True only for the first victim in the whole shared set, not just this call;
                    // it becomes the sound flag for MangaFx.Spawn.
                    bool first = victims.Count == 0;
                    victims.Add(hurt.healthComponent);
                    // Knockback points horizontally away from the origin with fixed lift; the
                    // third hit pushes hardest (1750 plus 470 up).
                    Vector3 push = flatDelta.normalized * MeleeTuning.Force[hit] + Vector3.up * MeleeTuning.Lift[hit];
                    var di = new DamageInfo
                    {
                        attacker = b.gameObject,
                        inflictor = inflictor,
                        damage = b.damage * MeleeTuning.Damage[hit].Value * damageScale,
                        crit = crit,
                        position = victimPoint,
                        force = push,
                        procCoefficient = MeleeTuning.Proc.Value * procScale,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
                    };
                    // Health is read before damage only so the log can report the loss.
                    float before = hurt.healthComponent.health;
                    hurt.healthComponent.TakeDamage(di);
                    Kit.Log((hostileOnly ? "HIT CLONE_MELEE" : "HIT PRIMARY") + " hit=" + (hit + 1) + " victim=" + (hurt.healthComponent.body ? hurt.healthComponent.body.name : hurt.healthComponent.name) + "#" + hurt.healthComponent.GetInstanceID() + " loss=" + (before - hurt.healthComponent.health).ToString("0.#"));
                    // Proc and on-hit events fire only when the damage was not rejected.
                    if (!di.rejected)
                    {
                        GlobalEventManager.instance.OnHitEnemy(di, hurt.healthComponent.gameObject);
                        GlobalEventManager.instance.OnHitAll(di, hurt.healthComponent.gameObject);
                    }
                    // manga counts victims in this call only, so index 0 gets hit stop and indices
                    // of 4 or more get no impact.
                    MangaFx.Spawn(b, inflictor, hurt.healthComponent, victimPoint, forward, hit, manga++, first);
                    any = true;
                }
            }
            // True if any target passed every check, even if its damage was rejected.
            return any;
        }
    }
}
