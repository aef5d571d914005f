/*
 * Binds the first extra skill slot to X while RoR2 applies a profile's bindings to its Rewired
 * player, then restores the profile's own keyboard map.
 */
using BepInEx.Configuration;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using Rewired;

namespace TobiramaSenju
{
    public static class RelayInput
    {
        public static void Install()
        {
            // The hook is installed only when a file with this name exists in Visual.Assets.
            if (!System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets, "ISOLATED_RELAY_X"))) return;
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
                {
                    var profile = self.userProfile;
                    // Without a profile or keyboard map there is nothing to swap, so the normal
                    // path runs.
                    if (profile == null || profile.keyboardMap == null)
                    {
                        orig(self);
                        return;
                    }

                    var saved = profile.keyboardMap;
                    var temp = new KeyboardMap(saved);
                    var actionId = RewiredAction.FirstExtraSkill.ActionId;
                    // Clearing the action's existing mappings first leaves X as its only keyboard
                    // key in temp.
                    temp.DeleteElementMapsWithAction(actionId);
                    temp.CreateElementMap(actionId, Pole.Positive, KeyCode.X, ModifierKeyFlags.None);
                    profile.keyboardMap = temp;
                    try
                    {
                        orig(self);
                        Plugin.instance.Log.LogInfo("ISOLATED_RELAY_BINDING FirstExtraSkill=X saved profile unchanged");
                    }
                    finally
                    {
                        // This runs even if orig throws, so the profile never keeps the temporary
                        // map.
                        profile.keyboardMap = saved;
                    }
                };
        }
    }
}
