/*
 * The rules and branches the jobs rest on: Defense's order, AttackKind, the Susanoo skill gating,
 * the voice lock and plan, the blade table and the cleaver timeline, the whip's landing, Inputs'
 * keys, PerfectLookAhead's predictions and Combat's shapes and team filter.
 */
using System.Linq;
using EntityStates;
using MadaraMod.Example;
using Rewired;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace MadaraMod.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so Game.Start runs before every test builds
        /// its own Host.
        /// </summary>
        public RuleTests() { Game.Start(); }

        /// <summary>What an enemy's plain hit of 100 takes off the player's health.</summary>
        static float Taken(Host h, DamageType type = DamageType.Generic)
        {
            // Needs at least one enemy in the host, because the hit is credited to Enemies[0] as
            // both attacker and inflictor.
            var hc = h.Player.healthComponent;
            float before = hc.health;
            var e = h.Enemies[0];
            hc.TakeDamage(new DamageInfo { attacker = e.gameObject, inflictor = e.gameObject, damage = 100f, position = h.Player.corePosition, damageType = type });
            // The damage is read as the drop in health. This means a hit that a defence absorbs or
            // dodges reports 0, not an error.
            float taken = before - hc.health;
            // Refilling to fullHealth keeps consecutive calls comparable. Each hit lands on the
            // same starting health instead of a pool the earlier hits have worn down.
            hc.health = hc.fullHealth;
            return taken;
        }

        [Fact]
        public void DefenseAppliesItsRulesInOrder()
        {
            using var h = new Host(1);
            var c = h.Player.GetComponent<MadaraController>();
            float plain = Taken(h);
            Assert.True(plain > 0f);
            // Vulnerable raises the hit before the counter absorbs it.
            h.Player.AddBuff(Plugin.Vulnerable);
            // The counter and a dash both run at once so that the test can show which defence
            // takes the hit first.
            c.BeginCounter(1f);
            c.BeginDash(1f);
            float absorbedBefore = c.Absorbed;
            Assert.Equal(0f, Taken(h));
            // With a bonus of, for example, 0.25, the 100-point hit adds 125 to Absorbed. This
            // shows the vulnerable multiplier is applied before the counter stores the amount.
            Assert.Equal(100f * (1f + Tuning.GazeVulnerableBonus.Value), c.Absorbed - absorbedBefore, 2);
            Assert.False(c.PerfectThisDash, "the absorb comes before the perfect window");
            c.EndCounter();
            h.Player.RemoveBuff(Plugin.Vulnerable);
            // The perfect window, then the i-frames once the window's dodge is spent.
            Assert.Equal(0f, Taken(h));
            Assert.True(c.PerfectThisDash);
            // PerfectThisDash is now set, so this second zero comes from the invulnerability that
            // follows, not from the window again.
            Assert.Equal(0f, Taken(h));
            // Pushing InvulnUntil far into the past ends the i-frames at once. The hit should then
            // cost exactly what it did with no defence active.
            c.InvulnUntil = -99f;
            Assert.Equal(plain, Taken(h), 2);
            // Damage over time passes every defence, the counter included.
            c.BeginCounter(1f);
            Assert.Equal(plain, Taken(h, DamageType.DoT), 2);
            c.EndCounter();
        }

        [Fact]
        public void GuardThenCleaverCutMultiply()
        {
            using var h = new Host(1);
            var c = h.Player.GetComponent<MadaraController>();
            // Susanoo is started and given 0.2 s to take effect before plain is measured. Guard
            // and cleaver are then compared against damage taken in that form, which isolates
            // their own factors.
            c.ServerBeginSusanoo();
            h.Wait(0.2f);
            float plain = Taken(h);
            c.BeginGuard(5f);
            float guarded = Taken(h);
            // With a guard reduction of 0.4, a plain hit costing 50 would cost 30.
            Assert.Equal(plain * (1f - Tuning.GuardReduction.Value), guarded, 2);
            c.CleaverUntil = Time.fixedTime + 5f;
            // The cleaver's cut is applied to the already guarded amount, so the reductions
            // multiply. With 0.5, the 30 from the guard example drops to 15, rather than both
            // reductions being summed off the plain 50.
            Assert.Equal(guarded * (1f - Tuning.CleaverReduction.Value), Taken(h), 2);
            // CleaverUntil and Susanoo are reset so that the host is disposed with no timed
            // reduction still pending.
            c.CleaverUntil = -1f;
            c.ServerEndSusanoo("test");
        }

        [Fact]
        public void AttackKindClassifiesHits()
        {
            using var h = new Host(2);
            var near = h.Enemies[0];
            // Only the first enemy is moved, to 2 units ahead. The second stays where Host placed
            // it and serves as the distant attacker.
            near.transform.position = h.Player.transform.position + Vector3.forward * 2f;
            var far = h.Enemies[1];
            var proj = new GameObject("p");
            proj.AddComponent<RoR2.Projectile.ProjectileController>();
            // An inflictor carrying a ProjectileController is classed as a projectile, even though
            // the attacker is the distant enemy.
            Assert.Equal("projectile", AttackKind.Classify(new DamageInfo { attacker = far.gameObject, inflictor = proj }, h.Player));
            Assert.Equal("melee", AttackKind.Classify(new DamageInfo { attacker = near.gameObject }, h.Player));
            // The same distant attacker with no projectile inflictor is classed as a blast. With
            // the near attacker it was melee, so distance decides between the two.
            Assert.Equal("blast", AttackKind.Classify(new DamageInfo { attacker = far.gameObject }, h.Player));
            string kind = null;
            // BulletAttack builds its own DamageInfo, so the spy hook classifies the real hit as
            // it reaches the player and then passes it on unchanged.
            On.RoR2.HealthComponent.hook_TakeDamage spy = (orig, self, hit) => { if (self.body == h.Player) kind = AttackKind.Classify(hit, h.Player); orig(self, hit); };
            On.RoR2.HealthComponent.TakeDamage += spy;
            // The hook is removed in finally so that a throwing Fire cannot leave it attached for
            // later tests.
            try { new BulletAttack { owner = far.gameObject, origin = far.corePosition, aimVector = (h.Player.corePosition - far.corePosition).normalized, damage = 1f }.Fire(); }
            finally { On.RoR2.HealthComponent.TakeDamage -= spy; }
            Assert.Equal("hitscan", kind);
            Object.Destroy(proj);
        }

        [Fact]
        public void SusanooSkillsAreGatedByForm()
        {
            using var h = new Host(0);
            var c = h.Player.GetComponent<MadaraController>();
            var slot = h.Player.skillLocator.primary;
            var susanoo = ScriptableObject.CreateInstance<SusanooSkillDef>();
            var cleaver = ScriptableObject.CreateInstance<CleaverSkillDef>();
            // Zeroing both stock fields takes charges out of CanExecute, so these checks depend
            // only on the form gating.
            foreach (var d in new SkillDef[] { susanoo, cleaver }) { d.requiredStock = 0; d.stockToConsume = 0; }
            Assert.True(susanoo.CanExecute(slot));
            Assert.False(cleaver.CanExecute(slot));
            c.ServerBeginSusanoo();
            h.Wait(0.1f);
            // Inside the form, the Susanoo skill is neither usable nor shown as ready, which keeps
            // it from being started a second time.
            Assert.False(susanoo.CanExecute(slot) || susanoo.IsReady(slot));
            Assert.True(cleaver.CanExecute(slot));
            // Setting CleaverUsed makes the cleaver report not ready while Susanoo is still
            // active.
            c.CleaverUsed = true;
            Assert.False(cleaver.IsReady(slot));
            c.ServerEndSusanoo("test");
            var locked = ScriptableObject.CreateInstance<LockedSkillDef>();
            var spent = ScriptableObject.CreateInstance<SpentSkillDef>();
            Assert.False(locked.CanExecute(slot) || locked.IsReady(slot));
            // SpentSkillDef shows as ready yet refuses to execute. LockedSkillDef refuses both.
            Assert.True(spent.IsReady(slot) && !spent.CanExecute(slot));
        }

        [Fact]
        public void VoiceLockAndPrimaryPlan()
        {
            using var h = new Host(0);
            Assert.True(Snd.Voice(h.Player, "Test", 0.5f));
            // A second call inside the 0.5 s lock returns false; once the 0.6 s wait has passed,
            // the voice plays again.
            Assert.False(Snd.Voice(h.Player, "Test", 0.5f));
            h.Wait(0.6f);
            Assert.True(Snd.Voice(h.Player, "Test", 0.1f));
            // The extra 0.2 s lets the 0.1 s lock from the previous call lapse before the swing
            // plan is tested.
            h.Wait(0.2f);
            // PrimaryVoiceChance is a shared setting, so its value is saved here and restored in
            // finally even if an assertion fails.
            float chance = Tuning.PrimaryVoiceChance.Value;
            try
            {
                Tuning.PrimaryVoiceChance.Value = 0f;
                // Game.Run returns the text produced while the action runs. With chance 0, four
                // swings leave no trace of the line.
                string none = Game.Run(() => { for (int s = 0; s < 4; s++) PrimaryVoice.Swing(h.Player, s, 3, "Atk", 0.1f); });
                Assert.DoesNotContain("V_Atk", none);
                Tuning.PrimaryVoiceChance.Value = 1f;
                string once = Game.Run(() => { for (int s = 0; s < 4; s++) PrimaryVoice.Swing(h.Player, s, 3, "Atk", 0.1f); });
                // At chance 1, four swings with these arguments produce exactly one play of the
                // line, not one per swing.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(once, "sound Play_Madara_V_Atk"));
                h.Wait(0.2f);
                // Only 0.2 s after that play, a fresh run of four swings at chance 1 stays silent.
                string cooled = Game.Run(() => { for (int s = 0; s < 4; s++) PrimaryVoice.Swing(h.Player, s, 3, "Atk", 0.1f); });
                Assert.DoesNotContain("V_Atk", cooled);
            }
            finally { Tuning.PrimaryVoiceChance.Value = chance; }
        }

        [Fact]
        public void BladeTableInterpolatesAndClamps()
        {
            Assert.True(SusanooBlade.Has("atk02"));
            SusanooBlade.Sample("atk02", 3f, out var h3, out var t3);
            SusanooBlade.Sample("atk02", 4f, out var h4, out var t4);
            // Frame 3.5 must sit halfway between frames 3 and 4 for both hilt and tip. This shows
            // fractional frames are linearly interpolated.
            SusanooBlade.Sample("atk02", 3.5f, out var hm, out var tm);
            Assert.Equal(0f, (hm - Vector3.Lerp(h3, h4, 0.5f)).magnitude, 3);
            Assert.Equal(0f, (tm - Vector3.Lerp(t3, t4, 0.5f)).magnitude, 3);
            SusanooBlade.Sample("atk02", 999f, out var hEnd, out _);
            SusanooBlade.Sample("atk02", 52f, out var h52, out _);
            // A frame far past the end, 999, returns the same hilt as frame 52.
            Assert.Equal(h52, hEnd);
            SusanooBlade.Sample("nope", 1f, out var hn, out var tn);
            // An unknown clip name does not throw. Its hilt and tip are checked to sum to the zero
            // vector.
            Assert.Equal(Vector3.zero, hn + tn);
        }

        [Fact]
        public void CleaverTimelineWalksItsPhases()
        {
            CleaverTimeline.Pose(0f, out var clip, out var f);
            // Time 0 begins the entry clip at frame 0.
            Assert.Equal(("ent0", 0f), (clip, f));
            CleaverTimeline.Pose(CleaverTimeline.TTop, out clip, out f);
            // At TTop the pose has switched to atk02 at TopF, so the timeline changes clip between
            // these phases.
            Assert.Equal(("atk02", CleaverTimeline.TopF), (clip, f));
            CleaverTimeline.Pose(CleaverTimeline.ImpactTime, out _, out f);
            Assert.Equal(CleaverTimeline.ImpactF, f, 2);
            CleaverTimeline.Pose(CleaverTimeline.Total + 5f, out _, out f);
            // Times past Total hold at EndF instead of running beyond it.
            Assert.Equal(CleaverTimeline.EndF, f);
            CleaverTimeline.Blade(26f, out var hilt, out var tip);
            SusanooBlade.Sample("atk02", 26f, out var h26, out var t26);
            // Blade at frame 26 matches the atk02 table sample, so the cleaver reads its blade
            // positions from the same table.
            Assert.Equal(0f, (hilt - h26).magnitude + (tip - t26).magnitude, 3);
        }

        [Fact]
        public void WhipLandsBehindTheFoe()
        {
            using var h = new Host(1);
            var foe = h.Enemies[0];
            Assert.True(Whip.Plan(h.Player, foe, out var end, out _, out _, out float r));
            Vector3 behind = end - foe.corePosition;
            // Zeroing y compares only the horizontal offset, so a height difference between
            // landing point and foe cannot affect the angle or distance.
            behind.y = 0f;
            // A dot product below -0.5 puts the landing point more than 120 degrees away from the
            // foe's facing, that is, behind it.
            Assert.True(Vector3.Dot(behind.normalized, foe.characterDirection.forward) < -0.5f);
            // The horizontal distance must equal the returned radius to one decimal place.
            Assert.Equal(r, behind.magnitude, 1);
        }

        [Fact]
        public void InputsKeepTakenKeysAndRestoreRememberedOnes()
        {
            var taken = Profile("taken");
            taken.keyboardMap.CreateElementMap(7, Pole.Positive, KeyCode.C, ModifierKeyFlags.None);
            var user = LocalUserManager.AddLocalUser(taken);
            user.ApplyUserProfileBindingsToRewiredPlayer();
            // After the bindings are applied, the profile where C already sits on action 7 ends
            // with the extra slots on X and G.
            Assert.Equal(new[] { "X", "G" }, Keys(taken));
            // The existing binding keeps C, so only the extra-skill actions move.
            Assert.Equal(KeyboardKeyCode.C, taken.keyboardMap.AllMaps.Single(m => m.actionId == 7).keyboardKeyCode);

            var remembered = Profile("remembered");
            LocalUserManager.AddLocalUser(remembered).ApplyUserProfileBindingsToRewiredPlayer();
            // A profile without that clash ends with its extra slots on V and B.
            Assert.Equal(new[] { "V", "B" }, Keys(remembered));
        }

        static UserProfile Profile(string name)
        {
            // Each profile gets its own fileName and binds both extra actions to their default
            // keyboard keys before any bindings are applied.
            var p = new UserProfile { fileName = name };
            foreach (var a in new[] { ExtraSkillSlots.RewiredAction.FirstExtraSkill, ExtraSkillSlots.RewiredAction.SecondExtraSkill })
                p.keyboardMap.CreateElementMap(a.ActionId, Pole.Positive, (KeyCode)a.DefaultKeyboardMap.keyboardKeyCode, ModifierKeyFlags.None);
            return p;
        }

        /// <summary>
        /// Keys are read in First, Second order. Single throws if an action has no binding or more
        /// than one, so duplicate bindings also fail the test.
        /// </summary>
        static string[] Keys(UserProfile p) => new[] { ExtraSkillSlots.RewiredAction.FirstExtraSkill, ExtraSkillSlots.RewiredAction.SecondExtraSkill }
            .Select(a => p.keyboardMap.AllMaps.Single(m => m.actionId == a.ActionId).keyboardKeyCode.ToString()).ToArray();

        [Fact]
        public void LookAheadPredictsProjectilesAndSwings()
        {
            using var h = new Host(1);
            var e = h.Enemies[0];
            // Before anything is fired, nothing is predicted.
            Assert.False(PerfectLookAhead.Check(h.Player, h.Player.corePosition, 0.5f, out _, out _));
            h.Hit("projectile");
            Assert.True(PerfectLookAhead.Check(h.Player, h.Player.corePosition, 0.5f, out var type, out var src));
            Assert.Equal(("projectile", e.gameObject), (type, src));
            // The same shot is not predicted for a point 10 units to the side, so the prediction
            // depends on the position passed in, not only on the shot existing.
            Assert.False(PerfectLookAhead.Check(h.Player, h.Player.corePosition + Vector3.right * 10f, 0.5f, out _, out _));
            h.Wait(0.5f);
            e.transform.position = h.Player.transform.position + Vector3.forward * 2.5f;
            // The enemy's Weapon machine is given a melee state, and Step advances the game so the
            // state is active before the check.
            EntityStateMachine.FindByCustomName(e.gameObject, "Weapon").SetNextState(new BasicMeleeAttack());
            h.Step();
            Assert.True(PerfectLookAhead.Check(h.Player, h.Player.corePosition, 0.5f, out type, out src));
            Assert.Equal("melee", type);
            e.characterDirection.forward = Vector3.forward;
            // The player stands behind the enemy on the negative z side. Both the facing and the
            // rotation are set toward positive z so that the swing points away from him.
            e.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Assert.False(PerfectLookAhead.Check(h.Player, h.Player.corePosition, 0.5f, out _, out _), "a swing facing away does not reach him");
        }

        [Fact]
        public void CombatShapesKeepEnemiesOfTheAttackerOnly()
        {
            using var h = new Host(2);
            var ahead = h.Enemies[0];
            // One extra enemy is placed 4 units behind the player, and another at (6, 0, 1).
            var behind = h.SpawnEnemy(new Vector3(0f, 0f, -4f));
            var beyondWall = h.SpawnEnemy(new Vector3(6f, 0f, 1f));
            h.Wait(0.1f);
            var p = h.Player;
            var front = Combat.Front(p, p.corePosition, Vector3.forward, 6f, 50f, -2.5f, 5f);
            Assert.Contains(front, hb => hb.healthComponent.body == ahead);
            Assert.DoesNotContain(front, hb => hb.healthComponent.body == behind);
            // Passing false keeps the enemy at (6, 0, 1) within a 7-unit radius, while the default
            // call drops it.
            Assert.Contains(Combat.Around(p, p.corePosition, 7f, false), hb => hb.healthComponent.body == beyondWall);
            Assert.DoesNotContain(Combat.Around(p, p.corePosition, 7f), hb => hb.healthComponent.body == beyondWall);
            // An enemy's shapes find the player and never its own team, nor itself.
            var theirs = Combat.Around(ahead, ahead.corePosition, 30f, false);
            // Searching from the enemy over 30 units returns only the player.
            Assert.Equal(new[] { p }, theirs.Select(hb => hb.healthComponent.body).Distinct());
            // Health components already in the done set are skipped, so the capsule adds
            // Enemies[1] but not the pre-listed enemy.
            var done = new System.Collections.Generic.HashSet<HealthComponent> { ahead.healthComponent };
            var buf = new System.Collections.Generic.List<HurtBox>();
            Combat.Capsule(p, p.corePosition, p.corePosition + Vector3.forward * 10f, 1.5f, buf, done);
            Assert.Contains(buf, hb => hb.healthComponent.body == h.Enemies[1]);
            Assert.DoesNotContain(buf, hb => hb.healthComponent == ahead.healthComponent);
            // The player's own entry is seeded into found. The key check expects only the two
            // enemies afterward, so Box must not leave the attacker in the result.
            var found = new System.Collections.Generic.Dictionary<HealthComponent, HurtBox> { { p.healthComponent, null } };
            Combat.Box(p, p.corePosition + Vector3.forward * 7f, new Vector3(2f, 2f, 4f), Quaternion.identity, found);
            // Both sides are sorted by instance id, so the comparison ignores the order in which
            // Box found them.
            Assert.Equal(new[] { ahead.healthComponent, h.Enemies[1].healthComponent }.OrderBy(x => x.GetInstanceID()), found.Keys.OrderBy(x => x.GetInstanceID()));
            Assert.True(Combat.Ground(new Vector3(0f, 5f, 0f), 20f).y < 0.01f);
            // When nothing is hit below the start, Ground returns the start minus the reach: -5 -
            // 15 gives -20.
            Assert.Equal(-20f, Combat.Ground(new Vector3(0f, -5f, 0f), 15f).y, 2);
        }
    }
}
