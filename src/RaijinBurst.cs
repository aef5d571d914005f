/*
 * A three-shot throw state that, on the authority, can leave at once for a slash or a swap.
 * Otherwise it fires two kunai and then an anchor on a schedule scaled by speed. OnEnter calls
 * Consume(false) on any existing anchor and clears the arrival flag. FixedUpdate releases shots as
 * fixedAge passes each entry in Shots, and a fresh press buffered after the button was let go can
 * redirect into RaijinSlash or RaijinResolve. The state otherwise ends in RaijinArrival or main.
 * RaijinResolve and RaijinArrival are short timed follow-up states.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public class RaijinBurst : TobiCast
    {
        void Release()
        {
            // fired advances on every peer, even where the server check below returns, so the
            // schedule loop in FixedUpdate stays in step while only the server spawns projectiles;
            // shot is zero-based (0, 1, 2).
            int shot = fired++;
            if (!NetworkServer.active) return;
            Ray aim = GetAimRay();
            // When SpawnPoint returns false the shot still counts toward fired but nothing is
            // spawned, and the else branch logs it as blocked.
            if (Kit.SpawnPoint(characterBody, aim, 0.65f, out Vector3 origin, 0.2f))
            {
                // Muzzle joint unless the front axis is blocked.
                Transform hand = v ? v.bones.FirstOrDefault(t => t.name == "hand.R") : null;
                if (hand)
                {
                    // The muzzle sits 0.12 m past the right hand along the aim, and it replaces
                    // origin only if a 0.11 m sphere swept from the core to it hits no world
                    // geometry and no world collider overlaps the muzzle itself.
                    Vector3 muzzle = hand.position + aim.direction * .12f;
                    Vector3 toMuzzle = muzzle - characterBody.corePosition;
                    if (!Physics.SphereCast(characterBody.corePosition, .11f, toMuzzle.normalized, out RaycastHit blocked,
                            toMuzzle.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && !Physics.CheckSphere(muzzle, .11f, LayerIndex.world.mask))
                        origin = muzzle;
                }
                // Single source-to-cursor ray keeps the core trace's entity ordering.
                Vector3 aimPoint = aim.GetPoint(80f);
                RaycastHit aimHit = default;
                // RaycastAll gives hits in no set order, so they are sorted nearest first. Hits
                // under 1 m are skipped, and the first world hit or hurtbox that AttackTarget
                // accepts ends the search; with none, aimPoint stays 80 m down the ray.
                foreach (var h in Physics.RaycastAll(aim, 80f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                    .OrderBy(x => x.distance))
                    if (h.distance >= 1f && ((LayerIndex.world.mask & (1 << h.collider.gameObject.layer)) != 0
                        || Kit.AttackTarget(characterBody, h.collider.GetComponent<HurtBox>())))
                    { aimHit = h; aimPoint = h.point; break; }
                Vector3 delta = aimPoint - origin;
                // A squared length of 0.25 means the aim point is within 0.5 m of the origin, too
                // close for a steady direction, so the raw aim direction is used instead.
                Vector3 dir = delta.sqrMagnitude > .25f ? delta.normalized : aim.direction;
                // Shot 3 fires the anchor.
                Kit.Fire(characterBody, shot == 2 ? Kit.anchor : Kit.kunai, origin, dir,
                    shot == 2 ? 0f : KitTuning.KunaiDamage.Value);
                Kit.Log("RAIJIN_AIM shot=" + (shot + 1) + " from=" + origin
                    + " aimPoint=" + aimPoint + " dir=" + dir + " aimHit=" + (aimHit.collider ? aimHit.collider.name : "none"));
                Kit.Log("RAIJIN_RELEASE " + (shot + 1) + " age=" + fixedAge + " time=" + Run.FixedTimeStamp.now.t + " origin=" + origin);
            }
            else Kit.Log("RAIJIN_BLOCKED " + (shot + 1));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // releasedButton latches once skill3 is seen up, so the press that opened this state
            // can never count as a buffered recast.
            if (!inputBank.skill3.down) releasedButton = true;
            if (releasedButton && inputBank.skill3.justPressed) { buffered = true; bufferTime = fixedAge; }
            while (fired < 3 && fixedAge >= Shots[fired] / speed) Release();
            // The recast is honoured only after all three shots and within 0.35 s of the buffered
            // press; an older buffer simply lapses.
            if (isAuthority && buffered && fired == 3 && fixedAge - bufferTime < .35f)
            { // Buffered recast: slash a marked target or resolve the anchor.
                CharacterBody target = Marks.AimTarget(characterBody, GetAimRay());
                // With no target and no anchor the buffer is ignored and the state runs on to
                // Duration.
                if (target || runtime.anchor)
                {
                    runtime.utilityPressConsumed = true;
                    completed = true;
                    if (target) outer.SetNextState(new RaijinSlash { target = target.gameObject });
                    else outer.SetNextState(new RaijinResolve());
                    return;
                }
            }
            // Duration is 0.40 s at speed 1. arrival is cleared in OnEnter, so the RaijinArrival
            // branch runs only if it is set again while this state runs.
            if (isAuthority && fixedAge >= Duration / speed)
            { 
                completed = true;
                if (runtime.arrival) outer.SetNextState(new RaijinArrival());
                else outer.SetNextStateToMain();
            }
        }
        public override void OnExit()
        {
            // Every planned exit sets completed first, so this runs only on an interrupted exit;
            // the null check covers an exit before OnEnter assigned runtime.
            if (!completed && isAuthority && NetworkServer.active && runtime != null && runtime.anchor)
                runtime.anchor.Consume(false);
            base.OnExit();
        }
        public const float Duration = .40f;
        /// <summary>
        /// Release times in seconds at speed 1, indexed by fired.
        /// </summary>
        static readonly float[] Shots = { .13f, .18f, .23f };
        int fired;
        bool releasedButton, buffered;
        float bufferTime;
        TobiBody runtime;
        public override void OnEnter()
        {
            base.OnEnter();
            runtime = Kit.Runtime(characterBody);
            runtime.recastArmed = false;
            runtime.utilityPressConsumed = true; // Button remains owned by this recall state.
            if (isAuthority)
            {
                // Early recast decides; ordinary throw only buffers.
                Ray aim = GetAimRay();
                // Both early exits set completed, so OnExit leaves the anchor alone.
                CharacterBody target = Marks.AimTarget(characterBody, aim);
                if (target) // Preferred over a swap.
                { completed = true; outer.SetNextState(new RaijinSlash { target = target.gameObject }); return; }
                if (RaijinSwap.Aimed(characterBody, aim))
                { completed = true; outer.SetNextState(new RaijinSwap()); return; }
            }
            if (NetworkServer.active && runtime.anchor) runtime.anchor.Consume(false); // No impulse yet.
            runtime.arrival = false;
            if (v) v.Play("Raijin_Swipe", speed, 0, true, .03f);
            TobiAudio.Send(characterBody, 2);
        }
    }
    /// <summary>
    /// Calls Consume(true) on the anchor on the server, then after 0.1 s moves to RaijinArrival.
    /// </summary>
    public class RaijinResolve : TobiCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Play("Raijin_Depart", 1f);
            if (NetworkServer.active)
            {
                TobiBody t = Kit.Runtime(characterBody);
                if (t.anchor) t.anchor.Consume(true);
                Kit.Log("RAIJIN_EARLY_RECAST");
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge > .1f) // No animation wait.
            { completed = true; outer.SetNextState(new RaijinArrival()); }
        }
    }
    /// <summary>
    /// Holds a landing or apex pose for 0.18 s, then returns to main; InterruptPriority.Any lets
    /// any other state cut it short.
    /// </summary>
    public class RaijinArrival : TobiCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Play(characterMotor.isGrounded ? "Land_Heavy" : "Air_Apex", 1.2f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge > .18f) { completed = true; outer.SetNextStateToMain(); }
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
