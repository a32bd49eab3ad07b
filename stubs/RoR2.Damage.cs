/*
 * Stand-in for the game assembly's damage (RoR2): health, hurt boxes and hit boxes, the damage
 * record and its type flags, burns, and the three attacks (blast, overlap, bullet). It holds only
 * what the mod calls and what the example's enemy attacks need. Every attack finds the hurt boxes
 * (colliders on LayerIndex.entityPrecise) of other teams through UnityEngine.Physics and deals its
 * damage through HealthComponent.TakeDamage inside its own On.* hook chain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType { Generic = 0, Stun1s = 1 << 0, IgniteOnHit = 1 << 1, DoT = 1 << 2 }
    public enum DamageTypeExtended { Generic = 0 }
    public enum DamageSource { NoneSpecified = 0, Primary, Secondary, Utility, Special }
    public enum DamageColorIndex { Default = 0 }
    public struct ProcChainMask { }

    /// <summary>A damage type with its extension and the skill slot it came from; converts to and from DamageType.</summary>
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType t) { return new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified); }
        public static implicit operator DamageType(DamageTypeCombo c) { return c.damageType; }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    /// <summary>A body's health. TakeDamage runs the On.RoR2.HealthComponent.TakeDamage chain around the original below.</summary>
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        CharacterBody b;
        public CharacterBody body => b ? b : b = GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 100f;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.Run(this, damageInfo);
            if (damageInfo.rejected) StandIn.Engine.Trace("damage " + Util.Name(damageInfo.attacker) + " -> " + name + " rejected");
        }

        /// <summary>Skips a rejected hit, doubles a crit, reduces by armor, pushes, kills at zero, then stuns and ignites.</summary>
        internal void TakeDamageOrig(DamageInfo di)
        {
            if (!alive || di.rejected) return;
            float armor = body ? body.armor : 0f;
            float amount = di.damage * (di.crit ? 2f : 1f) * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            health = Mathf.Max(0f, health - amount);
            StandIn.Engine.Trace("damage " + Util.Name(di.attacker) + " -> " + name + " " + Util.F(amount) + " hp=" + Util.F(health));
            var motor = GetComponent<CharacterMotor>();
            if (motor && di.force.sqrMagnitude > 0f) motor.ApplyForce(di.force);
            DamageType type = di.damageType;
            if (!alive)
            {
                StandIn.Engine.Trace("death " + name);
                var death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
                return;
            }
            var hurt = GetComponent<SetStateOnHurt>();
            if ((type & DamageType.Stun1s) != 0 && hurt && hurt.canBeStunned) hurt.SetStun(1f);
            if ((type & DamageType.IgniteOnHit) != 0) DotController.Burn(this, di.attacker, amount * 0.5f);
        }
    }

    /// <summary>Damage over time on one body: each burn deals its total in six ticks over three seconds.</summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Burn }
        sealed class Dot { public GameObject attacker; public float perTick, tickIn; public int ticksLeft; }
        readonly List<Dot> dots = new List<Dot>();

        internal static void Burn(HealthComponent victim, GameObject attacker, float total)
        {
            var dc = victim.GetComponent<DotController>();
            if (!dc) dc = victim.gameObject.AddComponent<DotController>();
            dc.dots.Add(new Dot { attacker = attacker, perTick = total / 6f, tickIn = 0.5f, ticksLeft = 6 });
        }

        void FixedUpdate()
        {
            var hc = GetComponent<HealthComponent>();
            for (int i = dots.Count - 1; i >= 0; i--)
            {
                var d = dots[i];
                if ((d.tickIn -= Time.fixedDeltaTime) > 0f) continue;
                d.tickIn += 0.5f;
                if (--d.ticksLeft <= 0) dots.RemoveAt(i);
                if (hc && hc.alive)
                    hc.TakeDamage(new DamageInfo { attacker = d.attacker, damage = d.perTick, position = hc.transform.position,
                        procCoefficient = 0f, damageType = DamageType.DoT, dotIndex = DotIndex.Burn });
            }
        }
    }

    /// <summary>A collider that can be hit; its health component is the one in its parents when not set.</summary>
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
        void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    /// <summary>A box the size of its transform's scale, centred on it.</summary>
    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    /// <summary>The shared part of the attacks: hostile hurt boxes, one per living health component.</summary>
    static class Attack
    {
        internal static List<HurtBox> Hostile(IEnumerable<Collider> colliders, TeamIndex team, GameObject attacker, ICollection<HealthComponent> skip = null)
        {
            var list = new List<HurtBox>();
            var seen = new HashSet<HealthComponent>();
            foreach (var c in colliders)
            {
                var hb = c ? c.GetComponent<HurtBox>() : null;
                var hc = hb ? hb.healthComponent : null;
                if (!hc || !hc.alive || hc.gameObject == attacker || (skip != null && skip.Contains(hc)) || !seen.Add(hc)) continue;
                var tc = hc.GetComponent<TeamComponent>();
                if (team != TeamIndex.None && tc && tc.teamIndex == team) continue;
                list.Add(hb);
            }
            return list;
        }

        internal static TeamIndex TeamOf(GameObject o)
        {
            var tc = o ? o.GetComponent<TeamComponent>() : null;
            return tc ? tc.teamIndex : TeamIndex.None;
        }

        internal static Vector3 Point(HurtBox hb, Vector3 from)
        {
            var c = hb.collider;
            return c ? c.ClosestPoint(from) : hb.transform.position;
        }
    }

    /// <summary>A sphere of damage at position that hits every hostile hurt box inside radius.</summary>
    public class BlastAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        public struct Result { public int hitCount; public HurtBox[] hurtBoxes; }

        public Result Fire() { return On.RoR2.BlastAttack.Run(this); }

        internal Result FireOrig()
        {
            var hits = Attack.Hostile(Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide), teamIndex, attacker);
            foreach (var hb in hits)
            {
                Vector3 p = Attack.Point(hb, position);
                hb.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit,
                    position = p, force = (p - position).normalized * baseForce + bonusForce, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex, procChainMask = procChainMask });
            }
            return new Result { hitCount = hits.Count, hurtBoxes = hits.ToArray() };
        }
    }

    /// <summary>A melee swing through the boxes of a hit box group; each health component is hit once per attack.</summary>
    public class OverlapAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public HitBoxGroup hitBoxGroup;
        public float damage, procCoefficient = 1f, pushAwayForce;
        public Vector3 forceVector;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        readonly List<HealthComponent> ignored = new List<HealthComponent>();

        /// <summary>True when something was hit; the hurt boxes hit go into hitResults.</summary>
        public bool Fire(List<HurtBox> hitResults = null) { return On.RoR2.OverlapAttack.Run(this, hitResults); }

        internal bool FireOrig(List<HurtBox> hitResults)
        {
            bool any = false;
            if (!hitBoxGroup) return false;
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                var t = box.transform;
                var cols = Physics.OverlapBox(t.position, t.lossyScale * 0.5f, t.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                foreach (var hb in Attack.Hostile(cols, teamIndex, attacker, ignored))
                {
                    ignored.Add(hb.healthComponent);
                    Vector3 p = Attack.Point(hb, t.position);
                    Vector3 away = hb.healthComponent.transform.position - (attacker ? attacker.transform.position : t.position);
                    hb.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit,
                        position = p, force = forceVector + away.normalized * pushAwayForce, procCoefficient = procCoefficient,
                        damageType = damageType, damageColorIndex = damageColorIndex, procChainMask = procChainMask });
                    hitResults?.Add(hb);
                    any = true;
                }
            }
            return any;
        }
    }

    /// <summary>A hitscan shot from origin along aimVector: the first hostile hurt box before any world wall takes it.</summary>
    public class BulletAttack
    {
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f, damage, force, procCoefficient = 1f;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        public void Fire() { On.RoR2.BulletAttack.Run(this); }

        internal void FireOrig()
        {
            Vector3 dir = aimVector.normalized;
            float reach = Physics.Raycast(origin, dir, out RaycastHit wall, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wall.distance : maxDistance;
            // A hurt box the muzzle is already inside (no ray reports it) is hit first, at the muzzle.
            var hits = new List<RaycastHit>();
            foreach (var c in Physics.OverlapSphere(origin, 0.05f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                hits.Add(new RaycastHit { collider = c, point = origin });
            var ray = Physics.RaycastAll(origin, dir, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            Array.Sort(ray, (a, b) => a.distance.CompareTo(b.distance));
            hits.AddRange(ray);
            foreach (var h in hits)
            {
                var found = Attack.Hostile(new[] { h.collider }, Attack.TeamOf(owner), owner);
                if (found.Count == 0) continue;
                found[0].healthComponent.TakeDamage(new DamageInfo { attacker = owner, inflictor = weapon ? weapon : owner, damage = damage, crit = isCrit,
                    position = h.point, force = dir * force, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex, procChainMask = procChainMask });
                return;
            }
        }
    }
}
