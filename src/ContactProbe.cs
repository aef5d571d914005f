/*
 * Logs reach, facing and wall-blocking results for each living monster hurtbox whose body core
 * lies within 8 units of a point, without changing anything; victims is only read to report
 * whether that target was already included.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    public static class ContactProbe
    {
        public static void Trace(CharacterBody b, Vector3 origin, Vector3 forward, float reach, float dot, HashSet<HealthComponent> victims)
        {
            // Scans every HurtBox in the scene on each call, so the cost grows with the number of
            // hurtboxes.
            foreach (var box in Object.FindObjectsOfType<HurtBox>())
            {
                if (!box || !box.healthComponent || !box.healthComponent.alive || box.teamIndex != TeamIndex.Monster) continue;
                var col = box.GetComponent<Collider>();
                if (!col || !col.enabled) continue;
                var core = box.healthComponent.body.corePosition;
                if (Vector3.Distance(core, origin) > 8f) continue;
                var closest = col.ClosestPoint(origin);
                var delta = closest - origin;
                var flat = Vector3.ProjectOnPlane(delta, Vector3.up);
                bool range = delta.magnitude <= reach;
                // Facing uses only the horizontal offset. With forward (0,0,1) and a flat offset
                // of (2,0,2), the normalized dot is about 0.71, which passes a 0.5 threshold. An
                // origin inside the collider gives a zero offset and fails.
                bool direction = Vector3.Dot(flat, forward) > 0f && Vector3.Dot(flat.normalized, forward) >= dot;
                bool wall = Physics.CheckSphere(origin, 0.035f, LayerIndex.world.mask,
                                                QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(origin, closest, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(origin, core, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                Kit.Log("CONTACT_PROBE phase=" + PreviewTest.Phase + " target=" + box.healthComponent.GetInstanceID()
                    + " collider=" + col.GetInstanceID() + " range=" + range + " direction=" + direction
                    + " inside=" + (delta.sqrMagnitude < 1e-6f) + " wall=" + wall
                    + " dedup=" + victims.Contains(box.healthComponent)
                    + " distance=" + delta.magnitude + " dot=" + Vector3.Dot(flat.normalized, forward)
                    + " centerForward=" + Vector3.Dot(core - origin, forward)
                    + " origin=" + origin + " closest=" + closest + " bounds=" + col.bounds + " frame=" + Time.frameCount);
            }
        }
    }
}
