/*
 * Implements the utility skill's states. RaijinSlash teleports to the far side of a target and
 * hits once at 0.12 s, spending any mark for bonus damage and then re-marking the target. The
 * server does the teleport and damage, and only the authority ends the state. The target
 * GameObject is serialized with the state so every copy faces and strikes the same body.
 * RaijinSwap trades places with the clone on the server. RaijinSkillDef refuses to fire while an
 * anchor is set or the current press was already used.
 */
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace TobiramaSenju
{
    public class RaijinSlash : TobiCast
    {
        public GameObject target;
        float strikeAt = .12f, duration = .5f;
        bool struck, moved;
        Vector3 departure;

        /// <summary>
        /// Returns a point on the far side of the target from `from`: the horizontal direction
        /// through the target, radius + 1.8 out from its feet. For example, radius 1 gives 2.8 m.
        /// It falls back to world forward when `from` is straight above or below the target.
        /// </summary>
        static Vector3 Behind(CharacterBody tb, Vector3 from, out Vector3 back)
        {
            var fromCenter = Vector3.ProjectOnPlane(tb.corePosition - from, Vector3.up);
            if (fromCenter.sqrMagnitude < .01f) fromCenter = Vector3.forward;
            fromCenter.Normalize();
            back = fromCenter;
            return tb.footPosition + back * (tb.radius + 1.8f);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(0);
            departure = characterBody.corePosition;
            if (v) Afterimage.Spawn(v);
            var tb = target ? target.GetComponent<CharacterBody>() : null;
            if (NetworkServer.active)
            {
                Marks.Flash(departure, 1f);
                var b = Kit.Runtime(characterBody);
                if (b.anchor) b.anchor.Consume(false);
                if (tb)
                {
                    var behind = Behind(tb, departure, out var back);
                    // Pulling back 1.2 along that direction leaves the arrival point radius + 0.6
                    // beyond the target, facing it. If Teleport reports failure, the second try
                    // lands farther out, at radius + 2.4.
                    moved = b.Teleport(behind - back * 1.2f, -back, tb.healthComponent);
                    if (!moved)
                    {
                        var fromMain = Vector3.ProjectOnPlane(tb.corePosition - departure, Vector3.up).normalized;
                        moved = b.Teleport(tb.footPosition + fromMain * (tb.radius + 2.4f), -fromMain, tb.healthComponent);
                    }
                    Kit.Log("RAIJIN_SLASH target=" + tb.name + " moved=" + moved + " arrive=" + characterBody.footPosition + " target=" + tb.footPosition);
                }
            }
            Face(tb);
            if (v)
            {
                v.Play("Raijin_Slash", 1.15f, 0f, true, 0f);
                // Skips the clip to 0.16 s and samples it, so the slash pose shows on the first
                // frame.
                if (v.player["Raijin_Slash"])
                {
                    v.player["Raijin_Slash"].time = .16f;
                    v.player.Sample();
                }
                v.lockUntil = Time.time + duration;
            }
            TobiAudio.Send(characterBody, 2);
        }

        void Face(CharacterBody tb)
        {
            if (!tb || !characterDirection) return;
            var dir = Vector3.ProjectOnPlane(tb.corePosition - characterBody.corePosition, Vector3.up);
            if (dir.sqrMagnitude <= .01f) return;
            characterDirection.forward = dir.normalized;
            characterDirection.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var tb = target ? target.GetComponent<CharacterBody>() : null;
            // Keeps turning toward the target for the first 0.3 s, while positions settle after
            // the teleport.
            if (fixedAge < .3f) Face(tb);
            // The struck flag limits the hit to one, landing on the first tick at or after 0.12 s.
            if (!struck && fixedAge >= strikeAt)
            {
                struck = true;
                if (NetworkServer.active && tb && tb.healthComponent && tb.healthComponent.alive)
                {
                    // Consuming before Apply means the hit spends the old mark and leaves a fresh
                    // one. Damage is damage × SlashDamage × bonus, where bonus is 1 for an
                    // unmarked target. The force points away from the departure point horizontally
                    // and adds a lift of 600.
                    float bonus = Marks.Consume(tb.healthComponent, "slash");
                    var force = Vector3.ProjectOnPlane(tb.corePosition - departure, Vector3.up).normalized * 1200f + Vector3.up * 600f;
                    Kit.Damage(characterBody, tb.healthComponent, characterBody.damage * KitTuning.SlashDamage.Value * bonus, 1f, tb.corePosition,
                        characterBody.RollCrit(), "RAIJIN_SLASH bonus=" + bonus.ToString("0.00"), force, DamageType.Generic, DamageSource.Utility);
                    Marks.Apply(tb.healthComponent);
                    // Two streaks are drawn: one from where the slash began to the target, and one
                    // from the target to 0.8 past the attacker's current position.
                    EffectManager.SpawnEffect(Marks.slashFx, new EffectData { origin = tb.corePosition, start = departure }, true);
                    var backOff = (characterBody.corePosition - tb.corePosition).normalized * .8f;
                    EffectManager.SpawnEffect(Marks.slashFx, new EffectData { origin = characterBody.corePosition + backOff, start = tb.corePosition }, true);
                    KitVfx.Emit(KitVfx.teleport, tb.corePosition, .6f);
                }
                if (v) v.hitStopUntil = Time.time + .08f;
            }
            if (isAuthority && fixedAge >= duration) { completed = true; outer.SetNextStateToMain(); }
        }

        /// <summary>
        /// Writes the target into the state's network data so that non-authority copies resolve the
        /// same body.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(target); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); target = r.ReadGameObject(); }
    }

    public class RaijinSwap : TobiCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
            {
                var owner = characterBody.GetComponent<RelayOwner>();
                var clone = owner ? owner.clone : null;
                if (clone)
                {
                    var ownerFoot = characterBody.footPosition;
                    var cloneFoot = clone.transform.position;
                    Marks.Flash(characterBody.corePosition, 1f);
                    if (v) Afterimage.Spawn(v);
                    characterBody.GetComponent<WallRun>()?.DetachForTeleport();
                    // Adds the body's foot-to-transform offset, so the owner's feet land where the
                    // clone stands.
                    OwnerMove10.Move(characterBody, cloneFoot + (characterBody.transform.position - characterBody.footPosition), false);
                    clone.MoveTo(ownerFoot);
                    Marks.Flash(cloneFoot + Vector3.up, 1f);
                    Marks.Flash(ownerFoot + Vector3.up, .8f);
                    TobiAudio.Send(characterBody, 3, cloneFoot + Vector3.up);
                    Kit.Log("RAIJIN_CLONE_SWAP from=" + ownerFoot + " to=" + cloneFoot);
                }
            }
            if (v) v.Play(characterMotor.isGrounded ? "Land_Heavy" : "Air_Apex", 1.2f, 0, true, .03f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Ends after 0.2 s on the authority only. Any interrupt is allowed.
            if (isAuthority && fixedAge > .2f) { completed = true; outer.SetNextStateToMain(); }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        /// <summary>
        /// True when the clone, measured 1 unit above its root, is within 80 m, in front of the
        /// aim, and within max(1.4, 7% of its distance) of the aim line. At 40 m that tolerance is
        /// 2.8 m.
        /// </summary>
        public static bool Aimed(CharacterBody b, Ray aim)
        {
            var owner = b.GetComponent<RelayOwner>();
            var clone = owner ? owner.clone : null;
            if (!clone) return false;
            var to = clone.transform.position + Vector3.up - aim.origin;
            float d = to.magnitude;
            if (d > 80f) return false;
            float offAxis = Vector3.Cross(aim.direction, to).magnitude;
            return Vector3.Dot(to, aim.direction) > 0 && offAxis < Mathf.Max(1.4f, d * .07f);
        }
    }

    /// <summary>Locks the utility skill while anchored (blocks new charges AND buffered executions).</summary>
    public class RaijinSkillDef : SkillDef
    {
        /// <summary>
        /// Bodies without TobiBody fall through to the base check. Otherwise an active anchor or an
        /// already-spent press blocks the skill.
        /// </summary>
        public override bool CanExecute(GenericSkill slot)
        {
            var b = slot.characterBody ? slot.characterBody.GetComponent<TobiBody>() : null;
            return (b == null || (!b.anchor && !b.utilityPressConsumed)) && base.CanExecute(slot);
        }

        public override void OnExecute(GenericSkill slot)
        {
            var runtime = Kit.Runtime(slot.characterBody);
            // Checks again here because a buffered execution can arrive after CanExecute passed.
            // The flag is set before the base call, so a second execution from the same press is
            // refused.
            if (runtime.anchor || runtime.utilityPressConsumed) return;
            runtime.utilityPressConsumed = true;
            base.OnExecute(slot);
            Kit.Log("RAIJIN_STOCK consumed stock=" + slot.stock + " max=" + slot.maxStock);
        }
    }
}
