/*
 * Predicts whether an enemy hit will reach a point within a time horizon, and reports its kind and
 * source. Check first tests live hostile projectiles' straight paths against a sphere around the
 * point. It then inspects the state machines of enemy bodies within 120 m for a charge about to
 * finish or a melee swing in reach and facing. The first match returns at once. The enemy list and
 * duration-field lookups live in shared static storage reused on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace MadaraMod
{
	// Что накроет меня в ближайший горизонт: снаряды по линии полёта, заряжаемые атаки мобов и их удары вблизи.
	public static class PerfectLookAhead
	{
		/// <summary>
		/// Extra clearance added to the body radius when testing projectile hits.
		/// </summary>
		public static float ProjMargin = 0.6f;
		public static float MeleeReach = 4f;
		public static float MeleeFacing = 0.35f;
		public static float AimCone = 18f;       // градусы
		/// <summary>
		/// Seconds beyond the horizon that a charge may still have left and still count.
		/// </summary>
		public static float ChargeSlack = 0.12f;

		private static readonly string[] MeleeWords = { "Bite", "Headbutt", "Slam", "Swipe", "Slash", "Punch", "Smash", "Melee", "Claw", "Lunge", "Leap", "Stomp", "Swing", "Chop", "Strike", "Pound" };
		private static readonly List<CharacterBody> enemies = new List<CharacterBody>();
		private static readonly Dictionary<Type, FieldInfo> durField = new Dictionary<Type, FieldInfo>();

		public static bool Check(CharacterBody me, Vector3 at, float horizon, out string type, out GameObject source)
		{
			type = null; source = null;
			if (!me || !me.teamComponent) return false;
			var mine = me.teamComponent.teamIndex;
			float rad = me.radius + ProjMargin;

			// 1. снаряды: ближайшее сближение точки с линией полёта в пределах горизонта
			foreach (var p in InstanceTracker.GetInstancesList<ProjectileController>())
			{
				if (!p || !p.teamFilter || p.teamFilter.teamIndex == mine) continue;
				if (p.owner == me.gameObject) continue; // свой снаряд
				var rb = p.GetComponent<Rigidbody>();
				Vector3 vel = rb && !rb.isKinematic ? rb.velocity : Vector3.zero;
				// у кинематика скорости нет — берём из ProjectileSimple.
				if (vel.sqrMagnitude < 1f)
				{
					var sp = p.GetComponent<ProjectileSimple>();
					if (sp) vel = p.transform.forward * sp.desiredForwardSpeed;
				}
				Vector3 rel = p.transform.position - at;
				float thr = rad + ProjSize(p);
				if (rel.sqrMagnitude <= thr * thr)
				{
					type = "projectile"; source = p.owner;
					return true;
				}
				float vv = vel.sqrMagnitude;
				if (vv < 1f) continue;
				// t is the time of closest approach of the projectile to the point, clamped to [0,
				// horizon]; rel (10,0,0) and vel (-20,0,0) give t = 0.5 s, where the gap is zero.
				float t = Mathf.Clamp(-Vector3.Dot(rel, vel) / vv, 0f, horizon);
				if ((rel + vel * t).sqrMagnitude <= thr * thr)
				{
					type = "projectile"; source = p.owner;
					return true;
				}
			}

			// 2. враги: заряжаемые атаки и удары вблизи.
			foreach (var e in AllEnemies(mine))
			{
				if (!e || !e.healthComponent || !e.healthComponent.alive) continue;
				Vector3 off = at - e.corePosition;
				float dist = off.magnitude;
				if (dist > 120f) continue;
				foreach (var ec in e.GetComponents<EntityStateMachine>())
				{
					var st = ec ? ec.state : null;
					if (st == null || st is EntityStates.Idle || st is EntityStates.GenericCharacterMain) continue;
					string n = st.GetType().Name;
					float age = st.fixedAge;
					float dur = Duration(st);

					// заряд: срабатывает, когда до конца заряда осталось меньше горизонта.
					if (n.StartsWith("Charge") && dur > 0f)
					{
						float ttc = dur - age;
						// Time left on the charge must lie in [-0.05, horizon + slack]; duration
						// 1.5, age 1.1 and horizon 0.5 give 0.4 s, which is accepted.
						if (ttc > horizon + ChargeSlack || ttc < -0.05f) continue;
						Vector3 fwd = e.inputBank ? e.inputBank.aimDirection : e.transform.forward;
						// угол меряется от точки прицела, а не от корпуса.
						Vector3 muzzle = e.inputBank ? e.inputBank.aimOrigin : e.corePosition;
						if (Vector3.Angle(fwd, at - muzzle) > AimCone) continue;
						// The kind is guessed from the state type name, and unmatched charges
						// default to blast.
						type = n.Contains("Laser") ? "hitscan" : n.Contains("Embers") ? "blast" : n.Contains("Fireball") || n.Contains("Cannon") ? "projectile" : "blast";
						source = e.gameObject;
						return true;
					}

					// melee: удар в пределах досягаемости.
					bool melee = st is EntityStates.BasicMeleeAttack;
					if (!melee) foreach (var w in MeleeWords) if (n.Contains(w)) { melee = true; break; }
					if (!melee || dist > e.radius + me.radius + MeleeReach) continue;
					// Swings past 80% of their duration are treated as already spent.
					if (dur > 0f && age > dur * 0.8f) continue;
					// The facing test needs the flat dot product of the enemy's forward and the
					// direction to the point to reach MeleeFacing; 0.35 is about 70°.
					Vector3 facing = e.characterDirection ? e.characterDirection.forward : e.transform.forward;
					facing.y = 0f;
					Vector3 to = off;
					to.y = 0f;
					// впритык (~0,2 м) направление не проверяется.
					if (facing.sqrMagnitude > 0.0001f && to.sqrMagnitude > 0.04f && Vector3.Dot(facing.normalized, to.normalized) < MeleeFacing) continue;
					type = "melee";
					source = e.gameObject;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Refills and returns the shared static list, so the result is valid only until the next
		/// call.
		/// </summary>
		private static List<CharacterBody> AllEnemies(TeamIndex mine)
		{
			enemies.Clear();
			foreach (var cb in CharacterBody.readOnlyInstancesList)
				if (cb && cb.teamComponent && cb.teamComponent.teamIndex != mine && cb.teamComponent.teamIndex != TeamIndex.None)
					enemies.Add(cb);
			return enemies;
		}

		// эффективный радиус снаряда: сфера collider-а × скейл.
		private static float ProjSize(ProjectileController p)
		{
			// The radius is the sphere collider's radius times the x scale, capped at 1.5, or 0.3
			// when there is no sphere collider.
			var col = p.GetComponent<SphereCollider>();
			if (!col) return 0.3f;
			return Mathf.Min(1.5f, col.radius * p.transform.lossyScale.x);
		}

		/// <summary>
		/// Finds the nearest float field named duration up the type hierarchy, once per state type,
		/// and caches the result even when it is null; returns -1 when the field is absent or
		/// cannot be read.
		/// </summary>
		private static float Duration(EntityStates.EntityState st)
		{
			var tt = st.GetType();
			if (!durField.TryGetValue(tt, out FieldInfo f))
			{
				f = null;
				for (Type at = tt; at != null && f == null; at = at.BaseType)
					f = at.GetField("duration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (f != null && f.FieldType != typeof(float)) f = null;
				durField[tt] = f;
			}
			try { return f != null ? (float)f.GetValue(st) : -1; } catch { return -1; }
		}
	}
}
