/*
 * Draws debug lines for the third melee step's reach. One is a flat cone built from its tuned
 * origin height, reach and angle. Another is a polyline through the left thigh, shin and foot
 * bones, and a third is a trail of foot positions while a Primary_03 animation plays. The lines
 * show only while PreviewTest.Phase equals Final-Reach-Debug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    public class ReachDebug : MonoBehaviour
    {
        CharacterBody body;
        Visual visual;
        LineRenderer cone;
        LineRenderer leg;
        LineRenderer path;
        readonly List<Vector3> points = new List<Vector3>();
        void Start()
        {
            body = GetComponent<CharacterBody>();
            visual = body.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            cone = PolishEffects.Line(gameObject, "DebugGameplayCone", 34, 0.035f, Color.yellow);
            leg = PolishEffects.Line(gameObject, "DebugLeftLeg", 3, 0.045f, Color.green);
            path = PolishEffects.Line(gameObject, "DebugFootSweep", 2, 0.03f, Color.magenta);
            foreach (var line in new[] { cone, leg, path })
            {
                line.useWorldSpace = true;
                line.gameObject.layer = 31;
            }
        }
        void LateUpdate()
        {
            bool enabled = PreviewTest.Phase == "Final-Reach-Debug";
            // Returns early when LateUpdate runs before Start has built the lines.
            if (!cone) return;
            foreach (var line in new[] { cone, leg, path }) line.enabled = enabled;
            // Clearing the points while hidden makes each debug phase start a fresh trail.
            if (!enabled) { points.Clear(); return; }
            Vector3 origin = body.footPosition + Vector3.up * MeleeTuning.OriginHeight[2].Value, forward = body.characterDirection.forward;
            float reach = MeleeTuning.Reach[2].Value, angle = MeleeTuning.Angle[2].Value;
            cone.SetPosition(0, origin);
            // Points 1 to 32 sweep from -angle/2 to +angle/2 in 31 steps, so an angle of 90 gives
            // -45 to +45 degrees, about 2.9 degrees apart. Points 0 and 33 close the fan at the
            // origin.
            for (int i = 0; i < 32; ++i)
                cone.SetPosition(i + 1, origin + Quaternion.AngleAxis(-angle * .5f + angle * i / 31f, Vector3.up) * forward * reach);
            cone.SetPosition(33, origin);
            string[] names = { "thigh.L", "shin.L", "foot.L" };
            for (int i = 0; i < 3; ++i)
                leg.SetPosition(i, visual.bones.First(t => t.name == names[i]).position);
            if (visual.current.StartsWith("Primary_03"))
            {
                points.Add(leg.GetPosition(2));
                // Caps the trail at 80 samples by dropping the oldest one.
                if (points.Count > 80) points.RemoveAt(0);
            }
            // A trail needs at least two points, so a shorter one is hidden.
            if (points.Count > 1) { path.positionCount = points.Count; path.SetPositions(points.ToArray()); }
            else path.enabled = false;
        }
    }
}
