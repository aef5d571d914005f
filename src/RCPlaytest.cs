/*
 * Compares damage before and after a tuning change against two enemy species. For each species it
 * spawns one enemy with its AI off. On the before pass it scales melee damage by 1/1.5 and water
 * and kunai damage by 1/2. It then forces each of the three Taijutsu steps, fires the secondary
 * and the utility, and logs the enemy's health loss per attack. Tuning is restored in a finally
 * block per pass, and the fall playtest runs after both species.
 */
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Commando;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class RCPlaytest
    {
        public static System.Collections.IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            var fixture = b.gameObject.AddComponent<BalanceFixture>();
            b.baseCrit = 0f;
            b.RecalculateStats();
            var weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            // Logs the loaded tuning and skill setup once, before any value is scaled.
            Kit.Log("RC_LOADED primary=" + string.Join(",", MeleeTuning.Damage.Select(x => x.Value)) +
                " water=" + KitTuning.WaterDamage.Value + " kunai=" + KitTuning.KunaiDamage.Value +
                " tags=" + KitTuning.TagDamage.Value + " pulses=" + KitTuning.TagPulses.Value +
                " interval=" + KitTuning.TagInterval.Value + " proc=" + KitTuning.TagProc.Value + " stock=" + b.skillLocator.utility.maxStock +
                " passiveVisible=" + b.skillLocator.passiveSkill.enabled);
            foreach (string species in new[] { "Golem", "BeetleQueen" })
            {
                // The prefab path is built from the species name, so each entry needs a matching
                // Master prefab under that folder.
                var master = new MasterSummon
                {
                    masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + species + "Master"),
                    position = origin + Vector3.forward * 2f,
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();
                yield return new WaitForSeconds(0.5f);
                var enemy = master.GetBody();
                var model = enemy.modelLocator.modelTransform;
                foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
                enemy.gameObject.AddComponent<EnemyPin>();
                foreach (var state in enemy.GetComponents<EntityStateMachine>())
                    if (state.customName == "Body") state.SetNextStateToMain();
                foreach (var rr in model.GetComponentsInChildren<Renderer>()) rr.gameObject.layer = 31;
                yield return new WaitForSeconds(0.5f);
                foreach (bool before in new[] { true, false })
                {
                    // The snapshot is taken per pass, so the after pass reads the values already
                    // restored by the before pass's finally.
                    var saved = MeleeTuning.Damage.Select(x => x.Value).ToArray();
                    float water = KitTuning.WaterDamage.Value, kunai = KitTuning.KunaiDamage.Value;
                    try
                    {
                        if (before)
                        {
                            // The before pass divides each melee step by 1.5 and halves water and
                            // kunai, so a water value of 4 becomes 2.
                            for (int i = 0; i < 3; ++i) MeleeTuning.Damage[i].Value = saved[i] / 1.5f;
                            KitTuning.WaterDamage.Value = water / 2f;
                            KitTuning.KunaiDamage.Value = kunai / 2f;
                        }
                        Kit.Log("RC_COMBAT_BEGIN species=" + species + " before=" + before +
                            " playerLevel=" + b.level + " enemyLevel=" + enemy.level + " difficulty=" + RoR2.Run.instance.selectedDifficulty +
                            " baseDamage=" + b.damage + " hp=" + enemy.maxHealth + " armor=" + enemy.armor +
                            " items=" + b.inventory.itemAcquisitionOrder.Count);
                        for (int hit = 0; hit < 3; ++hit)
                        {
                            PreviewTest.SetFoot(b, origin);
                            // The Golem stands 1.65 units ahead, and any other species 2.6.
                            PreviewTest.SetFoot(enemy, origin + Vector3.forward * (species == "Golem" ? 1.65f : 2.6f));
                            b.characterMotor.velocity = Vector3.zero;
                            d.aim = Vector3.forward;
                            // Health is refilled before each attack and sampled after a 0.2 s
                            // settle, so each loss covers one attack only.
                            enemy.healthComponent.health = enemy.maxHealth;
                            yield return new WaitForSeconds(0.2f);
                            float hp = enemy.healthComponent.health;
                            // Sends the weapon machine straight into the given combo step, so each
                            // step is measured on its own without the probe's attack input.
                            weapon.SetNextState(new Taijutsu { step = hit });
                            yield return PreviewTest.Record("RC-" + species + "-" + (before ? "Before" : "After") + "-Hit" + (hit + 1), 1.3f, b, v, false);
                            Kit.Log("RC_DAMAGE species=" + species + " before=" + before + " attack=hit" + (hit + 1) + " loss=" + (hp - enemy.healthComponent.health));
                        }
                        foreach (bool isWater in new[] { true, false })
                        {
                            PreviewTest.SetFoot(b, origin);
                            // Ranged attacks are measured from 12 units, and aim is recomputed
                            // toward the enemy's core after it is placed.
                            PreviewTest.SetFoot(enemy, origin + Vector3.forward * 12f);
                            enemy.healthComponent.health = enemy.maxHealth;
                            yield return new WaitForSeconds(0.3f);
                            d.aim = (enemy.corePosition - b.corePosition).normalized;
                            float hp = enemy.healthComponent.health;
                            if (isWater)
                            {
                                b.skillLocator.secondary.RestockSteplike();
                                d.secondary = true;
                            }
                            else
                            {
                                while (b.skillLocator.utility.stock < 2) b.skillLocator.utility.RestockSteplike();
                                d.utilityStart = Time.time;
                                // A negative recastAt gives a single 0.1 s utility press with no
                                // recast window.
                                d.recastAt = -1f;
                            }
                            yield return PreviewTest.Record("Kit-RC-" + species + "-" + (before ? "Before" : "After") + (isWater ? "-Water" : "-Kunai"), 3.5f, b, v, false);
                            // Clears the probe inputs after each recording so they do not carry
                            // into the next attack.
                            d.secondary = false;
                            d.utilityStart = -1f;
                            d.utility = false;
                            Kit.Log("RC_DAMAGE species=" + species + " before=" + before + " attack=" + (isWater ? "water" : "kunaiBurst") +
                                " loss=" + (hp - enemy.healthComponent.health));
                            yield return new WaitForSeconds(0.3f);
                        }
                    }
                    finally
                    {
                        for (int i = 0; i < 3; ++i) MeleeTuning.Damage[i].Value = saved[i];
                        KitTuning.WaterDamage.Value = water;
                        KitTuning.KunaiDamage.Value = kunai;
                    }
                }
                Object.Destroy(model.gameObject);
                NetworkServer.Destroy(enemy.gameObject);
                NetworkServer.Destroy(master.gameObject);
                yield return new WaitForSeconds(0.4f);
            }
            Object.Destroy(fixture);
            PreviewTest.SetFoot(b, origin);
            d.aim = Vector3.forward;
            // Yielding the fall playtest runs it nested inside this coroutine, so RC_COMBAT_DONE
            // is logged only after it finishes.
            yield return RCFallPlaytest.Run(b, v, d, origin);
            Kit.Log("RC_COMBAT_DONE");
        }
    }
}
