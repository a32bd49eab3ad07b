/*
 * Holds the fighter in place for a 0.62s breath, then once starts GreatFire.Begin from the mouth
 * along the flattened aim direction. The state returns to main after 2.22s in total. The breath
 * and exhale animations are tracked separately, so OnExit ends only what is still playing.
 */
using EntityStates;
using RoR2;
using UnityEngine;
namespace MadaraMod
{
    /// <summary>
    /// The secondary: draw a deep breath, then exhale a wall of flame.
    /// </summary>
    public sealed class GreatFireAnnihilation : BaseSkillState
    {
        /// <summary>
        /// The three phases add up to 0.62 + 1.25 + 0.35 = 2.22s before the authority leaves the
        /// state.
        /// </summary>
        public const float Breath = 0.62f, Exhale = 1.25f, Recover = 0.35f;
        ActionPlay breathAct, exhaleAct; bool released; Vector3 dir; CharVisual v;
        public override void OnEnter()
        {
            base.OnEnter();
            dir = Aim.Flat(GetAimRay().direction);
            if (characterDirection) characterDirection.forward = dir;
            characterBody.SetAimTimer(3f);
            StartAimMode(3f);
            v = CharVisual.Find(characterBody);
            if (v)
            {
                breathAct = new ActionPlay { clip = "skl2s", startF = 0f, endF = 13f, duration = Breath, holdEnd = true };
                v.PlayAction(breathAct);
                if (v.Eyes) v.Eyes.Flash(0.5f, 0.8f);
            }
            Snd.Voice(characterBody, "Fire", 6f);
            Snd.Sfx("Fire_Inhale", gameObject);
            MadaraFx.Seal(characterBody);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Movement is zeroed only on the ground; an airborne body keeps its motion.
            if (characterMotor && characterMotor.isGrounded) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.forward = dir;
            if (!released && fixedAge >= Breath)
            {
                released = true;
                if (v)
                {
                    // The exhale frames (13-40).
                    exhaleAct = new ActionPlay { clip = "skl2s", startF = 13f, endF = 40f, duration = 1.6f };
                    v.PlayAction(exhaleAct);
                }
                // Without a visual, the fire starts 0.5m above the body's core position.
                Vector3 mouth = v ? v.Mouth() : characterBody.corePosition + Vector3.up * 0.5f;
                GreatFire.Begin(characterBody, mouth, dir);
                Snd.Sfx("Fire_Roar", gameObject);
            }
            // Only the authority changes state; other peers follow it.
            if (isAuthority && fixedAge >= Breath + Exhale + Recover) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (v)
            {
                // breathAct is ended only while it is still the current action, because exhaleAct
                // replaces it once the exhale starts.
                if (breathAct != null && v.Action == breathAct) v.EndAction(breathAct);
                if (exhaleAct != null) v.EndAction(exhaleAct);
            }
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // The state drops to Skill priority 1.22s in, once the flame has been released.
            return released && fixedAge > Breath + 0.6f ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
        }
    }
}
