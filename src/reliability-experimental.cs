/*
 * Runs water-projectile scenarios against temporary geometry and records how each one resolves.
 * Each case resets the input driver, places the host and targets, adds per-case boxes and fires
 * the shot. It then logs how far ReliableWaterFlight's static Spawned and Detonated counters moved
 * and how much health each target lost. ReliableWaterFlight simulates the shot on the server each
 * physics tick. It checks for overlap, then lifetime, then sweeps a sphere ahead. The shot ends
 * through Detonate or Cancel, both guarded by the same resolved flag. A cancel check follows the
 * cases, then the balance pass unless a WATER_ONLY marker file exists.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    // Water projectile checks against temporary test geometry.
    public static class ReliabilityPlaytest
    {
        // Add an invisible world-layer box with a visible, collider-free copy.
        private static GameObject Solid(Vector3 point, Vector3 size, Vector3 rotation)
        {
            GameObject terrain = GameObject.CreatePrimitive(PrimitiveType.Cube);
            terrain.name = "Isolated reliability terrain";
            // World layer makes the box count as world for ReliableWaterFlight's layer-mask
            // queries.
            terrain.layer = LayerIndex.world.intVal;
            terrain.transform.position = point;
            terrain.transform.localScale = size;
            terrain.transform.eulerAngles = rotation;
            terrain.GetComponent<Renderer>().enabled = false;

            // The copy keeps no collider and sits on layer 31, so it only shows the box. Parenting
            // it with world position kept means destroying the solid box also removes it.
            GameObject copy = UnityEngine.Object.Instantiate(terrain);
            UnityEngine.Object.Destroy(copy.GetComponent<Collider>());
            copy.layer = 31;
            copy.GetComponent<Renderer>().enabled = true;
            copy.transform.SetParent(terrain.transform, true);
            return terrain;
        }

        // Move the host and the targets into place; the fourth target stays behind the host.
        private static void Place(CharacterBody b, List<CharacterBody> enemies, Vector3 origin, float range)
        {
            // Targets spread on x by (i-1)*0.65: -0.65, 0, 0.65, 1.3. Health is set to 10000 so
            // per-case damage can be read as a difference.
            PreviewTest.SetFoot(b, origin);
            b.characterMotor.velocity = Vector3.zero;
            for (int i = 0; i < enemies.Count; i++)
            {
                PreviewTest.SetFoot(enemies[i], origin + new Vector3((i - 1) * 0.65f, 0f, i == 3 ? -10f : range));
                enemies[i].characterMotor.velocity = Vector3.zero;
                enemies[i].healthComponent.health = 10000f;
            }
            // Pushes the moved transforms into physics at once so queries this frame see the new
            // positions.
            Physics.SyncTransforms();
        }

        /// <summary>Run the water cases, a cancel check, then the balance pass unless WATER_ONLY is present.</summary>
        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, List<CharacterBody> enemies, Vector3 origin)
        {
            // Ordered list of focused cases; LONG_RANGE_ONLY narrows the run.
            var tests = new[] { "InitialEnemyOverlap", "InitialWorldOverlap", "PointBlank", "Cluster", "WorldTrigger", "Wall", "ObstructedSpawn", "Slope", "Uneven", "LongRange", "RangeExpiry" }.Where(test => !File.Exists(Path.Combine(Visual.Assets, "LONG_RANGE_ONLY")) || test == "LongRange");
            foreach (string test in tests)
            {
                var geometry = new List<GameObject>();
                // Clearing every input flag and aim first keeps one case's settings from leaking
                // into the next.
                d.move = Vector3.zero; d.attack = d.secondary = d.special = d.utility = false;
                d.aim = Vector3.forward; b.baseAttackSpeed = 1f; b.RecalculateStats();
                // Refilling the secondary lets the held secondary input fire for every case.
                b.skillLocator.secondary.RestockSteplike();
                // Target distance on z: PointBlank 0.2, Cluster 1.2, LongRange 80, every other
                // case 12.
                Place(b, enemies, origin, test == "PointBlank" ? 0.2f : test == "Cluster" ? 1.2f : test == "LongRange" ? 80 : 12);

                // Per-case geometry.
                if (test == "InitialWorldOverlap") geometry.Add(Solid(b.corePosition + Vector3.forward * 5f, new Vector3(10f, 5f, 0.35f), Vector3.zero));
                if (test == "WorldTrigger")
                {
                    GameObject trigger = Solid(origin + new Vector3(0f, 2f, 5f), new Vector3(12f, 5f, 0.35f), Vector3.zero);
                    // Same box as Wall but a trigger; Valid ignores world triggers, so the shot
                    // should pass through it.
                    trigger.GetComponent<Collider>().isTrigger = true; geometry.Add(trigger);
                }
                if (test == "Wall") geometry.Add(Solid(origin + new Vector3(0f, 2f, 5f), new Vector3(12f, 5f, 0.35f), Vector3.zero));
                // The box face starts 0.28 - 0.175 = 0.105 ahead of the core, inside the 0.45
                // probe.
                if (test == "ObstructedSpawn") geometry.Add(Solid(b.corePosition + Vector3.forward * 0.28f, new Vector3(10f, 5f, 0.35f), Vector3.zero));
                if (test == "Slope")
                {
                    geometry.Add(Solid(origin + new Vector3(0f, 0.9f, 7f), new Vector3(12f, 0.5f, 7f), new Vector3(-25f, 0f, 0f)));
                    d.aim = new Vector3(0f, -0.08f, 1f).normalized;
                }
                if (test == "Uneven")
                {
                    // Row of tilted boxes at rising heights.
                    for (int i = 0; i < 4; i++)
                        geometry.Add(Solid(origin + new Vector3((i % 2) * 1.3f - 0.6f, 0.15f + i * 0.15f, 5f + i * 0.5f),
                            new Vector3(2f, 0.8f, 2f), new Vector3(i * 7f, 17f * i, 8f)));
                    d.aim = new Vector3(0f, -0.12f, 1f).normalized;
                }
                if (test == "RangeExpiry")
                {
                    // Targets far away and aim raised so the shot expires without hitting one.
                    Place(b, enemies, origin, 80f);
                    d.aim = new Vector3(0f, 0.35f, 1f).normalized;
                }
                if (test == "Slope" || test == "Uneven")
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // The first three targets move to x = 2, 4, 6, near the slope or boxes.
                        PreviewTest.SetFoot(enemies[i], origin + new Vector3((i + 1) * 2f, 0f, test == "Slope" ? 3f : 2.5f));
                        enemies[i].characterMotor.velocity = Vector3.zero;
                    }
                }
                if (test == "Wall" || test == "ObstructedSpawn")
                {
                    // Keep the fourth target clear of the geometry.
                    PreviewTest.SetFoot(enemies[3], origin + new Vector3(2f, 0f, -2f));
                    enemies[3].characterMotor.velocity = Vector3.zero;
                }
                // The wait lets placements settle before aim and health are sampled.
                yield return new WaitForSeconds(.3f);
                // Aim straight at the middle target.
                if (test == "LongRange") d.aim = (enemies[1].corePosition - b.corePosition).normalized;
                // Counters and health are snapshotted here; the log line reports differences from
                // these values.
                int spawned = ReliableWaterFlight.Spawned, bursts = ReliableWaterFlight.Detonated;
                float[] hp = enemies.Select(x => x.healthComponent.health).ToArray();
                // Overlap cases spawn the shot directly at a chosen point; every other case
                // presses the secondary and lets the skill fire.
                if (test == "InitialEnemyOverlap")
                {
                    // Fire from inside the highest enabled hurtbox collider of the middle target.
                    var target = enemies[1].modelLocator.modelTransform.GetComponentsInChildren<HurtBox>()
                        .Where(h => h.GetComponent<Collider>() && h.GetComponent<Collider>().enabled)
                        .OrderByDescending(h => h.GetComponent<Collider>().bounds.center.y).First();
                    Kit.Fire(b, Kit.water, target.GetComponent<Collider>().bounds.center, Vector3.forward, KitTuning.WaterDamage.Value);
                }
                else if (test == "InitialWorldOverlap")
                    // Fire from a point already inside the wall.
                    Kit.Fire(b, Kit.water, b.corePosition + Vector3.forward * 4.7f, Vector3.forward, KitTuning.WaterDamage.Value);
                else d.secondary = true;
                // Recording length: RangeExpiry 5.1 s, LongRange 4 s, all others 2.4 s.
                yield return PreviewTest.Record("Kit-Water-" + test, test == "RangeExpiry" ? 5.1f : test == "LongRange" ? 4f : 2.4f, b, v, false);
                d.secondary = false;
                Kit.Log("WATER_CASE " + test + " spawned=" + (ReliableWaterFlight.Spawned - spawned)
                    + " detonations=" + (ReliableWaterFlight.Detonated - bursts) + " damage="
                    + string.Join(",", enemies.Select((x, i) => (hp[i] - x.healthComponent.health).ToString("F3"))));
                foreach (GameObject g in geometry) UnityEngine.Object.Destroy(g);
                yield return new WaitForSeconds(.4f);
            }

            // A cancelled projectile must not detonate.
            int prior = ReliableWaterFlight.Detonated;
            // Fires straight up, then cancels every live flight 0.05 s later. Cancel sets
            // resolved, so a later Detonate returns early and the logged delta is expected to be
            // 0.
            Kit.Fire(b, Kit.water, b.corePosition, Vector3.up, KitTuning.WaterDamage.Value);
            yield return new WaitForSeconds(.05f);
            foreach (ReliableWaterFlight p in UnityEngine.Object.FindObjectsOfType<ReliableWaterFlight>()) p.Cancel();
            yield return new WaitForSeconds(.2f);
            Kit.Log("WATER_CANCEL detonations=" + (ReliableWaterFlight.Detonated - prior));
            if (File.Exists(Path.Combine(Visual.Assets, "WATER_ONLY")))
            {
                Kit.Log("RELIABILITY_WATER_DONE");
                yield break;
            }
            yield return BalancePlaytest.Run(b, v, d, enemies, origin);
            Kit.Log("RELIABILITY_COMPLETE SOLO_HOST_ONLY");
        }
    }

    // Server-side water projectile: detonates on overlap, on the first valid swept hit, or when its lifetime runs out.
    public class ReliableWaterFlight : MonoBehaviour
    {
        /// <summary>
        /// World-space probe radius used for both the overlap and the sweep. The damage burst uses
        /// WaterRadius instead.
        /// </summary>
        const float Radius = .45f;
        ProjectileController controller;
        ProjectileDamage payload;
        CharacterBody owner;
        Vector3 direction;
        float age;
        bool resolved;
        SphereCollider probe;
        /// <summary>
        /// Shared by all instances. The playtest reads them only as deltas, and Spawned counts
        /// server spawns only.
        /// </summary>
        static public int Spawned, Detonated, Cancelled;

        void Start()
        {
            controller = GetComponent<ProjectileController>(); payload = GetComponent<ProjectileDamage>();
            // Direction is fixed once here, so the flight is a straight line.
            direction = transform.forward;
            probe = gameObject.AddComponent<SphereCollider>();
            // Collider radius is local, so dividing by the largest absolute scale axis gives the
            // world Radius. For example, scale 2 gives a local radius of 0.225 and a world radius
            // of 0.45. The collider is left disabled and is only used as the shape in ClearCenter.
            probe.radius = Radius / Mathf.Max(.0001f, Mathf.Abs(transform.lossyScale.x),
                Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)); probe.enabled = false;
            if (NetworkServer.active)
            {
                Spawned++;
                Kit.Log("WATER_SPAWN id=" + GetInstanceID() + " position=" + transform.position
                    + " components=" + string.Join(",", GetComponents<Component>().Select(c => c.GetType().Name)));
            }
        }

        /// <summary>
        /// Tests the collider's layer bit in the world mask.
        /// </summary>
        bool World(Collider c) => ((LayerIndex.world.mask >> c.gameObject.layer) & 1) != 0;
        /// <summary>
        /// World hits count only if solid. Other colliders count only when their HurtBox is an
        /// enemy of the owner.
        /// </summary>
        bool Valid(Collider c)
        {
            if (!c || c.transform.IsChildOf(owner.transform)) return false;   // Walk through self.
            return World(c) ? !c.isTrigger : Kit.Enemy(owner, c.GetComponent<HurtBox>()); // Walk through allies/nonhostile.
        }

        /// <summary>
        /// Each pass shifts the centre by the penetration depth plus a 0.025 margin. If five passes
        /// still overlap, the last position is returned.
        /// </summary>
        Vector3 ClearCenter(Vector3 center)
        {
            // Push the centre out of overlapping world geometry, up to five passes.
            for (int pass = 0; pass < 5; pass++)
            {
                bool moved = false;
                foreach (Collider c in Physics.OverlapSphere(center, Radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    if (Physics.ComputePenetration(probe, center, Quaternion.identity,
                        c, c.transform.position, c.transform.rotation, out Vector3 away, out float depth))
                    { center += away * (depth + .025f); moved = true; }
                }
                if (!moved) break;
            }
            return center;
        }

        void FixedUpdate()
        {
            // Only the server simulates. After resolving, no further ticks do anything.
            if (!NetworkServer.active || resolved) return;
            age += Time.fixedDeltaTime;
            // The owner is looked up from the controller until found, then kept.
            if (!owner && controller && controller.owner) owner = controller.owner.GetComponent<CharacterBody>();
            // Ownership may arrive a few ticks late; cancel if it is still missing after a quarter second.
            if (!owner) { if (age > .25f) Cancel(); return; }
            // A dead owner cancels the shot with no damage.
            if (!owner.healthComponent.alive) { Cancel(); return; }
            Vector3 from = transform.position;
            // Both queries include triggers.  An existing overlap resolves first, world before enemies, nearest first.
            Collider[] overlaps = Physics.OverlapSphere(from, Radius, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                .Where(Valid).OrderBy(c => World(c) ? 0 : 1).ThenBy(c => (c.ClosestPoint(from)-from).sqrMagnitude).ToArray();
            if (overlaps.Length > 0)
            {
                Collider first = overlaps[0];
                // A world overlap first pushes the centre clear, then takes the closest point on
                // the collider. An enemy overlap uses the current position.
                Vector3 center = World(first) ? ClearCenter(from) : from, point = first.ClosestPoint(center);
                // If centre and point nearly coincide (squared distance under 0.00001), the normal
                // falls back to pointing back along the flight.
                Vector3 blast = center - point; if (blast.sqrMagnitude < .00001f) blast = -direction;
                Detonate(center, point, blast.normalized, World(first) ? null : first.GetComponent<HurtBox>(), World(first) ? "overlap-world" : "overlap-enemy");
                return;
            }
            // Lifetime has a 0.05 s floor and is checked before moving, so an expired shot
            // detonates in place.
            float life = Mathf.Max(.05f, KitTuning.WaterLife.Value);
            if (age >= life) { Detonate(from, from, -direction, null, "range"); return; }
            // The step is capped by remaining life. For example, with a tick of 0.02, life 0.5 and
            // age 0.49, it moves 0.01 × speed. Negative speed becomes 0.
            float distance = Mathf.Min(Time.fixedDeltaTime, life - age) * Mathf.Max(0f, KitTuning.WaterSpeed.Value);
            foreach (RaycastHit hit in Physics.SphereCastAll(from, Radius, direction, distance,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                // Hits are taken nearest first, and invalid ones (self, allies, world triggers)
                // are skipped.
                if (!Valid(hit.collider)) continue;
                // The centre stops 0.025 short of the hit distance, never behind the start point.
                // A sweep that starts in contact reports no point, so the start stands in.
                Vector3 center = from + direction * Mathf.Max(0f, hit.distance - .025f), point = hit.distance > 0f ? hit.point : from;
                Vector3 normal = hit.normal.sqrMagnitude > .01f ? hit.normal : -direction;
                Detonate(center, point, normal, World(hit.collider) ? null : hit.collider.GetComponent<HurtBox>(), World(hit.collider) ? "sweep-world" : "sweep-enemy");
                return;
            }
            // With no valid hit, the shot advances the full step.
            transform.position = from + direction * distance;
        }

        public void Cancel()
        {
            // Repeat calls do nothing. The counter rises even off the server, but only the server
            // destroys the object.
            if (resolved) return; resolved = true; Cancelled++;
            if (NetworkServer.active) NetworkServer.Destroy(gameObject);
        }

        void Detonate(Vector3 center, Vector3 visualPoint, Vector3 normal, HurtBox direct, string reason)
        {
            if (resolved || !NetworkServer.active) return;
            // Setting resolved first makes any later Detonate or Cancel a no-op.
            resolved = true; Detonated++;
            // Tracking HealthComponents means a target with several hurtboxes is damaged once.
            var seen = new HashSet<HealthComponent>(); float radius = KitTuning.WaterRadius.Value;
            Action<HurtBox, Vector3> damage = (h, point) =>
            {
                // Only enemies, each HealthComponent once.
                if (!Kit.Enemy(owner, h) || !seen.Add(h.healthComponent)) return;
                Kit.Damage(owner, h.healthComponent, payload.damage, KitTuning.WaterProc.Value,
                    point, payload.crit, "WATER_DAMAGE");
            };
            // A direct hit is damaged first, at the impact point.
            if (direct) damage(direct, visualPoint);
            // Burst is broader than the flight probe.  Deduplicate HealthComponents.
            foreach (Collider c in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox h = c.GetComponent<HurtBox>();
                if (!Kit.Enemy(owner, h) || seen.Contains(h.healthComponent)) continue;
                Vector3 p = c.ClosestPoint(center);
                // Skip targets fully behind world geometry.
                if (Physics.Linecast(center, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(center, h.healthComponent.body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                damage(h, p);
            }
            // Splash effect and the impact event both use the visual point and normal.
            KitVfx.Emit(KitVfx.splash, visualPoint, radius, null, normal); Kit.WaterImpacted?.Invoke(owner, visualPoint);
            Kit.Log("WATER_DETONATE id=" + GetInstanceID() + " reason=" + reason + " victims=" + seen.Count
                + " damage=" + payload.damage + " center=" + center + " splash=" + visualPoint);
            NetworkServer.Destroy(gameObject);
        }
    }
}
