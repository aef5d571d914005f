// Stand-in for MMHOOK's On.RoR2.HealthComponent hooks: not the real MMHOOK; written for the TobiramaSenju plugin's host example.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        // Each subscriber wraps the ones before it: the last added runs first, and orig leads to the previous one.
        public static event hook_TakeDamage TakeDamage { add { if (value != null) takeDamage.Add(value); } remove { int i = takeDamage.LastIndexOf(value); if (i >= 0) takeDamage.RemoveAt(i); } }
        internal static void RunTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info)
        {
            orig_TakeDamage call = (s, d) => s.TakeDamageCore(d);
            foreach (var h in takeDamage.ToArray()) { var inner = call; var hook = h; call = (s, d) => hook(inner, s, d); }
            call(self, info);
        }
    }
}
