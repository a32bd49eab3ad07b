/*
 * Runs a held counter skill. Entry opens a counter window on MadaraController, takes a snapshot of
 * its counter count and raises the guard stance. Each tick compares that count and the Released
 * flag to decide whether to start a release. A release flashes the fan, plays the release clip
 * GlowLead later and leaves after the clip. With no release, the window running out or letting go
 * after MinHold sends the state to UchihaReturnRecover. ServerRelease is the server blast, scaled
 * by absorbed damage and steered toward the attacker.
 */
using EntityStates;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    // Uchiha Return (hold): stance raise -> sustained block -> release on success.
    public sealed class UchihaReturn : BaseSkillState
    {
        public static float MinHold = 0.25f;
        // telegraph: glow leads the release clip by GlowLead.
        public static float GlowLead = 0.1f;
        // beam reach cap: the beam grows to reach the attacker, up to this distance.
        public static float MaxReach = 100f;
        ActionPlay hold, release;
        bool releasing;
        float releaseStart;
        MadaraController c;
        Vector3 dir;
        int seenCounters;
        ExtraInputBankTest xb;
        FollowFlash glow;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = Aim.Flat(GetAimRay().direction);
            if (characterDirection) characterDirection.forward = dir;
            c = GetComponent<MadaraController>();
            // The controller window runs 0.05 s past ReturnWindow, so it outlasts this state's own
            // timeout. seenCounters is the baseline that a caught hit changes.
            if (c) { c.BeginCounter(Tuning.ReturnWindow.Value + 0.05f); seenCounters = c.CounterCount; }
            xb = GetComponent<ExtraInputBankTest>();
            // keep aim mode up for the whole counter window
            characterBody.SetAimTimer(Tuning.ReturnWindow.Value + 1f);
            StartAimMode(Tuning.ReturnWindow.Value + 0.5f);

            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                // stance raise, held on its last frame
                hold = new ActionPlay { clip = "cmr00",
                    startF = 0f, endF = 9f, duration = 0.14f, holdEnd = true,
                    fan = true, guard = true };
                vis.PlayAction(hold);
            }
            Snd.Sfx("Gunbai_Raise", gameObject);
            // guard cue around the character for the counter window
            glow = MadaraFx.GunbaiGuard(characterBody, Tuning.ReturnWindow.Value);
        }

        /// <summary>
        /// With no ExtraInputBankTest the skill counts as always held, so only the window can end a
        /// whiff.
        /// </summary>
        bool Held => !xb || xb.extraSkill1.down;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // facing stays locked; grounded movement is damped
            if (characterDirection) characterDirection.forward = dir;
            if (characterMotor && characterMotor.isGrounded) characterMotor.moveDirection *= 0.2f;
            // Without a controller, fire is never true, so the state can only whiff.
            bool fire = c && (c.CounterCount != seenCounters || c.Released);
            // release when the counter caught a hit or the controller flags a release;
            // the release clip follows GlowLead of telegraph.
            if (!releasing && fire) { releasing = true; releaseStart = fixedAge; if (glow) glow.EndSoon(0.1f);
                var vGlow = CharVisual.Find(characterBody); if (vGlow) vGlow.FanGlow(GlowLead);
            }
            if (releasing && release == null && fixedAge - releaseStart >= GlowLead)
            {
                var vis = CharVisual.Find(characterBody);
                if (vis)
                {
                    // release countermove
                    release = new ActionPlay { clip = "cmr00",
                        startF = 34f, endF = 52f,
                        duration = 0.38f, fan = true };
                    vis.PlayAction(release);
                }
                else release = new ActionPlay(); // resolve even without a visual
            }
            // the counter ends shortly after the release starts
            if (releasing && c && fixedAge - releaseStart > 0.1f) c.EndCounter();
            if (isAuthority)
            {
                if (releasing)
                {
                    // hold through the release clip
                    if (fixedAge - releaseStart >= GlowLead + 0.38f) outer.SetNextStateToMain();
                }
                else if (fixedAge >= Tuning.ReturnWindow.Value || (fixedAge >= MinHold && !Held))
                    outer.SetNextState(new UchihaReturnRecover()); // whiff: short recoil
            }
        }

        // server-side release blast. Capped scaling off absorbed damage.
        // Beam extends to the attacker when it's further than ReturnRange (up to MaxReach);
        // the attacker is hit at least once even if the cone misses it.
        public static void ServerRelease(CharacterBody b, float absorbed, GameObject attacker)
        {
            if (!b || !NetworkServer.active) return;
            Vector3 org = b.corePosition;
            Vector3 nd = Aim.Flat(b.inputBank ? b.inputBank.aimDirection : b.transform.forward);
            // beam = classic range, extended (never shortened) to reach the attacker, capped
            CharacterBody atk = attacker ? attacker.GetComponent<CharacterBody>() : null;
            HealthComponent atkHc = null; float atkDist = 0f;
            // An attacker counts only if it is alive, is not the caster and is within MaxReach.
            // Only then does the beam turn toward it, unless it is within 0.5 units, in which case
            // the aim stays. atkDist is kept even past MaxReach, so a farther attacker still
            // stretches the beam to the cap.
            if (atk && atk.healthComponent && atk.healthComponent.alive && atk != b)
            {
                var rel = atk.corePosition - org; atkDist = rel.magnitude;
                if (atkDist <= MaxReach)
                {
                    atkHc = atk.healthComponent;
                    if (atkDist > 0.5f) nd = rel / atkDist;
                }
            }
            // With ReturnRange 20, for example, an attacker at 40 gives a 46 beam, and one at 94
            // or beyond gives 100.
            float beam = Mathf.Min(MaxReach, Mathf.Max(Tuning.ReturnRange.Value, atkDist + 6f));
            // The lateral limit comes from ReturnAngle at a fixed 25 along the beam. Hits farther
            // off the beam line than this plus 1 are dropped, except the attacker.
            float lat = 25f * Mathf.Tan(Tuning.ReturnAngle.Value * Mathf.Deg2Rad);
            // Absorbed damage is counted in the caster's damage units, with damage floored at 1.
            // For example, Base 2, Fraction 0.1, absorbed 60 and damage 12 give 2.5, unless Cap is
            // lower.
            float coef = Mathf.Min(Tuning.ReturnCap.Value, Tuning.ReturnBase.Value
                + Tuning.ReturnFraction.Value * absorbed / Mathf.Max(1f, b.damage));
            Combat.Source = "Return.release"; int hits = 0;
            bool crit = b.RollCrit();
            bool struck = false;
            // A health component with several hurt boxes is struck at most once.
            var seen = new System.Collections.Generic.HashSet<HealthComponent>();
            foreach (var hb in Combat.Cone(b, org, nd, beam, Tuning.ReturnAngle.Value, false))
            {
                if (!hb || !hb.healthComponent) continue;
                if (!seen.Add(hb.healthComponent)) continue;
                var d = Combat.Point(hb, org) - org;
                float along = Vector3.Dot(d, nd);
                if ((d - nd * along).magnitude > lat + 1f && hb.healthComponent != atkHc) continue; // cone slightly wider than box
                if (Combat.Deal(b, hb, Combat.Point(hb, org), coef, 1f, crit,
                    (nd + Vector3.up * 0.35f).normalized * 4200f, DamageType.Stun1s, null, DamageColorIndex.Default, DamageSource.Special)) { hits++; if (hb.healthComponent == atkHc) struck = true; }
            }
            // guaranteed-at-least-once attacker hit (beam/cone whiff safety for far attackers)
            if (atkHc && !struck && atkHc.alive && seen.Add(atkHc) && atk.mainHurtBox)
            {
                if (Combat.Deal(b, atk.mainHurtBox, atk.corePosition, coef, 1f, crit,
                    (nd + Vector3.up * 0.35f).normalized * 4200f, DamageType.Stun1s, null, DamageColorIndex.Default, DamageSource.Special)) { hits++; struck = true; }
            }
            Plugin.Log.LogInfo("MADARA_RETURN absorbed=" + absorbed.ToString("0.0") + " madaraDamage=" + b.damage.ToString("0.0")
                + " coef=" + coef.ToString("0.00") + " hits=" + hits + " range=" + beam.ToString("0")
                + " attacker=" + (atk ? atk.name : "none") + " dist=" + atkDist.ToString("0.0") + " attackerHit=" + struck);
            Combat.Trace?.Invoke("COUNTER_RELEASE absorbed=" + absorbed.ToString("0.0") + " coef=" + coef.ToString("0.00") + " hits=" + hits + " range=" + beam.ToString("0") + " attacker=" + (atk ? atk.name : "none") + " dist=" + atkDist.ToString("0.0") + " attackerHit=" + struck);
            // release FX along the beam
            Fx.Emit(WindFx.Blast, org + nd * 1.2f, beam,
                org + nd * (beam + 1.2f));
        }

        public override void OnExit()
        {
            // The counter and glow are closed however the state is left, including by
            // interruption.
            if (c) c.EndCounter();
            if (glow) glow.EndSoon(0.1f);
            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                if (hold != null) vis.EndAction(hold);
                if (release != null) vis.EndAction(release);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // whiff recoil: play the counter clip's tail over Duration, then back to the main state.
    public sealed class UchihaReturnRecover : BaseSkillState
    {
        public const float Duration = 0.3f;
        ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            var mc = GetComponent<MadaraController>();
            // Logs how long the counter was held, measured from CounterStart, then closes the
            // counter.
            if (mc) { Combat.Trace?.Invoke("RETURN_WHIFF held=" + (Time.fixedTime - mc.CounterStart).ToString("0.00") + " no blast"); mc.EndCounter(); }
            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                // counter clip tail
                act = new ActionPlay { clip = "cmr00",
                    startF = 40f, endF = 52f,
                    duration = Duration, fan = true };
                vis.PlayAction(act);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Grounded movement is halved during the recoil, which is lighter than the 0.2 factor
            // used while holding.
            if (characterMotor && characterMotor.isGrounded) characterMotor.moveDirection *= 0.5f;
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }

        /// <summary>
        /// Skill priority is enough to cut the recoil short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
