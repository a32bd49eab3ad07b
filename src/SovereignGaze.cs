/*
 * Casts a gaze skill state. On entry it locks facing to the aim direction, plays a time-warped
 * rise clip with an eye flash, and fires the cone once. Damage, stun and debuffs land only on the
 * server, while every peer collects the bodies hit for the genjutsu visuals. The ghost effect
 * follows once fixedAge reaches RiseTo. Ensnare applies the crowd control to one victim and uses
 * LoseTarget to strip its AI targets.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    /// <summary>Sovereign's Gaze: eyes glow, whole-body cone genjutsu along the aim direction.</summary>
    public sealed class SovereignGaze : BaseSkillState
    {
        public const float Duration = 0.8f;
        /// <summary>
        /// RiseTo is in seconds from the start of the state, while RiseFrom and EyeFrame are clip
        /// frames that Warp eases between.
        /// </summary>
        public static float RiseTo = 0.10f, RiseFrom = 2f, EyeFrame = 6.5f;
        bool ghosted; ActionPlay act; Vector3 dir; List<CharacterBody> caught;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = GetAimRay().direction;
            if (characterDirection) characterDirection.forward = Aim.Flat(dir);
            characterBody.SetAimTimer(1.5f);
            StartAimMode(1.2f);

            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                act = new ActionPlay
                {
                    clip = "awa0", startF = RiseFrom, endF = 17,
                    duration = Duration, yaw = 0f,
                    warp = Warp,
                };
                vis.PlayAction(act);
                if (vis.Eyes) vis.Eyes.Flash(0.9f, 1.6f);
            }
            Snd.Voice(characterBody, "Gaze", 2f);
            SharinganSfx.Play(gameObject, "gaze", true);
            GazeFlash.Show(characterBody, dir);
            Fire();
        }

        // eased rise to the eye frame within RiseTo, then linear on to frame 17
        static float Warp(float u)
        {
            // u is normalized clip time and is turned back into seconds here. For example, u =
            // 0.0625 is 0.05 s, so v = 0.5 and the frame is 2 + 4.5 * 0.75 = 5.375. At 0.45 s the
            // linear part gives 11.75.
            float ts = u * SovereignGaze.Duration;
            if (ts < RiseTo) { float v = ts / RiseTo; return RiseFrom + (EyeFrame-RiseFrom)*(1f-(1f-v)*(1f-v)); }
            return Mathf.Lerp(EyeFrame, 17f, (ts-RiseTo)/(SovereignGaze.Duration-RiseTo));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // keep facing the cast direction
            if (characterDirection) characterDirection.forward = Aim.Flat(dir);
            // Fire sets caught during OnEnter, so it is already filled by the time this tick runs.
            if (!ghosted && fixedAge >= SovereignGaze.RiseTo) { ghosted = true; MadaraFx.GenjutsuGhosts(characterBody, caught); }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        void Fire()
        {
            var b = characterBody;
            Vector3 origin = b.corePosition + Vector3.up * 0.55f;
            var hits = Combat.Cone(b, origin, dir, Tuning.GazeRange.Value, Tuning.GazeAngle.Value, true);
            // nothing along the eye ray: re-test along the flattened forward
            if (hits.Count == 0) hits = Combat.Cone(b, origin, Aim.Flat(dir), Tuning.GazeRange.Value, Tuning.GazeAngle.Value, true);
            var caughtBodies = new List<CharacterBody>();
            if (NetworkServer.active)
            {
                Combat.Source = "Gaze";
                // One crit roll is shared by every target of this cast.
                bool crit = b.RollCrit();
                foreach (var hb in hits)
                {
                    var t = hb.healthComponent.body;
                    Combat.Deal(b, hb, Combat.Point(hb, origin), Tuning.GazeDamage.Value, 0.5f, crit,
                        Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    // Only bodies still alive after the damage are ensnared and counted.
                    if (t && hb.healthComponent.alive) { caughtBodies.Add(t); Ensnare(b, t, "GAZE"); }
                }
                Combat.Trace?.Invoke("GAZE_CAST targets=" + caughtBodies.Count);
            }
            else foreach (var hb in hits) if (hb.healthComponent.body) caughtBodies.Add(hb.healthComponent.body);
            caught = caughtBodies;
            MadaraFx.Genjutsu(b, caughtBodies, false);
        }

        /// <summary>Normal: SetStateOnHurt.SetStun + timed. Boss: slow + vulnerable.</summary>
        public static void Ensnare(CharacterBody b, CharacterBody victim, string tag)
        {
            if (!victim || !victim.healthComponent || !victim.healthComponent.alive) { return; }
            // NEGATIVE invariant: nothing flies, nothing pulls, nothing detonates.
            bool boss = victim.isBoss || victim.isChampion;
            // Bosses and champions get the slow and vulnerable buffs and return early, so they are
            // never stunned and keep their targets.
            if (boss)
            {
                victim.AddTimedBuff(Plugin.Genjutsu, Tuning.GazeBossSlow.Value);
                victim.AddTimedBuff(Plugin.Vulnerable, Tuning.GazeVulnerable.Value);
                Combat.Trace?.Invoke(tag + " boss=" + victim.name + " slow=" + Tuning.GazeBossSlow.Value + " vulnerable=" + Tuning.GazeVulnerable.Value);
                return;
            }
            var ssoh = victim.GetComponent<SetStateOnHurt>();
            bool canStun = ssoh && ssoh.canBeStunned;
            // A stun needs a SetStateOnHurt that allows it, but the Genjutsu buff is always added
            // for the stun length.
            if (ssoh && ssoh.canBeStunned) ssoh.SetStun(Tuning.GazeStun.Value);
            victim.AddTimedBuff(Plugin.Genjutsu, Tuning.GazeStun.Value);
            // Aggro: drop every AI's target and hold it off for the stun.
            int cleared = LoseTarget(victim, b, Tuning.GazeStun.Value);
            Combat.Trace?.Invoke(tag + " normal=" + victim.name + " stun=" + canStun + " targetLost=" + cleared);
        }

        /// <summary>Drop every AI component's current target and extend its retarget timer,
        /// so a genjutsu'd enemy can't snap back onto Madara mid-stun. Returns cleared count.</summary>
        static int LoseTarget(CharacterBody victim, CharacterBody madara, float seconds)
        {
            int n = 0;
            var m = victim.master;
            if (!m) return 0;
            // Each BaseAI on the master is handled separately, so one that throws is logged and
            // the rest still run. The count rises once both resets succeed, before the timer is
            // touched.
            foreach (var ai in m.GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                try
                {
                    ai.currentEnemy.Reset();
                    ai.customTarget.Reset();
                    n++;
                    // hold off retargeting for the stun
                    var hold = typeof(RoR2.CharacterAI.BaseAI).GetField("targetRefreshTimer",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    // The timer is set by reflection and is skipped without notice when the field
                    // isn't found.
                    if (hold != null) hold.SetValue(ai, seconds);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_GAZE ai " + e.Message); }
            }
            return n;
        }

        public override void OnExit()
        {
            var vis = CharVisual.Find(characterBody); if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }
        /// <summary>
        /// Interrupting the gaze needs PrioritySkill or higher.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
