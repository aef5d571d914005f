/*
 * Runs a scripted in-game test of a deployed clone's melee, logging each result as a PASS or FAIL
 * line. Run deploys a clone, either directly or by waiting for player input, then places a
 * passive, very durable beetle next to it. It then checks damage, stillness, the secondary skill
 * taking priority, reach, wall blocking, and cleanup on replacement and expiry. Marker files in
 * the assets folder choose the mode, and each path through Run ends by quitting the application.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class CloneMeleeTest
    {
        /// <summary>
        /// True only while a file with this name exists in the assets folder, so the test is
        /// switched on from disk.
        /// </summary>
        public static bool Enabled => File.Exists(Path.Combine(Visual.Assets, "CLONE_MELEE_TEST"));
        /// <summary>
        /// Every result line starts with CLONE02 so it can be picked out of the log; detail carries
        /// measured values such as the health lost.
        /// </summary>
        static void Check(string n, bool ok, string detail = "") =>
            Plugin.instance.Log.LogInfo("CLONE02 " + n + " " + (ok ? "PASS" : "FAIL") + " " + detail);
        /// <summary>
        /// Points both the probe and the body's input bank from the aim origin toward p, so skills
        /// fired from input head at that point.
        /// </summary>
        static void Aim(CharacterBody b, AnimationProbe d, Vector3 p)
        {
            d.aim = (p - b.inputBank.aimOrigin).normalized;
            b.inputBank.aimDirection = d.aim;
        }

        /// <summary>
        /// Assumes the body carries a RelayOwner, because r is used without a null check.
        /// </summary>
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 home)
        {
            var r = b.GetComponent<RelayOwner>();
            PreviewTest.SetFoot(b, home);
            // With base crit at zero no hit is randomly multiplied, so health comparisons depend
            // only on whether a hit landed.
            b.baseCrit = 0f;
            b.RecalculateStats();
            yield return new WaitForSeconds(0.3f);
            Aim(b, d, home + new Vector3(4f, -0.2f, 5f));
            yield return new WaitForSeconds(0.2f);
            // With the recheck marker, any existing clone is ended, one stock is granted and
            // Deploy is called directly, with no player input.
            if (File.Exists(Path.Combine(Visual.Assets, "CLONE_MELEE_RECHECK")))
            {
                if (r.clone) r.clone.End(false);
                r.Slot.stock = 1;
                yield return new WaitForSeconds(0.2f);
                Check("FixtureDeploy", r.Deploy());
            }
            else
            {
                Plugin.instance.Log.LogInfo("CLONE02 WAIT_REAL_X");
                // Otherwise waits up to 180 seconds for a real deployment; a pass needs generation
                // 1 and the stock spent.
                var deadline = Time.time + 180f;
                while (!r.clone && Time.time < deadline) yield return null;
                Check("InputDeployment",
                    r.clone && r.generation == 1u && r.Slot.stock == 0);
            }
            // Without a clone there is nothing left to test, so the run stops here.
            if (!r.clone) { Application.Quit(); yield break; }
            var clone = r.clone;
            Vector3 foot = clone.transform.position;

            // Smoke-only mode records smoke around the clone and its dismissal, then passes only
            // if no active RelaySmoke still holds effect data.
            if (File.Exists(Path.Combine(Visual.Assets, "CLONE_SMOKE_ONLY")))
            {
                yield return ImprovementTest.Clip("Clone02SmokeGameplay", 1.2f,
                    () => b.corePosition);
                RelaySmoke.Emit(foot);
                yield return ImprovementTest.Clip("Clone02SmokeReview", 1.2f,
                    () => foot + Vector3.up, new Vector3(4f, 1f, -6f), showHud: false);
                clone.End(true);
                yield return ImprovementTest.Clip("Clone02Dismiss", 1.3f,
                    () => foot + Vector3.up, new Vector3(4f, 1f, -6f), showHud: false);
                Check("SmokeVisualCleanup", !r.clone &&
                    UnityEngine.Object.FindObjectsOfType<RelaySmoke>()
                        .Count(x => x.isActiveAndEnabled && x.GetComponent<EffectComponent>().effectData != null) == 0);
                Plugin.instance.Log.LogInfo("CLONE02_SMOKE_DONE");
                Application.Quit();
                yield break;
            }

            yield return ImprovementTest.Clip("Clone02SmokeHUD", 1.1f,
                () => b.corePosition);
            // The beetle's AI is disabled, and it gets 100000 health with no regen or armor, so it
            // cannot die and every hit shows as lost health.
            var enemyObj = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleMaster"),
                position = foot + Vector3.forward, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            foreach (var ai in enemyObj.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            var enemy = enemyObj.GetBody();
            enemy.baseMaxHealth = 100000f; enemy.baseRegen = 0f;
            enemy.levelArmor = enemy.baseArmor = 0f;
            enemy.RecalculateStats();
            enemy.healthComponent.health = enemy.maxHealth;
            enemy.gameObject.AddComponent<EnemyPin>();
            PreviewTest.SetFoot(enemy, foot + Vector3.forward * 1.1f);
            foreach (var x in enemy.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())
                x.gameObject.layer = 31;
            yield return new WaitForSeconds(2.6f);
            // Foot placement is applied again after the wait so the enemy sits 1.1 units ahead of
            // the clone before the baseline is read.
            PreviewTest.SetFoot(enemy, foot + Vector3.forward * 1.1f);
            float hp = enemy.healthComponent.health;
            yield return ImprovementTest.Clip("Clone02Melee", 2.4f,
                () => foot + Vector3.up, new Vector3(5f, 2f, -6f), showHud: false);
            Check("LocalMelee", enemy.healthComponent.health < hp,
                "loss=" + (hp - enemy.healthComponent.health));
            Check("Stationary", Vector3.Distance(foot, clone.transform.position) < 0.001f);
            // Waits for the next swing so the new health baseline starts just after a hit, not
            // partway through one.
            uint seen = clone.Swing;
            while (clone && clone.Swing == seen) yield return new WaitForFixedUpdate();
            hp = enemy.healthComponent.health;

            // Presses the secondary for 0.07 s with one stock; the clone should switch to phase 1,
            // no damage should follow within 0.28 s, and exactly one mirror should be added.
            int mirrors = RelayClone.Mirrored;
            Aim(b, d, enemy.corePosition);
            b.skillLocator.secondary.stock = 1;
            d.secondary = true;
            yield return new WaitForSeconds(0.07f);
            d.secondary = false;
            Check("DragonPreempts", clone.phase == 1);
            yield return new WaitForSeconds(0.28f);
            Check("PendingMeleeCancelled", Mathf.Abs(hp - enemy.healthComponent.health) < 0.05f);
            yield return ImprovementTest.Clip("Clone02DragonPriority", 2f,
                () => foot + Vector3.up, new Vector3(7f, 3f, -8f), showHud: false);
            Check("OneMirror", RelayClone.Mirrored == mirrors + 1);
            Check("ResumedMelee", clone.phase == 3 || clone.phase == 0);

            // At 8 units away, no health may be lost during a 0.6 s window that starts after 0.8 s
            // of settling.
            PreviewTest.SetFoot(enemy, foot + Vector3.forward * 8f);
            yield return new WaitForSeconds(0.8f);
            hp = enemy.healthComponent.health;
            yield return new WaitForSeconds(0.6f);
            Check("OutOfReach", Mathf.Abs(hp - enemy.healthComponent.health) < 0.05f);
            // A thin world-layer cube at 0.55 units forward sits between the clone and the enemy
            // at 1.25, so melee must not pass through it.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = foot + new Vector3(0f, 1f, .55f);
            wall.transform.localScale = new Vector3(3f, 3f, .2f);
            PreviewTest.SetFoot(enemy, foot + Vector3.forward * 1.25f);
            yield return new WaitForSeconds(.8f);
            hp = enemy.healthComponent.health;
            yield return new WaitForSeconds(.6f);
            Check("WallBlocksMelee", Mathf.Abs(hp - enemy.healthComponent.health) < 0.05f);
            UnityEngine.Object.Destroy(wall);

            // Redeploying while a clone exists must raise generation by exactly one, destroy the
            // old clone and leave a single RelayClone.
            r.Slot.stock = 1;
            Aim(b, d, home + new Vector3(-4f, -0.2f, 5f));
            yield return new WaitForSeconds(0.2f);
            uint generation = r.generation;
            bool replaced = r.Deploy();
            yield return new WaitForSeconds(0.15f);
            Check("ReplacementCleanup", replaced &&
                r.generation == generation + 1u && !clone &&
                UnityEngine.Object.FindObjectsOfType<RelayClone>().Length == 1);
            if (r.clone)
            {
                // Forces expiry 0.2 s from now; after 0.5 s no clone may remain.
                r.clone.expires = RoR2.Run.FixedTimeStamp.now.t + 0.2f;
                yield return new WaitForSeconds(0.5f);
            }
            Check("ExpiryCleanup", !r.clone && UnityEngine.Object.FindObjectsOfType<RelayClone>().Length == 0);
            // If no damage lands 1.1 s after cleanup, no queued melee outlived the clone.
            hp = enemy.healthComponent.health;
            yield return new WaitForSeconds(1.1f);
            Check("NoDelayedMelee", Mathf.Abs(hp - enemy.healthComponent.health) < 0.05f);
            Check("SmokeCleanup", UnityEngine.Object.FindObjectsOfType<RelaySmoke>()
                .Count(x => x.isActiveAndEnabled && x.GetComponent<EffectComponent>().effectData != null) == 0);
            Plugin.instance.Log.LogInfo("CLONE02_DONE");
            Application.Quit();
        }
    }
}
