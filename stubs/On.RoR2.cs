/*
 * Stand-in for the MMHOOK hook points (On.RoR2) of the four game methods the mod hooks:
 * HealthComponent.TakeDamage, BlastAttack.Fire, OverlapAttack.Fire and BulletAttack.Fire. It holds
 * only those. Each event's subscribers run as a chain: the last one added is called first and its
 * orig is the one added before it, down to the stand-in's own method.
 */
using System.Collections.Generic;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly List<hook_TakeDamage> hooks = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add { hooks.Add(value); } remove { hooks.Remove(value); } }

        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamage call = (s, d) => s.TakeDamageOrig(d);
            foreach (var h in hooks.ToArray()) { var inner = call; call = (s, d) => h(inner, s, d); }
            call(self, damageInfo);
        }
    }

    public static class BlastAttack
    {
        public delegate global::RoR2.BlastAttack.Result orig_Fire(global::RoR2.BlastAttack self);
        public delegate global::RoR2.BlastAttack.Result hook_Fire(orig_Fire orig, global::RoR2.BlastAttack self);
        static readonly List<hook_Fire> hooks = new List<hook_Fire>();
        public static event hook_Fire Fire { add { hooks.Add(value); } remove { hooks.Remove(value); } }

        internal static global::RoR2.BlastAttack.Result Run(global::RoR2.BlastAttack self)
        {
            orig_Fire call = s => s.FireOrig();
            foreach (var h in hooks.ToArray()) { var inner = call; call = s => h(inner, s); }
            return call(self);
        }
    }

    public static class OverlapAttack
    {
        public delegate bool orig_Fire(global::RoR2.OverlapAttack self, List<global::RoR2.HurtBox> hitResults);
        public delegate bool hook_Fire(orig_Fire orig, global::RoR2.OverlapAttack self, List<global::RoR2.HurtBox> hitResults);
        static readonly List<hook_Fire> hooks = new List<hook_Fire>();
        public static event hook_Fire Fire { add { hooks.Add(value); } remove { hooks.Remove(value); } }

        internal static bool Run(global::RoR2.OverlapAttack self, List<global::RoR2.HurtBox> hitResults)
        {
            orig_Fire call = (s, r) => s.FireOrig(r);
            foreach (var h in hooks.ToArray()) { var inner = call; call = (s, r) => h(inner, s, r); }
            return call(self, hitResults);
        }
    }

    public static class BulletAttack
    {
        public delegate void orig_Fire(global::RoR2.BulletAttack self);
        public delegate void hook_Fire(orig_Fire orig, global::RoR2.BulletAttack self);
        static readonly List<hook_Fire> hooks = new List<hook_Fire>();
        public static event hook_Fire Fire { add { hooks.Add(value); } remove { hooks.Remove(value); } }

        internal static void Run(global::RoR2.BulletAttack self)
        {
            orig_Fire call = s => s.FireOrig();
            foreach (var h in hooks.ToArray()) { var inner = call; call = s => h(inner, s); }
            call(self);
        }
    }
}
