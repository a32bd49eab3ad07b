/*
 * Stand-in for the game assembly's entity states (EntityStates): the state base classes a
 * machine runs, the character's main state that turns inputs into movement, jumps and skills, and
 * the idle, death, stun and enemy melee states. It holds only what the mod calls and what the
 * example's bodies run.
 */
using System;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>Who may cut a state short: a request interrupts when its priority is at least the state's minimum.</summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Stun, Death }

    /// <summary>A state type kept by type, as skill definitions and machines store them.</summary>
    public struct SerializableEntityStateType
    {
        public Type stateType { get; private set; }
        public string typeName => stateType?.FullName;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }

        /// <summary>A new state of the type, or null when none is set.</summary>
        public EntityState Instantiate() { return stateType == null ? null : (EntityState)Activator.CreateInstance(stateType); }
    }

    /// <summary>One state of a machine. fixedAge and age count the seconds since OnEnter.</summary>
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => true;
        protected T GetComponent<T>() { return outer.GetComponent<T>(); }
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected Ray GetAimRay()
        {
            return inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public class Idle : EntityState { }

    /// <summary>A state that reads the body's stats when it starts.</summary>
    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1f, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            damageStat = b.damage; attackSpeedStat = b.attackSpeed; critStat = b.crit; moveSpeedStat = b.moveSpeed;
        }
    }

    /// <summary>A skill's activation state; activatorSkillSlot is the slot that started it.</summary>
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    /// <summary>
    /// The body machine's main state: each fixed step it moves the motor from the move input, faces
    /// the aim while aiming (else the move), jumps through ProcessJump, and executes every skill
    /// slot whose button is down (on a fresh press only, for skills that ask for one).
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        protected bool jumpInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank;
            if (!input) return;
            jumpInputReceived = input.jump.justPressed;
            if (characterMotor) characterMotor.moveDirection = input.moveVector;
            if (characterDirection)
            {
                if (characterBody && characterBody.aimTimer > 0f) characterDirection.forward = input.aimDirection;
                else if (input.moveVector.sqrMagnitude > 0.01f) characterDirection.forward = input.moveVector;
            }
            ProcessJump();
            var skills = skillLocator;
            if (skills)
            {
                Use(skills.primary, input.skill1); Use(skills.secondary, input.skill2);
                Use(skills.utility, input.skill3); Use(skills.special, input.skill4);
            }
            var extra = GetComponent<ExtraSkillLocator>();
            var extraInput = GetComponent<ExtraInputBankTest>();
            if (extra && extraInput)
            {
                Use(extra.extraFirst, extraInput.extraSkill1); Use(extra.extraSecond, extraInput.extraSkill2);
                Use(extra.extraThird, extraInput.extraSkill3); Use(extra.extraFourth, extraInput.extraSkill4);
            }
        }

        static void Use(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (slot && slot.skillDef && button.down && (!slot.skillDef.mustKeyPress || button.justPressed)) slot.ExecuteIfReady();
        }

        /// <summary>Jumps when the jump was just pressed and the body stands on the ground.</summary>
        public virtual void ProcessJump()
        {
            if (jumpInputReceived && characterMotor && characterMotor.isGrounded && characterBody)
                characterMotor.Jump(characterBody.jumpPower);
            jumpInputReceived = false;
        }
    }

    /// <summary>The body lies still; nothing but another death interrupts it.</summary>
    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = Vector3.zero; }
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }

    /// <summary>The body stands stunned for stunDuration, then returns to its main state.</summary>
    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Stun; }
    }

    /// <summary>
    /// The enemy melee swing: at half its duration it fires an OverlapAttack through the body's hit
    /// box group (a box in front of the body when it has none), then it returns to main.
    /// </summary>
    public class BasicMeleeAttack : BaseState
    {
        public float duration = 1f, damageCoefficient = 2f, forceMagnitude = 600f;
        OverlapAttack attack;
        bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterDirection) characterDirection.forward = GetAimRay().direction;
            var group = outer.GetComponentInChildren<HitBoxGroup>();
            if (!group)
            {
                var box = new GameObject("MeleeHitBox");
                box.transform.SetParent(transform, false);
                box.transform.localPosition = new Vector3(0f, 0f, 2.5f);
                box.transform.localScale = new Vector3(3f, 3f, 5f);
                group = gameObject.AddComponent<HitBoxGroup>();
                group.hitBoxes = new[] { box.AddComponent<HitBox>() };
            }
            var team = characterBody ? characterBody.teamComponent : null;
            attack = new OverlapAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = team ? team.teamIndex : TeamIndex.None,
                damage = damageStat * damageCoefficient, isCrit = characterBody && characterBody.RollCrit(),
                hitBoxGroup = group, forceVector = transform.forward * forceMagnitude,
            };
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (!fired && fixedAge >= duration * 0.5f) { fired = true; attack.Fire(); }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
