/*
 * Runs the three-step primary melee combo as a chain of entity states. Each Taijutsu step scales
 * its tuned timings by attack speed, resolves hits through MeleeContact during its active window,
 * and asks a OneClick whether the next step was requested. When a step ends, the authority starts
 * the next Taijutsu with any overshoot carried forward if one was requested, and otherwise enters
 * ComboExit after step 0 or 1 and the main state after step 2.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    /// <summary>
    /// Decides whether a press queues the next step: a fresh press after a release queues at once,
    /// while a button held since the step began queues only after the buffer time and HoldMin
    /// seconds down.
    /// </summary>
    public sealed class OneClick
    {
        /// <summary>
        /// Static, so the press time survives into the next chained step; only an unchained
        /// OneClick resets it.
        /// </summary>
        static float downSince;
        bool released;
        /// <summary>
        /// Starts true because the step was entered by a press, so that hold is not counted as a
        /// new press.
        /// </summary>
        bool wasDown = true;
        public static float HoldMin = 0.22f;

        public OneClick(bool chained)
        {
            if (!chained) downSince = Time.fixedTime;
        }

        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            // Any frame with the button up marks it released; the next down frame restamps
            // downSince and queues at once.
            if (!b.down) { released = true; wasDown = false; return false; }
            if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
            if (released) return true;
            return pastBuffer && Time.fixedTime - downSince >= HoldMin;
        }

        public bool Held(InputBankTest.ButtonState b) => b.down && !released;
    }

    public class Taijutsu : BaseSkillState
    {
        public int step;
        public float carrySeconds;
        public bool chained;
        OneClick click;
        float speed, duration, start, end, offset;
        bool queued, crit;
        readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        Visual visual;
        Vector3 forward;

        public override void OnEnter()
        {
            base.OnEnter();
            click = new OneClick(chained);
            step = Mathf.Clamp(step, 0, 2);
            speed = Mathf.Max(0.1f, attackSpeedStat);
            // MeleeTuning times are unscaled seconds; the carried overshoot, capped at half the
            // step, is trimmed off the front and the rest divided by speed. E.g. duration 0.6,
            // start 0.2, carry 0.1 and speed 2 give duration 0.25 and start 0.05.
            offset = Mathf.Clamp(carrySeconds, 0f, MeleeTuning.Durations[step] * 0.5f);
            duration = (MeleeTuning.Durations[step] - offset) / speed;
            start = Mathf.Max(0f, Mathf.Clamp(MeleeTuning.Start[step].Value, 0f, MeleeTuning.Durations[step]) - offset) / speed;
            end = Mathf.Max(start, (Mathf.Clamp(MeleeTuning.End[step].Value, 0f, MeleeTuning.Durations[step]) - offset) / speed);
            forward = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up).normalized;
            // Aiming nearly straight up or down flattens to a zero vector, so the body's facing is
            // used instead.
            if (forward.sqrMagnitude < 0.5f) forward = characterDirection.forward;
            crit = characterBody.RollCrit();
            visual = characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            if (visual)
            {
                visual.skillOverride = true;
                visual.combatUntil = Time.time + 3f;
                visual.Play(
                    step == 0 ? "Primary_01_Slash" : step == 1 ? "Primary_02_Kick" : characterMotor.isGrounded ? "Primary_03_Heavy" : "Primary_03_Swing_Air",
                    speed, 0f, true, step == 0 ? 0.05f : 0f);
                visual.player[visual.current].time = offset;
            }
            characterBody.SetAimTimer(duration + 1f);
            if (NetworkServer.active) TobiAudio.Send(characterBody, step == 0 ? 8 : step == 1 ? 11 : 12);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (click.Queue(inputBank.skill1, fixedAge >= MeleeTuning.Buffer.Value / speed)) queued = true;
            // The second test lets the tick just past end still resolve, so a window shorter than
            // one fixed step is not skipped. Every tick gets the same victims set.
            if (fixedAge >= start && fixedAge - Time.fixedDeltaTime <= end)
                MeleeContact.Resolve(characterBody, forward, step, victims, crit);
            if (isAuthority && fixedAge >= duration)
            {
                if (queued || click.Held(inputBank.skill1))
                {
                    if (step < 2)
                    {
                        // Overshoot past the step's unscaled length is handed on; e.g. duration
                        // 0.6, offset 0, speed 1 and fixedAge 0.62 carry 0.02 s.
                        outer.SetNextState(new Taijutsu { chained = true, step = step + 1, carrySeconds = Mathf.Max(0f, fixedAge * speed + offset - MeleeTuning.Durations[step]) });
                        return;
                    }
                }
                if (step < 2) outer.SetNextState(new ComboExit { step = step });
                else outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (visual) { visual.skillOverride = false; visual.lockUntil = 0f; }
            base.OnExit();
        }

        /// <summary>
        /// Raises the minimum interrupt priority to PrioritySkill while hits are being resolved.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            fixedAge >= start && fixedAge <= end ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;

        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(step); w.Write(carrySeconds); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadInt32(); carrySeconds = r.ReadSingle(); }
    }

    public class ComboExit : BaseSkillState
    {
        public int step;
        float duration;
        Visual visual;

        public override void OnEnter()
        {
            base.OnEnter();
            float speed = Mathf.Max(0.1f, attackSpeedStat);
            // Recovery is 0.30 s after the first step and 0.88/2.4, about 0.37 s, after the
            // second, both divided by attack speed.
            duration = (step == 0 ? 0.30f : 0.88f / 2.4f) / speed;
            visual = characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            if (visual)
            {
                visual.skillOverride = true;
                visual.Play(step == 0 ? "Primary_01_Exit" : "Primary_02_Exit", speed, 0f, true, 0.025f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (visual) { visual.skillOverride = false; visual.lockUntil = 0f; }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(step); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadInt32(); }
    }
}
