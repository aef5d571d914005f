/*
 * Runs a scripted, in-game check of the shadow clone relay skill and writes each result to the
 * plugin log as a PASS or FAIL line. An input probe's flags stand in for button presses, and the
 * code waits, releases them, then compares the clone state and the static RelayClone.Mirrored
 * counter with snapshots taken before each step. Run chains deployment, a paired cast on a spawned
 * dummy golem, a repeat cast, expiry, a cancelled cast, an airborne cast and a smoke cleanup
 * check, in that order. When a marker file is present it runs Recheck instead. Both end by logging
 * a done line and quitting the application.
 */
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using KinematicCharacterController;
using TMPro;
using AK;

namespace TobiramaSenju
{
    public static class ShadowTest
    {
        /// <summary>
        /// Checks for the SHADOW_ONLY marker file in the Visual.Assets folder on every read, so it
        /// can be toggled without rebuilding.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                return File.Exists(Path.Combine(Visual.Assets, "SHADOW_ONLY"));
            }
        }

        /// <summary>
        /// A failed check is only logged and never throws, so later stages still run.
        /// </summary>
        private static void Check(string n, bool ok, string detail = "")
        {
            Plugin.instance.Log.LogInfo($"SHADOW_TEST {n} {(ok ? "PASS" : "FAIL")} {detail}");
        }

        /// <summary>
        /// If no button has a child text reading exactly "Skills", the click is skipped and the
        /// clip is still recorded.
        /// </summary>
        public static IEnumerator Menu()
        {
            yield return new WaitForSeconds(.6f);
            Check("LoadoutSprite", WaterRelay.family.variants[0].skillDef.icon && WaterRelay.skill.icon.texture.width == 256 && Language.GetString(WaterRelay.skill.skillNameToken) == "Shadow Clone Relay", "");
            Button skills = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(x => x.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Skills"));
            if (skills) skills.onClick.Invoke();
            yield return new WaitForSeconds(.3f);
            yield return ImprovementTest.Clip("ShadowSkillsMenu", .7f, () => Vector3.zero, Vector3.zero, true);
        }

        /// <summary>
        /// Writes the same unit vector to the probe and the input bank. For example, an aim origin
        /// at (0,0,0) and p at (0,0,5) gives (0,0,1).
        /// </summary>
        private static void Aim(CharacterBody b, AnimationProbe d, Vector3 p)
        {
            d.aim = (p - b.inputBank.aimOrigin).normalized;
            b.inputBank.aimDirection = d.aim;
        }

        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 home)
        {
            // The SHADOW_RECHECK marker takes precedence over the full sequence.
            if (File.Exists(Path.Combine(Visual.Assets, "SHADOW_RECHECK"))) { yield return Recheck(b, v, d, home); yield break; }
            // Removes crit chance so the paired-cast damage can be compared with a fixed figure.
            b.baseCrit = 0;
            b.RecalculateStats();
            RelayOwner relay = b.GetComponent<RelayOwner>();
            GenericSkill water = b.skillLocator.secondary;
            EntityStateMachine weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            Aim(b, d, home + new Vector3(4, 0, 5));
            d.extra = true;
            yield return ImprovementTest.Clip("ShadowSummon", .8f, () => home + new Vector3(2, 1, 3), new Vector3(8, 3, -8), false);
            d.extra = false;
            Check("Deployment", relay.clone && relay.Slot.stock == 0, "");
            // Every later stage reads relay.clone, so the run stops here if deployment failed.
            if (!relay.clone) { Application.Quit(); yield break; }
            // Taken as 14 seconds before expiry, so the wait before the dismiss clip ends 0.5
            // seconds before relay.clone.expires.
            float start = relay.clone.expires - 14;

            // The dummy's AI is disabled, its max health is raised and its armor and regen are
            // zeroed, so the drop in health equals the damage dealt.
            CharacterMaster enemy = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/GolemMaster"),
                position = home + Vector3.forward * 17,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();
            foreach (var ai in enemy.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            CharacterBody target = enemy.GetBody();
            target.baseMaxHealth = 100000;
            target.levelArmor = target.baseArmor = target.baseRegen = 0;
            target.RecalculateStats();
            // Refilled after the recalculation so the measurement starts from full health.
            target.healthComponent.health = target.maxHealth;
            target.gameObject.AddComponent<EnemyPin>();
            PreviewTest.SetFoot(target, home + Vector3.forward * 17);
            yield return new WaitForSeconds(.3f);

            Aim(b, d, target.corePosition);
            // Each stage expects exactly one mirrored cast, so the counter must read the snapshot
            // plus one.
            int count = RelayClone.Mirrored;
            float hp = target.healthComponent.health;
            d.secondary = true;
            yield return ImprovementTest.Clip("ShadowPairedCast", 2.2f, () => home + new Vector3(2, 1, 7), new Vector3(10, 4, -11), false);
            d.secondary = false;
            // Passes when the health lost is within 1 of 367.2. The actual figure is logged either
            // way.
            Check("PairedCast", RelayClone.Mirrored == count + 1 && Mathf.Abs((hp - target.healthComponent.health) - 367.2f) < 1, "damage=" + (hp - target.healthComponent.health));
            yield return ImprovementTest.Clip("ShadowHUD", .7f, () => b.corePosition, Vector3.zero, true);

            while (water.stock == 0) yield return new WaitForSeconds(.1f);
            Aim(b, d, target.corePosition);
            count = RelayClone.Mirrored;
            d.secondary = true;
            yield return ImprovementTest.Clip("ShadowRepeat", 1.6f, () => home + new Vector3(2, 1, 7), new Vector3(10, 4, -11), false);
            d.secondary = false;
            Check("Repeat", RelayClone.Mirrored == count + 1 && relay.clone, "");
            while (RoR2.Run.FixedTimeStamp.now.t - start < 13.5f) yield return new WaitForSeconds(.05f);
            yield return ImprovementTest.Clip("ShadowDismiss", 1.3f, () => home + new Vector3(4, 1, 5), new Vector3(7, 3, -7), false);
            Check("Expiry", !relay.clone, "");

            // Stocks are set by hand instead of waiting for cooldowns. The clone is redeployed,
            // the cast is tapped for 0.08 seconds, and the Weapon state machine is forced back to
            // main 0.15 seconds later. The stage passes only if no mirrored cast happened.
            relay.Slot.stock = 1;
            Aim(b, d, home + new Vector3(4, 0, 5));
            d.extra = true;
            yield return new WaitForSeconds(.08f);
            d.extra = false;
            yield return new WaitForSeconds(.4f);
            water.stock = 1;
            Aim(b, d, target.corePosition);
            count = RelayClone.Mirrored;
            d.secondary = true;
            yield return new WaitForSeconds(.08f);
            d.secondary = false;
            yield return new WaitForSeconds(.15f);
            weapon.SetNextStateToMain();
            yield return new WaitForSeconds(.65f);
            Check("Cancel", RelayClone.Mirrored == count, "");

            // Lifts the body 5 units and forces it off the ground so the cast starts in the air.
            // The count snapshot from the cancel stage still applies, because that stage passes
            // only if the counter did not move.
            PreviewTest.SetFoot(b, home + Vector3.up * 5);
            b.characterMotor.Motor.ForceUnground(.1f);
            water.stock = 1;
            Aim(b, d, target.corePosition);
            d.secondary = true;
            yield return ImprovementTest.Clip("ShadowAirCast", 1.5f, () => home + new Vector3(2, 4, 3), new Vector3(8, 3, -9), false);
            d.secondary = false;
            Check("AirReleased", RelayClone.Mirrored == count + 1, "");
            if (relay.clone) relay.clone.End(false);
            yield return new WaitForSeconds(1);
            // Counts only smoke effects that are active and still hold effect data.
            Check("SmokeCleanup", UnityEngine.Object.FindObjectsOfType<RelaySmoke>().Count(x => x.isActiveAndEnabled && x.GetComponent<RoR2.EffectComponent>().effectData != null) == 0, "");
            Plugin.instance.Log.LogInfo("SHADOW_DONE");
            Application.Quit();
        }

        /// <summary>
        /// Runs a shorter sequence that checks placement, a cancel while a clone exists, an
        /// airborne cast with the clone, and that no RelayClone objects remain afterwards.
        /// </summary>
        private static IEnumerator Recheck(CharacterBody b, Visual v, AnimationProbe d, Vector3 home)
        {
            RelayOwner relay = b.GetComponent<RelayOwner>();
            GenericSkill water = b.skillLocator.secondary;
            EntityStateMachine weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            yield return ImprovementTest.Clip("ShadowReadyHUD", .7f, () => b.corePosition, Vector3.zero, true);
            PreviewTest.SetFoot(b, home);
            yield return new WaitForSeconds(.2f);
            Aim(b, d, home + new Vector3(4, -.2f, 5));
            yield return new WaitForSeconds(.15f);
            // Logs the placement reason together with the aim origin and direction. A failure here
            // does not stop the sequence; only a missing clone does.
            Check("Placement", WaterRelay.Placement(b, out _, out string reason), reason + " origin=" + b.inputBank.aimOrigin + " aim=" + b.inputBank.aimDirection);
            d.extra = true;
            yield return new WaitForSeconds(.08f);
            d.extra = false;
            yield return new WaitForSeconds(.4f);
            Check("RecheckClone", relay.clone, "");
            if (!relay.clone) { Application.Quit(); yield break; }

            // Aims at a fixed point 20 units ahead and 3 units up instead of at a target.
            Aim(b, d, home + new Vector3(0, 3, 20));
            water.stock = 1;
            int count = RelayClone.Mirrored;
            d.secondary = true;
            yield return new WaitForSeconds(.08f);
            d.secondary = false;
            yield return new WaitForSeconds(.15f);
            weapon.SetNextStateToMain();
            yield return new WaitForSeconds(.7f);
            // Requires the clone to survive the cancel as well as no new mirrored cast.
            Check("CancelWithClone", relay.clone && RelayClone.Mirrored == count, "");

            PreviewTest.SetFoot(b, home + Vector3.up * 5);
            b.characterMotor.Motor.ForceUnground(.1f);
            yield return new WaitForSeconds(.1f);
            water.stock = 1;
            Aim(b, d, home + new Vector3(0, 3, 20));
            d.secondary = true;
            yield return ImprovementTest.Clip("ShadowAirVerified", 1.4f, () => home + new Vector3(2, 4, 4), new Vector3(8, 3, -9), false);
            d.secondary = false;
            Check("AirReleasedWithClone", RelayClone.Mirrored == count + 1, "");
            relay.clone.End(false);
            yield return new WaitForSeconds(1);
            // After the clone ends and one second passes, no RelayClone component may be left in
            // the scene.
            Check("RecheckCleanup", UnityEngine.Object.FindObjectsOfType<RelayClone>().Length == 0, "");
            Plugin.instance.Log.LogInfo("SHADOW_RECHECK_DONE");
            Application.Quit();
        }
    }
}
