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
        public GenericSkill GetSkill(int index) => index == 0 ? extraFirst : index == 1 ? extraSecond : index == 2 ? extraThird : index == 3 ? extraFourth : null;
    }

    // The extra buttons, pushed each fixed step by the player's master controller from the Rewired actions below.
    public partial class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2, extraSkill3, extraSkill4;
    }

    // The mod's Rewired actions: ids 100..103 (beyond the game's own), unbound by default (no key).
    public partial class RewiredAction
    {
        public string Name { get; }
        public string DisplayToken { get; }
        public int ActionId { get; }
        public KeyboardKeyCode DefaultKeyboardKey { get; }
        public ActionElementMap DefaultKeyboardMap { get; }
        RewiredAction(int id, string name)
        {
            ActionId = id; Name = name; DisplayToken = "SETTINGS_KEY_" + name.ToUpperInvariant(); DefaultKeyboardKey = KeyboardKeyCode.None;
            DefaultKeyboardMap = new ActionElementMap(id, Pole.Positive, (KeyCode)(int)DefaultKeyboardKey);
        }
        public static RewiredAction FirstExtraSkill { get; } = new RewiredAction(100, "FirstExtraSkill");
        public static RewiredAction SecondExtraSkill { get; } = new RewiredAction(101, "SecondExtraSkill");
        public static RewiredAction ThirdExtraSkill { get; } = new RewiredAction(102, "ThirdExtraSkill");
        public static RewiredAction FourthExtraSkill { get; } = new RewiredAction(103, "FourthExtraSkill");
        public static RewiredAction[] All => new[] { FirstExtraSkill, SecondExtraSkill, ThirdExtraSkill, FourthExtraSkill };
    }
}
