/*
 * Drives a character body with scripted input and runs two playtest coroutines. AnimationProbe
 * holds virtual controls that the playtests set, and Apply copies them onto the body's input bank,
 * turning start timestamps into timed press windows. RaijinSkillDef lets the utility skill fire
 * only once per press, gated by flags on the body's TobiBody runtime. The coroutines place or
 * spawn bodies, change tuning values and probe fields, yield on PreviewTest.Record, and log health
 * changes. The close-melee run restores its damage tuning in a finally block.
 */
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    /// <summary>
    /// Virtual controller. Playtests write the public fields, and each Apply call pushes them onto
    /// the body. A *Start timestamp below zero means that timed sequence is off.
    /// </summary>
    public class AnimationProbe : MonoBehaviour
    {
        public CharacterBody body;
        public Vector3 move;
        public Vector3 aim = Vector3.forward;
        public bool sprint;
        public bool jump;
        public bool attack;
        public bool secondary;
        public bool utility;
        public bool special;
        public float utilityStart = -1f;
        public float recastAt = -1f;
        /// <summary>
        /// Number of combo steps allowed. Attack is cleared once a Taijutsu state reaches step
        /// stopAfter - 1, so the default 3 stops at step index 2.
        /// </summary>
        public int stopAfter = 3;
        public float sprintSequenceStart = -1f;
        public float jumpSequenceStart = -1f;
        public float extraAt = 0.65f;
        public bool extraJump;
        /// <summary>
        /// The values pushed on the previous fixed call. They are pushed again before the current
        /// values.
        /// </summary>
        bool lastJump;
        bool lastAttack;
        bool lastSecondary;
        bool lastUtility;
        bool lastSpecial;

        /// <summary>
        /// Aim, move and sprint are written on every call. Button states are touched only when
        /// fixedInput is true, so presses are counted per fixed step.
        /// </summary>
        public void Apply(bool fixedInput)
        {
            if (sprintSequenceStart >= 0f)
            {
                float elapsed = Time.time - sprintSequenceStart;
                // Sprint is held only from 1 s to 3 s after the start. With a start at t=10,
                // Time.time 11.5 gives elapsed 1.5 and sprint on, while 13.0 turns it off.
                sprint = elapsed >= 1f && elapsed < 3f;
            }
            if (jumpSequenceStart >= 0f)
            {
                float elapsed = Time.time - jumpSequenceStart;
                // Jump is down for the first 0.1 s. When extraJump is set there is a second window
                // from extraAt to extraAt + 0.1, which is 0.65 to 0.75 s with the default.
                jump = elapsed < 0.1f || extraJump && elapsed >= extraAt && elapsed < extraAt + 0.1f;
            }
            if (utilityStart >= 0f)
            {
                float elapsed = Time.time - utilityStart;
                // Utility follows the same shape as jump. With recastAt 0.24, the second press
                // covers 0.24 to 0.34 s after utilityStart.
                utility = elapsed < 0.1f || recastAt >= 0f && elapsed >= recastAt && elapsed < recastAt + 0.1f;
            }
            body.SetAimTimer(1f);
            body.isSprinting = sprint;
            body.inputBank.moveVector = move;
            body.inputBank.aimDirection = aim;
            // Releases attack once any state machine is in Taijutsu at step stopAfter - 1 or
            // later, so the combo ends on that step. The field stays false until a playtest sets
            // it again.
            foreach (var machine in body.GetComponents<EntityStateMachine>())
                if (machine.state is Taijutsu && ((Taijutsu)machine.state).step >= stopAfter - 1)
                    attack = false;
            if (!fixedInput) return;
            // The stored value is pushed first and the current one second. The state just before
            // the current push is therefore the previous fixed call's value, so a press shows as a
            // change only when the value differs between those calls.
            body.inputBank.skill2.PushState(lastSecondary);
            body.inputBank.skill2.PushState(secondary);
            lastSecondary = secondary;
            body.inputBank.skill3.PushState(lastUtility);
            body.inputBank.skill3.PushState(utility);
            // Logs only on the rising edge, because lastUtility still holds the previous value
            // until the next line.
            if (utility && !lastUtility) Kit.Log("UTILITY_PRESS time=" + Run.FixedTimeStamp.now.t);
            lastUtility = utility;
            body.inputBank.skill4.PushState(lastSpecial);
            body.inputBank.skill4.PushState(special);
            lastSpecial = special;
            body.inputBank.skill1.PushState(lastAttack);
            body.inputBank.skill1.PushState(attack);
            lastAttack = attack;
            body.inputBank.jump.PushState(lastJump);
            body.inputBank.jump.PushState(jump);
            lastJump = jump;
        }

        void OnDestroy()
        {
            // Releases every control the probe drives, so the body does not keep sprinting, moving
            // or holding a button. The Unity bool check skips this when the body was destroyed
            // first.
            if (body)
            {
                body.isSprinting = false;
                body.inputBank.moveVector = Vector3.zero;
                body.inputBank.jump.PushState(false);
                body.inputBank.skill1.PushState(false);
                body.inputBank.skill2.PushState(false);
                body.inputBank.skill3.PushState(false);
                body.inputBank.skill4.PushState(false);
            }
        }
    }

    public class RaijinSkillDef : RoR2.Skills.SkillDef
    {
        public override bool CanExecute(GenericSkill slot)
        {
            var runtime = slot.characterBody ? slot.characterBody.GetComponent<TobiBody>() : null;
            // Bodies without a TobiBody fall through to the base check. Otherwise execution is
            // refused while anchor is set or the current press has already been used.
            return (runtime == null || !runtime.anchor && !runtime.utilityPressConsumed) && base.CanExecute(slot);
        }

        public override void OnExecute(GenericSkill slot)
        {
            var runtime = Kit.Runtime(slot.characterBody);
            // Re-checks the same flags through Kit.Runtime. It sets utilityPressConsumed before
            // the base call, so a second execute on the same press returns early.
            if (runtime.anchor || runtime.utilityPressConsumed) return;
            runtime.utilityPressConsumed = true;
            base.OnExecute(slot);
            Kit.Log("RAIJIN_STOCK consumed stock=" + slot.stock + " max=" + slot.maxStock);
        }
    }

    public static class RCCloseMeleePlaytest
    {
        /// <summary>
        /// Runs four combos, one for each pairing of before (true then false) with attack speed 1
        /// and 2. Each combo is against a freshly spawned golem, and the golem's health loss is
        /// logged.
        /// </summary>
        public static System.Collections.IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            var fixture = b.gameObject.AddComponent<BalanceFixture>();
            // Zero crit keeps each hit's damage fixed, so the logged losses can be compared across
            // runs.
            b.baseCrit = 0f;
            b.RecalculateStats();
            d.aim = Vector3.forward;
            var pin = b.gameObject.AddComponent<EnemyPin>();
            PreviewTest.SetFoot(b, origin);
            var weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            foreach (bool before in new[] { true, false })
            foreach (float speed in new[] { 1f, 2f })
            {
                var master = new MasterSummon
                {
                    masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/GolemMaster"),
                    position = origin + Vector3.forward * 1.15f,
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();
                yield return new WaitForSeconds(0.5f);
                var enemy = master.GetBody();
                var model = enemy.modelLocator.modelTransform;
                foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
                // With AI off and hitstun, stun and freeze off, the golem stays where it is
                // placed, while its spawned health and armor stay as they are.
                var hurt = enemy.GetComponent<SetStateOnHurt>();
                if (hurt)
                {
                    hurt.canBeHitStunned = false;
                    hurt.canBeStunned = false;
                    hurt.canBeFrozen = false;
                }
                Kit.Log("RC_FIXTURE hitReactionsDisabled=True; default HP/armor and actual damage path retained");
                enemy.gameObject.AddComponent<EnemyPin>();
                PreviewTest.SetFoot(enemy, origin + Vector3.forward * 1.15f);
                foreach (var state in enemy.GetComponents<EntityStateMachine>())
                    if (state.customName == "Body") state.SetNextStateToMain();
                foreach (var rr in model.GetComponentsInChildren<Renderer>()) rr.gameObject.layer = 31;
                yield return new WaitForSeconds(0.6f);
                // Copies the three melee damage values so the finally block can restore them. This
                // works even if the coroutine is stopped early, since disposing an iterator runs
                // its pending finally blocks.
                var saved = new[] { MeleeTuning.Damage[0].Value, MeleeTuning.Damage[1].Value, MeleeTuning.Damage[2].Value };
                try
                {
                    // The before pass divides each step's damage by 1.5, so 3.0 becomes 2.0.
                    if (before) for (int i = 0; i < 3; ++i) MeleeTuning.Damage[i].Value = saved[i] / 1.5f;
                    b.baseAttackSpeed = speed;
                    b.RecalculateStats();
                    d.attack = true;
                    d.stopAfter = 3;
                    // Recording time shrinks with attack speed: 2.2 / 1 + 0.3 = 2.5 s at speed 1,
                    // and 2.2 / 2 + 0.3 = 1.4 s at speed 2.
                    yield return PreviewTest.Record("RC-Stable-Combo-" + (before ? "Before" : "After") + "-" + speed, 2.2f / speed + 0.3f, b, v, false);
                    d.attack = false;
                    yield return new WaitForSeconds(0.4f);
                    // Loss is measured against maxHealth because the golem is newly spawned for
                    // this run.
                    Kit.Log("RC_CLOSE_COMBO before=" + before + " speed=" + speed + " loss=" + (enemy.maxHealth - enemy.healthComponent.health) +
                        " player=" + b.footPosition + " target=" + enemy.footPosition + " bodyDamage=" + b.damage + " level=" + b.level + " enemyLevel=" + enemy.level +
                        " items=" + b.inventory.itemAcquisitionOrder.Count);
                }
                finally
                {
                    d.attack = false;
                    for (int i = 0; i < 3; ++i) MeleeTuning.Damage[i].Value = saved[i];
                }
                Object.Destroy(model.gameObject);
                NetworkServer.Destroy(enemy.gameObject);
                NetworkServer.Destroy(master.gameObject);
                yield return new WaitForSeconds(0.4f);
            }
            Object.Destroy(pin);
            Object.Destroy(fixture);
            // Attack speed is set back to 1, not to whatever value it had before the run.
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            foreach (var rr in b.modelLocator.modelTransform.GetComponentsInChildren<Renderer>()) rr.gameObject.layer = 0;
            ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets, "RC-Final-HUD.png"));
            Kit.Log("RC_CLOSE_DONE");
        }
    }

    public static class RCFallPlaytest
    {
        /// <summary>
        /// Drops the body from 25 units with the landing bypass on and then off, and then with
        /// fall-damage immunity. It then applies ordinary damage under both bypass values, and
        /// finally makes a falling drop with a utility press and recast.
        /// </summary>
        public static System.Collections.IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            d.move = Vector3.zero;
            d.sprint = false;
            PreviewTest.SetFoot(b, origin);
            yield return new WaitForSeconds(0.3f);
            foreach (bool bypass in new[] { true, false })
            {
                ShinobiLanding.TestBypass = bypass;
                b.healthComponent.health = b.maxHealth;
                // Health is refilled and the landing hit counter saved, so each drop reports only
                // its own packets.
                int previous = ShinobiLanding.Hits;
                PreviewTest.SetFoot(b, origin + Vector3.up * 25f);
                b.characterMotor.velocity = Vector3.zero;
                yield return PreviewTest.Record("Fall-" + (bypass ? "Baseline" : "Passive"), 3.2f, b, v, true);
                Kit.Log("FALL_TEST bypass=" + bypass + " packets=" + (ShinobiLanding.Hits - previous) + " input=" + ShinobiLanding.LastInput +
                    " applied=" + ShinobiLanding.LastApplied + " loss=" + ShinobiLanding.LastLoss);
            }
            ShinobiLanding.TestBypass = false;
            // Saves the flags so that the immunity flag added below is removed exactly, leaving
            // any other flags as they were.
            var flags = b.bodyFlags;
            b.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            int count = ShinobiLanding.Hits;
            PreviewTest.SetFoot(b, origin + Vector3.up * 25f);
            b.characterMotor.velocity = Vector3.zero;
            yield return PreviewTest.Record("Fall-Immunity", 3.2f, b, v, true);
            Kit.Log("FALL_IMMUNITY packets=" + (ShinobiLanding.Hits - count));
            b.bodyFlags = flags;
            foreach (bool bypass in new[] { true, false })
            {
                ShinobiLanding.TestBypass = bypass;
                float before = b.healthComponent.health;
                // A 100-point generic hit with proc coefficient 0 compares the two bypass values
                // outside a fall. The loss is read straight after TakeDamage.
                b.healthComponent.TakeDamage(new DamageInfo { damage = 100f, damageType = DamageType.Generic, procCoefficient = 0f, position = b.corePosition });
                Kit.Log("ORDINARY_DAMAGE bypass=" + bypass + " loss=" + (before - b.healthComponent.health));
            }
            ShinobiLanding.TestBypass = false;
            PreviewTest.SetFoot(b, origin + Vector3.up * 25f);
            b.characterMotor.velocity = Vector3.zero;
            // Aim tilts slightly upward: (0, 0.1, 1) normalizes to about (0, 0.0995, 0.995).
            d.aim = new Vector3(0f, 0.1f, 1f).normalized;
            d.utilityStart = Time.time;
            d.recastAt = 0.24f;
            yield return PreviewTest.Record("Fall-Raijin-Arrival", 3.8f, b, v, true);
            d.utilityStart = -1f;
            d.utility = false;
            d.aim = Vector3.forward;
            PreviewTest.SetFoot(b, origin);
            yield return new WaitForSeconds(0.3f);
        }
    }
}
