// Stand-in for MMHOOK's On.RoR2.LocalUser hooks: not the real MMHOOK; written for the TobiramaSenju plugin's host example.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        static readonly List<hook_ApplyUserProfileBindingsToRewiredPlayer> applyHooks = new List<hook_ApplyUserProfileBindingsToRewiredPlayer>();
        // The hook added last runs first; each orig calls the one added before it, the first calls the game's own body.
        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer { add { applyHooks.Add(value); } remove { applyHooks.Remove(value); } }
        internal static void CallApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self, orig_ApplyUserProfileBindingsToRewiredPlayer body)
        {
            orig_ApplyUserProfileBindingsToRewiredPlayer call = body;
            foreach (var h in applyHooks.ToArray()) { var inner = call; var hook = h; call = s => hook(inner, s); }
            call(self);
        }
    }
}
