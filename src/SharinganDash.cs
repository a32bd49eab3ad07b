/*
 * Runs a short dash state. On entry it picks a flat direction from movement input or facing, sends
 * the Weapon state machine back to main if a GunbaiCombo is running, plays a dash clip that
 * matches the direction, and checks for a perfect dodge. On the authority, each fixed tick then
 * pushes root motion along that direction for Duration. On exit the remaining momentum is handed
 * back as velocity.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    /// <summary>
    /// Gunbai sidestep. A dash pressed while a hit is imminent counts as a perfect dodge.
    /// </summary>
    public sealed class SharinganDash : BaseState
    {
        public const float Duration = 0.3f;
        Vector3 dir;
        ActionPlay act;
        bool perfectAtPress;

        public override void OnEnter()
        {
            base.OnEnter();
            var mc = GetComponent<MadaraController>();
            if (mc) mc.BeginDash(Tuning.DashIFrames.Value);
            var v = inputBank ? inputBank.moveVector : Vector3.zero;
            // Input at or below 0.05 squared magnitude counts as no input, so a standing dash goes
            // along the facing direction.
            if (v.sqrMagnitude > 0.05f) dir = Aim.Flat(v);
            else dir = Aim.Flat(characterDirection ? characterDirection.forward : transform.forward);

            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weapon && weapon.state is GunbaiCombo) weapon.SetNextStateToMain();

            // Compute in WORLD space: angle between facing and dash direction.
            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                DashTrail.Dash(vis, 0.33f);
                // This is the signed yaw from facing to the dash direction. With no
                // characterDirection the facing falls back to dir, which gives 0. For example, a
                // dash straight right gives 90 and the side clip is turned 90 degrees, while past
                // 135 either way the backstep clip plays unturned.
                float wa = Vector3.SignedAngle(Aim.Flat(characterDirection ? characterDirection.forward : dir), dir, Vector3.up);
                bool back = Mathf.Abs(wa) > 135f;
                string acClip = back ? "dsb0" : "dsh0s";
                float yaw = back ? 0f : wa;
                // Pick the clip by dash alignment so visual direction == gameplay dash direction.
                act = new ActionPlay
                {
                    clip = acClip,
                    startF = acClip == "dsb0" ? 2 : 0,
                    endF = acClip == "dsb0" ? 16 : 11,
                    duration = 0.38f, yaw = yaw,
                };
                vis.PlayAction(act);
            }

            // press-window test at capture
            if (isAuthority && Foresight.ImminentWithin(gameObject, Tuning.PerfectWindow.Value))
                perfectAtPress = true;
            // The press test runs only on the authority and the reward is granted only on the
            // server; a client's result reaches the server through OnDeserialize below.
            if (perfectAtPress && NetworkServer.active && mc)
                mc.ServerPerfectDodge(characterBody.corePosition, Foresight.ImminentSource(gameObject), "projectile", "foresight");

            Snd.Sfx("Dash", gameObject);
            // Motor.ForceUnground lets us leave ground cleanly at dash start.
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                // Upward speed is kept but downward speed is cleared, so a dash taken while
                // falling starts level.
                characterMotor.velocity.y = Mathf.Max(characterMotor.velocity.y, 0f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Drift through root motion; horizontal velocity is zeroed while dashing.
            if (isAuthority && characterMotor)
            {
            float t = Mathf.Clamp01(fixedAge / Duration);
            // quick burst then decel
            float burst = Tuning.DashSpeed.Value * Mathf.Max(0.7f, moveSpeedStat / 7f) * Mathf.Lerp(1f, 0.35f, t * t);
            characterMotor.rootMotion += dir * burst * Time.fixedDeltaTime;
                // Horizontal velocity is zeroed so that root motion alone moves the body, and
                // falling is clamped to 2 units per second.
                characterMotor.velocity = new Vector3(0f, Mathf.Max(characterMotor.velocity.y, -2f), 0f);
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            if (characterMotor && isAuthority)
                characterMotor.velocity = dir * moveSpeedStat * 0.9f + Vector3.up * characterMotor.velocity.y;
            base.OnExit();
        }

        /// <summary>
        /// Only a Death-priority state can interrupt the dash.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        /// <summary>
        /// The press test's result is sent as a bool, so the server can grant what a client saw.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(perfectAtPress); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); perfectAtPress = reader.ReadBoolean(); }
    }
}
