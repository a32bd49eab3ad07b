/*
 * Stand-in for the game assembly's skills (RoR2.Skills and the body's SkillLocator): skill
 * definitions, families of variants, and the skill slot that keeps stock and cooldown and puts its
 * definition's state on a state machine. It holds only what the mod calls.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>What a skill does and costs. The virtual checks decide when a slot may run it.</summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true, mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting;

        /// <summary>Enough stock for one use.</summary>
        public virtual bool IsReady(GenericSkill skillSlot) { return skillSlot.stock >= requiredStock; }

        /// <summary>Ready, and the activation machine's state lets this priority interrupt it.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var m = skillSlot.stateMachine;
            return IsReady(skillSlot) && m && m.CanInterruptState(interruptPriority);
        }

        /// <summary>Puts a new activation state on the machine and spends the stock.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = activationState.Instantiate();
            if (state is BaseSkillState s) s.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot) { skillSlot.RunRecharge(Time.fixedDeltaTime); }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
    }
}

namespace RoR2
{
    /// <summary>
    /// A skill slot. Its definition is its family's variant (the master's loadout choice, else the
    /// default) unless an override of higher priority stands; it recharges each fixed step.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }

        public string skillName;
        [SerializeField] private SkillFamily _skillFamily = null;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock;
        public float rechargeStopwatch;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        struct Override { public object source; public SkillDef def; public SkillOverridePriority priority; }
        readonly List<Override> overrides = new List<Override>();

        void Start()
        {
            if (baseSkill || !_skillFamily || _skillFamily.variants.Length == 0) return;
            var body = characterBody;
            uint v = _skillFamily.defaultVariantIndex;
            if (body && body.master)
                v = body.master.loadout.bodyLoadoutManager.GetSkillVariant(BodyCatalog.FindBodyIndex(gameObject), Array.IndexOf(GetComponents<GenericSkill>(), this));
            if (v >= _skillFamily.variants.Length) v = _skillFamily.defaultVariantIndex;
            baseSkill = _skillFamily.variants[v].skillDef;
            Refresh();
            stock = maxStock;
        }

        void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this); }

        /// <summary>Advances the cooldown by dt; each full interval gives back rechargeStock.</summary>
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Mathf.Min(maxStock, stock + (skillDef ? skillDef.rechargeStock : 1));
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            StandIn.Engine.Trace("skill " + name + " " + (string.IsNullOrEmpty(skillDef.skillName) ? skillDef.skillNameToken : skillDef.skillName));
            return true;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Exists(o => o.source == source && o.def == skillDef && o.priority == priority)) return;
            overrides.Add(new Override { source = source, def = skillDef, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.def == skillDef && o.priority == priority);
            Refresh();
        }

        /// <summary>The highest-priority override wins (the later one on a tie), else the base skill.</summary>
        void Refresh()
        {
            SkillDef best = baseSkill;
            int top = -1;
            foreach (var o in overrides) if ((int)o.priority >= top) { top = (int)o.priority; best = o.def; }
            if (best == skillDef) return;
            skillDef = best;
            stock = skillDef && skillDef.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
        }
    }

    /// <summary>The body's four standard slots and its passive's text.</summary>
    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }
}
