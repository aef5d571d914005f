// Stand-in for MMHOOK's On.RoR2.PlayerCharacterMasterController hooks: not the real MMHOOK; written for the TobiramaSenju plugin's host example.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        public delegate void orig_FixedUpdate(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self);
        static readonly List<hook_Update> updateHooks = new List<hook_Update>();
        static readonly List<hook_FixedUpdate> fixedHooks = new List<hook_FixedUpdate>();
        public static event hook_Update Update { add { updateHooks.Add(value); } remove { updateHooks.Remove(value); } }
        public static event hook_FixedUpdate FixedUpdate { add { fixedHooks.Add(value); } remove { fixedHooks.Remove(value); } }
        internal static void CallUpdate(global::RoR2.PlayerCharacterMasterController self, orig_Update body)
        {
            orig_Update call = body;
            foreach (var h in updateHooks.ToArray()) { var inner = call; var hook = h; call = s => hook(inner, s); }
            call(self);
        }
        internal static void CallFixedUpdate(global::RoR2.PlayerCharacterMasterController self, orig_FixedUpdate body)
        {
            orig_FixedUpdate call = body;
            foreach (var h in fixedHooks.ToArray()) { var inner = call; var hook = h; call = s => hook(inner, s); }
            call(self);
        }
    }
}
