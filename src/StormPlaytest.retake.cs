/*
 * Runs a scripted capture session as a coroutine that puts a character through movement, jumps,
 * melee combos and water casts. Each segment is recorded with PreviewTest.Record, measured values
 * are logged through Kit.Log, and the application quits at the end. Input comes from fields
 * written on the AnimationProbe, such as move, aim, attack and the jump and sprint timers. Reset
 * is called before each segment to clear those fields and put the body back at a point with zero
 * velocity. Run checks for a marker file in Visual.Assets and, if it is present, runs the shorter
 * Retake sequence instead; Retake in turn runs a movement-only pass when a second marker exists.
 */
namespace TobiramaSenju;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

public static class StormPlaytest {
    /// <summary>
    /// Shorter retake sequence covering movement, jumps, combos, air and wall water casts, and
    /// combos at two attack speeds against a summoned target. Both of its exits destroy the probe
    /// and quit the application.
    /// </summary>
    private static IEnumerator Retake(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin) {
        // When this second marker exists, only the movement clips are recorded, and the yield
        // break keeps the rest of the retake from running.
        if (File.Exists(Path.Combine(Visual.Assets, "MOVEMENT_RETAKE"))) {
            // Base speed is scaled by 1.5, so a base of 7 becomes 10.5. RecalculateStats is needed
            // for the derived move speed to pick it up, and the original is restored after the
            // loop.
            float speed = b.baseMoveSpeed; b.baseMoveSpeed = speed * 1.5f; b.RecalculateStats();
            // Reset does not clear sprintSequenceStart, so it is set back to -1 by hand after each
            // clip. Otherwise the sprint timer would carry into later segments.
            foreach (bool side in new[] { true, false }) { Reset(b, d, origin); d.move = Vector3.forward; d.sprintSequenceStart = Time.time;
                yield return PreviewTest.Record("Retake-BonusMovement-" + (side ? "Side" : "Gameplay"), 4.2f, b, v, side); d.sprintSequenceStart = -1f; }
            b.baseMoveSpeed = speed; b.RecalculateStats();
            foreach (string dir in new[] { "SlowWalk", "Left", "Right", "Backward" }) { Reset(b, d, origin);
                // SlowWalk feeds forward at 0.16 magnitude, giving a partial stick input instead
                // of a full one.
                d.move = dir == "SlowWalk" ? Vector3.forward * 0.16f : dir == "Left" ? Vector3.left : dir == "Right" ? Vector3.right : Vector3.back;
                yield return PreviewTest.Record("Retake-Direction-" + dir, 1.8f, b, v, true); }
            Kit.Log("STORM_MOVEMENT_RETAKE_DONE"); UnityEngine.Object.Destroy(d); Application.Quit(); yield break;
        }
        foreach (bool side in new[] { true, false }) { Reset(b, d, origin); d.move = Vector3.forward; d.sprintSequenceStart = Time.time;
            yield return PreviewTest.Record("Retake-Movement-" + (side ? "Side" : "Gameplay"), 4.2f, b, v, side); d.sprintSequenceStart = -1f; }
        // After Reset, a 0.3 s wait lets the body settle. Fall then teleports 12 units up, while
        // Jump and Flip set the jump count to 1 or 2 and start the jump timer. Only Flip requests
        // the extra jump at 0.55.
        foreach (string mode in new[] { "Jump", "Fall", "Flip" }) { Reset(b, d, origin); yield return new WaitForSeconds(.3f);
            if (mode == "Fall") PreviewTest.SetFoot(b, origin + Vector3.up * 12f);
            else { b.baseJumpCount = mode == "Flip" ? 2 : 1; b.RecalculateStats(); d.extraJump = mode == "Flip"; d.extraAt = .55f; d.jumpSequenceStart = Time.time; }
            yield return PreviewTest.Record("Retake-" + mode, 2.5f, b, v, true); }
        // Restores the single jump after Flip raised it to 2.
        Reset(b, d, origin); b.baseJumpCount = 1; b.RecalculateStats();
        // First throws if the body has no state machine named "Weapon", so the body must carry
        // one.
        EntityStateMachine weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
        // The air variant starts 7 units up. After each clip the attack input is dropped and 0.3 s
        // passes, so one combo does not run into the next.
        foreach (bool air in new[] { false, true }) { Reset(b, d, origin + (air ? Vector3.up * 7f : Vector3.zero)); yield return new WaitForSeconds(.15f); d.attack = true; d.stopAfter = 3;
            yield return PreviewTest.Record("Retake-Combo-" + (air ? "Air" : "Ground"), 1.8f, b, v, false); d.attack = false; yield return new WaitForSeconds(.3f); }
        // ForceUnground stops the motor from snapping back to the ground for 0.1 s, and the aim is
        // tilted slightly down. The 0.02 s wait that follows lets that take effect before the
        // cast.
        Reset(b, d, origin + Vector3.up * 5f); b.characterMotor.Motor.ForceUnground(.1f); d.aim = new Vector3(0f, -.2f, 1f).normalized;
        yield return new WaitForSeconds(.02f); weapon.SetNextState(new WaterDragonCast()); yield return PreviewTest.Record("Kit-Retake-AirWater", 2.6f, b, v, false);
        // A 10 x 4 x 0.4 slab 14 units ahead, used for the water-cast-into-wall clip and destroyed
        // right after it.
        Reset(b, d, origin); GameObject wall = Solid(origin + Vector3.forward * 14f + Vector3.up, new Vector3(10f, 4f, .4f));
        yield return new WaitForSeconds(.3f); weapon.SetNextState(new WaterDragonCast()); yield return PreviewTest.Record("Kit-Retake-WaterWall", 2.2f, b, v, false);
        UnityEngine.Object.Destroy(wall); yield return new WaitForSeconds(.3f);
        // A lemurian is summoned 0.9 units ahead on the monster team as a combo target.
        CharacterMaster m = new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"), position = origin + Vector3.forward * .9f, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
        // The 0.5 s wait gives the master time to produce its body. Health of 10000 with no regen
        // keeps the target alive through the combos.
        yield return new WaitForSeconds(.5f); CharacterBody enemy = m.GetBody(); enemy.baseMaxHealth = 10000f; enemy.baseRegen = 0f; enemy.RecalculateStats(); enemy.healthComponent.health = 10000f;
        // The enemy's renderers are moved to layer 31, the same layer Solid gives to its visible
        // copies.
        foreach (Renderer r in enemy.modelLocator.modelTransform.GetComponentsInChildren<Renderer>()) r.gameObject.layer = 31;
        // Crit is zeroed for the rest of the retake. The clip length 1.6 / speed + 0.3 gives 1.9 s
        // at speed 1 and 1.1 s at speed 2.
        b.baseCrit = 0f; foreach (float speed in new[] { 1f, 2f }) { Reset(b, d, origin); PreviewTest.SetFoot(enemy, origin + Vector3.forward * .9f); b.baseAttackSpeed = speed; b.RecalculateStats();
            yield return new WaitForSeconds(.15f); d.attack = true; d.stopAfter = 3;
            yield return PreviewTest.Record("Retake-Combo-Reaction-" + speed, 1.6f / speed + .3f, b, v, false); d.attack = false; yield return new WaitForSeconds(.3f); }
        Kit.Log("STORM_CAPTURE_RETAKE_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
    }

    /// <summary>
    /// Builds a block on the world layer that keeps its collider but has its renderer hidden. A
    /// clone with no collider on layer 31 provides the visible copy. The clone is made before the
    /// renderer is disabled, so the copy stays visible. It is parented with world position kept, so
    /// destroying the returned object also removes the copy.
    /// </summary>
    static GameObject Solid(Vector3 p, Vector3 size) { GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.layer = LayerIndex.world.intVal; o.transform.position = p; o.transform.localScale = size;
        GameObject collider = UnityEngine.Object.Instantiate(o); UnityEngine.Object.Destroy(collider.GetComponent<Collider>()); collider.layer = 31; collider.transform.SetParent(o.transform, true);
        o.GetComponent<Renderer>().enabled = false; return o; }
    /// <summary>
    /// Clears the probe's move, aim and button inputs and the jump timer, places the body with
    /// SetFoot, and zeroes its velocity. It leaves sprintSequenceStart, extraAt, stopAfter and all
    /// body stats untouched.
    /// </summary>
    private static void Reset(CharacterBody b, AnimationProbe d, Vector3 p) { d.move = Vector3.zero; d.jump = d.sprint = d.attack = d.secondary = false; d.jumpSequenceStart = -1f; d.extraJump = false;
        d.aim = Vector3.forward; PreviewTest.SetFoot(b, p); b.characterMotor.velocity = Vector3.zero; }

    /// <summary>
    /// Full capture sequence: baseline log, movement, directions, jumps, air water casts, ground
    /// and air combos, water casts against barriers, then one respawn per skin.
    /// </summary>
    public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin) {
        if (File.Exists(Path.Combine(Visual.Assets, "CAPTURE_RETAKE"))) { yield return Retake(b, v, d, origin); yield break; }
        // Crit is set to zero so the logged combo damage does not vary with random crits.
        b.baseCrit = 0f;
        b.RecalculateStats();
        Kit.Log("STORM_BASE difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " damage=" + b.damage + " inventory=" + b.inventory.itemAcquisitionOrder.Count + " speed=" + b.moveSpeed + " primary=" + string.Join(",", MeleeTuning.Damage.Select(x => x.Value)) + " water=" + KitTuning.WaterDamage.Value + " radius=" + KitTuning.WaterRadius.Value);
        float baselineSpeed = b.baseMoveSpeed;
        // Speed multipliers 1 and 1.5, each with a side and a gameplay view, give four clips, for
        // example "Storm-Movement-1.5-Side".
        foreach (float multiplier in new[] { 1f, 1.5f }) {
            b.baseMoveSpeed = baselineSpeed * multiplier; b.RecalculateStats();
            foreach (bool side in new[] { true, false }) {
                Reset(b, d, origin);
                yield return new WaitForSeconds(.25f);
                d.move = Vector3.forward; d.sprintSequenceStart = Time.time;
                yield return PreviewTest.Record("Storm-Movement-" + multiplier + (side ? "-Side" : "-Gameplay"), 4.1f, b, v, side);
                // Resetting after the clip drops the forward input and the sprint timer before the
                // next take.
                d.sprintSequenceStart = -1f; Reset(b, d, origin); yield return new WaitForSeconds(.25f);
            }
        }
        b.baseMoveSpeed = baselineSpeed; b.RecalculateStats();
        foreach (string dir in new[] { "Left", "Right", "Backward" }) {
            Reset(b, d, origin);
            d.move = dir == "Left" ? Vector3.left : dir == "Right" ? Vector3.right : Vector3.back;
            yield return PreviewTest.Record("Storm-Direction-" + dir, 1.6f, b, v, true);
        }
        Reset(b, d, origin); yield return new WaitForSeconds(.3f);
        d.jumpSequenceStart = Time.time; yield return PreviewTest.Record("Storm-Jump-Crest-Land", 2.2f, b, v, true);
        Reset(b, d, origin + Vector3.up * 14f); yield return PreviewTest.Record("Storm-Long-Fall-Land", 2.5f, b, v, true);
        // With two jumps allowed, the extra jump fires at 0.22 or 0.65 into the jump sequence, so
        // early and late double jumps are both recorded.
        foreach (float delay in new[] { .22f, .65f }) { Reset(b, d, origin); b.baseJumpCount = 2; b.RecalculateStats();
            yield return new WaitForSeconds(.4f);
            d.extraJump = true; d.extraAt = delay; d.jumpSequenceStart = Time.time;
            yield return PreviewTest.Record("Storm-ExtraJump-" + delay, 2.5f, b, v, true); }
        // Restores the single jump and resets the body before the weapon tests.
        b.baseJumpCount = 1; b.RecalculateStats(); Reset(b, d, origin); yield return new WaitForSeconds(.3f);

        EntityStateMachine weapon = System.Linq.Enumerable.First(b.GetComponents<EntityStateMachine>(), x => x.customName == "Weapon");
        string[] modes = new[] {
            "Ascent", "Descent", "Landing"
        };
        foreach (string mode in modes) {
            // Landing starts 1 unit up and the others 6. Ascent is launched upward at 10, and
            // Descent and Landing fall at 4.
            Reset(b, d, origin + Vector3.up * (mode == "Landing" ? 1 : 6));
            b.characterMotor.Motor.ForceUnground(.1f);
            b.characterMotor.velocity = Vector3.up * (mode == "Ascent" ? 10 : -4);
            yield return new WaitForSeconds(.03f);
            d.aim = new Vector3(0, -.35f, 1).normalized;
            // Detonated is a shared counter. The value is read before the cast and subtracted
            // after the clip, so the log reports detonations during this segment only.
            int airWater = ReliableWaterFlight.Detonated;
            weapon.SetNextState(new WaterDragonCast());
            yield return PreviewTest.Record("Kit-Storm-AirWater-" + mode, 2.2f, b, v, false);
            Kit.Log("STORM_AIR_WATER " + mode + " detonations=" + (ReliableWaterFlight.Detonated - airWater));
            yield return new WaitForSeconds(.2f);
        }
        Reset(b, d, origin); yield return new WaitForSeconds(.3f);
        CharacterMaster m = new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
            position = origin + Vector3.forward * .9f, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
        yield return new WaitForSeconds(.6f);
        CharacterBody enemy = m.GetBody(); enemy.baseMaxHealth = 10000f; enemy.baseRegen = 0f; enemy.RecalculateStats(); enemy.healthComponent.health = 10000f;
        foreach (Renderer r in enemy.modelLocator.modelTransform.GetComponentsInChildren<Renderer>()) r.gameObject.layer = 31;
        // Four ground combos: reactions false or true, each at attack speed 1 and 2. Controlled
        // runs disable the AI, pin the enemy and turn off stun. Reaction runs undo all three.
        foreach (bool reactions in new[] { false, true }) {
            foreach (float speed in new[] { 1f, 2f }) {
                Reset(b, d, origin); b.baseAttackSpeed = speed; b.RecalculateStats();
                foreach (BaseAI ai in m.GetComponents<BaseAI>()) ai.enabled = reactions;
                EnemyPin pin = enemy.GetComponent<EnemyPin>();
                // The pin is added only when absent, so repeated controlled runs never stack a
                // second one.
                if (!reactions && !pin) pin = enemy.gameObject.AddComponent<EnemyPin>();
                if (reactions && pin) UnityEngine.Object.Destroy(pin);
                SetStateOnHurt hurt = enemy.GetComponent<SetStateOnHurt>();
                if (hurt) { hurt.canBeHitStunned = reactions; hurt.canBeStunned = reactions; }
                // The enemy is placed again each time because reaction runs may have moved it.
                PreviewTest.SetFoot(enemy, origin + Vector3.forward * .9f); enemy.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(.3f);
                float before = enemy.healthComponent.health;
                d.attack = true; d.stopAfter = 3;
                // The clip length 1.6 / speed + 0.2 gives 1.8 s at speed 1 and 1.0 s at speed 2.
                yield return PreviewTest.Record("Storm-Combo-" + (reactions ? "Reaction" : "Controlled") + "-" + speed, 1.6f / speed + .2f, b, v, false);
                d.attack = false;
                // Damage is the drop in enemy health over the clip, and regen was set to zero
                // earlier.
                Kit.Log("STORM_COMBO reactions=" + reactions + " attackSpeed=" + speed + " damage=" + (before - enemy.healthComponent.health));
                yield return new WaitForSeconds(.3f);
            }
        }

        foreach (BaseAI ai in m.GetComponents<BaseAI>()) ai.enabled = false;
        if (!enemy.GetComponent<EnemyPin>()) enemy.gameObject.AddComponent<EnemyPin>();
        foreach (float speed in new[] { 1f, 2f }) {
            Reset(b, d, origin + Vector3.up * 7);
            b.baseAttackSpeed = speed; b.RecalculateStats();
            b.characterMotor.Motor.ForceUnground(.1f); b.characterMotor.velocity = Vector3.zero;
            // A fresh StormAirTarget is added for each speed with the player as owner, and it is
            // destroyed after the clip.
            StormAirTarget floater = enemy.gameObject.AddComponent<StormAirTarget>(); floater.owner = b;
            yield return new WaitForSeconds(.05f);
            float before = enemy.healthComponent.health;
            d.attack = true; d.stopAfter = 3;
            yield return PreviewTest.Record("Storm-AirCombo-Controlled-" + speed, 1.6f / speed + .2f, b, v, true);
            d.attack = false; UnityEngine.Object.Destroy(floater);
            Kit.Log("STORM_AIR_COMBO speed=" + speed + " damage=" + (before - enemy.healthComponent.health));
            yield return new WaitForSeconds(.3f);
        }
        b.baseAttackSpeed = 1f; b.RecalculateStats();

        Reset(b, d, origin);
        // PointBlank puts the enemy 0.2 ahead with no geometry. Wall adds an 8 x 4 x 0.4 slab 5
        // ahead. Uneven uses a flatter 8 x 0.7 x 4 block tilted -22 degrees, plus a small ramp,
        // and aims lower.
        foreach (string barrier in new[] { "PointBlank", "Wall", "Uneven" }) {
            Reset(b, d, origin);
            PreviewTest.SetFoot(enemy, origin + Vector3.forward * (barrier == "PointBlank" ? .2f : 3f));
            yield return new WaitForSeconds(.3f);
            GameObject wall = null, ramp = null;
            if (barrier != "PointBlank") wall = Solid(origin + Vector3.forward * 5 + Vector3.up, barrier == "Wall" ? new Vector3(8, 4, .4f) : new Vector3(8, .7f, 4));
            // wall is never null here because Uneven is not PointBlank.
            if (barrier == "Uneven") { wall.transform.eulerAngles = new Vector3(-22, 0, 0); ramp = Solid(origin + new Vector3(.25f, .45f, 3.5f), new Vector3(1.2f, 1.5f, 1.5f)); d.aim = new Vector3(0, -.15f, 1).normalized; }
            // Both counters are read before the cast so the log reports the spawns and detonations
            // of this cast alone.
            int detonated = ReliableWaterFlight.Detonated, spawned = ReliableWaterFlight.Spawned;
            float before = enemy.healthComponent.health;
            weapon.SetNextState(new WaterDragonCast());
            yield return PreviewTest.Record("Kit-Storm-Water-" + barrier, 2.2f, b, v, false);
            Kit.Log("STORM_WATER " + barrier + " spawned=" + (ReliableWaterFlight.Spawned - spawned) + " detonated=" + (ReliableWaterFlight.Detonated - detonated) + " damage=" + (before - enemy.healthComponent.health));
            // wall and ramp stay null for variants that did not build them, and Unity's bool check
            // skips those.
            if (wall) UnityEngine.Object.Destroy(wall);
            if (ramp) UnityEngine.Object.Destroy(ramp);
            yield return new WaitForSeconds(.3f);
        }
        NetworkServer.Destroy(enemy.gameObject); NetworkServer.Destroy(m.gameObject);

        // The master and body index are captured once because b is replaced by each respawn.
        CharacterMaster originalMaster = b.master;
        BodyIndex originalBodyIndex = b.bodyIndex;
        foreach (uint skin in new[] { 0u, 1u }) {
            // The probe on the old body is destroyed before that body is killed, and a new one is
            // added after respawn.
            UnityEngine.Object.Destroy(d);
            // The current loadout is copied, the skin index is changed for this body, and the copy
            // is applied on the server so the next respawn uses it.
            Loadout x = new Loadout(); originalMaster.loadout.Copy(x); x.bodyLoadoutManager.SetSkinIndex(originalBodyIndex, skin); originalMaster.SetLoadoutServer(x);
            b.healthComponent.Suicide();
            yield return new WaitForSeconds(.3f);
            // Respawn is called through reflection at the origin. The returned body replaces b,
            // and the visual, probe and weapon machine are fetched again from it.
            b = (CharacterBody)typeof(CharacterMaster).GetMethod("Respawn", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })
                .Invoke(originalMaster, new object[] { origin, Quaternion.identity, true });
            yield return new WaitForSeconds(1.5f);
            v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            d = b.gameObject.AddComponent<AnimationProbe>(); d.body = b;
            Reset(b, d, origin); d.aim = new Vector3(0, -.25f, 1).normalized;
            weapon = System.Linq.Enumerable.First(b.GetComponents<EntityStateMachine>(), x => x.customName == "Weapon");
            // Logs the requested skin against the one the new body reports.
            Kit.Log("STORM_SKIN expected=" + skin + " actual=" + b.skinIndex);
            weapon.SetNextState(new WaterDragonCast());
            yield return PreviewTest.Record("Kit-Storm-Voice-" + skin, 4.3f, b, v, false);
        }
        Reset(b, d, origin); yield return new WaitForSeconds(2f);
        // After a 2 s wait, counts the ReliableWaterFlight and WaterFlow objects still in the
        // scene.
        Kit.Log("STORM_DONE solo_host_only projectiles=" + UnityEngine.Object.FindObjectsOfType<ReliableWaterFlight>().Length + " ghosts=" + UnityEngine.Object.FindObjectsOfType<WaterFlow>().Length);
        UnityEngine.Object.Destroy(d); Application.Quit();
    }
}
