/*
 * Stand-in for the game assembly's characters (RoR2): bodies with their stats and buffs, masters,
 * the motor, facing, input bank, teams, state machines, death and stun handling, the AI's target
 * memory, layers and the small Util and InstanceTracker helpers. It holds only what the mod calls
 * and what the stand-in's own attacks and states need. The motor is no physics engine: it moves
 * the body by its velocity, root motion and gravity, and finds walls and ground with raycasts
 * against the world layer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using EntityStates;
using ExtraSkillSlots;
using KinematicCharacterController;
using R2API;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>A physics layer by number; mask is its bit for layer-mask queries.</summary>
    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        LayerIndex(int i) { intVal = i; }

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex debris = new LayerIndex(13);
        /// <summary>The layer of hurt box colliders, which every attack queries.</summary>
        public static readonly LayerIndex entityPrecise = new LayerIndex(14);
        public static readonly LayerIndex projectile = new LayerIndex(15);
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public enum BuffIndex { None = -1 }

    /// <summary>A buff's look and rules; BuffCatalog gives it its index.</summary>
    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack, isDebuff;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    /// <summary>A character: its stats (base plus level growth, adjusted by the stat hook), buffs and the component set states read.</summary>
    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed, sprintingSpeedMultiplier = 1.45f, baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public int baseJumpCount = 1;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public float level = 1f;
        public bool isChampion, isBoss, isFlying;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }

        public CharacterMaster master { get; set; }
        public bool hasEffectiveAuthority => true;

        HealthComponent hc; SkillLocator sl; InputBankTest ib; CharacterMotor cm; CharacterDirection cd;
        TeamComponent tc; ModelLocator ml; HurtBoxGroup hbg; CapsuleCollider capsule;
        public HealthComponent healthComponent => hc ? hc : hc = GetComponent<HealthComponent>();
        public SkillLocator skillLocator => sl ? sl : sl = GetComponent<SkillLocator>();
        public InputBankTest inputBank => ib ? ib : ib = GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => cm ? cm : cm = GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => cd ? cd : cd = GetComponent<CharacterDirection>();
        public TeamComponent teamComponent => tc ? tc : tc = GetComponent<TeamComponent>();
        public ModelLocator modelLocator => ml ? ml : ml = GetComponent<ModelLocator>();
        public HurtBoxGroup hurtBoxGroup => hbg ? hbg : hbg = GetComponentInChildren<HurtBoxGroup>();
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
        CapsuleCollider Capsule => capsule ? capsule : capsule = GetComponent<CapsuleCollider>();

        /// <summary>The body's centre: its capsule's centre, or its position without one.</summary>
        public Vector3 corePosition => transform.position + (Capsule ? Capsule.center : Vector3.zero);
        public Vector3 footPosition => corePosition + Vector3.down * (Capsule ? Capsule.height * 0.5f : 1f);
        public float radius => Capsule ? Capsule.radius : 0.5f;

        internal float aimTimer;
        public void SetAimTimer(float duration) { aimTimer = duration; }

        public bool RollCrit() { return Util.CheckRoll(crit, master); }

        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        sealed class TimedBuff { public BuffDef def; public float timer; }
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public int GetBuffCount(BuffDef def) { return def && buffs.TryGetValue(def, out int n) ? n : 0; }
        public bool HasBuff(BuffDef def) { return GetBuffCount(def) > 0; }

        /// <summary>A buff that does not stack stays at one.</summary>
        public void AddBuff(BuffDef def)
        {
            int n = GetBuffCount(def);
            if (!def || (n > 0 && !def.canStack)) return;
            buffs[def] = n + 1;
            StandIn.Engine.Trace("buff+ " + name + " " + def.name);
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef def)
        {
            int n = GetBuffCount(def);
            if (n == 0) return;
            buffs[def] = n - 1;
            StandIn.Engine.Trace("buff- " + name + " " + def.name);
            RecalculateStats();
        }

        /// <summary>A timed copy of a buff that does not stack only has its time raised.</summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            var old = def.canStack ? null : timedBuffs.Find(t => t.def == def);
            if (old != null) { old.timer = Mathf.Max(old.timer, duration); return; }
            timedBuffs.Add(new TimedBuff { def = def, timer = duration });
            AddBuff(def);
        }

        public void ClearTimedBuffs(BuffDef def)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].def == def) { timedBuffs.RemoveAt(i); RemoveBuff(def); }
        }

        /// <summary>Base plus level growth, then what the stat hook's subscribers added.</summary>
        public void RecalculateStats()
        {
            var args = RecalculateStatsAPI.Collect(this);
            float lv = level - 1f, oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv) / (1f + args.moveSpeedReductionMultAdd);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * lv;
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv + args.armorAdd;
            if (healthComponent && oldMax > 0f && maxHealth > oldMax) healthComponent.health += maxHealth - oldMax;
        }

        void Awake()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void FixedUpdate()
        {
            aimTimer -= Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= Time.fixedDeltaTime;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.def); }
            }
        }
    }

    /// <summary>The controller of a body: spawns it from bodyPrefab with its team and loadout.</summary>
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public Loadout loadout { get; } = new Loadout();
        CharacterBody body;

        public CharacterBody GetBody() { return body; }

        /// <summary>
        /// The skills pick their loadout variants at the body's Start, after master is set here;
        /// the loadout's skin is applied to the model at once.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            if (body) body.master = this;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(go)));
            return body;
        }
    }

    /// <summary>Moves the body each fixed step: moveDirection at the body's speed, velocity, root motion and gravity.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 moveDirection, velocity, rootMotion;
        public float airControl = 0.25f, mass = 100f;
        public bool isGrounded { get; internal set; }
        public KinematicCharacterMotor Motor { get; private set; }

        void Awake()
        {
            Motor = GetComponent<KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterMotor>();
        }

        internal void ApplyForce(Vector3 force)
        {
            velocity += force / mass;
            if (velocity.y > 0f) Motor.ForceUnground();
        }

        internal void Jump(float power)
        {
            velocity.y = power;
            Motor.ForceUnground();
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            float speed = body ? body.moveSpeed : 7f, accel = (body ? body.acceleration : 80f) * (isGrounded ? 1f : airControl);
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z),
                new Vector3(moveDirection.x, 0f, moveDirection.z) * speed, accel * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded) velocity += Physics.gravity * dt;
            Vector3 move = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            // A world wall ahead stops the part of the move that would go into it,
            Vector3 core = body ? body.corePosition : transform.position;
            float r = body ? body.radius : 0.5f;
            Vector3 across = new Vector3(move.x, 0f, move.z);
            float d = across.magnitude;
            if (d > 1e-5f && Physics.Raycast(core, across / d, out RaycastHit wall, d + r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                move += n * Mathf.Max(0f, Vector3.Dot(across / d, -n) * (d + r - wall.distance));
                velocity -= n * Mathf.Min(0f, Vector3.Dot(velocity, n));
            }
            transform.position += move;
            // and a wall the body still overlaps pushes it back out sideways.
            core = body ? body.corePosition : transform.position;
            foreach (var c in Physics.OverlapSphere(core, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 away = core - c.ClosestPoint(core);
                away.y = 0f;
                float dist = away.magnitude;
                if (dist < 1e-4f || dist >= r) continue;
                transform.position += away / dist * (r - dist);
                velocity -= away / dist * Mathf.Min(0f, Vector3.Dot(velocity, away / dist));
            }

            // Ground: a downward ray from the top of the body finds the floor under the feet.
            bool was = isGrounded;
            isGrounded = false;
            if (velocity.y <= 0.01f && Time.fixedTime >= Motor.ungroundUntil)
            {
                Vector3 foot = body ? body.footPosition : transform.position;
                float height = body ? 2f * (body.corePosition.y - foot.y) : 2f;
                if (Physics.Raycast(foot + Vector3.up * height, Vector3.down, out RaycastHit ground, height + (was ? 0.3f : 0.05f), LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    transform.position += Vector3.up * (ground.point.y - foot.y);
                    velocity.y = 0f;
                    isGrounded = true;
                }
            }
        }
    }

    /// <summary>Which way the body faces; setting forward turns the body about the vertical.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward
        {
            get { return transform.forward; }
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(value.normalized, Vector3.up);
            }
        }
    }

    /// <summary>The body's inputs: what the player or AI holds this fixed step.</summary>
    public class InputBankTest : MonoBehaviour
    {
        /// <summary>The host pushes each button's held state once per fixed step.</summary>
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump;
        public Vector3 moveVector;
        Vector3 aim;

        public Vector3 aimDirection
        {
            get { return aim.sqrMagnitude > 0f ? aim : transform.forward; }
            set { aim = value.normalized; }
        }

        public Vector3 aimOrigin
        {
            get { var b = GetComponent<CharacterBody>(); return b ? b.corePosition : transform.position; }
        }

        public Ray GetAimRay() { return new Ray(aimOrigin, aimDirection); }
    }

    /// <summary>Runs one entity state at a time: the next state set is entered on the next fixed step or frame update.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName)
        {
            foreach (var m in obj.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }

        public void SetNextState(EntityState newNextState) { nextState = newNextState; }

        public void SetNextStateToMain() { SetNextState(mainStateType.Instantiate() ?? new Idle()); }

        /// <summary>True when the state that will run next asks for no more than priority.</summary>
        public bool CanInterruptState(InterruptPriority priority)
        {
            var s = nextState ?? state;
            return s == null || priority >= s.GetMinimumInterruptPriority();
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }

        /// <summary>Leaves the current state and enters newState at once.</summary>
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            StandIn.Engine.Trace("state " + name + "/" + customName + " " + newState.GetType().Name);
            newState.OnEnter();
        }

        /// <summary>Enters initialStateType, or the main state when no initial state is set.</summary>
        void Start()
        {
            var first = (initialStateType.stateType != null ? initialStateType : mainStateType).Instantiate();
            if (state == null && first != null) SetState(first);
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        /// <summary>A state set during the fixed steps is entered before the frame ends.</summary>
        void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        void OnDestroy() { state?.OnExit(); }
    }

    /// <summary>Lists the machines that are networked; the mod extends the private array.</summary>
    public class NetworkStateMachine : MonoBehaviour
    {
        [SerializeField] private EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }

    /// <summary>On death puts deathState on the death machine (the "Body" machine by default) and idles the others.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            var m = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (m) m.SetState(deathState.Instantiate() ?? new GenericCharacterDeath());
            foreach (var i in idleStateMachine) if (i) i.SetNextState(new Idle());
        }
    }

    /// <summary>Stuns its body: a StunState on the target machine and Idle on the others.</summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            var m = targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!canBeStunned || !m || !m.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun)) return;
            foreach (var i in idleStateMachine) if (i) i.SetNextState(new Idle());
            StandIn.Engine.Trace("stun " + name);
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            return string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        }

        /// <summary>The one process is the host, so it has authority over every object.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) { return gameObject; }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        /// <summary>percentChance in 0..100.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
        {
            return percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        }

        internal static string Name(GameObject o) { return o ? o.name : "none"; }
        internal static string F(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
    }

    /// <summary>Live instances of a type, which components add on enable and remove on disable.</summary>
    public static class InstanceTracker
    {
        static class Of<T> { public static readonly List<T> list = new List<T>(); }
        public static List<T> GetInstancesList<T>() { return Of<T>.list; }
        internal static void Add<T>(T instance) { Of<T>.list.Add(instance); }
        internal static void Remove<T>(T instance) { Of<T>.list.Remove(instance); }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>The AI's target memory on a master; it picks the nearest enemy when its refresh timer runs out.</summary>
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody;
            public void Reset() { gameObject = null; characterBody = null; }
        }

        public Target currentEnemy { get; } = new Target();
        public Target customTarget { get; } = new Target();
        private float targetRefreshTimer;

        void FixedUpdate()
        {
            targetRefreshTimer -= Time.fixedDeltaTime;
            var master = GetComponent<CharacterMaster>();
            var me = master ? master.GetBody() : null;
            if (targetRefreshTimer > 0f || !me || !me.teamComponent) return;
            targetRefreshTimer = 0.5f;
            CharacterBody best = null;
            foreach (var b in CharacterBody.readOnlyInstancesList)
                if (b && b != me && b.healthComponent && b.healthComponent.alive && b.teamComponent && b.teamComponent.teamIndex != me.teamComponent.teamIndex
                    && (!best || (b.corePosition - me.corePosition).sqrMagnitude < (best.corePosition - me.corePosition).sqrMagnitude))
                    best = b;
            currentEnemy.characterBody = best;
            currentEnemy.gameObject = best ? best.gameObject : null;
        }
    }
}
