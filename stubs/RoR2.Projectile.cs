/*
 * Stand-in for the game assembly's projectiles (RoR2.Projectile); it holds only what the mod calls
 * and what the example's enemy projectile needs. A projectile flies straight (by its rigidbody when
 * it has a live one, else by itself) and, on touching a hostile hurt box, deals its damage with
 * itself as inflictor and is destroyed; a world collider stops it too.
 */
using UnityEngine;

namespace RoR2.Projectile
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    /// <summary>Moves the projectile along its forward at desiredForwardSpeed until lifetime runs out.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed, lifetime = 5f;
        float age;

        void FixedUpdate()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic) rb.velocity = transform.forward * desiredForwardSpeed;
            else transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            if ((age += Time.fixedDeltaTime) >= lifetime) Destroy(gameObject);
        }
    }

    /// <summary>Owns the projectile's team and checks, each fixed step, the path it flew since the last.</summary>
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        Vector3 last;

        void Awake() { last = transform.position; }

        void Start()
        {
            var tc = owner ? owner.GetComponent<TeamComponent>() : null;
            if (teamFilter && teamFilter.teamIndex == TeamIndex.None && tc) teamFilter.teamIndex = tc.teamIndex;
        }

        void OnEnable() { InstanceTracker.Add(this); }
        void OnDisable() { InstanceTracker.Remove(this); }

        void FixedUpdate()
        {
            Vector3 now = transform.position;
            var sphere = GetComponent<SphereCollider>();
            float r = sphere ? sphere.radius * transform.lossyScale.x : 0.3f;
            var team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            foreach (var c in Physics.OverlapCapsule(last, now, r, LayerIndex.entityPrecise.mask | LayerIndex.world.mask, QueryTriggerInteraction.Collide))
            {
                if (!c || c.transform.IsChildOf(transform) || (owner && c.transform.IsChildOf(owner.transform))) continue;
                var hb = c.GetComponent<HurtBox>();
                if (!hb && (c.isTrigger || c.gameObject.layer != LayerIndex.world.intVal)) continue;
                if (hb)
                {
                    var hc = hb.healthComponent;
                    var tc = hc ? hc.GetComponent<TeamComponent>() : null;
                    if (!hc || !hc.alive || (team != TeamIndex.None && tc && tc.teamIndex == team)) continue;
                    var pd = GetComponent<ProjectileDamage>();
                    hc.TakeDamage(new DamageInfo { attacker = owner, inflictor = gameObject, damage = pd ? pd.damage : 0f, crit = pd && pd.crit,
                        position = c.ClosestPoint(now), force = transform.forward * (pd ? pd.force : 0f), procCoefficient = procCoefficient,
                        damageType = pd ? pd.damageType : default, damageColorIndex = pd ? pd.damageColorIndex : DamageColorIndex.Default });
                }
                Destroy(gameObject);
                return;
            }
            last = now;
        }
    }
}
