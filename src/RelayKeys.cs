/*
 * Keeps the keyboard key of the first extra skill action in each RoR2 profile consistent and saves
 * it in the plugin config. Install hooks binding application, where Check runs before the
 * original, and the bindings-changed event, where Remember runs for each local user. Check repairs
 * bindings whose element id does not match their key. The first time a profile is seen, it fills
 * an unchosen slot from config or with X, then records the result. Remember only writes later
 * changes for profiles Check has already handled.
 */
using BepInEx.Configuration;
using Rewired;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    public static class RelayKeys
    {
        private const string Section = "Extra skill keys (managed automatically)";

        private static void Log(string text)
        {
            Plugin.instance.Log.LogInfo("TOBIRAMA_KEYS " + text);
        }

        public static void Install()
        {
            // Check runs before orig so the repaired map is the one applied; any exception is
            // logged and binding still goes on.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += delegate(On.RoR2.LocalUser.orig_ApplyUserProfileBindingsToRewiredPlayer orig, LocalUser self)
            {
                try { Check(self.userProfile); } catch (System.Exception exception) { Plugin.instance.Log.LogWarning("TOBIRAMA_KEYS check skipped: " + exception); }
                orig(self);
            };
            InputBindingDisplayController.onBindingsChanged += delegate
            {
                try { foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) Remember(user.userProfile); } catch (System.Exception exception) { Plugin.instance.Log.LogWarning("TOBIRAMA_KEYS remember skipped: " + exception); }
            };
        }

        private static int Slot
        {
            get { return ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId; }
        }

        /// <summary>
        /// Returns a new list, so callers may change the map while going through it.
        /// </summary>
        private static System.Collections.Generic.List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            System.Collections.Generic.List<ActionElementMap> result = new System.Collections.Generic.List<ActionElementMap>();
            foreach (ActionElementMap binding in map.AllMaps)
            {
                if (binding.actionId == action) result.Add(binding);
            }
            return result;
        }

        private static KeyCode Key(ActionElementMap m)
        {
            return (KeyCode)m.keyboardKeyCode;
        }

        /// <summary>
        /// Keyed by key code alone and shared across all maps and actions for the process lifetime.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> expectedId = new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Finds the element id Rewired gives when the key is freshly bound, by binding it on a
        /// copy of the map. Returns -1 if no binding for the action appears.
        /// </summary>
        private static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            int cached;
            if (expectedId.TryGetValue((int)key, out cached)) return cached;
            KeyboardMap probe = new KeyboardMap(map);
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            int result = -1;
            foreach (ActionElementMap binding in probe.AllMaps)
            {
                if (binding.actionId == action) { result = binding.elementIdentifierId; break; }
            }
            expectedId[(int)key] = result;
            return result;
        }

        /// <summary>
        /// Converts up to three modifier keys into flags; modifier values other than these four are
        /// ignored.
        /// </summary>
        private static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            ModifierKeyFlags result = ModifierKeyFlags.None;
            foreach (ModifierKey key in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
            {
                switch (key)
                {
                    case ModifierKey.Control: result |= ModifierKeyFlags.Control; break;
                    case ModifierKey.Alt: result |= ModifierKeyFlags.Alt; break;
                    case ModifierKey.Shift: result |= ModifierKeyFlags.Shift; break;
                    case ModifierKey.Command: result |= ModifierKeyFlags.Command; break;
                }
            }
            return result;
        }

        /// <summary>
        /// The slot counts as unchosen when it has no binding, or when every binding uses the
        /// action's default element id, the id Alpha1 would get, or 99.
        /// </summary>
        private static bool Unchosen(KeyboardMap map, int action)
        {
            System.Collections.Generic.List<ActionElementMap> bindings = Bindings(map, action);
            if (bindings.Count == 0) return true;
            int none = ExtraSkillSlots.RewiredAction.FirstExtraSkill.DefaultKeyboardMap.elementIdentifierId;
            int defaultButton = ExpectedId(map, action, KeyCode.Alpha1);
            int named = 99;
            foreach (ActionElementMap binding in bindings)
            {
                int id = binding.elementIdentifierId;
                if (id != none && id != defaultButton && id != named) return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds each keyboard button binding whose element id differs from the id a fresh
        /// binding of the same key would get, keeping its pole and modifiers. Buttons with no key,
        /// or keys with no expected id, are left alone.
        /// </summary>
        private static bool Repair(KeyboardMap map, int action)
        {
            bool changed = false;
            foreach (ActionElementMap binding in Bindings(map, action))
            {
                if (binding.elementType != ControllerElementType.Button || binding.keyboardKeyCode == KeyboardKeyCode.None) continue;
                KeyCode key = Key(binding);
                int expected = ExpectedId(map, action, key);
                if (expected < 0 || expected == binding.elementIdentifierId) continue;
                Log("repair action " + action + ": shown " + key + " but element " + binding.elementIdentifierId + " fired; rebound to " + key);
                Pole direction = binding.axisContribution;
                ModifierKeyFlags mods = Modifiers(binding);
                map.DeleteElementMap(binding.id);
                map.CreateElementMap(action, direction, key, mods);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Uses only the first binding and gives "KeyName" or "KeyName:flags", with the flags as an
        /// integer; it returns "" when there is no binding.
        /// </summary>
        private static string Describe(KeyboardMap map, int action)
        {
            System.Collections.Generic.List<ActionElementMap> bindings = Bindings(map, action);
            if (bindings.Count == 0) return "";
            ActionElementMap m = bindings[0];
            ModifierKeyFlags mods = Modifiers(m);
            return Key(m) + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        /// <summary>
        /// Reverses Describe; malformed text, an unknown key name or KeyCode.None returns false.
        /// </summary>
        private static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None;
            mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(':');
            try
            {
                key = (KeyCode)System.Enum.Parse(typeof(KeyCode), parts[0]);
                if (parts.Length > 1) mods = (ModifierKeyFlags)int.Parse(parts[1]);
                return key != KeyCode.None;
            }
            catch { return false; }
        }

        /// <summary>
        /// Refuses a key and modifier pair already used by another action. Does nothing if the
        /// action already has exactly that single binding with the expected element id. Otherwise
        /// it replaces all of the action's bindings.
        /// </summary>
        private static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            foreach (ActionElementMap binding in map.AllMaps)
            {
                if (binding.actionId != action && Key(binding) == key && Modifiers(binding) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why + "): already used by action " + binding.actionId + "; keeping " + Describe(map, action));
                    return false;
                }
            }
            System.Collections.Generic.List<ActionElementMap> current = Bindings(map, action);
            if (current.Count == 1 && Key(current[0]) == key && Modifiers(current[0]) == mods && ExpectedId(map, action, key) == current[0].elementIdentifierId) return false;
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        private static ConfigEntry<string> Entry(UserProfile profile)
        {
            // One config entry per profile file name, empty by default.
            return Plugin.instance.Config.Bind(Section, "Profile " + profile.fileName, "", "Extra skill 1 key last chosen in this RoR2 profile (Tobirama restores it if it is lost). Delete the line to give this profile X again.");
        }

        /// <summary>
        /// The first-time logic in Check runs once per profile file name per process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> checkedProfiles = new System.Collections.Generic.HashSet<string>();

        private static void Check(UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            KeyboardMap map = profile.keyboardMap;
            int slot = Slot;
            // Repair runs on every application, not only the first time.
            bool changed = Repair(map, slot);
            if (checkedProfiles.Add(profile.fileName))
            {
                ConfigEntry<string> entry = Entry(profile);
                KeyCode key;
                ModifierKeyFlags mods;
                if (Unchosen(map, slot))
                {
                    // A value that can be parsed is restored; an empty value gives X; any other
                    // value leaves the slot as it is.
                    if (TryParse(entry.Value, out key, out mods)) changed |= Assign(map, slot, key, mods, "restoring this profile's own choice");
                    else if (entry.Value == "") changed |= Assign(map, slot, KeyCode.X, ModifierKeyFlags.None, "first launch default");
                }
                // Written even when nothing changed, so the config matches the current binding.
                entry.Value = Describe(map, slot);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, slot));
            }
            if (changed)
            {
                profile.RequestEventualSave();
                // Raising the event also runs Remember through Install's handler, which now
                // accepts this profile.
                if (InputBindingDisplayController.onBindingsChanged != null) InputBindingDisplayController.onBindingsChanged();
            }
        }

        // Track only profiles already checked; a not-yet-applied profile would otherwise erase its own setting.
        private static void Remember(UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            KeyboardMap map = profile.keyboardMap;
            if (Repair(map, Slot)) profile.RequestEventualSave();
            ConfigEntry<string> entry = Entry(profile);
            string described = Describe(map, Slot);
            // Writes only when the value differs, so unchanged bindings leave the config
            // untouched.
            if (entry.Value != described) { entry.Value = described; Log("remembered profile " + profile.fileName + " extra skill 1 key " + described); }
        }
    }
}
