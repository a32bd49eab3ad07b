/*
 * Lets the special skill run only while the controller reports Normal form; a body without
 * MadaraController is not restricted. Both checks also require the base SkillDef conditions.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    public sealed class SusanooSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s)
        {
            var c = s && s.characterBody ? s.characterBody.GetComponent<MadaraController>() : null;
            return (!c || c.CurrentForm == MadaraController.Form.Normal) && base.CanExecute(s);
        }
        public override bool IsReady(GenericSkill s)
        {
            var c = s && s.characterBody ? s.characterBody.GetComponent<MadaraController>() : null;
            return (!c || c.CurrentForm == MadaraController.Form.Normal) && base.IsReady(s);
        }
    }
}
