/*
 * Plays the blade-strike flare and sound. The hit point is pushed toward data.start on the ground
 * plane. A scale of 2.9 and above gets a ChakraFx burst; smaller hits go to SusanooFx.ChakraImpact
 * as repeat-tagged sword hits, or finisher hits from scale 2.
 */
using UnityEngine;

namespace MadaraMod
{
    // Chakra flare where Susanoo's blade strikes.
    public sealed class SusanooImpactFx : FxBase
    {
        private GameObject flash;
        public static float LightR = 1.25f, HeavyR = 2.5f, HitLift = 1.4f;

        // One chakra at the blade position, nudged along the slash; very large hits get a centered burst instead.
        protected override void Begin()
        {
            life = 0.3f;
            float s = data.scale;
            bool heavy = s >= 2f;
            var at = data.origin;
            var d = data.start - at; d.y = 0f;
            // The push is min(1, 0.35 * scale); if start is within 0.1 units horizontally, there
            // is none.
            if (d.sqrMagnitude > 0.01f) at += d.normalized * Mathf.Min(1f, 0.35f * s);
            if (s >= 2.9f) ChakraFx.Burst(at + Vector3.up * 0.6f, HeavyR, 1.3f, true);
            else SusanooFx.ChakraImpact(at + Vector3.up * (heavy ? 0.6f : SusanooFx.SwordLift), SusanooFx.RefRadius, heavy ? SusanooFx.WFinisher : SusanooFx.WSword, true);
            RoR2.Util.PlaySound("Play_Madara_Sus_Hit", gameObject);
        }
    }
}
