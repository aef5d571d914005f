/*
 * Drives a scripted showcase of the character as a Unity coroutine. It first records clips of five
 * walk directions, then sprinting from three camera profiles with and without Hoof items. It then
 * grants items and the Fruit equipment and logs their effects, records two utility casts, and
 * respawns through the master. Finally it kills the respawned body and logs what is left in the
 * scene. Movement, sprint and aim are set as fields on the AnimationProbe `d` around each
 * `PreviewTest.Record`, so every clip runs with the probe in a known state and is reset
 * afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace TobiramaSenju {
    public static class PresentationPlaytest {
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, List<CharacterBody> targets, Vector3 origin) {
            string[] tags = { "Walk", "Jog", "Back", "Left", "Right" };
            for (int i = 0; i < tags.Length; i++) {
                string tag = tags[i];
                // Each clip starts from the same spot, 20 units along -x from origin, so the clips
                // can be compared.
                PreviewTest.SetFoot(b, origin - Vector3.right * 20f);
                // Picks the input per tag: Walk is forward × 0.16, Jog is full forward, and Back,
                // Left and Right are 0.6 in their direction. Any other tag would fall through to
                // Right.
                d.move = tag == "Walk" ? Vector3.forward * 0.16f : tag == "Jog" ? Vector3.forward : tag == "Back" ? Vector3.back * 0.6f : tag == "Left" ? Vector3.left * 0.6f : Vector3.right * 0.6f;
                yield return PreviewTest.Record("Hands-" + tag, 2.2f, b, v, true);
                d.move = Vector3.zero;
                yield return new WaitForSeconds(0.25f);
            }

            // The first pass (false) records base sprint speed and the second (true) adds two Hoof
            // stacks.
            var itemStates = new[] { false, true };
            for (int a = 0; a < itemStates.Length; a++) {
                bool hooves = itemStates[a];
                // RecalculateStats is called right after GiveItem so moveSpeed reflects the stacks
                // before recording.
                if (hooves) { b.inventory.GiveItem(RoR2Content.Items.Hoof, 2); b.RecalculateStats(); }
                string[] profiles = { "Side", "Front", "Rear" };
                for (int s = 0; s < profiles.Length; s++) {
                    string profile = profiles[s];
                    PreviewTest.SetFoot(b, origin - Vector3.right * 20f - Vector3.forward * 20f);
                    d.move = Vector3.forward;
                    d.sprint = true;
                    // Only the "Side" profile passes true as the last Record argument.
                    yield return PreviewTest.Record("Sprint-" + (hooves ? "Bonus-" : "Base-") + profile, 2.5f, b, v, profile == "Side");
                    d.sprint = false;
                    d.move = Vector3.zero;
                    yield return new WaitForSeconds(0.2f);
                }
                // Removing the same two stacks restores base stats, so the item section below
                // starts from none.
                if (hooves) { b.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex, 2); b.RecalculateStats(); }
            }

            PreviewTest.SetFoot(b, origin);
            b.inventory.GiveItem(RoR2Content.Items.Syringe, 2);
            b.inventory.GiveItem(RoR2Content.Items.Hoof, 2);
            b.inventory.SetEquipmentIndex(RoR2Content.Equipment.Fruit.equipmentIndex);
            b.RecalculateStats();
            yield return new WaitForSeconds(0.5f);
            var itemModel = b.modelLocator.modelTransform.GetComponent<CharacterModel>();
            Kit.Log("ITEM_TEST items=" + b.inventory.itemAcquisitionOrder.Count + " moveSpeed=" + b.moveSpeed + " attackSpeed=" + b.attackSpeed + " displays=" + itemModel.GetComponentsInChildren<ItemDisplay>(true).Length + " rulesNull=" + (itemModel.itemDisplayRuleSet == null) + " equipment=" + b.inventory.GetEquipmentIndex());
            // Dropping to half health leaves room to heal, so the "healed" value logged after the
            // Fruit action shows its effect.
            b.healthComponent.health = b.maxHealth * 0.5f;
            float healthBefore = b.healthComponent.health;
            bool equipmentUsed = b.equipmentSlot.PerformEquipmentAction(RoR2Content.Equipment.Fruit);
            yield return new WaitForSeconds(0.3f);
            Kit.Log("ITEM_EQUIPMENT used=" + equipmentUsed + " healed=" + (b.healthComponent.health - healthBefore));
            yield return PreviewTest.Record("Items-Working-No-Displays", 1.5f, b, v, false);

            while (b.skillLocator.utility.stock < 2) b.skillLocator.utility.RestockSteplike();
            d.aim = new Vector3(0f, 0.2f, 1f).normalized;
            d.utilityStart = Time.time;
            d.recastAt = 0.25f;
            yield return PreviewTest.Record("Raijin-No-Text-First", 1.3f, b, v, false);
            // Clears utilityStart and utility between casts so the second clip starts from an idle
            // probe.
            d.utilityStart = -1f; d.utility = false;
            yield return new WaitForSeconds(0.2f);
            d.utilityStart = Time.time;
            d.recastAt = 0.25f;
            yield return PreviewTest.Record("Raijin-No-Text-Second", 1.3f, b, v, false);
            d.utilityStart = -1f; d.utility = false;
            ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets, "Raijin-No-Tutorial-HUD.png"));
            Kit.Log("PRESENTATION_DONE stock=" + b.skillLocator.utility.stock + " displays=" + itemModel.GetComponentsInChildren<ItemDisplay>(true).Length);

            // Respawn the same loadout and refresh its Visual.
            CharacterMaster master = b.master;
            // The old probe belongs to the body being replaced, so it is removed before Respawn.
            Object.Destroy(d);
            // Calls the Respawn overload taking position, rotation and a bool through reflection.
            // The result is cast to the new CharacterBody.
            CharacterBody respawned = (CharacterBody)typeof(CharacterMaster)
                .GetMethod("Respawn", new System.Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })
                .Invoke(master, new object[] { origin, Quaternion.identity, true });
            // Waits before querying the new body's model for its Visual and CharacterModel.
            yield return new WaitForSeconds(3f);
            Visual respawnedVisual = respawned.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            AnimationProbe respawnedProbe = respawned.gameObject.AddComponent<AnimationProbe>();
            respawnedProbe.body = respawned;
            respawnedProbe.aim = new Vector3(0f, 0.2f, 1f).normalized;
            respawnedProbe.utilityStart = Time.time; respawnedProbe.recastAt = 0.25f;
            yield return PreviewTest.Record("Raijin-Respawn-No-Text", 1.4f, respawned, respawnedVisual, false);
            respawnedProbe.utilityStart = -1f; respawnedProbe.utility = false;
            var respawnedModel = respawned.modelLocator.modelTransform.GetComponent<CharacterModel>();
            // Logs the same fields as ITEM_TEST, plus utility stock, so the two lines can be
            // compared after respawn.
            Kit.Log("ITEM_RESPAWN items=" + respawned.inventory.itemAcquisitionOrder.Count + " attackSpeed=" + respawned.attackSpeed + " moveSpeed=" + respawned.moveSpeed + " displays=" + respawnedModel.GetComponentsInChildren<ItemDisplay>(true).Length + " rulesNull=" + (respawnedModel.itemDisplayRuleSet == null) + " stock=" + respawned.skillLocator.utility.stock);
            respawnedProbe.utilityStart = -1f; respawnedProbe.utility = false;
            yield return new WaitForSeconds(0.2f);

            // Death-cleanup check from the respawned loadout.
            Kit.Fire(respawned, Kit.water, respawned.corePosition, Vector3.up, 9f);
            var sentTag = respawned.gameObject.AddComponent<TagSequence>();
            sentTag.Init(respawned, respawned.footPosition + Vector3.forward * 14f);
            yield return new WaitForSeconds(0.1f);
            // Snapshots the static detonation count so the log reports only bursts that happen
            // after the suicide.
            int burstsBeforeDeath = ReliableWaterFlight.Detonated;
            respawned.healthComponent.Suicide(null, null);
            yield return new WaitForSeconds(0.6f);
            // Counts surviving ReliableWaterFlight and TagSequence objects and active fields 0.6 s
            // after death.
            Kit.Log("DEATH_CLEANUP water=" + Object.FindObjectsOfType<ReliableWaterFlight>().Length + " tags=" + Object.FindObjectsOfType<TagSequence>().Length + " fields=" + TobiEffect.ActiveFields + " waterBursts=" + (ReliableWaterFlight.Detonated - burstsBeforeDeath));
            Object.Destroy(respawnedProbe);
        }
    }
}
