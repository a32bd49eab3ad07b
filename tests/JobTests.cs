/*
 * One test for each job of the mod, run as the example runs it: through the host, each with its
 * own bodies, asserting the result the job must show.
 */
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using EntityStates;
using ExtraSkillSlots;
using MadaraMod.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace MadaraMod.Tests
{
    /// <summary>
    /// Each test builds its own Host (or several) and, where it needs the trace, wraps the steps in
    /// Game.Run; assertions are made on the captured text, on the bodies' health and position, and
    /// on the plugin's registered content.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so this runs before every test; Game.Start returns
        /// at once after the first load, so the plugin loads only once per run.
        /// </summary>
        public JobTests() { Game.Start(); }

        /// <summary>
        /// The pattern is a regular expression, so callers escape literal parentheses, as in
        /// "MadaraBody\\(Clone\\)".
        /// </summary>
        static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;
        /// <summary>
        /// Gives the type name of the named machine's current state, or null when that machine has
        /// no state set.
        /// </summary>
        static string State(CharacterBody b, string machine) => EntityStateMachine.FindByCustomName(b.gameObject, machine).state?.GetType().Name;

        [Fact]
        public void LoadAndRegister()
        {
            Assert.Contains("MADARA_BUILD", Game.LoadLog);
            Assert.Contains("MADARA_WARM ms=", Game.LoadLog);
            // The body index is matched as any digits, while the skill count must equal the
            // plugin's own list.
            Assert.Matches("MADARA_READY body=\\d+ skills=" + Plugin.Skills.Count, Game.LoadLog);
            var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == Plugin.Id);
            Assert.Equal(new[] { "MadaraBody" }, pack.bodyPrefabs.Select(b => b.name));
            Assert.Equal(Plugin.Survivor, pack.survivorDefs.Single());
            Assert.Equal(Plugin.Skills.Count, pack.skillDefs.Count);
            // Assert.Equal compares the sequences in order, so the buffs must be registered in
            // exactly this order.
            Assert.Equal(new[] { "MadaraVulnerable", "MadaraGenjutsu", "MadaraSusanooArmor" }, pack.buffDefs.Select(b => b.name));
            Assert.Contains(pack.effectDefs, d => d.prefab.name == "MadaraHit");
            Assert.Contains(typeof(MadaraDeath), pack.entityStateTypes);
            // BodyIndex.None is what the catalog gives for an unknown body, so this proves the
            // body was added to the catalog.
            Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex(Plugin.Body));
        }

        [Fact]
        public void ConfigWritesDefaultsReadsEditsAndClamps()
        {
            string cfg = File.ReadAllText(Game.ConfigFile);
            // Hit 2 is absent from the file Game.Start wrote, so finding it shows the loader
            // writes defaults for keys that are not yet present.
            Assert.Contains("Hit 2 damage = 3", cfg);
            Assert.Contains("# Default value: 2.8", cfg);
            Assert.Equal(5f, Tuning.M1Hit1.Value);
            // Game.Start wrote 40 for this key, yet it reads as 25, so the edited value is
            // expected to be clamped.
            Assert.Equal(25f, Tuning.WallSpeed.Value);
            using var h = new Host();
            // The press is captured separately from the wait; both outputs are joined below so
            // that the damage line can come from either step.
            string log = Game.Run(() => h.Press("m1"));
            // The edited coefficient reaches the first strike: 5 x the base damage of 12.
            Assert.Matches("-> LemurianBody\\(Clone\\) (60|120)\\.0 ", Game.Run(() => h.Wait(0.5f)) + log);
        }

        [Fact]
        public void ExtraSkillKeysAreXAndC()
        {
            // Game.Start left "V,B" under a different profile key, yet the keys are expected to be
            // X and C.
            Assert.Equal(new[] { "X", "C" }, Host.Keys());
            Assert.Contains("= X,C", File.ReadAllText(Game.ConfigFile));
            // A rebinding on the settings screen is remembered for the profile.
            Host.Bind("first", "Z");
            Assert.Contains("Profile example = Z,C", File.ReadAllText(Game.ConfigFile));
        }

        [Fact]
        public void LobbyShowsDisplayAndPlaysVoiceByLanguage()
        {
            GameObject shown = null;
            // Run returns only the printed text, so the lobby's display object is captured through
            // the closure.
            string jp = Game.Run(() => shown = Host.Lobby(VoiceLoadout.Lang.Japanese));
            Assert.Equal("MadaraDisplay(Clone)", shown.name);
            Assert.Contains("MADARA_SELECT_VOICE lang=Japanese event=Play_Madara_V_Select", jp);
            string en = Game.Run(() => Host.Lobby(VoiceLoadout.Lang.English));
            Assert.Contains("event=Play_Madara_VE_Select", en);
            // Voice choice persists across tests in the one process; resetting to Japanese keeps
            // later tests, which expect the V_ events, valid.
            Host.SetVoice(VoiceLoadout.Lang.Japanese);
        }

        [Fact]
        public void PrimaryComboStrikesFourTimesAndSmashStuns()
        {
            using var h = new Host();
            string log = Game.Run(() => { h.Press("m1", 3f); h.Wait(0.5f); });
            // At least four entries of the combo state on the Weapon machine are expected in the
            // trace, one per strike.
            Assert.True(Count(log, "Weapon GunbaiCombo") >= 4);
            Assert.True(h.Enemies[0].healthComponent.health < h.Enemies[0].healthComponent.fullHealth);
            Assert.Contains("stun LemurianBody", log);
            Assert.True(h.Enemies[0].transform.position.z > 5.5f, "the strikes knock the enemy back");
        }

        [Fact]
        public void FireWallBurnsAndASecondCastIsRefused()
        {
            using var h = new Host();
            string log = Game.Run(() => { h.Press("m2"); h.Press("m2"); h.Wait(4f); });
            // Exactly one skill line means the second m2 press, made while the wall is still up,
            // is refused.
            Assert.Equal(1, Count(log, "skill MadaraBody\\(Clone\\) Madara_m2"));
            Assert.All(h.Enemies, e => Assert.True(e.healthComponent.health < e.healthComponent.fullHealth));
            // A damage line showing 3.0 before "hp=" is expected among the burn hits.
            Assert.Contains(" 3.0 hp=", log);
        }

        [Fact]
        public void DashMovesAndSpendsACharge()
        {
            using var h = new Host();
            h.Move(0f, 1f);
            h.Press("shift");
            h.Wait(0.5f);
            Assert.True(h.Player.transform.position.z > 6f);
            // After a single dash, exactly one utility charge is expected to remain.
            Assert.Equal(1, h.Player.skillLocator.utility.stock);
        }

        [Fact]
        public void DashRejectsAShot()
        {
            using var h = new Host();
            h.Press("shift");
            string log = Game.Run(() => h.Hit("shot"));
            Assert.Contains("-> MadaraBody(Clone) rejected", log);
            // Health stays full, so the rejected shot must not have dealt any damage.
            Assert.Equal(h.Player.healthComponent.fullHealth, h.Player.healthComponent.health);
        }

        [Fact]
        public void PerfectDodgeOfAMeleeSwingBringsTheWhipCounter()
        {
            using var h = new Host();
            var foe = h.Enemies[0];
            h.Press("shift");
            string log = Game.Run(() => { h.Hit("melee"); h.Wait(1f); });
            // The counter marks the attacker who swung, not the player.
            Assert.True(foe.HasBuff(Plugin.Genjutsu));
            Assert.Contains("Body WhipCounter", log);
            Assert.True(foe.healthComponent.health < foe.healthComponent.fullHealth);
            Assert.Equal(h.Player.healthComponent.fullHealth, h.Player.healthComponent.health);
        }

        [Fact]
        public void GazeStunsAndBlindsEnemiesAndMakesTheBossVulnerable()
        {
            // Index 2 of this host's enemies is treated as the boss below.
            using var h = new Host(3, true);
            // The wait lets the enemy AI pick up a target first, so that clearing the target after
            // the gaze can be seen.
            h.Wait(0.6f);
            var ai = h.Enemies[0].master.GetComponent<RoR2.CharacterAI.BaseAI>();
            Assert.NotNull(ai.currentEnemy.gameObject);
            h.Press("r");
            h.Wait(0.3f);
            Assert.Equal("StunState", State(h.Enemies[0], "Body"));
            Assert.Null(ai.currentEnemy.gameObject);
            var boss = h.Enemies[2];
            Assert.True(boss.HasBuff(Plugin.Vulnerable) && boss.HasBuff(Plugin.Genjutsu));
            // The boss gets the debuffs but, unlike ordinary enemies, is not stunned.
            Assert.NotEqual("StunState", State(boss, "Body"));
            float before = boss.healthComponent.health;
            // A hit with coefficient 1 and no crit isolates the vulnerability bonus.
            Game.Run(() => Combat.Deal(h.Player, boss.mainHurtBox, boss.corePosition, 1f, 0f, false, Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special));
            // If the player's damage were 12 and the bonus 0.5, the boss would lose 12 × 1.5 = 18,
            // checked to two decimals.
            Assert.Equal(h.Player.damage * (1f + Tuning.GazeVulnerableBonus.Value), before - boss.healthComponent.health, 2);
        }

        [Fact]
        public void UchihaReturnAbsorbsAHitAndReleasesIt()
        {
            using var h = new Host();
            // Uchiha Return is held and a blast is thrown at the player during it; the enemy's
            // lost health shows the stored hit was released.
            string log = Game.Run(() => { h.Press("x", 2f); h.Hit("blast"); h.Wait(1f); });
            Assert.Contains("-> MadaraBody(Clone) rejected", log);
            Assert.Contains("MADARA_RETURN absorbed=", log);
            Assert.True(h.Enemies[0].healthComponent.health < h.Enemies[0].healthComponent.fullHealth);
        }

        [Fact]
        public void UchihaReturnAloneWhiffsIntoRecover()
        {
            using var h = new Host();
            // With no incoming hit, the skill must fall into its recover state and never print the
            // release line.
            string log = Game.Run(() => { h.Press("x", 2f); h.Wait(0.1f); });
            Assert.Contains("Weapon UchihaReturnRecover", log);
            Assert.DoesNotContain("MADARA_RETURN", log);
        }

        [Fact]
        public void SusanooFormArmorsSwapsTheSkillsAndEnds()
        {
            using var h = new Host();
            // The armor is read before the form starts, so the Susanoo's bonus can be checked as
            // an exact difference.
            float armor = h.Player.armor;
            h.Press("c");
            h.Wait(1f);
            var c = h.Player.GetComponent<MadaraController>();
            Assert.Equal(MadaraController.Form.Susanoo, c.CurrentForm);
            Assert.Equal(armor + Tuning.SusanooArmor.Value, h.Player.armor);
            Assert.Equal("Madara_s_m1", h.Player.skillLocator.primary.skillDef.skillName);
            Assert.Equal("Madara_s_c", h.Player.GetComponent<ExtraSkillLocator>().extraSecond.skillDef.skillName);
            Assert.True(c.Remaining > 0f);
            // The extra half second leaves time for the form to end and for the skills and armor
            // to be restored.
            h.Wait(c.Remaining + 0.5f);
            Assert.Equal(MadaraController.Form.Normal, c.CurrentForm);
            Assert.Equal("Madara_m1", h.Player.skillLocator.primary.skillDef.skillName);
            Assert.Equal(armor, h.Player.armor);
        }

        [Fact]
        public void SusanooSwordCutsFourTimesAndTheFourthStuns()
        {
            using var h = new Host();
            h.Press("c"); h.Wait(1f);
            string log = Game.Run(() => { h.Press("m1", 3f); h.Wait(0.3f); });
            Assert.True(Count(log, "Weapon SusanooSword") >= 4);
            Assert.Contains("stun LemurianBody", log);
            Assert.True(h.Enemies[0].healthComponent.health < h.Enemies[0].healthComponent.fullHealth);
        }

        [Fact]
        public void MagatamaBurstsOnTheEnemies()
        {
            using var h = new Host();
            h.Press("c"); h.Wait(1f);
            string log = Game.Run(() => { h.Press("m2"); h.Wait(2f); });
            Assert.Contains("Weapon YasakaMagatama", log);
            // At least three damage lines from the player to the Lemurians are expected during the
            // burst.
            Assert.True(Count(log, "damage MadaraBody\\(Clone\\) -> LemurianBody") >= 3);
            // Both faces of the bead, body and head alike, are lit from outside.
            var mesh = SusanooFx.MagatamaMesh;
            var v = mesh.vertices; var n = mesh.normals;
            // Only vertices whose normal lies mostly along z are checked; their normal must face
            // the same side as the vertex, for example z 0.2 with normal z 0.9 gives 0.18 and
            // passes, while normal z −0.9 fails.
            Assert.All(Enumerable.Range(0, v.Length).Where(i => Mathf.Abs(n[i].z) > 0.5f), i => Assert.True(n[i].z * v[i].z > 0f));
        }

        [Fact]
        public void StrideLungesShovesAndSlams()
        {
            using var h = new Host();
            h.Press("c"); h.Wait(1f);
            h.Move(0f, 1f);
            h.Press("shift");
            // The stick is released right after the press, so the distance covered comes from the
            // stride alone.
            h.Move(0f, 0f);
            string log = Game.Run(() => h.Wait(1f));
            // The player must end between 16 and 21 units along z.
            Assert.InRange(h.Player.transform.position.z, 16f, 21f);
            Assert.Contains("stun LemurianBody", log);
            Assert.Contains(h.Enemies, e => Mathf.Abs(e.transform.position.x) > 1f);
        }

        [Fact]
        public void GuardBlocksMostOfAHit()
        {
            float plain;
            using (var unguarded = new Host())
            {
                unguarded.Hit("melee"); unguarded.Wait(0.6f);
                // The unguarded host is disposed before the guarded one is made, so the two runs
                // do not overlap.
                plain = unguarded.Player.healthComponent.fullHealth - unguarded.Player.healthComponent.health;
            }
            using var h = new Host();
            h.Press("c"); h.Wait(1f);
            h.Press("x");
            h.Hit("melee"); h.Wait(0.6f);
            Assert.True(h.Player.GetComponent<MadaraController>().Guarding);
            float taken = h.Player.healthComponent.fullHealth - h.Player.healthComponent.health;
            // 80% is blocked before the Susanoo's extra armor cuts the rest.
            Assert.InRange(taken, 0.01f, plain * 0.2f);
        }

        [Fact]
        public void MountainCleaverHitsEachEnemyOnceAndOnlyOncePerForm()
        {
            using var h = new Host();
            h.Press("c"); h.Wait(1f);
            bool slashShown = false;
            string log = Game.Run(() =>
            {
                h.Press("r");
                // Stepping frame by frame catches the slash renderer in the frames it is enabled,
                // which a single long wait could skip.
                for (float t = 0f; t < 4f; t += Host.Frame) { h.Step(); slashShown |= Object.FindObjectsOfType<MeshRenderer>().Any(r => r.name == "slash" && r.enabled); }
                // A second press in the same form must not cast again.
                h.Press("r"); h.Wait(0.5f);
            });
            Assert.True(slashShown, "the sky slash is shown at the impact");
            Assert.Equal(1, Count(log, "skill MadaraBody\\(Clone\\) Madara_s_x"));
            float dmg = Tuning.CleaverDamage.Value * h.Player.damage;
            // The damage from each cut may be the base value or double it; with a coefficient of 6
            // and damage 12, lines showing 72.0 or 144.0 count, and exactly three must appear.
            Assert.Equal(3, Count(log, "damage MadaraBody\\(Clone\\) -> LemurianBody\\(Clone\\) (" + dmg.ToString("0.0") + "|" + (2f * dmg).ToString("0.0") + ") "));
        }

        [Fact]
        public void ForesightCuesAProjectileAndADashIntoItIsPerfect()
        {
            using var h = new Host();
            var foe = h.Enemies[0];
            h.Hit("projectile");
            h.Wait(0.1f);
            Assert.StartsWith("projectile eta=", Foresight.LastCueText);
            // A second host is used so the dash meets a fresh projectile without the first host's
            // earlier wait.
            using var d = new Host();
            d.Hit("projectile");
            string log = Game.Run(() => { d.Press("shift"); d.Wait(0.3f); });
            Assert.Contains("-> MadaraBody(Clone) rejected", log);
            Assert.True(d.Enemies[0].HasBuff(Plugin.Genjutsu));
        }

        [Fact]
        public void WallRunRunsAtTheConfiguredSpeedAndJumpKicksOff()
        {
            using var h = new Host();
            var wall = h.Player.GetComponent<WallRun>();
            h.Move(1f, 1f);
            h.Press("jump");
            h.Wait(0.6f);
            Assert.True(wall.ViewRunning);
            Assert.Equal(Tuning.WallSpeed.Value, h.Player.characterMotor.velocity.magnitude, 1);
            // A normal of −1 on x means the wall stands on the +x side of the player.
            Assert.Equal(-1f, wall.ViewNormal.x, 2);
            h.Press("jump");
            // Checked right after the press, with no wait, so the jump must end the run at once.
            Assert.False(wall.ViewRunning);
            // A negative x velocity carries the player away from the +x wall.
            Assert.True(h.Player.characterMotor.velocity.x < 0f, "the kick pushes him away from the wall");
        }

        [Fact]
        public void DeathEntersMadaraDeathAndEndsTheForm()
        {
            using var h = new Host();
            h.Press("c"); h.Wait(1f);
            string log = Game.Run(() => h.Die());
            Assert.Contains("Body MadaraDeath", log);
            // Dying inside the Susanoo form must return the controller to the normal form.
            Assert.Equal(MadaraController.Form.Normal, h.Player.GetComponent<MadaraController>().CurrentForm);
        }

        [Fact]
        public void VoiceLinesFollowTheLoadoutOneAtATime()
        {
            using var jp = new Host();
            string a = Game.Run(() => { jp.Press("r"); jp.Wait(0.5f); });
            Assert.Contains("sound Play_Madara_V_Gaze", a);
            // The Japanese host is disposed here so the English host runs alone.
            jp.Dispose();
            using var en = new Host(voice: VoiceLoadout.Lang.English);
            Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(en.Player));
            string b = Game.Run(() => { en.Press("r"); en.Wait(0.5f); });
            Assert.Contains("sound Play_Madara_VE_Gaze", b);
            // A second line is refused while the first is still playing.
            Assert.False(Snd.Voice(en.Player, "Gaze", 1f), "a second line waits for the first");
            Host.SetVoice(VoiceLoadout.Lang.Japanese);
        }

        [Fact]
        public void AiMasterSpawnsThisSurvivor()
        {
            using var h = new Host(0);
            var b = h.Ai();
            Assert.Equal("MadaraBody(Clone)", b.name);
            Assert.Equal(BodyCatalog.FindBodyIndex(Plugin.Body), BodyCatalog.FindBodyIndex(b.gameObject));
        }

        [Fact]
        public void RigIsBuiltOnBodyAndDisplayInTheChosenSkin()
        {
            using var h = new Host(0, skin: 2);
            // The skin shown on the rig must match the skin index the host was given.
            Assert.Equal(2, CharVisual.ShownSkin(CharVisual.Find(h.Player)));
            Assert.NotEmpty(h.Player.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            Assert.NotEmpty(Plugin.Display.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        }
    }
}
