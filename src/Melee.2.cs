/*
 * Runs a three-hit primary melee combo. MeleeTuning binds the per-hit config values. Each Taijutsu
 * state plays one hit and calls MeleeContact.Resolve on every fixed tick inside that hit's contact
 * window. Resolve then damages enemies in a forward cone, on the server only. If primary is held
 * after the buffer time, the state chains into the next hit and passes its overrun past the base
 * duration as carrySeconds, which shifts the next hit's timing and animation. Otherwise hits one
 * and two fall into ComboExit recovery, and hit three returns to the main state.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;
using EntityStates;

namespace TobiramaSenju
{
    public static class MeleeTuning
    {
        /// <summary>
        /// Base-speed seconds for hit indices 0 to 2. These are not config-bound. They cap Start,
        /// End and the carried offset, and they are divided by attack speed.
        /// </summary>
        public static readonly float[] Durations = { .3f, .4f, .7f };
        public static ConfigEntry<float>[] Damage, Reach, Angle, Start, End, OriginHeight;
        public static ConfigEntry<float> Proc, Height, Buffer;
        /// <summary>
        /// Must run before any Resolve or Taijutsu use, because both index these arrays directly.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            // Defaults per hit index. ang holds full cone widths in degrees, and start and end
            // bound the contact window in base-speed seconds.
            float[] dam = { 3.3f, 4.8f, 7.2f }, reach = { 2.5f, 2.4f, 1.3f },
                ang = { 90, 105, 110 }, start = { .1f, .16666667f, .13333334f }, end = { .2f, .26666668f, .23333333f };
            Damage = new ConfigEntry<float>[3]; Reach = new ConfigEntry<float>[3]; Angle = new ConfigEntry<float>[3];
            Start = new ConfigEntry<float>[3]; End = new ConfigEntry<float>[3]; OriginHeight = new ConfigEntry<float>[3];
            for (int i = 0; i < 3; i++)
            {
                string s = "Primary hit " + (i + 1);
                Damage[i] = c.Bind(s, "DamageCoefficient", dam[i], "Provisional multiplier of body damage.");
                // Hit three binds under a different key name from hits one and two, each in its
                // own section.
                Reach[i] = c.Bind(s, i == 2 ? "Playable02ReachMetres" : "Pass04ReachMetres", reach[i],
                    "Forward melee reach, independent of visual model spin.");
                Angle[i] = c.Bind<float>(s, "FullConeDegrees", ang[i], "Full cone angle; targets behind are excluded.");
                OriginHeight[i] = c.Bind<float>(s, "Pass04OriginHeight", new[] { 1.1f, 1.5f, 1.2f }[i],
                    "Melee origin above feet, aligned to the revised contact pose; facing remains gameplay aim.");
                Start[i] = c.Bind(s, "StormContactStartSeconds", start[i], "Base-speed animation seconds; scales with attack speed.");
                End[i] = c.Bind(s, "StormContactEndSeconds", end[i], "Base-speed window end; each enemy once across the window.");
            }
            // These three entries are shared by every hit and live in the "Primary" section.
            Proc = c.Bind<float>("Primary", "ProcCoefficient", 1f, "Per enemy per swing.");
            Height = c.Bind<float>("Primary", "VerticalReach", 2.6f, "Vertical reach around chest; varied enemy sizes.");
            // Divided by attack speed in Taijutsu.FixedUpdate, so at speed 2 the default 0.08
            // means held input counts from 0.04s.
            Buffer = c.Bind<float>("Primary", "BufferStartSeconds", .08f, "Earliest held/repeated primary input queued per hit, scales with attack speed.");
        }
    }

    public static class MeleeContact
    {
        // Server-only damage. The cone is computed from the forward vector to each
        // target's closest point.
        public static bool Resolve(CharacterBody b, Vector3 forward, int hit, HashSet<HealthComponent> victims, bool crit)
        {
            // Taijutsu calls this on every peer. Non-server peers return false here without
            // touching victims or dealing damage.
            if (!NetworkServer.active) return false;
            bool any = false;
            Vector3 origin = b.footPosition + Vector3.up * MeleeTuning.OriginHeight[hit].Value;
            float reach = Mathf.Max(.1f, MeleeTuning.Reach[hit].Value);
            // Halving and clamping to 1..89 keeps the cone strictly in the front half. With the
            // default 90° cone the half angle is 45°, so minDot ≈ 0.707.
            float halfAngle = Mathf.Clamp(MeleeTuning.Angle[hit].Value * .5f, 1f, 89f);
            float minDot = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // In preview test mode the third hit hands the same geometry and victim set to
            // ContactProbe.Trace before any filtering.
            if (PreviewTest.Active && hit == 2) ContactProbe.Trace(b, origin, forward, reach, minDot, victims);
            // Triggers are included. One enemy can own several hurtboxes, but the victims check
            // below stops a second hit within the same call, because Add runs before the next
            // collider.
            foreach (var hitBox in Physics.OverlapSphere(origin, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var box = hitBox.GetComponent<HurtBox>();
                // Skips colliders without a hurtbox, dead or missing health, anything already hit
                // in this swing, the attacker's own team, and Neutral.
                if (!box || !box.healthComponent || !box.healthComponent.alive ||
                    victims.Contains(box.healthComponent) || box.teamIndex == b.teamComponent.teamIndex ||
                    box.teamIndex == TeamIndex.Neutral)
                    continue;
                // The test uses the nearest surface point rather than the centre, so large enemies
                // count once any part of them is inside the cone.
                Vector3 p = hitBox.ClosestPoint(origin);
                Vector3 to = p - origin;
                Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
                // Rejects points beyond the vertical reach, points on or behind the facing plane,
                // and points outside the cone. A point straight above or below the origin has a
                // zero horizontal vector and fails the second test.
                if (Mathf.Abs(to.y) > MeleeTuning.Height.Value || Vector3.Dot(flat, forward) <= 0f ||
                    Vector3.Dot(flat.normalized, forward) < minDot) continue;
                Vector3 body = box.healthComponent.body ? box.healthComponent.body.corePosition : box.transform.position;
                // A hit is blocked if the origin itself sits inside world geometry, or if world
                // geometry lies between the origin and either the contact point or the body core.
                // The core falls back to the hurtbox transform when there is no body.
                if (Physics.CheckSphere(origin, .035f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                    Physics.Linecast(origin, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                    Physics.Linecast(origin, body, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Recorded before damage, so later colliders of the same enemy, in this tick or
                // any later tick of the state, are skipped.
                victims.Add(box.healthComponent);
                // Damage is the body's damage times the per-hit coefficient, so 12 × 3.3 = 39.6 on
                // hit one. Force is zero, and crit is the state's single roll.
                var d = new DamageInfo { attacker = b.gameObject, inflictor = b.gameObject,
                    damage = b.damage * MeleeTuning.Damage[hit].Value, crit = crit, position = p,
                    force = Vector3.zero, procCoefficient = MeleeTuning.Proc.Value,
                    damageType = DamageType.Generic };
                // Kept only to log the health lost.
                float before = box.healthComponent.health;
                box.healthComponent.TakeDamage(d);
                if (PreviewTest.Active)
                    Plugin.instance.Log.LogInfo("PRIMARY_DAMAGE phase=" + PreviewTest.Phase + " hit=" + (hit + 1) +
                        " target=" + box.healthComponent.GetInstanceID() +
                        " loss=" + (before - box.healthComponent.health));
                // Raises the global on-hit events with the same DamageInfo right after TakeDamage.
                GlobalEventManager.instance.OnHitEnemy(d, box.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(d, box.healthComponent.gameObject);
                any = true;
            }
            // True if at least one target was damaged in this call. Taijutsu ignores the result.
            return any;
        }
    }

    /// <summary>
    /// One hit of the combo. step selects the tuning index and animation, and carrySeconds is
    /// base-speed time skipped at the start.
    /// </summary>
    public class Taijutsu : BaseSkillState
    {
        public int step; public float carrySeconds;
        /// <summary>
        /// speed is attack speed floored at 0.1. duration, start and end are real seconds after
        /// subtracting the offset and dividing by speed.
        /// </summary>
        float speed, duration, start, end, offset; bool queued, crit;
        Visual visual; Vector3 forward;
        readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            step = Mathf.Clamp(step, 0, 2);
            speed = Mathf.Max(.1f, attackSpeedStat);
            // The carried offset is capped at half the hit's base duration.
            offset = Mathf.Clamp(carrySeconds, 0f, MeleeTuning.Durations[step] * .5f);
            // Example for step 1 with offset 0.05 at speed 1.5: duration is 0.35/1.5 ≈ 0.233s,
            // start is 0.1167/1.5 ≈ 0.078s and end is 0.2167/1.5 ≈ 0.144s.
            duration = (MeleeTuning.Durations[step] - offset) / speed;
            // The window bounds are clamped into the base duration before the offset is removed.
            // start is floored at 0, so a carry past the window start begins contact at once. end
            // is floored at start, so the window is never inverted.
            start = Mathf.Max(0, Mathf.Clamp(MeleeTuning.Start[step].Value, 0f,
                MeleeTuning.Durations[step]) - offset) / speed;
            end = Mathf.Max(start, (Mathf.Clamp(MeleeTuning.End[step].Value, 0f,
                MeleeTuning.Durations[step]) - offset) / speed);
            forward = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up).normalized;
            // When aiming straight down, keep the actor's existing horizontal facing.
            if (forward.sqrMagnitude < .5f) forward = characterDirection.forward;
            // Rolled once, so every target of this swing shares the same crit.
            crit = characterBody.RollCrit();
            visual = characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            // The model may lack a Visual, so every visual step is guarded.
            if (visual)
            {
                visual.skillOverride = true; visual.combatUntil = Time.time + 3f;
                // Hit three picks its ground or air animation from grounded state at entry only.
                visual.Play(step == 0 ? "Primary_01_Slash" : step == 1 ? "Primary_02_Kick" :
                    (characterMotor.isGrounded ? "Primary_03_Swing" : "Primary_03_Swing_Air"),
                    speed, 0f, true, step == 0 ? .05f : 0f);
                // Starts the clip at the same carried offset that the timing skips.
                visual.player[visual.current].time = offset;
            }
            characterBody.SetAimTimer(duration + 1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Once set, the queue stays set. Input held before the buffer time is ignored.
            if (fixedAge >= MeleeTuning.Buffer.Value / speed && inputBank.skill1.down) queued = true;
            // Fires while fixedAge ≥ start and the previous tick's age ≤ end, so the first tick
            // past end still resolves. With 0.02s ticks and a window of 0.078 to 0.144, contact
            // runs from 0.08 through 0.16.
            if (fixedAge >= start && fixedAge - Time.fixedDeltaTime <= end)
                MeleeContact.Resolve(characterBody, forward, step, victims, crit);
            // Only the authority transitions. The next state's step and carry reach other peers
            // through serialization.
            if (isAuthority && fixedAge >= duration)
            {
                // Overrun in base seconds: fixedAge × speed + offset − base duration. At speed
                // 1.5, step 1, offset 0.05 and fixedAge 0.24, that is 0.36 + 0.05 − 0.4 = 0.01.
                if (queued && step < 2) outer.SetNextState(new Taijutsu { step = step + 1,
                    carrySeconds = Mathf.Max(0f, fixedAge * speed + offset - MeleeTuning.Durations[step]) });
                else if (step < 2) outer.SetNextState(new ComboExit { step = step });
                else outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Releases the visual override and lock however the state ends.
        /// </summary>
        public override void OnExit() { if (visual) { visual.skillOverride = false; visual.lockUntil = 0f; } base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        /// <summary>
        /// step and carrySeconds are sent so remote copies compute the same timing.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(step); w.Write(carrySeconds); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadInt32(); carrySeconds = r.ReadSingle(); }
    }

    // Recovery poses after an unfinished combo. These own no hitbox and are interruptible.
    public class ComboExit : BaseSkillState
    {
        public int step;
        float duration; Visual visual;
        public override void OnEnter()
        {
            base.OnEnter(); float speed = Mathf.Max(.1f, attackSpeedStat);
            // Recovery after hit one lasts 0.3 base seconds, and after hit two 0.36666667. At
            // speed 2, step 1 gives about 0.183s.
            duration = ((step == 0 ? .3f : .36666667f) / speed);
            visual = characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            if (visual)
            {
                visual.skillOverride = true;
                visual.Play(step == 0 ? "Primary_01_Exit" : "Primary_02_Exit", speed, 0f, true, .025f);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override void OnExit() { if (visual) { visual.skillOverride = false; visual.lockUntil = 0f; } base.OnExit(); }
        /// <summary>
        /// Any priority, so another skill can cancel the recovery.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(step); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadInt32(); }
    }
}
