/*
 * Creates every skill definition for the fighter, registers its display text and installs the
 * definitions on the body prefab. Build makes the base kit through Make, which also registers each
 * definition. It then calls BuildSusanoo, which makes the transformed kit and fills
 * MadaraController.SusanooDefs. Only after that does Build wire the slots. Assign gives each slot
 * its own one-variant family, and every definition and family ends up in Plugin.Skills or
 * Plugin.Families. MadaraMain replaces the default jump handling so a wall run can claim the jump
 * input first.
 */
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Reflection;
using Rewired;
using UnityEngine;
using System.Linq;
using ExtraSkillSlots;
using RoR2.Networking;
using MadaraMod;
namespace MadaraMod
{
    public static class SkillSetup
    {
        /// <summary>
        /// The base kit. These fields are filled by Build and stay null until it has run.
        /// </summary>
        public static SkillDef Combo, Fire, Dash, Gaze, Return;
        public static SusanooSkillDef Susanoo;
        /// <summary>
        /// The transformed kit. BuildSusanoo fills these and also copies most of them into
        /// MadaraController.SusanooDefs.
        /// </summary>
        public static SkillDef Sword, Magatama, Stride, Guard;
        public static CleaverSkillDef Cleaver;
        public static LockedSkillDef Timer;
        public static SpentSkillDef Consumed;

        /// <summary>
        /// Creates a definition of type T, derives its names from key, registers title and
        /// description under the derived tokens and adds it to Plugin.Skills. For key "s_m1" the
        /// name is "Madara_s_m1", the name token "MADARA_SKILL_S_M1" and the description token
        /// "MADARA_SKILL_S_M1_DESC". Callers change fields after Make returns. Those changes take
        /// effect because the returned object is the same instance already added to the list.
        /// </summary>
        private static T Make<T>(string key, string title, string description,
            Type state, string machine, float cooldown, string icon) where T : SkillDef
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = def.skillName = "Madara_" + key;
            def.skillNameToken = "MADARA_SKILL_" + key.ToUpperInvariant();
            def.skillDescriptionToken = def.skillNameToken + "_DESC";
            def.icon = Media.Icon(icon);
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            // The defaults are one charge, one charge back per recharge and one charge spent per
            // use. With beginSkillCooldownOnSkillEnd false, the cooldown starts when the skill is
            // activated.
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = false;
            def.resetCooldownTimerOnUse = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCombatSkill = true;
            def.mustKeyPress = false;
            def.interruptPriority = InterruptPriority.Skill;
            def.cancelSprintingOnActivation = true;
            def.canceledFromSprinting = false;
            LanguageAPI.Add(def.skillNameToken, title);
            LanguageAPI.Add(def.skillDescriptionToken, description);
            Plugin.Skills.Add(def);
            return def;
        }

        public static void Build(GameObject body)
        {
            // These keyword entries are referenced by token through the keywordTokens arrays of
            // Dash and Gaze below.
            LanguageAPI.Add("MADARA_KEYWORD_PERFECT", "<style=cKeywordName>Perfect Dodge</style><style=cSub>Dash just before a hostile attack lands (or while a red Foresight cue is about to hit you): the attack misses completely, you leave an afterimage, gain 0.5s of invulnerability and refund half the cooldown. Against a melee attacker, whip around it and strike its back for <style=cIsDamage>700%</style>.</style>");
            LanguageAPI.Add("MADARA_KEYWORD_VULNERABLE", "<style=cKeywordName>Vulnerable</style><style=cSub>Takes +20% damage from every source.</style>");
            Combo = Make<SkillDef>("m1", "Battlefield Martial Arts",
                "Advance through enemies with a four-strike combo: " + "<style=cIsDamage>280%</style> palm strike, <style=cIsDamage>300%</style> gunbai sweep, " + "a spinning kama and gunbai combination for <style=cIsDamage>2x180%</style>, " + "then a <style=cIsDamage>550%</style> gunbai smash whose wind-pressure shockwave " + "<style=cIsUtility>knocks back</style> everything nearby.",
                typeof(GunbaiCombo), "Weapon", 0f, "m1_combo");
            // With zero stock required and consumed and a 0 cooldown, the combo fires on every
            // press. Any is the lowest priority, so a press only takes over a state whose minimum
            // interrupt priority is Any.
            Combo.stockToConsume = 0;
            Combo.requiredStock = 0;
            Combo.interruptPriority = InterruptPriority.Any;
            Combo.cancelSprintingOnActivation = true;

            Fire = Make<SkillDef>("m2", "Fire Style: Majestic Destroyer Flame",
                "Draw a deep breath and exhale an <style=cIsDamage>enormous wall of fire</style> that " + "rolls 70m forward, 45m wide and 24m tall, <style=cIsDamage>igniting</style> everything it swallows for up to <style=cIsDamage>6x300%</style>.",
                typeof(GreatFireAnnihilation), "Weapon", Tuning.FireCooldown.Value, "m2_fire");
            // PrioritySkill lets the breath cut into a state asking for up to PrioritySkill, such
            // as GunbaiCombo during its first half. mustKeyPress needs a fresh press, so holding
            // the button does not fire it again.
            Fire.interruptPriority = InterruptPriority.PrioritySkill;
            Fire.mustKeyPress = true;

            Dash = Make<SkillDef>("shift", "Sharingan Evasion",
                "<style=cIsUtility>Dash</style> in your movement direction with brief invulnerability. Time it as an attack arrives for a <style=cIsUtility>Perfect Dodge</style>." + " Holds <style=cIsUtility>2 charges</style>.",
                typeof(SharinganDash), "Body", Tuning.DashCooldown.Value, "shift_dash");
            // The configured charge count is clamped to at least one: a value of 0 or -2 gives 1
            // charge, and 3 gives 3. Dash runs on the Body machine, so it is separate from the
            // Weapon-machine attacks.
            Dash.baseMaxStock = Mathf.Max(1, Tuning.DashCharges.Value);
            Dash.isCombatSkill = false;
            Dash.mustKeyPress = true;
            // Dashing keeps the sprint state rather than cancelling it.
            Dash.cancelSprintingOnActivation = false;
            Dash.interruptPriority = InterruptPriority.Any;
            Dash.keywordTokens = new[] { "MADARA_KEYWORD_PERFECT" };

            Gaze = Make<SkillDef>("r", "Sharingan Genjutsu: Sovereign Gaze",
                "Ensnare everything in a 50m cone in genjutsu: enemies are " + "<style=cIsUtility>stunned</style> for 2.5s and <style=cIsUtility>lose their target</style>. Bosses are <style=cIsUtility>slowed</style> and made <style=cIsDamage>Vulnerable</style> instead.",
                typeof(SovereignGaze), "Weapon", Tuning.GazeCooldown.Value, "r_gaze");
            Gaze.interruptPriority = InterruptPriority.PrioritySkill;
            Gaze.mustKeyPress = true;
            Gaze.keywordTokens = new[] { "MADARA_KEYWORD_VULNERABLE" };

            Return = Make<SkillDef>("x", "Gunbai: Uchiha Return",
                "Hold to raise the gunbai for up to 2s. The first attack that strikes it is " + "<style=cIsUtility>absorbed</style> and hurled back at the attacker as a wind blast for " + "<style=cIsDamage>600%</style> plus <style=cIsDamage>half the damage absorbed</style> (up to 2000%), with heavy <style=cIsUtility>knockback</style>.",
                typeof(UchihaReturn), "Weapon", Tuning.ReturnCooldown.Value, "x_return");
            Return.interruptPriority = InterruptPriority.PrioritySkill;
            Return.mustKeyPress = true;
            Return.cancelSprintingOnActivation = true;

            // The transformation runs on the machine named "Susanoo", which the Timer definition
            // below also uses. Its cooldown is the configured SusanooCooldown.
            Susanoo = Make<SusanooSkillDef>("c", "Susanoo: Sovereign of War",
                "Awaken the Eternal Mangekyo and clad yourself in an <style=cIsUtility>armored Susanoo</style> for " + "<style=cIsUtility>30s</style>: <style=cIsUtility>+100 armor</style> and a new set of giant chakra techniques. The cooldown starts when Susanoo is called.",
                typeof(SusanooActivate), "Susanoo", Tuning.SusanooCooldown.Value, "c_susanoo");
            Susanoo.isCombatSkill = false;
            Susanoo.mustKeyPress = true;
            Susanoo.interruptPriority = InterruptPriority.Any;
            Susanoo.cancelSprintingOnActivation = false;

            // BuildSusanoo has to run here so the transformed definitions and
            // MadaraController.SusanooDefs exist before the slots are wired.
            BuildSusanoo();
            var skills = body.GetComponent<SkillLocator>();
            // The passive only stores token strings and an icon. The strings behind those tokens
            // are registered just below.
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.skillNameToken = "MADARA_PASSIVE";
            skills.passiveSkill.skillDescriptionToken = "MADARA_PASSIVE_DESC";
            skills.passiveSkill.icon = Media.Icon("passive");
            LanguageAPI.Add("MADARA_PASSIVE", "Eternal Mangekyo: Battlefield Foresight");
            LanguageAPI.Add("MADARA_PASSIVE_DESC",
                "Madara sees attacks before they land. <style=cIsUtility>Red trajectories and impact rings</style> mark " + "incoming projectiles, and enemies winding up a strike nearby glow red. Dash into a marked attack for a <style=cIsUtility>Perfect Dodge</style>.");
            // Each standard slot gets its own family, named "MadaraFamily" plus the slot label,
            // for example "MadaraFamilyPrimary".
            Assign(skills.primary, Combo, "Primary");
            Assign(skills.secondary, Fire, "Secondary");
            Assign(skills.utility, Dash, "Utility");
            Assign(skills.special, Gaze, "Special");
            // The two extra slots are new GenericSkill components held by ExtraSkillLocator. Their
            // skillName values tell the two components on the same object apart and are set before
            // Assign runs.
            var slots = body.AddComponent<ExtraSkillLocator>();
            slots.extraFirst = body.AddComponent<GenericSkill>();
            slots.extraSecond = body.AddComponent<GenericSkill>();
            slots.extraFirst.skillName = "MadaraReturn";
            slots.extraSecond.skillName = "MadaraSusanoo";
            Assign(slots.extraFirst, Return, "Return");
            Assign(slots.extraSecond, Susanoo, "Susanoo");
            // The voice selection callbacks add their families and definitions to the same Plugin
            // lists that Make and Assign fill.
            VoiceLoadout.Register(body, "MADARA", Media.Icon("voice_jp"),
                Media.Icon("voice_en"),
                f => { Plugin.Families.Add(f); },
                d => { Plugin.Skills.Add(d); });
        }

        private static void BuildSusanoo()
        {
            // Like Combo, the sword needs and spends no stock, so the Susanoo primary fires on
            // every press.
            Sword = Make<SkillDef>("s_m1", "Susanoo: Giant Chakra Sword",
                "The Susanoo swings its chakra blade in a four-cut combo: " + "<style=cIsDamage>600%</style>, <style=cIsDamage>650%</style>, <style=cIsDamage>700%</style>, then an overhead cleave for " + "<style=cIsDamage>1000%</style> that <style=cIsUtility>stuns</style>. The blade reaches high and wide.",
                typeof(SusanooSword), "Weapon", 0f, "s_m1_sword");
            Sword.stockToConsume = 0; Sword.requiredStock = 0;
            Sword.interruptPriority = InterruptPriority.Any;

            Magatama = Make<SkillDef>("s_m2", "Susanoo: Yasaka Magatama",
                "Hurl <style=cIsDamage>3</style> spinning chakra magatama at the crosshair, each " + "bursting for <style=cIsDamage>500%</style> in a 6m blast. Hits flyers.",
                typeof(YasakaMagatama), "Weapon", Tuning.MagatamaCooldown.Value, "s_m2_magatama");
            Magatama.interruptPriority = InterruptPriority.PrioritySkill;
            Magatama.mustKeyPress = true;

            Stride = Make<SkillDef>("s_shift", "Susanoo: Devastating Stride",
                "The Susanoo <style=cIsUtility>lunges 18m</style>, shoving enemies aside, and lands " + "with a <style=cIsDamage>400%</style> slam that <style=cIsUtility>stuns</style>.",
                typeof(SusanooStride), "Body", Tuning.StrideCooldown.Value, "s_shift_stride");
            Stride.isCombatSkill = false;
            Stride.mustKeyPress = true;
            Stride.cancelSprintingOnActivation = false;
            Stride.interruptPriority = InterruptPriority.Any;

            Guard = Make<SkillDef>("s_r", "Susanoo: Armored Guard",
                "The Susanoo raises its arms and armor for <style=cIsUtility>2.5s</style>, " + "<style=cIsUtility>blocking 80%</style> of all incoming damage.",
                typeof(SusanooGuard), "Weapon", Tuning.GuardCooldown.Value, "s_r_guard");
            Guard.interruptPriority = InterruptPriority.PrioritySkill;
            Guard.mustKeyPress = true;
            Guard.isCombatSkill = false;

            // Mountain Cleaver has a 0 cooldown and uses CleaverSkillDef. Consumed is built right
            // after it as the spent counterpart.
            Cleaver = Make<CleaverSkillDef>("s_x", "Perfect Susanoo: Mountain Cleaver",
                "Once per Susanoo: the full <style=cIsUtility>Perfect Susanoo</style> rises 50m tall and cleaves " + "the battlefield in two for <style=cIsDamage>5000%</style>. The cut and its shockwave reach " + "<style=cIsDamage>120m</style> ahead across a 60m band and strike enemies at <style=cIsUtility>any height</style>.",
                typeof(MountainCleaver), "Body", 0f, "s_x_cleaver");
            Cleaver.interruptPriority = InterruptPriority.PrioritySkill;
            Cleaver.mustKeyPress = true;
            Cleaver.cancelSprintingOnActivation = true;
            Consumed = Make<SpentSkillDef>("s_x_used", "Mountain Cleaver: Spent",
                "The Perfect Susanoo has already struck in this transformation. It returns with the next Susanoo.",
                typeof(SusanooLocked), "Weapon", 0f, "s_x_consumed");
            // A requiredStock of 1000 against the single charge that Make sets means these stock
            // settings never meet the activation requirement. The same holds for Timer below.
            Consumed.requiredStock = 1000; Consumed.isCombatSkill = false;

            Timer = Make<LockedSkillDef>("s_c", "Susanoo: Time Remaining",
                "Susanoo is active. The counter shows the seconds left before it dissolves.",
                typeof(SusanooLocked), "Susanoo", 600f, "s_c_timer");
            Timer.requiredStock = 1000; Timer.isCombatSkill = false;
            // The table is filled at indices 0 to 5 in this order: Sword, Magatama, Stride,
            // Cleaver, Guard, Timer. Consumed is not placed in it.
            MadaraController.SusanooDefs[0] = Sword;
            MadaraController.SusanooDefs[1] = Magatama;
            MadaraController.SusanooDefs[2] = Stride;
            MadaraController.SusanooDefs[3] = Cleaver;
            MadaraController.SusanooDefs[4] = Guard;
            MadaraController.SusanooDefs[5] = Timer;
        }

        /// <summary>
        /// Wraps one definition in a new single-variant family and binds that family to the given
        /// slot. The viewable node is keyed by the definition's skillName.
        /// </summary>
        private static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            var f = ScriptableObject.CreateInstance<SkillFamily>();
            f.name = "MadaraFamily" + slot;
            f.variants = new[] { new SkillFamily.Variant {
                skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false, null) } };
            // Binds the family by writing GenericSkill's non-public _skillFamily field through
            // reflection. This makes the slot's variants exactly the one built here.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(s, f);
            // Every slot family is added to Plugin.Families alongside the ones created by
            // VoiceLoadout.
            Plugin.Families.Add(f);
        }
    }

    /// <summary>Suppresses the normal jump while the wall run owns the jump input.</summary>
    public sealed class MadaraMain : GenericCharacterMain
    {
        /// <summary>
        /// Checks the WallRun component on the same object on each call. If that component reports
        /// it owns the jump, the pending jump flag is cleared and the base jump is skipped for this
        /// call. Otherwise the normal jump logic runs.
        /// </summary>
        public override void ProcessJump()
        {
            WallRun wall = GetComponent<WallRun>();
            if (wall != null && wall.OwnsJump()) { jumpInputReceived = false; return; }
            base.ProcessJump();
        }
    }
}
