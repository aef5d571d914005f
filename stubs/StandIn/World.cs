// Stand-in for the Unity player loop: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    // The frame loop. Each frame is one fixed step (Time.fixedDeltaTime, 1/60 s): time advances; Start (once) for new
    // behaviours; FixedUpdate; coroutines waiting for WaitForFixedUpdate; FixedTick; Start; Update; coroutines (null,
    // finished Coroutine); LateUpdate; WaitForEndOfFrame coroutines; then the Destroy()s that are due.
    public static partial class World
    {
        static double carry;
        public static event Action FixedTick;

        public static void Step(float seconds)
        {
            float dt = Time.fixedDeltaTime;
            carry += seconds;
            while (carry >= dt - 1e-6) { carry -= dt; OneFrame(dt); }
        }

        static void OneFrame(float dt)
        {
            Time.Advance(dt);
            Lifecycle.RunStarts();
            Lifecycle.Phase(Msg.FixedUpdate);
            Coroutines.Resume(CoPhase.Fixed);
            if (FixedTick != null)
                foreach (Action a in FixedTick.GetInvocationList())
                    try { a(); } catch (Exception e) { Lifecycle.Report(e, a.Target, "FixedTick"); }
            Lifecycle.RunStarts();
            Lifecycle.Phase(Msg.Update);
            Coroutines.Resume(CoPhase.Update);
            Lifecycle.Phase(Msg.LateUpdate);
            Coroutines.Resume(CoPhase.EndOfFrame);
            Object.ProcessDestroys();
            GameObject.all.RemoveAll(g => g.destroyed);
        }

        // Components on live scene objects: active in the hierarchy, not destroyed, not prefabs.
        public static IEnumerable<T> Live<T>() where T : Component
        {
            var all = GameObject.all; // only appended to while enumerating (removal happens at the end of the frame)
            for (int i = 0; i < all.Count; i++)
            {
                var g = all[i];
                if (!g.live) continue;
                var cs = g.components;
                for (int j = 0; j < cs.Count; j++) if (cs[j] is T t && !t.destroyed) yield return t;
            }
        }
    }
}
