/*
 * Runs a scripted series of relay edge cases as a coroutine on a live body, logging one RELAY_EDGE
 * PASS/FAIL line per case and quitting the application at the end. Input is driven through the
 * AnimationProbe fields, with waits so the game's own skill handling consumes each press.
 * Placement rules are probed directly against temporary world-layer cubes, and a TakeDamage hook
 * classifies hits on a spawned enemy. The clone deployed mid-sequence is reused for the damage,
 * serialization and cleanup cases, so the steps must run in this order.
 */
using RoR2;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class RelayEdges
    {
        /// <summary>
        /// Results exist only as log lines; a failed case never stops the sequence.
        /// </summary>
        private static void Check(string n, bool ok, string detail = "") =>
            Plugin.instance.Log.LogInfo("RELAY_EDGE " + n + " " + (ok ? "PASS" : "FAIL") + " " + detail);
        /// <summary>
        /// Sets both the probe's aim and the input bank directly, so a Placement call on the next
        /// line already sees the new direction without waiting a frame.
        /// </summary>
        private static void Aim(CharacterBody b, AnimationProbe d, Vector3 p)
        {
            d.aim = (p - b.inputBank.aimOrigin).normalized;
            b.inputBank.aimDirection = d.aim;
        }
        private static GameObject Box(Vector3 p, Vector3 s)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.layer = LayerIndex.world.intVal;
            g.transform.position = p; g.transform.localScale = s;
            // Without this sync, raycasts made in the same frame would not see the new cube.
            Physics.SyncTransforms();
            return g;
        }
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            // Zero crit keeps damage deterministic for the exact-value matching in the hook below.
            b.baseCrit = 0f; b.RecalculateStats();
            var r = b.GetComponent<RelayOwner>();
            var slot = r.Slot;
            Aim(b, d, origin + Vector3.forward * 19f);
            // The 19 and 21 unit aims bracket the placement range: the first is expected to pass
            // and the second to be rejected.
            Check("Range19", WaterRelay.Placement(b, out _, out var why), why);
            Aim(b, d, origin + Vector3.forward * 21f);
            Check("Range21Rejected", !WaterRelay.Placement(b, out _, out why), why);
            var vertical = Box(origin + new Vector3(0, 3, 7), new Vector3(8, 6, .5f));
            Aim(b, d, vertical.transform.position);
            Check("VerticalRejected", !WaterRelay.Placement(b, out _, out why), why);
            Object.Destroy(vertical);
            yield return null;
            // The thin slab's underside sits 1.3 units above origin, directly over the 7-unit aim
            // point.
            var low = Box(origin + new Vector3(0, 1.4f, 8), new Vector3(4, .2f, 4));
            Aim(b, d, origin + Vector3.forward * 7f);
            Check("LowClearanceRejected", !WaterRelay.Placement(b, out _, out why), why);
            Object.Destroy(low);
            yield return null;
            var steep = Box(origin + new Vector3(7, 2, 8), new Vector3(5, .2f, 5));
            // The rotation changes the collider after Box already synced, so the sync is repeated;
            // raising the foot by 6 makes the aim come from above the slope.
            steep.transform.rotation = Quaternion.Euler(55, 0, 0);
            Physics.SyncTransforms();
            PreviewTest.SetFoot(b, origin + Vector3.up * 6);
            Aim(b, d, steep.transform.position);
            Check("SteepRejected", !WaterRelay.Placement(b, out _, out why), why);
            Object.Destroy(steep);
            PreviewTest.SetFoot(b, origin);
            yield return new WaitForSeconds(.2f);
            // A 0.08 s tap on the extra input, then 0.4 s for the deployment to finish before
            // checking that the clone exists and the slot's stock was spent.
            Aim(b, d, origin + new Vector3(6, 0, 5));
            d.extra = true;
            yield return new WaitForSeconds(.08f); d.extra = false;
            yield return new WaitForSeconds(.4f);
            Check("NativeInputSlot", r.clone && slot.stock == 0, "");
            ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets, "Relay-HUD.png"));
            yield return ImprovementTest.Clip("RelayHUD", .7f, () => b.corePosition, Vector3.zero, true);
            var enemyGo = Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"),
                origin + Vector3.forward * 15f, Quaternion.identity);
            NetworkServer.Spawn(enemyGo);
            yield return new WaitForSeconds(.2f);
            var enemy = enemyGo.GetComponent<CharacterBody>();
            // High health with no armor or regen means hits arrive unreduced and never kill the
            // enemy; health is refilled because RecalculateStats changes max health.
            enemy.baseMaxHealth = 10000f; enemy.baseArmor = enemy.levelArmor = 0f;
            enemy.baseRegen = 0f; enemy.RecalculateStats(); enemy.healthComponent.health = enemy.maxHealth;
            var col = enemy.mainHurtBox.GetComponent<Collider>();
            // Shifts the body by the gap between the hurtbox centre and the wanted point, so the
            // collider centre lands at 1.6 up and 15 ahead.
            enemy.transform.position += origin + new Vector3(0, 1.6f, 15) - col.bounds.center;
            Physics.SyncTransforms();
            int normal = 0, mirror = 0;
            float total = 0f;
            On.RoR2.HealthComponent.hook_TakeDamage hook =
                (orig, h, damage) =>
                {
                    // Only hits on this enemy from the player are counted; orig is always called
                    // so damage still applies. The expected split is 216 at proc 1 for the
                    // player's hit and 151.2 (0.7 × 216) at proc 0.7 for the mirrored hit.
                    if (h == enemy.healthComponent && damage.attacker == b.gameObject)
                    {
                        if (Mathf.Abs(damage.damage - 216f) < .1f && Mathf.Abs(damage.procCoefficient - 1f) < .01f) normal++;
                        if (Mathf.Abs(damage.damage - 151.2f) < .1f && Mathf.Abs(damage.procCoefficient - .7f) < .01f) mirror++;
                        total += damage.damage;
                        Plugin.instance.Log.LogInfo("RELAY_EDGE_PAYLOAD damage=" + damage.damage +
                            " proc=" + damage.procCoefficient + " crit=" + damage.crit);
                    }
                    orig(h, damage);
                };
            On.RoR2.HealthComponent.TakeDamage += hook;
            Aim(b, d, col.bounds.center);
            d.secondary = true;
            yield return new WaitForSeconds(.08f); d.secondary = false;
            yield return ImprovementTest.Clip("RelayCloseCrossfire", 2f,
                () => origin + new Vector3(3, 1, 7), new Vector3(11, 4, -10));
            Check("ProcOwnership", normal == 1 && mirror == 1,
                "normal=" + normal + " mirror=" + mirror + " raw=" + total);
            On.RoR2.HealthComponent.TakeDamage -= hook;
            if (r.clone)
            {
                // Serializes with initialState true and deserializes into a component on a
                // deactivated object, so Unity defers its Awake and it takes no part in the scene.
                var writer = new NetworkWriter();
                r.clone.OnSerialize(writer, true);
                var go = new GameObject("serialization fixture"); go.SetActive(false);
                var other = go.AddComponent<RelayClone>();
                other.OnDeserialize(new NetworkReader(writer.ToArray()), true);
                Check("WireRoundTrip", other.ownerId == r.clone.ownerId && other.cast == r.clone.cast &&
                    other.expires == r.clone.expires && other.target == r.clone.target &&
                    other.transform.position == r.clone.transform.position, "");
                Object.Destroy(go);
                // The clone is ended here so the next case casts with no clone present.
                r.clone.End(false);
            }
            yield return new WaitForSeconds(.1f);
            b.skillLocator.secondary.stock = 1;
            int before = ReliableWaterFlight.Spawned;
            Aim(b, d, col.bounds.center);
            d.secondary = true;
            yield return new WaitForSeconds(.08f); d.secondary = false;
            yield return new WaitForSeconds(1.5f);
            // With no clone, one press should spawn exactly one projectile and leave the
            // secondary's recharge interval at 7.
            Check("NoCloneNormalCast", ReliableWaterFlight.Spawned - before == 1 &&
                b.skillLocator.secondary.finalRechargeInterval == 7f, "");
            slot.stock = 1;
            Aim(b, d, origin + new Vector3(-6, 0, 5));
            d.extra = true;
            yield return new WaitForSeconds(.08f); d.extra = false;
            yield return new WaitForSeconds(.35f);
            // Captured before destroying the owner, since the check needs proof a clone existed
            // first.
            bool existed = r.clone;
            Object.Destroy(r);
            yield return new WaitForSeconds(.2f);
            Check("OwnerRemovalCleanup", existed && Object.FindObjectsOfType<RelayClone>().Length == 0, "");
            Plugin.instance.Log.LogInfo("RELAY_EDGES_DONE");
            Application.Quit();
        }
    }
}
