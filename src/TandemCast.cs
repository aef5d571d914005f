/*
 * A targeted throw that fixes a point in OnEnter. That point is a surface hit along the aim,
 * ground found below a point up to 25 m out, or a pitch-clamped point in the air. On the server
 * the state shows an indicator there and, at ReleaseAt, attaches a TagSequence to the caster.
 * TagSequence runs on the server from the run's fixed timestamp. After TagDelay it fires Waves
 * ring waves one TagInterval apart, each reaching further out, then a final blast FinalGap later,
 * and then removes itself. valid, target and air are serialized so every peer holds the same
 * point.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public class TandemCast : TobiCast
    {
        public const float ReleaseAt = .47f;
        public const float Duration = 1.05f;
        public const float AirDistance = 25f, AirPitchMin = -30f, AirPitchMax = 35f;
        bool released, valid, air;
        Vector3 target;
        TagSequence field;
        public override void OnEnter()
        {
            base.OnEnter();
            Play("Tandem_Throw", 0f);
            TobiAudio.Send(characterBody, 1);
            Ray aim = GetAimRay();
            // First choice: the first world surface along the aim within TagRange.
            valid = Physics.Raycast(aim, out RaycastHit hit, KitTuning.TagRange.Value, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (!valid)
            { // Nothing hit along the aim: look for ground below the point at range.
                Vector3 far = aim.GetPoint(Mathf.Min(AirDistance, KitTuning.TagRange.Value));
                // The downward ray starts 4 m above the far point and reaches 30 m, so ground up
                // to 26 m below it is found. It is accepted only if still within TagRange of the
                // aim origin.
                valid = Physics.Raycast(far + Vector3.up * 4f, Vector3.down, out hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Vector3.Distance(aim.origin, hit.point) <= KitTuning.TagRange.Value;
            }
            // The point is lifted 0.1 m off the surface along its normal.
            if (valid) target = hit.point + hit.normal * .1f;
            else { target = AirPoint(aim, out air); valid = true; }
            if (NetworkServer.active) KitVfx.Emit(KitVfx.indicator, target, KitTuning.TagRadius.Value, null, null, null, 0f);
            Kit.Log("TAGS_AIM airburst=" + air + " target=" + target + " pitch="
                + (Mathf.Asin(Mathf.Clamp(aim.direction.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("0.0"));
        }
        // Turns the aim into a point in space. The pitch is clamped, and the point is an airburst
        // when nothing is struck within range.
        public static Vector3 AirPoint(Ray aim, out bool air)
        {
            // Heading with the vertical part removed; aim almost straight up or down falls back to
            // world forward.
            Vector3 flat = Vector3.ProjectOnPlane(aim.direction, Vector3.up);
            if (flat.sqrMagnitude < .0001f) flat = Vector3.forward;
            flat.Normalize();
            // Pitch in degrees from the vertical component, clamped to -30..35. Aim with y = 0.9
            // gives about 64° and is clamped to 35°.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.direction.y, -1f, 1f)) * Mathf.Rad2Deg, AirPitchMin, AirPitchMax);
            // Rebuilds a unit direction from the flat heading and the clamped pitch.
            Vector3 dir = flat * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad);
            float distance = Mathf.Min(AirDistance, KitTuning.TagRange.Value);
            // The ray length is the smaller of AirDistance and TagRange.
            if (Physics.Raycast(aim.origin, dir, out RaycastHit hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { air = false; return hit.point + hit.normal * .1f; } // Struck a face short of range.
            air = true;
            return aim.origin + dir * distance;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Released once, at 0.47 s divided by speed.
            if (!released && fixedAge >= ReleaseAt / speed)
            {
                released = true;
                if (NetworkServer.active && valid)
                {
                    Transform hand = v ? System.Linq.Enumerable.FirstOrDefault(v.bones, x => x.name == "hand.R") : null;
                    // The sequence lives on the caster's own object, and the hand position is
                    // passed in as the effect's start point.
                    field = gameObject.AddComponent<TagSequence>();
                    field.Init(characterBody, target, hand ? hand.position : characterBody.corePosition, air);
                    Kit.Log("TAGS_RELEASE " + target + " airburst=" + air);
                }
                else if (isAuthority && !valid)
                { // No surface in range: the charge is returned.
                    skillLocator.special.AddOneStock();
                    Kit.Log("TAGS_INVALID_SURFACE");
                }
            }
            // Duration is 1.05 s at speed 1.
            if (isAuthority && fixedAge >= Duration / speed)
            { completed = true; outer.SetNextStateToMain(); }
        }
        public override void OnExit()
        {
            // Only an interrupted exit cancels the field; after a normal exit the sequence keeps
            // running on its own.
            if (!completed && isAuthority && field) field.Cancel();
            base.OnExit();
        }
        /// <summary>
        /// Write order must match the read order in OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(valid); w.Write(target); w.Write(air); }   
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); valid = r.ReadBoolean(); target = r.ReadVector3(); air = r.ReadBoolean(); }
    }
    public class TagSequence : MonoBehaviour
    {
        public const float FinalGap = .5f;
        /// <summary>
        /// With TagDelay 0.3, Waves 3 and TagInterval 0.2, the last wave fires at 0.7 s and the
        /// final blast at 1.2 s.
        /// </summary>
        public static float FinalTime => KitTuning.TagDelay.Value + (KitTuning.Waves - 1) * Mathf.Max(.05f, KitTuning.TagInterval.Value) + FinalGap;
        /// <summary>
        /// Wave w reaches (w+1)/Waves of the full radius, so radius 9 over 3 waves gives 3, 6 and 9
        /// m.
        /// </summary>
        public static float WaveRadius(int w, float radius) => radius * (w + 1f) / KitTuning.Waves;
        CharacterBody owner;
        Vector3 target;
        float start;
        int wave;
        uint id;
        bool active, tagged;
        bool final, air;
        public void Init(CharacterBody b, Vector3 p, Vector3 hand, bool airburst = false)
        {
            owner = b; target = p; air = airburst;
            start = Run.FixedTimeStamp.now.t;
            // Each sequence takes a new id from the owner's counter. The oldest entries are
            // cancelled while three or more exist, which relies on Cancel removing each entry from
            // the list.
            id = ++Kit.Runtime(b).tagId;
            while (Kit.Runtime(b).tags.Count >= 3) Kit.Runtime(b).tags[0].Cancel();
            Kit.Runtime(b).tags.Add(this);
            active = true;
            KitVfx.Field(b, target, id, start, hand, air);
        }
        // Victims a ring wave has hit; they take bonus damage on every later wave.
        readonly System.Collections.Generic.HashSet<HealthComponent> stuck = new System.Collections.Generic.HashSet<HealthComponent>();
        /// <summary>
        /// Gathers hurtboxes in a vertical capsule around the target and keeps one entry per
        /// HealthComponent: the smallest horizontal distance and its contact point. A body with
        /// several hurtboxes is therefore counted once.
        /// </summary>
        System.Collections.Generic.Dictionary<HealthComponent, System.Collections.Generic.KeyValuePair<float, Vector3>> Victims(float radius)
        {
            var v = new System.Collections.Generic.Dictionary<HealthComponent, System.Collections.Generic.KeyValuePair<float, Vector3>>();
            // Height above the target is at least 1 m. The capsule reaches 0.5 m below a ground
            // target, or the same height below for an airburst.
            float above = Mathf.Max(1f, KitTuning.TagHeight.Value);
            foreach (var c in Physics.OverlapCapsule(target - Vector3.up * (air ? above : .5f), target + Vector3.up * above, radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox h = c.GetComponent<HurtBox>();
                if (!Kit.AttackTarget(owner, h)) continue;
                Vector3 tc = h.healthComponent.body ? h.healthComponent.body.corePosition : c.bounds.center;
                // The line-of-sight origin is raised to the victim's core height. For a ground
                // target it is held between 0.3 m and `above`; for an airburst it is held between
                // -above and above.
                Vector3 from = target + Vector3.up * Mathf.Clamp(tc.y - target.y, air ? -above : .3f, above);
                Vector3 p = c.ClosestPoint(from);
                // A clear line to either the closest point or the core keeps the victim.
                if (Physics.Linecast(from, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(from, tc, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Distance is horizontal only, so height inside the capsule does not move a victim
                // between rings.
                Vector3 flat = p - target; flat.y = 0;
                float d = flat.magnitude;
                if (!v.TryGetValue(h.healthComponent, out var cur) || d < cur.Key) v[h.healthComponent] = new System.Collections.Generic.KeyValuePair<float, Vector3>(d, p);
            }
            return v;
        }
        void FixedUpdate()
        { // Fixed-timestamp is authoritative; wall-clock fallback would desync on lag.
            // Server only; clients see the effects started by KitVfx.Field.
            if (!NetworkServer.active || !active) return;
            if (!owner || !owner.healthComponent.alive) { Cancel(); return; }
            float age = Run.FixedTimeStamp.now.t - start;
            float r = KitTuning.TagRadius.Value;
            int waves = KitTuning.Waves;
            float interval = Mathf.Max(.05f, KitTuning.TagInterval.Value);
            // A loop, so a long tick fires every wave that is due rather than one per tick.
            while (wave < waves && age >= KitTuning.TagDelay.Value + wave * interval)
            {
                // Wave 0 uses inner -1, so its band starts at -1.75 and takes in the centre. With
                // radius 9 and 3 waves, wave 1 has outer 6 and inner 3, so the band is 2.25 < d <=
                // 6.5 m.
                float outer = WaveRadius(wave, r), inner = wave == 0 ? -1f : WaveRadius(wave - 1, r);
                bool crit = owner.RollCrit(); // One crit roll applies to a whole wave.
                int hits = 0;
                foreach (var kv in Victims(outer + .5f))
                {
                    float d = kv.Value.Key;
                    // The band reaches .75 m inside the previous wave's radius and .5 m past this
                    // wave's radius.
                    bool ring = d > inner - .75f && d <= outer + .5f;
                    // stuck only ever grows while the sequence runs.
                    if (ring) stuck.Add(kv.Key);
                    bool lingers = stuck.Contains(kv.Key);
                    // A victim in the ring that is also stuck takes TagDamage plus TagBonusDamage.
                    // A stuck victim outside the ring takes only the bonus. One in range that is
                    // neither takes nothing.
                    float m = (ring ? KitTuning.TagDamage.Value : 0) + (lingers ? KitTuning.TagBonusDamage.Value : 0);
                    if (m <= 0) continue;
                    // Knockback is 350 outward and 250 up; a victim exactly above the centre gets
                    // no outward part, because the flat vector is zero.
                    Vector3 b = Vector3.ProjectOnPlane(kv.Value.Value - target, Vector3.up).normalized * 350f + Vector3.up * 250f;
                    Kit.Damage(owner, kv.Key, owner.damage * m, KitTuning.TagProc.Value, kv.Value.Value, crit,
                        "TAG_WAVE_" + wave + (ring ? "_RING" : "") + (lingers ? "_STUCK" : ""), b, DamageType.Generic, DamageSource.Special);
                    hits++;
                }
                TobiAudio.Send(owner, 6, target + Vector3.up * 1.0f);
                Kit.Log("TAG_GENERATION " + wave + " age=" + age.ToString("0.000") + " radius=" + outer.ToString("0.0") + " hits=" + hits + (air ? " airburst" : ""));
                wave++;
            }
            // Fires once, after all waves, when age reaches FinalTime.
            if (!final && wave >= waves && age >= FinalTime)
            { // Final detonation with its own crit roll.
                final = true;
                bool crit = owner.RollCrit();
                int hits = 0;
                foreach (var kv in Victims(r + .5f))
                {
                    // The final knockback is far stronger: 1500 outward and 2200 up.
                    Vector3 b = Vector3.ProjectOnPlane(kv.Value.Value - target, Vector3.up).normalized * 1500f + Vector3.up * 2200f;
                    float mult = Marks.Consume(kv.Key, "tandem"); // Marked victims take 1 + MarkBonus times the damage.
                    Kit.Damage(owner, kv.Key, owner.damage * KitTuning.TagFinalDamage.Value * mult, KitTuning.TagProc.Value, kv.Value.Value, crit,
                        "TAG_FINAL" + (mult > 1 ? "_MARKED" : ""), b, DamageType.Generic, DamageSource.Special);
                    hits++;
                }
                TobiAudio.Send(owner, 6, target + Vector3.up * 2.0f);
                TobiAudio.Send(owner, 6, target);
                Kit.Log("TAG_FINAL age=" + age.ToString("0.000") + " hits=" + hits + " airburst=" + air + " radius=" + r.ToString("0.0"));
            }
            // The sequence is removed FinalGap after the final blast is due, or about 1.7 s in the
            // FinalTime example above.
            if (final && age > FinalTime + FinalGap) { active = false; if (owner) Kit.Runtime(owner).tags.Remove(this); Destroy(this); Kit.Log("TAG_DONE"); }
        }
        public void Cancel()
        { // Stops both the timed waves and the final blast (owner death, interruption, or a newer field taking its place).
            // The guard makes repeat calls do nothing.
            if (!active) return;
            active = false;
            if (owner) { KitVfx.StopField(owner, id); Kit.Runtime(owner).tags.Remove(this); }
            Destroy(this);
            Kit.Log("TAG_CANCEL");
        }
    }
}
