/*
 * Stand-in for the ExtraSkillSlots library; it holds only what the mod calls. A body gets up to
 * four more skill slots (ExtraSkillLocator) and their buttons (ExtraInputBankTest); the game's
 * GenericCharacterMain executes them, and the host feeds the buttons. RewiredAction names the two
 * input actions the extra slots read, with their default keyboard binds.
 */
using RoR2;
using Rewired;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst, extraSecond, extraThird, extraFourth;

        /// <summary>A body with extra slots also gets their buttons, as the library adds them for the mod.</summary>
        void Awake()
        {
            if (!GetComponent<ExtraInputBankTest>()) gameObject.AddComponent<ExtraInputBankTest>();
        }
    }

    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2, extraSkill3, extraSkill4;
    }

    /// <summary>An input action of the extra slots; ids sit above the game's own actions.</summary>
    public class RewiredAction
    {
        public static readonly RewiredAction FirstExtraSkill = new RewiredAction(100, KeyboardKeyCode.F);
        public static readonly RewiredAction SecondExtraSkill = new RewiredAction(101, KeyboardKeyCode.G);

        public int ActionId { get; }
        public ActionElementMap DefaultKeyboardMap { get; }

        RewiredAction(int actionId, KeyboardKeyCode key)
        {
            ActionId = actionId;
            DefaultKeyboardMap = new ActionElementMap(0, actionId, Pole.Positive, key, ModifierKeyFlags.None);
        }
    }
}
