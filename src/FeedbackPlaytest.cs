/*
 * Coroutine that records sprint, fall, direct-damage and utility-cast trials for the player,
 * steering the body through AnimationProbe fields and logging ShinobiLanding counters. Each trial
 * first places the body with PreviewTest.SetFoot and zeroes its velocity, so runs start from the
 * same state. Items, the bypass flag, body flags and probe input changed for a trial are reset
 * afterwards.
 */
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.EntityLogic;
using RoR2.Navigation;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class FeedbackPlaytest
    {
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            foreach (bool bonus in new[] { false, true })
            {
                // Two Hoof items are given for the bonus pass and removed after its three views,
                // so later trials see base stats.
                if (bonus) { b.inventory.GiveItem(RoR2Content.Items.Hoof, 2); b.RecalculateStats(); }
                foreach (var view in new[] { "Side", "Rear", "Gameplay" })
                {
                    PreviewTest.SetFoot(b, origin - Vector3.right * 20 - Vector3.forward * 20);
                    b.characterMotor.velocity = Vector3.zero;
                    d.move = Vector3.forward; d.sprint = true;
                    yield return PreviewTest.Record("Sprint-" + (bonus ? "Bonus-" : "Base-") + view, 2.5f, b, v, view == "Side");
                    d.move = Vector3.zero; d.sprint = false; yield return new WaitForSeconds(0.2f);
                }
                if (bonus) { b.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex, 2); b.RecalculateStats(); }
            }
            d.move = Vector3.zero; d.sprint = false; PreviewTest.SetFoot(b, origin); yield return new WaitForSeconds(.3f);
            foreach (bool bypass in new[] { true, false })
            {
                ShinobiLanding.TestBypass = bypass; b.healthComponent.health = b.maxHealth;
                // Hits is read before and after the drop, so packets is the change in
                // ShinobiLanding.Hits during this recording only.
                int count = ShinobiLanding.Hits;
                PreviewTest.SetFoot(b, origin + Vector3.up * 25f); b.characterMotor.velocity = Vector3.zero;
                yield return PreviewTest.Record("Fall-" + (bypass ? "Baseline" : "Passive"), 3.2f, b, v, true);
                Kit.Log("FALL_TEST bypass=" + bypass + " packets=" + (ShinobiLanding.Hits - count)
                    + " input=" + ShinobiLanding.LastInput + " applied=" + ShinobiLanding.LastApplied
                    + " loss=" + ShinobiLanding.LastLoss);
            }
            ShinobiLanding.TestBypass = false;
            // The original flags are saved and restored after the drop, so IgnoreFallDamage
            // applies only to the immunity trial.
            var immune = b.bodyFlags; b.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            int immuneCount = ShinobiLanding.Hits;
            PreviewTest.SetFoot(b, origin + Vector3.up * 25f); b.characterMotor.velocity = Vector3.zero;
            yield return PreviewTest.Record("Fall-Immunity", 3.2f, b, v, true);
            Kit.Log("FALL_IMMUNITY packets=" + (ShinobiLanding.Hits - immuneCount));
            b.bodyFlags = immune;
            foreach (bool bypass in new[] { true, false })
            {
                ShinobiLanding.TestBypass = bypass; float before = b.healthComponent.health;
                // 100 generic damage with zero proc coefficient is applied directly under each
                // bypass setting. Health is not refilled between the two, but before is read each
                // time, so each loss is measured from the health left by the previous hit.
                b.healthComponent.TakeDamage(new DamageInfo { damage = 100, damageType = DamageType.Generic,
                    procCoefficient = 0, position = b.corePosition });
                Kit.Log("ORDINARY_DAMAGE bypass=" + bypass + " loss=" + (before - b.healthComponent.health));
            }
            ShinobiLanding.TestBypass = false;

            // Neutral drift and Raijin. One full cast, released early and allowed to arrive.
            PreviewTest.SetFoot(b, origin + Vector3.up * 25f); b.characterMotor.velocity = Vector3.zero;
            // Aim is tilted about 5.7 degrees upward, from (0,0.1,1) normalized, and utilityStart
            // is set to the current time to mark the start of the cast.
            d.aim = new Vector3(0, .1f, 1).normalized; d.utilityStart = Time.time; d.recastAt = .24f;
            yield return PreviewTest.Record("Fall-Raijin-Arrival", 3.8f, b, v, true);
            d.utilityStart = -1; d.utility = false; d.aim = Vector3.forward;
            PreviewTest.SetFoot(b, origin); yield return new WaitForSeconds(.3f);
        }
    }
}
