/*
 * Resolves hits on the character on the server before the game's original damage method applies
 * them. For every body, the vulnerability debuff scales the damage first. Then, for hostile hits
 * on a living body with a MadaraController, three rejecting outcomes are tried in a fixed order:
 * absorb, perfect dodge, then invulnerability frames. If none applies, guard and cleaver each
 * shrink what remains, and both can apply to the same hit. The original method is always called
 * afterwards with the same hit object, which may by then be rejected or reduced.
 */
using System;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using R2API;

namespace MadaraMod
{
    /// <summary>Server-side defensive layer: absorb, perfect dodge and i-frames reject hostile hits before any HP cost; guard and cleaver reduce the damage that gets through.</summary>
    public static class Defense
    {
        public static void Install()
        {
            // Each call to Install subscribes one more handler, so calling it twice would apply
            // every multiplier twice.
            On.RoR2.HealthComponent.TakeDamage += (orig, self, hit) =>
            {
                // Server-owned decisions only; a rejected hit never reaches the health pool.
                if (NetworkServer.active && self && hit != null && !hit.rejected)
                {
                    try
                    {
                        // Gaze passive: the Vulnerable debuff raises incoming damage while it lasts.
                        if (self.body && self.body.HasBuff(Plugin.Vulnerable)) hit.damage *= 1f + Tuning.GazeVulnerableBonus.Value;
                        MadaraController mc = self.body ? self.body.GetComponent<MadaraController>() : null;
                        if (mc && self.alive && Hostile(self.body, hit))
                        {
                            // Absorb active → store and discard, no HP, no intercept/guard FX.
                            if (mc.Countering) { hit.rejected = true; mc.ServerAbsorb(hit.damage, hit.position, hit.attacker); return; }
                            // Perfect-dodge window: the hit is intercepted instead of landing.
                            if (mc.InPerfectWindow) { hit.rejected = true; mc.ServerPerfectDodge(hit.position, hit.attacker, AttackKind.Classify(hit, self.body), "intercept"); return; }
                            // The comparison is inclusive, so a hit landing exactly at InvulnUntil
                            // is still rejected.
                            if (mc.Now <= mc.InvulnUntil) { hit.rejected = true; Combat.Trace?.Invoke("IFRAME_REJECT damage=" + hit.damage.ToString("0.0")); return; }
                            if (mc.Guarding)
                            {
                                // This is the portion removed, not the portion kept. With
                                // GuardReduction at 0.6 and a 100 damage hit, 60 is removed and 40
                                // lands. The clamp keeps a setting outside 0..1 from healing or
                                // amplifying.
                                float reduced = hit.damage * Mathf.Clamp01(Tuning.GuardReduction.Value);
                                var attackerBody = hit.attacker ? hit.attacker.GetComponent<CharacterBody>() : null;
                                // Heaviness is judged on the damage before the guard cut. For
                                // example, if HeavyFraction were 0.2 and full health 500, any hit
                                // of 100 or more counts; a champion attacker always counts.
                                bool heavy = hit.damage >= MadaraController.HeavyFraction * self.fullHealth || (attackerBody && attackerBody.isChampion);
                                hit.damage -= reduced;
                                // The reaction is placed at the attacker's core when the attacker
                                // has a body, and at the hit point otherwise.
                                mc.ServerGuardHit(reduced, attackerBody ? attackerBody.corePosition : hit.position, heavy);
                            }
                            // This runs after the guard, so the two cuts multiply. The guarded 40
                            // from the example above, with CleaverReduction at 0.5, becomes 20.
                            if (mc.CleaverRunning)
                            {
                                float before = hit.damage;
                                hit.damage *= 1f - Mathf.Clamp01(Tuning.CleaverReduction.Value);
                                Combat.Trace?.Invoke("CLEAVER_REDUCE " + before.ToString("0.0") + " -> " + hit.damage.ToString("0.0"));
                            }
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("MADARA_DEFENSE " + e.Message); }
                }
                // A thrown exception is logged and swallowed, so this call still runs, but any
                // changes made to the hit before the throw stay on it.
                orig(self, hit);
            };
        }
        private static bool Hostile(CharacterBody victim, DamageInfo hit)
        {
            // Damage over time and self-attributed damage bypass dodge/guard.
            if (!hit.attacker || hit.dotIndex != DotController.DotIndex.None || (hit.damageType & DamageType.DoT) != 0) return false;
            if (hit.attacker == victim.gameObject) return false;
            var tc = hit.attacker.GetComponent<TeamComponent>();
            // A hit counts as hostile whenever either side lacks a team component; it is friendly
            // only when both teams are known and equal.
            return !tc || !victim.teamComponent || tc.teamIndex != victim.teamComponent.teamIndex;
        }
    }
}
