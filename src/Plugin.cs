/*
 * Registers a playable survivor by cloning stock Commando and Merc prefabs, then hands the results
 * to the game's content loading. Awake sets up config, media, sound, input and wall running first,
 * then runs Build, installs stat hooks and registers the Provider. Build fills the shared static
 * fields and lists (Body, Display, Master, Survivor, the buffs, Skills, Families, NetworkPrefabs).
 * Provider later copies all of them into one ContentPack, so everything must exist before the game
 * asks for static content. Work that needs the loaded catalogs (warm-ups, visual rules, the ready
 * log) is deferred to RoR2Application.onLoad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace MadaraMod
{
    [BepInPlugin(Id, "Madara Uchiha", Version)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots", BepInDependency.DependencyFlags.HardDependency)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id serves both as the BepInEx plugin GUID and as the ContentPack identifier set in
        /// Provider.
        /// </summary>
        public const string Id = "garvedex.MadaraUchiha", Version = "0.7.2";
        public static Plugin Instance;
        public static ManualLogSource Log;
        /// <summary>
        /// These statics are shared: Build assigns them, Provider registers them, and other classes
        /// such as the selection voice look up Plugin.Body.
        /// </summary>
        public static GameObject Body, Display, Master;
        public static SurvivorDef Survivor;
        public static BuffDef Vulnerable, Genjutsu, SusanooArmor;

        void Awake()
        {
            // Log is assigned first so every later setup step can write to it.
            Instance = this; Log = Logger;
            // Tuning is bound before Build, because Build reads its Value fields for base stats.
            Tuning.Bind(Config);
            Media.Load();
            Snd.Init();
            Inputs.Install();
            WallRun.Install();
            gameObject.AddComponent<MadaraSelectionVoice>();
            Build();
            Hooks();
            // The provider only copies what Build already created, so it is registered after Build
            // and Hooks.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            Logger.LogInfo("MADARA_BUILD " + Version + " path=" + Info.Location);
            RoR2Application.onLoad += () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Each warm-up runs inside one try; any exception becomes a warning, and the
                // timing log and the other onLoad handlers still run.
                try { GreatFire.WarmPool(); Foresight.Warm(); MadaraFx.Warm(); SusanooFx.Warm(); } catch (Exception e) { Logger.LogWarning("MADARA_WARM " + e); }
                Logger.LogInfo("MADARA_WARM ms=" + sw.ElapsedMilliseconds);
            };
            RoR2Application.onLoad += CharVisual.InstallRules;
            // Reports the catalog index given to Body and the number of skills gathered, which
            // confirms the prefab was registered.
            RoR2Application.onLoad += () => Logger.LogInfo("MADARA_READY body=" + BodyCatalog.FindBodyIndex(Body) + " skills=" + Skills.Count);
        }

        /// <summary>
        /// Registers the tokens that the body and SurvivorDef point to. Build calls this first so
        /// no token is ever left without text.
        /// </summary>
        static void Tokens()
        {
            LanguageAPI.Add("MADARA_NAME", "Madara Uchiha");
            LanguageAPI.Add("MADARA_SUBTITLE", "Ghost of the Uchiha");
            LanguageAPI.Add("MADARA_DESCRIPTION", "The legendary Uchiha who stood against Hashirama himself. He reads every attack with the Eternal Mangekyo Sharingan, turns blows back with his gunbai and swallows armies whole in fire." +
                "<color=#CCD3E0>\n\n< ! > Red cues mark attacks about to land. Dash just as one arrives for a Perfect Dodge." +
                "\n\n< ! > Fire Style: Majestic Destroyer Flame is a rolling wall of flame: cast it into a crowd and let it travel." +
                "\n\n< ! > Uchiha Return converts any hit you absorb into a wind shockwave; the bigger the hit, the bigger the release.</color>");
            LanguageAPI.Add("MADARA_OUTRO", "..and so he left, still searching for an opponent worth the dance.");
            LanguageAPI.Add("MADARA_FAIL", "..and so he vanished, convinced this world, too, was only a dream.");
            LanguageAPI.Add("MADARA_SKIN_DEFAULT", "Warring States");
            LanguageAPI.Add("MADARA_SKIN_ALT", "Warring States (Alternate Colors)");
            LanguageAPI.Add("MADARA_SKIN_ROBE", "Black Robe");
        }

        // ---------------- content (mod-only) ----------------
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        /// <summary>
        /// The Provider converts these lists to arrays during content loading, so entries must be
        /// added before then.
        /// </summary>
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();

        /// <summary>
        /// Creates the buffs, the body, the lobby display, the SurvivorDef and an AI master, in
        /// that order, because later steps use earlier results.
        /// </summary>
        static void Build()
        {
            Tokens();
            Fx.Prepare();
            // None of the buffs stack. Vulnerable and Genjutsu are debuffs, and SusanooArmor is a
            // buff.
            Vulnerable = Buff("MadaraVulnerable", new Color(0.9f, 0.1f, 0.1f), Media.Icon("buff_vulnerable"), true);
            Genjutsu = Buff("MadaraGenjutsu", new Color(0.85f, 0.15f, 0.2f), Media.Icon("buff_genjutsu"), true);
            SusanooArmor = Buff("MadaraSusanooArmor", new Color(0.4f, 0.66f, 1f), Media.Icon("s_r_guard"), false);

            // Starts from the Commando body so its motor, networking and state machines come
            // along. Level growth scales from base values. For example, a base health of 110 gains
            // 33 per level, and a base damage of 12 gains 2.4.
            Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "MadaraBody");
            var cb = Body.GetComponent<CharacterBody>();
            cb.baseNameToken = "MADARA_NAME"; cb.subtitleNameToken = "MADARA_SUBTITLE";
            cb.baseMaxHealth = Tuning.BaseHealth.Value; cb.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            cb.baseDamage = Tuning.BaseDamage.Value; cb.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            cb.baseArmor = Tuning.BaseArmor.Value;
            cb.baseRegen = 1f; cb.levelRegen = 0.2f;
            cb.baseMoveSpeed = Tuning.MoveSpeed.Value; cb.sprintingSpeedMultiplier = 1.45f;
            cb.baseAcceleration = 80f; cb.baseJumpPower = 16f; cb.baseJumpCount = 1;
            cb.bodyColor = new Color(0.72f, 0.1f, 0.12f);
            cb.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = 0.6f;
            // Only the machine named "Body" gets MadaraMain as its main state. Any other machines
            // keep their defaults.
            foreach (var m in Body.GetComponents<EntityStateMachine>())
                if (m.customName == "Body") m.mainStateType = new SerializableEntityStateType(typeof(MadaraMain));
            // Adds a separate "Susanoo" machine so its states can run alongside the body machine.
            AddMachine(Body, "Susanoo");
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(MadaraDeath));
            Body.AddComponent<MadaraController>();
            Body.AddComponent<WallRun>();
            Body.AddComponent<MadaraRemoteMotion>();
            // The second argument distinguishes the in-game body (false) from the lobby display
            // (true).
            CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);
            SkillSetup.Build(Body);

            // The third argument false means the lobby display prefab is not registered for
            // networking.
            Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "MadaraDisplay", false);
            var dmModel = Display.GetComponentInChildren<CharacterModel>(true);
            // Falls back to the display root when no CharacterModel is found, including inactive
            // children.
            CharVisual.Build(dmModel ? dmModel.gameObject : Display, true);
            // Disables every Animator and clears its controller, so no inherited animation drives
            // the display.
            foreach (var dmAn in Display.GetComponentsInChildren<Animator>(true)) { dmAn.enabled = false; dmAn.runtimeAnimatorController = null; }
            // Components are matched by type name and destroyed immediately, so the inherited
            // Wwise emitters and sound-on-event components never play in the lobby.
            foreach (var c in Display.GetComponentsInChildren<Component>(true))
                if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent")) DestroyImmediate(c);

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "MadaraSurvivor";
            Survivor.cachedName = "MadaraUchiha";
            Survivor.bodyPrefab = Body;
            Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "MADARA_NAME";
            Survivor.descriptionToken = "MADARA_DESCRIPTION";
            Survivor.outroFlavorToken = "MADARA_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "MADARA_FAIL";
            Survivor.primaryColor = cb.bodyColor;
            // Sets where the survivor appears in the selection ordering.
            Survivor.desiredSortPosition = 111;

            // Clones the Merc AI master and points it at the new body, so AI-controlled copies
            // spawn as this character.
            Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "MadaraMonsterMaster");
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
        }

        /// <summary>
        /// Builds an unregistered BuffDef. The Provider adds it to the content pack later.
        /// </summary>
        static BuffDef Buff(string name, Color c, Sprite icon, bool debuff)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.buffColor = c; b.iconSprite = icon; b.canStack = false; b.isDebuff = debuff;
            return b;
        }
        /// <summary>
        /// Adds a state machine that starts and rests in Idle. The prefab's private
        /// NetworkStateMachine array is extended by reflection so the new machine is networked. It
        /// is also added to the death behavior's idle list, so it drops to Idle when the character
        /// dies. The prefab must already have both components.
        /// </summary>
        static void AddMachine(GameObject prefab, string name)
        {
            var m = prefab.AddComponent<EntityStateMachine>();
            m.customName = name; m.initialStateType = m.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var ns = prefab.GetComponent<NetworkStateMachine>();
            var f = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var arr = (EntityStateMachine[])f.GetValue(ns);
            f.SetValue(ns, arr.Concat(new[] { m }).ToArray());
            var db = prefab.GetComponent<CharacterDeathBehavior>();
            if (db) db.idleStateMachine = db.idleStateMachine.Concat(new[] { m }).ToArray();
        }

        /// <summary>
        /// Runs on every stat recalculation. A missing body is skipped.
        /// </summary>
        static void Hooks()
        {
            Defense.Install();
            AttackKind.Install();
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                if (!body) return;
                // Adding 1 to the reduction term divides move speed by 2 when nothing else reduces
                // it, so 7 becomes 3.5.
                if (body.HasBuff(Genjutsu)) args.moveSpeedReductionMultAdd += 1f;
                // While the buff is present, adds the configured armor value on top of base armor.
                if (body.HasBuff(SusanooArmor)) args.armorAdd += Tuning.SusanooArmor.Value;
            };
        }

        /// <summary>
        /// Every custom entity state is listed here so the content pack can register it and state
        /// types can be resolved across the network.
        /// </summary>
        public static readonly Type[] StateTypes =
        {
            typeof(MadaraMain), typeof(MadaraDeath), typeof(GunbaiCombo), typeof(GreatFireAnnihilation), typeof(SharinganDash),
            typeof(WhipCounter), typeof(SovereignGaze), typeof(UchihaReturn), typeof(UchihaReturnRecover),
            typeof(SusanooActivate), typeof(SusanooSword), typeof(YasakaMagatama), typeof(SusanooStride),
            typeof(SusanooGuard), typeof(SusanooLocked),
            typeof(MountainCleaver), typeof(CleaverWeaponLock)
        };

        /// <summary>
        /// Collects all content in LoadStaticContentAsync and copies it to the game's output pack
        /// when asked. Each step completes in a single pass.
        /// </summary>
        sealed class Provider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();
            public string identifier => Id;
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // The identifier property has a non-public setter, so it is set by reflection.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Body });
                pack.survivorDefs.Add(new[] { Survivor });
                pack.masterPrefabs.Add(new[] { Master });
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                // The three buffs are only usable by HasBuff and the stat hook once they are
                // registered here.
                pack.buffDefs.Add(new[] { Vulnerable, Genjutsu, SusanooArmor });
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes);
                args.ReportProgress(1f); yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }
    }

}
