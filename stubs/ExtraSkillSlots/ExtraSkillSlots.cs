// Stand-in for the ExtraSkillSlots mod: not the real ExtraSkillSlots; written for the TobiramaSenju plugin's host example.
using Rewired;
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    // The body's extra slots; EntityStates.GenericCharacterMain activates them from ExtraInputBankTest the way it does skill1..4.
    public partial class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst, extraSecond, extraThird, extraFourth;
    }

    // The extra buttons, pushed each fixed step by the player's master controller from the Rewired actions below.
    public partial class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2, extraSkill3, extraSkill4;
    }

    // The mod's Rewired action for the first extra slot: id 100 (beyond the game's own), unbound by default (no key).
    public partial class RewiredAction
    {
        public int ActionId { get; }
        public KeyboardKeyCode DefaultKeyboardKey { get; }
        public ActionElementMap DefaultKeyboardMap { get; }
        RewiredAction(int id)
        {
            ActionId = id; DefaultKeyboardKey = KeyboardKeyCode.None;
            DefaultKeyboardMap = new ActionElementMap(id, Pole.Positive, (KeyCode)(int)DefaultKeyboardKey);
        }
        public static RewiredAction FirstExtraSkill { get; } = new RewiredAction(100);
    }
}
