// Stand-in for Rewired (input maps): not the real Rewired; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public enum Pole { Positive = 0, Negative = 1 }
    public enum ControllerElementType { Button = 1 }
    public enum ModifierKey { None = 0, Control = 1, Alt = 2, Shift = 3, Command = 4 }
    [Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }

    // Same numbers as UnityEngine.KeyCode, so the plugin's (KeyCode)keyboardKeyCode cast is right.
    public enum KeyboardKeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    // One binding: an action on a keyboard element (a key), with pole and modifier keys.
    public partial class ActionElementMap
    {
        static readonly KeyboardKeyCode[] order = (KeyboardKeyCode[])Enum.GetValues(typeof(KeyboardKeyCode));
        public int id { get; internal set; }
        public int actionId { get; internal set; }
        public int elementIdentifierId { get; internal set; }
        public ControllerElementType elementType { get; internal set; } = ControllerElementType.Button;
        public Pole axisContribution { get; internal set; }
        public KeyboardKeyCode keyboardKeyCode { get; internal set; }
        public KeyCode keyCode => (KeyCode)(int)keyboardKeyCode;
        public ModifierKey modifierKey1 { get; internal set; }
        public ModifierKey modifierKey2 { get; internal set; }
        public ModifierKey modifierKey3 { get; internal set; }

        public ActionElementMap(int actionId, Pole axisContribution, KeyCode key, ModifierKeyFlags modifiers = ModifierKeyFlags.None)
        {
            this.actionId = actionId; this.axisContribution = axisContribution; keyboardKeyCode = (KeyboardKeyCode)(int)key;
            elementIdentifierId = ElementIdOf(keyboardKeyCode);
            var mods = new List<ModifierKey>();
            if ((modifiers & ModifierKeyFlags.Control) != 0) mods.Add(ModifierKey.Control);
            if ((modifiers & ModifierKeyFlags.Alt) != 0) mods.Add(ModifierKey.Alt);
            if ((modifiers & ModifierKeyFlags.Shift) != 0) mods.Add(ModifierKey.Shift);
            if ((modifiers & ModifierKeyFlags.Command) != 0) mods.Add(ModifierKey.Command);
            modifierKey1 = mods.Count > 0 ? mods[0] : ModifierKey.None; modifierKey2 = mods.Count > 1 ? mods[1] : ModifierKey.None; modifierKey3 = mods.Count > 2 ? mods[2] : ModifierKey.None;
        }
        // The keyboard element a key is: its place in the key table (0 for no key).
        public static int ElementIdOf(KeyboardKeyCode key) => key == KeyboardKeyCode.None ? 0 : Array.IndexOf(order, key);
        public ModifierKeyFlags modifierKeyFlags
        {
            get
            {
                var f = ModifierKeyFlags.None;
                foreach (var m in new[] { modifierKey1, modifierKey2, modifierKey3 })
                    f |= m == ModifierKey.Control ? ModifierKeyFlags.Control : m == ModifierKey.Alt ? ModifierKeyFlags.Alt : m == ModifierKey.Shift ? ModifierKeyFlags.Shift : m == ModifierKey.Command ? ModifierKeyFlags.Command : 0;
                return f;
            }
        }
        internal ActionElementMap Copy() => (ActionElementMap)MemberwiseClone();
    }

    public partial class ControllerMap
    {
        internal readonly List<ActionElementMap> maps = new List<ActionElementMap>();
        internal int nextId = 1;
        public bool enabled = true;
        public IEnumerable<ActionElementMap> AllMaps => maps.ToArray();
        public IEnumerable<ActionElementMap> GetElementMapsWithElement(int elementIdentifierId) => maps.Where(m => m.elementIdentifierId == elementIdentifierId).ToArray();
        public bool DeleteElementMap(int elementMapId) => maps.RemoveAll(m => m.id == elementMapId) > 0;
        public void DeleteElementMapsWithAction(int actionId) => maps.RemoveAll(m => m.actionId == actionId);
        // Adds a binding as it is (element id included, even a stale one); gives it a fresh id.
        internal ActionElementMap Add(ActionElementMap m) { m.id = nextId++; maps.Add(m); return m; }
    }

    public partial class KeyboardMap : ControllerMap
    {
        public KeyboardMap() { }
        public KeyboardMap(KeyboardMap source)
        {
            nextId = source.nextId; enabled = source.enabled;
            foreach (var m in source.maps) maps.Add(m.Copy());
        }
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            if (keyCode == KeyCode.None || !Enum.IsDefined(typeof(KeyboardKeyCode), (int)keyCode)) return false;
            Add(new ActionElementMap(actionId, axisContribution, keyCode, modifierKeyFlags));
            return true;
        }
    }

    // A Rewired player: the maps it reads, and the host's input: move (x right, z forward, relative to the aim), aim direction,
    // held actions and one-step presses (a key press goes through the maps: key -> element -> bindings -> actions).
    public partial class Player
    {
        public readonly List<ControllerMap> maps = new List<ControllerMap>();
        internal Vector3 moveInput, aimDirection = Vector3.forward;
        internal readonly HashSet<int> heldActions = new HashSet<int>(), pulsedActions = new HashSet<int>();
        // The actions a key (without modifiers) fires: the bindings on that key's element.
        public int[] ActionsOfKey(KeyCode key)
        {
            int element = ActionElementMap.ElementIdOf((KeyboardKeyCode)(int)key);
            return maps.Where(m => m.enabled).SelectMany(m => m.GetElementMapsWithElement(element)).Where(m => m.modifierKeyFlags == ModifierKeyFlags.None).Select(m => m.actionId).Distinct().ToArray();
        }
        public bool GetButton(int actionId) => heldActions.Contains(actionId) || pulsedActions.Contains(actionId);
        internal void EndFixedStep() => pulsedActions.Clear();
    }

    public static partial class ReInput
    {
        static readonly List<Player> players = new List<Player>();
        public static Player GetPlayer(int id) { while (players.Count <= id) players.Add(new Player()); return players[id]; }
    }
}

namespace Rewired.Utils
{
    // The plugin imports this namespace but uses nothing from it.
    public static partial class UnityTools { }
}
