/*
 * Runs the main relay scenario as a coroutine, gated by a RELAY_ONLY marker file, logging
 * RELAY_TEST PASS/FAIL lines and quitting when finished. It spawns AI-disabled, high-health
 * targets, deploys a clone through the extra slot, then fires the secondary skill and compares
 * health loss, projectile counts and RelayClone's static counters against baselines taken just
 * before each cast. Timed checks measure run fixed time from deployTime, which is derived from the
 * clone's expiry minus the configured lifetime. Cases build on each other: the first clone serves
 * the crossfire, movement and repeated-cast cases, and later cases replace, cancel, expire and
 * finally kill it.
 */
using EntityStates;
using RoR2;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TobiramaSenju
{
    public static class RelayTest
    {
        /// <summary>
        /// Checked on every read, so creating or deleting the file changes the result without a
        /// restart.
        /// </summary>
        public static bool Enabled =>
            File.Exists(Path.Combine(Visual.Assets, "RELAY_ONLY"));
        private static void Check(string n, bool ok, string s = "") =>
            Plugin.instance.Log.LogInfo("RELAY_TEST " + n + " " + (ok ? "PASS" : "FAIL") + " " + s);
        /// <summary>
        /// A 0.08 s press on the extra input followed by 0.35 s for the deployment to settle.
        /// </summary>
        private static IEnumerator Tap(AnimationProbe d)
        {
            d.extra = true; yield return new WaitForSeconds(.08f); d.extra = false;
            yield return new WaitForSeconds(.35f);
        }
        private static void Aim(CharacterBody b, AnimationProbe d, Vector3 p)
        {
            d.aim = (p - b.inputBank.aimOrigin).normalized;
            b.inputBank.aimDirection = d.aim;
        }
        private static CharacterBody Target(string name, Vector3 pos)
        {
            // The summon ignores the team limit so the targets always appear; AI is disabled and
            // the health is huge with no regen or armor, so the health lost equals the raw damage
            // dealt.
            var master = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name),
                position = pos, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            var b = master.GetBody();
            b.baseMaxHealth = 100000f;
            b.baseRegen = b.levelRegen = 0f;
            b.baseArmor = b.levelArmor = 0f;
            b.RecalculateStats();
            b.healthComponent.health = b.maxHealth;
            b.gameObject.AddComponent<EnemyPin>();
            PreviewTest.SetFoot(b, pos);
            Physics.SyncTransforms();
            return b;
        }
        private static IEnumerator Cast(CharacterBody b, AnimationProbe d)
        {
            d.secondary = true;
            yield return new WaitForSeconds(.08f);
            d.secondary = false;
        }
        /// <summary>
        /// Same clock as RelayClone.expires, so differences against deployTime are run seconds.
        /// </summary>
        private static float RunTime() => RoR2.Run.FixedTimeStamp.now.t;
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            var owner = b.GetComponent<RelayOwner>();
            var slot = owner.Slot;
            var cast = b.skillLocator.secondary;
            b.baseCrit = 0f; b.RecalculateStats();
            Check("Slot", slot.skillDef == WaterRelay.skill && slot.maxStock == 1,
                "cooldown=" + slot.finalRechargeInterval + " defaultBinding=" + ExtraSkillSlots.RewiredAction.FirstExtraSkill.DefaultKeyboardKey);
            var weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");

            // Straight-up aim is an invalid placement, and the baseline stock is read only after
            // it takes effect.
            d.aim = Vector3.up;
            yield return new WaitForSeconds(.1f);
            int before = slot.stock;
            yield return Tap(d);
            Check("InvalidNoCost", slot.stock == before && !owner.clone,
                "stock=" + slot.stock + " recharge=" + slot.rechargeStopwatch);

            Aim(b, d, origin + new Vector3(6, 0, 4));
            yield return new WaitForSeconds(.1f);
            Check("PlacementProbe", WaterRelay.Placement(b, out var foot, out var why), why + " foot=" + foot);
            yield return Tap(d);
            Check("Deployment", owner.clone && slot.stock == 0, "stock=" + slot.stock);
            if (!owner.clone) { Plugin.instance.Log.LogError("RELAY_ABORT no clone"); Application.Quit(); yield break; }
            RelayClone clone = owner.clone;
            // Recovers the deploy moment from the clone's expiry, so all later timing is relative
            // to actual deployment.
            float deployTime = clone.expires - WaterRelay.Life.Value;
            // Stored to prove the clone stays fixed while the player moves with the utility skill.
            Vector3 fixedPosition = clone.transform.position;
            yield return ImprovementTest.Clip("RelayDeployment", .6f, () => b.corePosition + new Vector3(3, 0, 2),
                new Vector3(10, 5, -9));

            var target = Target("GolemMaster", origin + new Vector3(0, 0, 18));
            yield return new WaitForSeconds(.4f);
            foreach (var ai in target.GetComponents<EntityStateMachine>()) ai.SetNextStateToMain();
            Aim(b, d, target.corePosition);
            float hp = target.healthComponent.health;
            // Static counters are cumulative, so every check compares deltas from a baseline.
            int spawned = ReliableWaterFlight.Spawned, mirrored = RelayClone.Mirrored;
            yield return Cast(b, d);
            yield return ImprovementTest.Clip("RelayCrossfire", 2.1f, () => origin + Vector3.forward * 10f + Vector3.up,
                new Vector3(17, 7, -14));
            float paired = hp - target.healthComponent.health;
            // Expected loss is one full hit plus one at 0.7: for example, if b.damage ×
            // WaterDamage is 100, the loss must be 170 within 1.
            Check("PairedDamage", Mathf.Abs(paired - b.damage * KitTuning.WaterDamage.Value * 1.7f) < 1f,
                "loss=" + paired + " expected=" + (b.damage * KitTuning.WaterDamage.Value * 1.7f));
            Check("ExactlyTwo", ReliableWaterFlight.Spawned - spawned == 2 && RelayClone.Mirrored - mirrored == 1,
                "spawn=" + (ReliableWaterFlight.Spawned - spawned));
            // The target point must be shared, while the mirrored shot's origin must be more than
            // 4 units from the player, showing it fired from the clone.
            Check("SharedTarget", Vector3.Distance(RelayClone.LastTarget, target.corePosition) < 4f &&
                Vector3.Distance(RelayClone.LastOrigin, b.corePosition) > 4f,
                "cloneOrigin=" + RelayClone.LastOrigin + " point=" + RelayClone.LastTarget);

            Aim(b, d, origin + new Vector3(-10, 0, 11));
            d.utility = true; yield return new WaitForSeconds(.08f); d.utility = false;
            yield return new WaitForSeconds(.9f);
            Check("RaijinFixedClone", Vector3.Distance(b.footPosition, origin) > 3f &&
                owner.clone && Vector3.Distance(owner.clone.transform.position, fixedPosition) < .01f,
                "player=" + b.footPosition);

            while (cast.stock == 0 && RunTime() - deployTime < 12f) yield return new WaitForSeconds(.1f);
            Aim(b, d, target.corePosition);
            mirrored = RelayClone.Mirrored;
            yield return Cast(b, d);
            yield return ImprovementTest.Clip("RelaySecondNaturalCast", 2f,
                () => origin + Vector3.forward * 10f + Vector3.up, new Vector3(17, 7, -14));
            Check("SecondNaturalCast", RelayClone.Mirrored == mirrored + 1 && owner.clone == clone,
                "age=" + (RunTime() - deployTime) + " waterCooldown=" + cast.finalRechargeInterval);
            // Forcing full stock skips the recharge, testing that a reset cast still mirrors
            // through the same clone.
            cast.stock = cast.maxStock;
            mirrored = RelayClone.Mirrored;
            yield return Cast(b, d);
            yield return new WaitForSeconds(1.3f);
            Check("ResetThirdCast", RelayClone.Mirrored == mirrored + 1 && owner.clone == clone, "");
            // Polls until the clone expires, capped at 15 s; expiry is expected about 14 s after
            // deployment, within 0.8 s.
            while (owner.clone && RelayTest.RunTime() - deployTime < 15f)
                yield return new WaitForSeconds(.1f);
            Check("Lifetime", !owner.clone && Mathf.Abs(RelayTest.RunTime() - deployTime - 14f) < .8f,
                "elapsed=" + (RunTime() - deployTime));
            // The slot is expected to be empty while its recharge stopwatch has already run past
            // 13 s, so recharge counts during the clone's life.
            Check("DeploymentRecharge", slot.stock == 0 && slot.rechargeStopwatch > 13f,
                "recharge=" + slot.rechargeStopwatch);
            while (slot.stock == 0 && RelayTest.RunTime() - deployTime < 19f)
                yield return new WaitForSeconds(.1f);
            Check("Recharge18", slot.stock == 1 && Mathf.Abs(RelayTest.RunTime() - deployTime - 18f) < .8f,
                "elapsed=" + (RunTime() - deployTime));

            // Replacement admission check must occur before the old clone is cancelled
            PreviewTest.SetFoot(b, origin);
            // Deploys a fresh clone, then refills stock and taps with an invalid aim; the old
            // clone and the stock must both survive the rejected replacement.
            Aim(b, d, origin + new Vector3(6, 0, 4));
            yield return Tap(d);
            clone = owner.clone;
            slot.stock = 1;
            d.aim = Vector3.up;
            yield return Tap(d);
            Check("InvalidReplacementPreserves", owner.clone == clone && slot.stock == 1, "");
            Aim(b, d, origin + new Vector3(-6, 0, 4));
            yield return Tap(d);
            yield return new WaitForSeconds(.1f);
            // A valid replacement must leave exactly one RelayClone in the scene.
            Check("ReplacementOne", owner.clone && owner.clone != clone &&
                Object.FindObjectsOfType<RelayClone>().Length == 1, "");
            cast.stock = 1;
            Aim(b, d, target.corePosition);
            mirrored = RelayClone.Mirrored;
            yield return Cast(b, d);
            yield return new WaitForSeconds(.15f);
            // Resetting the weapon state machine 0.15 s into the cast cancels the windup; no
            // mirror may be counted.
            weapon.SetNextStateToMain();
            yield return new WaitForSeconds(.7f);
            Check("CancelledWindup", RelayClone.Mirrored == mirrored, "");
            cast.stock = 1;
            yield return Cast(b, d);
            yield return new WaitForSeconds(.15f);
            // Forcing expiry mid-cast must remove the clone without producing a mirrored shot.
            if (owner.clone) owner.clone.expires = RelayTest.RunTime();
            yield return new WaitForSeconds(1.1f);
            Check("ExpiryDuringCast", !owner.clone && RelayClone.Mirrored == mirrored, "");

            var shelf = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shelf.layer = LayerIndex.world.intVal;
            shelf.transform.position = origin + new Vector3(7, 3, 5);
            shelf.transform.localScale = new Vector3(5, 1, 5);
            Physics.SyncTransforms();
            PreviewTest.SetFoot(b, origin + Vector3.up * 7);
            // The shelf's top face is at 3.5 above origin, so aiming 0.51 above its centre lands
            // just over the surface; the clone must end up higher than 3 units.
            slot.stock = 1; Aim(b, d, shelf.transform.position + Vector3.up * .51f);
            yield return Tap(d);
            Check("ElevatedPlacement", owner.clone &&
                owner.clone.transform.position.y > origin.y + 3f, "");
            // An airborne target 9 up and 19 ahead checks that mirroring works toward a flying
            // enemy and actually damages it.
            var wisp = Target("WispMaster", origin + new Vector3(0, 9, 19));
            yield return new WaitForSeconds(.3f);
            foreach (var ai in wisp.GetComponents<EntityStateMachine>()) ai.SetNextStateToMain();
            cast.stock = 1; Aim(b, d, wisp.corePosition);
            mirrored = RelayClone.Mirrored;
            yield return Cast(b, d);
            yield return ImprovementTest.Clip("RelayElevatedWisp", 2f,
                () => origin + new Vector3(3, 6, 10), new Vector3(18, 9, -15));
            Check("AirborneMirror", RelayClone.Mirrored == mirrored + 1 &&
                wisp.healthComponent.health < wisp.maxHealth, "");

            // Obstructed return detonates rather than following through the wall
            if (owner.clone)
            {
                var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.layer = LayerIndex.world.intVal;
                // The wall sits halfway between a point 1.2 above the clone and the golem,
                // blocking the line between them.
                wall.transform.position = (owner.clone.transform.position + Vector3.up * 1.2f +
                    target.corePosition) * .5f;
                wall.transform.localScale = new Vector3(9, 12, .5f);
                Physics.SyncTransforms();
                cast.stock = 1; Aim(b, d, target.corePosition);
                int detonations = ReliableWaterFlight.Detonated;
                yield return Cast(b, d);
                yield return new WaitForSeconds(1.5f);
                Check("ObstructedPathDetonates", ReliableWaterFlight.Detonated > detonations, "");
                Object.Destroy(wall);
            }

            // A clean clone is redeployed so the death case starts from a known state; suicide
            // must remove every RelayClone within 0.4 s.
            if (owner.clone) owner.clone.End(true);
            PreviewTest.SetFoot(b, origin);
            slot.stock = 1; Aim(b, d, origin + new Vector3(-6, 0, 4));
            yield return Tap(d);
            bool existedForDeath = owner.clone;
            b.healthComponent.Suicide();
            yield return new WaitForSeconds(.4f);
            Check("DeathCleanup", existedForDeath && !owner.clone &&
                Object.FindObjectsOfType<RelayClone>().Length == 0, "");
            Plugin.instance.Log.LogInfo("RELAY_DONE");
            Application.Quit();
        }
    }
}
