/*
 * Finds the targets of every skill and deals its damage. The shape queries (Front, Around, Cone,
 * Capsule, Box) overlap the hurt box layer and keep one hurt box per living enemy health component,
 * never the attacker or its team. Deal and Blast turn a damage coefficient into a DamageInfo that
 * goes through the target's HealthComponent.TakeDamage, so the game's hooks (and Defense) see it.
 * Trace carries the skills' diagnostic lines to the log while the Debug setting "Verbose log" is on.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    public static class Combat
    {
        /// <summary>
        /// The skills report what they did here; the listener writes through Plugin.Log only while
        /// Tuning.Verbose is on, so the lines cost nothing in a normal log.
        /// </summary>
        public static Action<string> Trace = line =>
        {
            if (Tuning.Verbose != null && Tuning.Verbose.Value && Plugin.Log != null) Plugin.Log.LogInfo(line);
        };
        /// <summary>The label of the next Deal or Blast, so the trace names the skill part that hit.</summary>
        public static string Source;

        static readonly Collider[] overlap = new Collider[256];

        /// <summary>
        /// Deals coef times the attacker's damage to the target on the server. True when the hit
        /// was applied, false when the target was gone, the call came off the server or a hook
        /// rejected it.
        /// </summary>
        public static bool Deal(CharacterBody attacker, HurtBox target, Vector3 point, float coef, float proc, bool crit,
            Vector3 force, DamageType type, GameObject inflictor, DamageColorIndex color, DamageSource source)
        {
            if (!NetworkServer.active || !attacker || !target || !target.healthComponent || !target.healthComponent.alive) return false;
            var info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = coef * attacker.damage,
                crit = crit,
                position = point,
                force = force,
                procCoefficient = proc,
                damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, source),
                damageColorIndex = color,
            };
            target.healthComponent.TakeDamage(info);
            Trace?.Invoke("DEAL " + Source + " victim=" + target.healthComponent.name + " dmg=" + info.damage.ToString("0.0") + (info.rejected ? " rejected" : ""));
            return !info.rejected;
        }

        /// <summary>
        /// Hits each enemy in the radius once: those already in exclude are skipped and every one
        /// struck is added, so a caller can keep one set across several blasts. Returns the number
        /// hit.
        /// </summary>
        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coef, float proc, float force,
            DamageType type, HashSet<HealthComponent> exclude, GameObject inflictor, float upward, DamageSource source)
        {
            if (!NetworkServer.active || !attacker) return 0;
            bool crit = attacker.RollCrit();
            int hits = 0;
            foreach (var hb in Around(attacker, center, radius, false))
            {
                if (exclude != null && !exclude.Add(hb.healthComponent)) continue;
                Vector3 p = Point(hb, center);
                Vector3 push = ((p - center).normalized + Vector3.up * upward).normalized * force;
                if (Deal(attacker, hb, p, coef, proc, crit, push, type, inflictor, DamageColorIndex.Default, source)) hits++;
            }
            return hits;
        }

        /// <summary>A blast of its own: every enemy in the radius once, traced under label.</summary>
        public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coef, float proc, float force,
            DamageType type, float upward, string label, DamageSource source)
        {
            Source = label;
            return Blast(attacker, center, radius, coef, proc, force, type, new HashSet<HealthComponent>(), null, upward, source);
        }

        /// <summary>
        /// Enemies in front: within range on the flat, inside halfAngle degrees of fwd, and between
        /// yMin and yMax above the origin.
        /// </summary>
        public static List<HurtBox> Front(CharacterBody b, Vector3 origin, Vector3 fwd, float range, float halfAngle, float yMin, float yMax)
        {
            var list = Sphere(b, origin, range + 2f, null);
            Vector3 f = Aim.Flat(fwd);
            list.RemoveAll(hb =>
            {
                Vector3 d = Point(hb, origin) - origin;
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                if (d.y < yMin || d.y > yMax || flat.magnitude > range) return true;
                return flat.sqrMagnitude > 0.01f && Vector3.Angle(f, flat) > halfAngle;
            });
            return list;
        }

        /// <summary>
        /// Enemies within radius of center. With los (the default) a world wall between the
        /// center and the target shields it; the melee spin passes false.
        /// </summary>
        public static List<HurtBox> Around(CharacterBody b, Vector3 center, float radius, bool los = true)
        {
            var list = Sphere(b, center, radius, null);
            if (los) list.RemoveAll(hb => Blocked(center, Point(hb, center)));
            return list;
        }

        /// <summary>
        /// Enemies within range inside halfAngle degrees of dir; with los the world must not stand
        /// between the origin and the target (the gaze must see them).
        /// </summary>
        public static List<HurtBox> Cone(CharacterBody b, Vector3 origin, Vector3 dir, float range, float halfAngle, bool los)
        {
            var list = Sphere(b, origin, range, null);
            Vector3 n = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            list.RemoveAll(hb =>
            {
                Vector3 d = Point(hb, origin) - origin;
                if (d.sqrMagnitude > 0.01f && Vector3.Angle(n, d) > halfAngle) return true;
                return los && Blocked(origin, origin + d);
            });
            return list;
        }

        /// <summary>
        /// Fills buf with the enemies the capsule touches, skipping those in done; adding to done
        /// is left to the caller, which decides what counts as struck.
        /// </summary>
        public static void Capsule(CharacterBody b, Vector3 p0, Vector3 p1, float radius, List<HurtBox> buf, HashSet<HealthComponent> done)
        {
            int n = Physics.OverlapCapsuleNonAlloc(p0, p1, radius, overlap, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            Collect(b, n, buf, done);
        }

        /// <summary>Clears found, then fills it with one hurt box per enemy inside the rotated box.</summary>
        public static void Box(CharacterBody b, Vector3 center, Vector3 halfExtents, Quaternion rot, Dictionary<HealthComponent, HurtBox> found)
        {
            found.Clear();
            int n = Physics.OverlapBoxNonAlloc(center, halfExtents, overlap, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hb = overlap[i].GetComponent<HurtBox>();
                if (Target(hb, b) && !found.ContainsKey(hb.healthComponent)) found[hb.healthComponent] = hb;
            }
        }

        /// <summary>Whether the hurt box belongs to a living enemy of the owner.</summary>
        public static bool Target(HurtBox hb, CharacterBody owner)
        {
            if (!hb || !owner || !hb.healthComponent || !hb.healthComponent.alive) return false;
            var victim = hb.healthComponent.body;
            if (!victim || victim == owner) return false;
            return !victim.teamComponent || !owner.teamComponent || victim.teamComponent.teamIndex != owner.teamComponent.teamIndex;
        }

        /// <summary>The point of the hurt box nearest to from, where effects and pushes start.</summary>
        public static Vector3 Point(HurtBox hb, Vector3 from)
        {
            if (!hb) return from;
            var c = hb.GetComponent<Collider>();
            return c ? c.ClosestPoint(from) : hb.transform.position;
        }

        /// <summary>The world ground under from, or the point maxDown below it when none is found.</summary>
        public static Vector3 Ground(Vector3 from, float maxDown)
        {
            return Physics.Raycast(from, Vector3.down, out var hit, maxDown, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point : from + Vector3.down * maxDown;
        }

        /// <summary>
        /// The first thing the aim ray meets within range: the world, or, when enemies is true, an
        /// enemy hurt box. The body's own colliders and allies are passed through.
        /// </summary>
        public static bool AimHit(Ray r, CharacterBody body, float range, out RaycastHit hit, bool enemies)
        {
            int mask = LayerIndex.world.mask | (enemies ? (int)LayerIndex.entityPrecise.mask : 0);
            var all = Physics.RaycastAll(r, range, mask, QueryTriggerInteraction.Collide);
            Array.Sort(all, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in all)
            {
                if (!h.collider || (body && h.collider.transform.IsChildOf(body.transform))) continue;
                var hb = h.collider.GetComponent<HurtBox>();
                if (hb ? !Target(hb, body) : h.collider.isTrigger) continue;
                hit = h;
                return true;
            }
            hit = default;
            return false;
        }

        static List<HurtBox> Sphere(CharacterBody b, Vector3 center, float radius, HashSet<HealthComponent> done)
        {
            var list = new List<HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(center, radius, overlap, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            Collect(b, n, list, done);
            return list;
        }

        /// <summary>One hurt box per enemy health component from the first n overlap results.</summary>
        static void Collect(CharacterBody b, int n, List<HurtBox> into, HashSet<HealthComponent> done)
        {
            var seen = new HashSet<HealthComponent>();
            for (int i = 0; i < n; i++)
            {
                var hb = overlap[i].GetComponent<HurtBox>();
                if (!Target(hb, b) || (done != null && done.Contains(hb.healthComponent)) || !seen.Add(hb.healthComponent)) continue;
                into.Add(hb);
            }
        }

        static bool Blocked(Vector3 from, Vector3 to)
        {
            return Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
