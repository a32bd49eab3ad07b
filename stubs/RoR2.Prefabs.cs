/*
 * Stand-in for the game assembly (RoR2): LegacyResourcesAPI and the stock prefabs it serves, plus
 * the game's own content pack that registers them. Holds only what the mod and the example host
 * load. Each prefab is built in code on first load, with the components the mod and the
 * stand-in's states read, and kept inert under one inactive holder, so no Awake runs until it is
 * instantiated. The art is a blank placeholder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        static GameObject holder;
        static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Func<GameObject>> builders = new Dictionary<string, Func<GameObject>>
        {
            { "Prefabs/CharacterBodies/CommandoBody", () => StockPrefabs.Body("CommandoBody", "mdlCommando", 0.5f, 1.8f, 110f, 12f, 7f, null) },
            { "Prefabs/CharacterBodies/LemurianBody", () => StockPrefabs.Body("LemurianBody", "mdlLemurian", 0.9f, 2.6f, 480f, 11f, 6f, StockPrefabs.Bite()) },
            { "Prefabs/CharacterDisplays/CommandoDisplay", () => StockPrefabs.Display("CommandoDisplay", "mdlCommando", 1.8f) },
            { "Prefabs/CharacterMasters/MercMonsterMaster", () => StockPrefabs.Master("MercMonsterMaster", null) },
            { "Prefabs/CharacterMasters/LemurianMaster", () => StockPrefabs.Master("LemurianMaster", Load<GameObject>("Prefabs/CharacterBodies/LemurianBody")) },
        };

        /// <summary>The stock asset at path, built once; null for a path the stand-in does not have.</summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (!loaded.TryGetValue(path, out var prefab) && builders.TryGetValue(path, out var build))
                loaded[path] = prefab = build();
            return prefab as T;
        }

        internal static IEnumerable<string> paths => builders.Keys;

        /// <summary>A new empty object under the inactive holder: a prefab no message reaches.</summary>
        internal static GameObject NewPrefab(string name)
        {
            if (!holder) { holder = new GameObject("Stock prefabs"); holder.SetActive(false); }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }
    }

    /// <summary>How the stock prefabs are put together.</summary>
    static class StockPrefabs
    {
        static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>The stock enemy's melee skill: a BasicMeleeAttack on its Weapon machine.</summary>
        internal static SkillDef Bite()
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = "LemurianBite";
            def.skillNameToken = "LEMURIAN_PRIMARY_NAME";
            def.activationState = new SerializableEntityStateType(typeof(BasicMeleeAttack));
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = 1.5f;
            def.interruptPriority = InterruptPriority.Skill;
            return def;
        }

        /// <summary>
        /// A character model of the given height with its feet at the parent's origin: a blank
        /// mesh renderer, the CharacterModel listing it, a ChildLocator over a few body points and
        /// an Animator, as the game's models carry one.
        /// </summary>
        static GameObject Model(Transform parent, string name, float height)
        {
            var model = Child(parent, name, Vector3.zero);
            var mesh = Child(model.transform, name + "Mesh", Vector3.zero);
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = "mat" + name };
            model.AddComponent<Animator>();
            var cm = model.AddComponent<CharacterModel>();
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial } };
            cm.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            cm.itemDisplayRuleSet.name = "idrs" + name;
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (point, y) in new[] { ("Base", 0f), ("Pelvis", 0.5f), ("Chest", 0.75f), ("Head", 0.92f), ("MuzzleRight", 0.7f), ("MuzzleLeft", 0.7f) })
                pairs.Add(new ChildLocator.NameTransformPair { name = point, transform = Child(model.transform, point, Vector3.up * height * y).transform });
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            return model;
        }

        /// <summary>
        /// A body: capsule centred on the root, stats, motor, facing, inputs, team, health, the
        /// Body (SpawnState, then the main state GenericCharacterMain) and Weapon (Idle) machines with their networking,
        /// death and stun handling, four skill slots (the first running primary when given), camera
        /// parameters, and a model under a ModelBase at the feet with one hurt box on the
        /// entityPrecise layer and a hit box in front.
        /// </summary>
        internal static GameObject Body(string name, string modelName, float radius, float height, float health, float damage, float speed, SkillDef primary)
        {
            var go = LegacyResourcesAPI.NewPrefab(name);
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius; capsule.height = height;
            go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<HealthComponent>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.baseMaxHealth = health; body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;

            var main = go.AddComponent<EntityStateMachine>();
            main.customName = "Body";
            main.initialStateType = new SerializableEntityStateType(typeof(SpawnState));
            main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = go.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(go.AddComponent<NetworkStateMachine>(), new[] { main, weapon });
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon };
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = main;
            hurt.idleStateMachine = new[] { weapon };

            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>();
            skills.secondary = go.AddComponent<GenericSkill>();
            skills.utility = go.AddComponent<GenericSkill>();
            skills.special = go.AddComponent<GenericSkill>();
            if (primary)
            {
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = name + "PrimaryFamily";
                family.variants = new[] { new SkillFamily.Variant { skillDef = primary, viewableNode = new ViewablesCatalog.Node(primary.skillName, false) } };
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(skills.primary, family);
            }

            var camera = ScriptableObject.CreateInstance<CharacterCameraParams>();
            camera.name = "ccp" + name;
            camera.data.idealLocalCameraPos.value = new Vector3(0f, 0f, -height * 5f);
            camera.data.pivotVerticalOffset.value = height * 0.3f;
            go.AddComponent<CameraTargetParams>().cameraParams = camera;

            var modelBase = Child(go.transform, "ModelBase", Vector3.down * height * 0.5f);
            var model = Model(modelBase.transform, modelName, height);
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;

            var box = Child(model.transform, "HurtBox", Vector3.up * height * 0.5f);
            box.layer = LayerIndex.entityPrecise.intVal;
            var boxCollider = box.AddComponent<CapsuleCollider>();
            boxCollider.radius = radius; boxCollider.height = height;
            var hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>();
            var hurtBoxes = model.AddComponent<HurtBoxGroup>();
            hurtBoxes.hurtBoxes = new[] { hurtBox };
            hurtBoxes.mainHurtBox = hurtBox;

            var hit = Child(model.transform, "MeleeHitBox", new Vector3(0f, height * 0.5f, radius + 1.5f));
            hit.transform.localScale = new Vector3(3f, height, 3f);
            var hitBoxes = model.AddComponent<HitBoxGroup>();
            hitBoxes.groupName = "Melee";
            hitBoxes.hitBoxes = new[] { hit.AddComponent<HitBox>() };
            return go;
        }

        /// <summary>The lobby's stand-in for a survivor: the model alone.</summary>
        internal static GameObject Display(string name, string modelName, float height)
        {
            var go = LegacyResourcesAPI.NewPrefab(name);
            Model(go.transform, modelName, height);
            return go;
        }

        /// <summary>An AI master on the monster team that spawns bodyPrefab.</summary>
        internal static GameObject Master(string name, GameObject bodyPrefab)
        {
            var go = LegacyResourcesAPI.NewPrefab(name);
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            go.AddComponent<BaseAI>();
            return go;
        }
    }

    /// <summary>
    /// A body's first state: it hands over to the machine's main state on the next step, so a
    /// main state set on a copied prefab is the one that runs.
    /// </summary>
    sealed class SpawnState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); outer.SetNextStateToMain(); }
    }

    /// <summary>The game's own content: the stock bodies and masters, with their skills.</summary>
    sealed class StockContent : IContentPackProvider
    {
        public string identifier => "RoR2.BaseContent";
        readonly ContentPack pack = new ContentPack();

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.identifier = identifier;
            foreach (var path in LegacyResourcesAPI.paths)
            {
                var prefab = LegacyResourcesAPI.Load<GameObject>(path);
                if (prefab.GetComponent<CharacterBody>())
                {
                    pack.bodyPrefabs.Add(new[] { prefab });
                    var primary = prefab.GetComponent<SkillLocator>().primary.skillFamily;
                    if (primary)
                    {
                        pack.skillFamilies.Add(new[] { primary });
                        pack.skillDefs.Add(new[] { primary.variants[0].skillDef });
                    }
                }
                else if (prefab.GetComponent<CharacterMaster>()) pack.masterPrefabs.Add(new[] { prefab });
            }
            pack.entityStateTypes.Add(new[] { typeof(SpawnState), typeof(GenericCharacterMain), typeof(Idle), typeof(GenericCharacterDeath), typeof(StunState), typeof(BasicMeleeAttack) });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }
}
