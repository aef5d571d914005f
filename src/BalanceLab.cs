/*
 * Runs a scripted damage playtest as a coroutine. It spawns monsters, pins them in place and logs
 * how much damage tagged pulses deal to them. BalancePlaytest.Run drives the sequence: a
 * BalanceFixture freezes the run stopwatch and team levels, and each spawned target gets an
 * EnemyPin, while Observe is fed losses from elsewhere and keeps only those for the current
 * target. The static targetId and losses are shared by the two, so each trial sets targetId and
 * clears losses before its recording starts. After the species comparisons come a level-3 Wisp
 * check and a raised Wisp check, and then FinalPlaytest.Run takes over.
 */
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    // Test-only: neutralize time while facts are compared.
    public class BalanceFixture : MonoBehaviour
    {
        /// <summary>
        /// Level forced onto the player team every physics step; Run raises it to 3 for one check
        /// and then sets it back to 1.
        /// </summary>
        public uint playerLevel = 1;
        /// <summary>
        /// Runs each physics step, so the stopwatch and both team levels are reset before time or
        /// experience can change them; monsters are held at level 1 while this component exists.
        /// </summary>
        private void FixedUpdate()
        {
            if (Run.instance) Run.instance.SetRunStopwatch(0);
            TeamManager.instance.SetTeamLevel(TeamIndex.Player, playerLevel);
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1);
        }
    }
    /// <summary>
    /// Keeps a body at the position it had when the component was added, and sets up its model so
    /// animation and visibility do not vary with camera distance.
    /// </summary>
    public class EnemyPin : MonoBehaviour
    {
        /// <summary>
        /// Captured in Awake, which Unity runs during AddComponent, so it is the body's position at
        /// the moment the pin is attached.
        /// </summary>
        public Vector3 position;
        CharacterBody body;
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            position = transform.position;
            // Animators keep updating even when off-screen, so the target's pose does not depend
            // on whether the camera sees it.
            foreach (var animator in body.modelLocator.modelTransform.GetComponentsInChildren<Animator>())
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Identical-state comparisons must not wait for a late distance fade.
            foreach (var model in body.modelLocator.modelTransform.GetComponentsInChildren<CharacterModel>())
                typeof(CharacterModel).GetField("disableFade", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.SetValue(model, true);
        }
        /// <summary>
        /// A body with a character motor is teleported through its motor and stopped; anything else
        /// just has its transform reset.
        /// </summary>
        void FixedUpdate()
        {
            if (body && body.characterMotor)
            {
                body.characterMotor.Motor.SetPosition(position, true);
                body.characterMotor.velocity = Vector3.zero;
            }
            else transform.position = position;
        }
    }
    public static class BalancePlaytest
    {
        /// <summary>
        /// Damage losses for the current target only, cleared before each recording and summed in
        /// the result logs.
        /// </summary>
        static readonly List<float> losses = new List<float>();
        /// <summary>
        /// Instance ID of the health component whose losses are kept; Observe compares it against
        /// HealthComponent.GetInstanceID.
        /// </summary>
        static int targetId;
        public static void Observe(HealthComponent h, float loss, string label)
        {
            // Losses on other bodies, or with labels not starting with TAG_PULSE_, are dropped, so
            // pulsesHit counts only tagged pulses on the current target.
            if (h.GetInstanceID() == targetId && label.StartsWith("TAG_PULSE_")) losses.Add(loss);
        }
        /// <summary>
        /// Coroutine: every wait is a yield, so it has to be run by StartCoroutine or nested inside
        /// another coroutine.
        /// </summary>
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d,
            List<CharacterBody> oldTargets, Vector3 origin)
        {
            var fixture = b.gameObject.AddComponent<BalanceFixture>();
            // Earlier targets are moved 45 units along +x from origin, away from the spawn point
            // 14 units along +z used below.
            foreach (var old in oldTargets)
                PreviewTest.SetFoot(old, origin + Vector3.right * 45f);
            yield return new WaitForSeconds(0.2f);
            b.RecalculateStats();
            // Zeroing base crit after the recalculation takes effect at the next RecalculateStats,
            // which runs before every trial, so base crit chance is zero during each recording.
            b.baseCrit = 0;

            // Three species times two settings gives six trials, each on a freshly summoned
            // target.
            string[] species = { "Wisp", "Golem", "BeetleQueen" };
            foreach (var name in species)
                foreach (bool baseline in new[] { true, false })
                {
                    bool unchanged = baseline;
                    // Every trial uses the same spot. Wisp is lifted 4 units for the spawn and the
                    // placement, while the others get 0.2 for the spawn and 0.15 for the
                    // placement.
                    var pos = origin + new Vector3(0, 0, 14);
                    var summon = new MasterSummon {
                        masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name + "Master"),
                        position = pos + Vector3.up * (name == "Wisp" ? 4f : 0.2f), rotation = Quaternion.identity,
                        teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
                    var master = summon.Perform();
                    yield return new WaitForSeconds(0.3f);
                    var target = master.GetBody();
                    var root = target.modelLocator.modelTransform;
                    // AI is turned off so the target neither moves nor acts on its own during the
                    // recording.
                    foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
                    target.RecalculateStats();
                    target.gameObject.AddComponent<EnemyPin>();
                    PreviewTest.SetFoot(target, pos + Vector3.up * (name == "Wisp" ? 4f : 0.15f));
                    foreach (var renderer in target.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())
                        renderer.gameObject.layer = 31;
                    b.RecalculateStats();
                    // targetId must be set and losses cleared before the sequence starts, or
                    // Observe would mix pulses from the previous target into this trial.
                    targetId = target.healthComponent.GetInstanceID();
                    losses.Clear();
                    float startHp = target.healthComponent.health;
                    Kit.Log("BALANCE_BEGIN species=" + name + " baseline=" + unchanged
                        + " playerLevel=" + b.level + " enemyLevel=" + target.level
                        + " difficulty=" + RoR2.Run.instance.selectedDifficulty + " playerDamage=" + b.damage
                        + " enemyHP=" + startHp + " armor=" + target.armor
                        + " itemCount=" + b.inventory.itemAcquisitionOrder.Count + " target=" + targetId);
                    float oldDamage = KitTuning.TagDamage.Value;
                    // The baseline run uses the first TagDamage value and the other run uses the
                    // second; the prior value is saved here and restored once the recording
                    // finishes.
                    KitTuning.TagDamage.Value = unchanged ? 2.971429f : 4.4571433f;
                    var sequence = b.gameObject.AddComponent<TagSequence>();
                    sequence.Init(b, pos);
                    yield return PreviewTest.Record("Kit-Balance-" + name + (unchanged ? "-Before" : "-After"), 8.6f, b, v, false);
                    KitTuning.TagDamage.Value = oldDamage;
                    // The alive term checks target with Unity's destroyed-object test first, so a
                    // target that is already gone logs false instead of throwing.
                    Kit.Log("BALANCE_RESULT species=" + name + " baseline=" + unchanged + " pulsesHit=" + losses.Count
                        + " losses=" + string.Join(",", losses.Select(x => x.ToString("F4"))) + " total=" + losses.Sum()
                        + " alive=" + (target && target.healthComponent.alive));
                    // The model root is destroyed separately, before the body and master are
                    // removed through NetworkServer; each step is guarded because any of them may
                    // already be gone.
                    if (root) Object.Destroy(root.gameObject);
                    if (target) NetworkServer.Destroy(target.gameObject);
                    if (master) NetworkServer.Destroy(master.gameObject);
                    yield return new WaitForSeconds(0.4f);
                }
            // The new fixture level is applied at the next FixedUpdate, hence the 0.2 second wait
            // before stats are recalculated.
            fixture.playerLevel = 3;
            yield return new WaitForSeconds(0.2f);
            b.RecalculateStats();
            var wisp = new MasterSummon {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/WispMaster"),
                position = origin + new Vector3(0, 0, 14) + Vector3.up * 4, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
            // Unlike the species trials, this Wisp's stats are not recalculated after spawning,
            // and only the hit count and survival are logged.
            var wispMaster = wisp.Perform();
            yield return new WaitForSeconds(0.3f);
            var wispTarget = wispMaster.GetBody();
            foreach (var ai in wispMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            wispTarget.gameObject.AddComponent<EnemyPin>();
            PreviewTest.SetFoot(wispTarget, origin + new Vector3(0, 0, 14) + Vector3.up * 4);
            foreach (var renderer in wispTarget.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())
                renderer.gameObject.layer = 31;
            targetId = wispTarget.healthComponent.GetInstanceID();
            losses.Clear();
            Kit.Log("WISP_LEVEL3 playerLevel=" + b.level + " enemyLevel=" + wispTarget.level
                + " playerDamage=" + b.damage + " hp=" + wispTarget.healthComponent.health
                + " difficulty=" + RoR2.Run.instance.selectedDifficulty);
            var level3 = b.gameObject.AddComponent<TagSequence>();
            level3.Init(b, origin + new Vector3(0, 0, 14));
            yield return PreviewTest.Record("Kit-Wisp-Level3", 2.3f, b, v, false);
            Kit.Log("WISP_LEVEL3_RESULT hits=" + losses.Count + " alive="
                + (wispTarget && wispTarget.healthComponent.alive));
            // The level-3 sequence is cancelled before its target is destroyed.
            level3.Cancel();
            if (wispTarget) NetworkServer.Destroy(wispTarget.gameObject);
            if (wispMaster) NetworkServer.Destroy(wispMaster.gameObject);
            // The level goes back to 1, stats are recalculated, and then the fixture is removed,
            // so the vertical check runs without a pinned stopwatch or pinned team levels.
            fixture.playerLevel = 1;
            yield return new WaitForSeconds(0.3f);
            b.RecalculateStats();
            Object.Destroy(fixture);

            var vertical = new MasterSummon {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/WispMaster"),
                position = origin + new Vector3(0, 0, 14) + Vector3.up * 12, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
            var verticalMaster = vertical.Perform();
            yield return new WaitForSeconds(0.3f);
            var verticalTarget = verticalMaster.GetBody();
            foreach (var ai in verticalMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            // Max health of 10000 with no regen, then health filled to match, so the raised Wisp
            // outlasts the recording and healing cannot offset the loss total.
            verticalTarget.baseMaxHealth = 10000; verticalTarget.baseRegen = 0; verticalTarget.RecalculateStats();
            verticalTarget.healthComponent.health = 10000f;
            verticalTarget.gameObject.AddComponent<EnemyPin>();
            PreviewTest.SetFoot(verticalTarget, origin + new Vector3(0, 0, 14) + Vector3.up * 12);
            foreach (var renderer in verticalTarget.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())
                renderer.gameObject.layer = 31;
            targetId = verticalTarget.healthComponent.GetInstanceID();
            losses.Clear();
            // coreHeight is the target core's height above origin, logged beside the radius and
            // height tuning it is compared against.
            Kit.Log("VERTICAL_BEGIN coreHeight=" + (verticalTarget.corePosition.y - origin.y)
                + " radius=" + KitTuning.TagRadius.Value + " capsuleSegment=" + KitTuning.TagHeight.Value);
            var verticalSequence = b.gameObject.AddComponent<TagSequence>();
            verticalSequence.Init(b, origin + new Vector3(0, 0, 14));
            yield return PreviewTest.Record("Kit-Tandem-Vertical", 8.8f, b, v, false);
            Kit.Log("VERTICAL_RESULT pulsesHit=" + losses.Count + " damage=" + losses.Sum());
            NetworkServer.Destroy(verticalTarget.gameObject); NetworkServer.Destroy(verticalMaster.gameObject);
            // The 2 second wait lets lingering objects from the recordings above settle before
            // TagSequence components and live effect objects are counted.
            yield return new WaitForSeconds(2f);
            Kit.Log("FX_CLEANUP fields=" + b.GetComponents<TagSequence>().Length
                + " activeEffects=" + Object.FindObjectsOfType<TobiEffect>().Length
                + " waterFlights=" + Object.FindObjectsOfType<ReliableWaterFlight>().Length);

            // The nested yield runs the final playtest inside this coroutine, so Run finishes only
            // after it does.
            yield return FinalPlaytest.Run(b, v, d, origin);
        }
    }
}
