/*
 * Provides helpers and states for the Susanoo form. Sus reads MadaraController's form and
 * construct scale to test whether the form is active and to place construct points in the world.
 * Two SkillDef subclasses stop skills from running. SusanooLocked bounces straight back to main,
 * and SusanooActivate plays the flare and asks the server to begin the form.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    internal static class Sus
    {
        public static bool Active(EntityState s)
        {
            var mc = s.outer ? s.outer.GetComponent<MadaraController>() : null;
            // A null outer or a missing controller counts as inactive.
            return mc && mc.CurrentForm == MadaraController.Form.Susanoo;
        }

        // construct-space rig position -> world, scaled by the construct scale
        public static Vector3 ToWorld(CharacterBody b, Vector3 fwd, Vector3 rig)
        {
            var mc = b.GetComponent<MadaraController>();
            float s = mc ? mc.ConstructScale : 1f;
            // For example, scale 2 turns rig (0, 3, 1) into (0, 6, 2), which is then rotated so z
            // points along fwd and placed relative to the feet.
            return b.footPosition + Quaternion.LookRotation(fwd, Vector3.up) * (rig * s);
        }

        public static float Scale(CharacterBody b)
        {
            var mc = b ? b.GetComponent<MadaraController>() : null;
            return mc ? mc.ConstructScale : 1f;
        }

        // hand bone of the visible construct, else an estimate from the body position
        public static Vector3 Hand(CharacterBody b, string bone = "r hand")
        {
            var v = SusanooVisual.Find(b);
            var t = v && v.Visible ? v.Bone(bone) : null;
            if (t) return t.position;
            // The fallback point is 3.2 units up, multiplied by scale, plus a fixed 1.4 sideways
            // that ignores scale.
            float s = Scale(b);
            return b.corePosition + Vector3.up * 3.2f*s
                + (b.characterDirection ? Vector3.Cross(Vector3.up, b.characterDirection.forward) : Vector3.right) * (-1.4f);
        }
    }

    /// <summary>Locked skill: never executes, never ready.</summary>
    public sealed class LockedSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s) => false;
        public override bool IsReady(GenericSkill s) => false;
    }

    /// <summary>Spent skill: shown as ready, but never executes.</summary>
    public sealed class SpentSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s) => false;
        /// <summary>
        /// Unlike LockedSkillDef, this reports ready while still refusing to execute.
        /// </summary>
        public override bool IsReady(GenericSkill s) => true;
    }

    /// <summary>Locked skill execute target: straight back to the main state.</summary>
    public sealed class SusanooLocked : BaseState
    {
        public override void OnEnter() { base.OnEnter(); if (isAuthority) outer.SetNextStateToMain(); }
    }

    /// <summary>Susanoo activation (~0.9s): eye flare + eruption burst; the server begins the form.</summary>
    public sealed class SusanooActivate : BaseState
    {
        public const float Duration = 0.9f;
        ActionPlay act;
        public override void OnEnter()
        {
            base.OnEnter();
            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                act = new ActionPlay { clip = "awa0", startF = 0f, endF = 17f,
                    duration = 0.8f };
                vis.PlayAction(act);
                if (vis.Eyes) vis.Eyes.Flash(1.3f, 2.2f);
            }
            Snd.Voice(characterBody, "Susanoo", 3f);
            Snd.Sfx("Sus_Flare", gameObject);
            SusanooFx.Eruption(characterBody);
            // Visuals and sounds run on every peer, and only the server starts the form.
            if (NetworkServer.active)
                GetComponent<MadaraController>()?.ServerBeginSusanoo();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // brief damped movement at the start so eruption + flare read
            if (characterMotor && fixedAge < 0.55f) characterMotor.moveDirection *= 0.25f;
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            var vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
