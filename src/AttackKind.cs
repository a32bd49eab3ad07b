/*
 * Labels an incoming hit as projectile, hitscan, blast or melee. Install wraps each attack's Fire
 * so the static Current names the attack running now. The previous value is restored in finally,
 * so nested or throwing fires unwind correctly. Classify, called while that damage is being dealt,
 * reads the tag.
 */
using MadaraMod;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace MadaraMod
{
	// определяет, какого рода удар пришёл: снаряд, хитскан, взрыв или ближний.
	public static class AttackKind
	{
		// тип атаки, которая исполняется прямо сейчас (ставится хуками Fire).
		public static string Current;

		public static void Install()
		{
			On.RoR2.BulletAttack.Fire += (orig, self) => { var p = Current; Current = "hitscan"; try { orig(self); } finally { Current = p; } };
			On.RoR2.BlastAttack.Fire += (orig, self) =>  { var p = Current; Current = "blast";   try { return orig(self); } finally { Current = p; } };
			On.RoR2.OverlapAttack.Fire += (orig, self, hits) => { var p = Current; Current = "melee"; try { return orig(self, hits); } finally { Current = p; } };
		}

		public static string Classify(DamageInfo hit, CharacterBody victim)
		{
			// снаряд как inflictor важнее Current.
			if (hit.inflictor && hit.inflictor.GetComponent<ProjectileController>()) return "projectile";
			if (!string.IsNullOrEmpty(Current)) return Current;
			// With no tag set, an attacker whose core is within both radii plus 4 m counts as
			// melee; radii 1 and 0.5 give 5.5 m.
			var a = hit.attacker ? hit.attacker.GetComponent<CharacterBody>() : null;
			// fallback: атакующий вплотную — это удар.
			if (a && victim && Vector3.Distance(a.corePosition, victim.corePosition) <= a.radius + victim.radius + 4f) return "melee";
			// иначе считаем взрывом.
			return "blast";
		}
	}
}
