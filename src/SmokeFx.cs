/*
 * Spawns a scaled white smoke burst that swells and lifts, with a single glow flash at its centre.
 */
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    // One-shot PUFF. A dense packet of white smoke bursting outward and
    // swelling as it rolls off into the air, plus a small hot white core flash at the centre.
    public sealed class SmokeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.9f;
            // Scale is floored at 0.5 so very small requests still read; a scale of 0.2 gives k =
            // 0.5.
            float k = Mathf.Max(0.5f, data.scale);

            // the smoke — lots of particles, opaque, big, swelling over their life
            var p = Fx.Particles(transform, Fx.SmokeMat, new Color(0.97f, 0.97f, 0.95f, 0.92f),
                size: 1.05f * k, lifetime: 0.7f, speed: 2.6f * k, maxParticles: 40);
            var shape = p.shape; shape.radius = 0.35f * k;
            var main = p.main;
            main.gravityModifier = -0.1f;                    // a light lift — it rolls up and away
            // Each puff gets a random starting spin between 0 and about one full turn in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // Start size is multiplied from 0.55 up to 1.35 with easing, so every puff grows over
            // its life.
            var size = p.sizeOverLifetime; size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.35f));
            // Count uses k clamped to 0.7–1.5, so 11 to 24 puffs; k = 2 emits 24, below the 40
            // cap.
            p.Emit(Mathf.RoundToInt(16f * Mathf.Clamp(k, 0.7f, 1.5f)));

            // hot white core at the centre
            var core = Fx.Particles(transform, Fx.Glow, new Color(1f, 1f, 1f, 0.45f),
                size: 1.4f * k, lifetime: 0.16f, speed: 0f, maxParticles: 2);
            core.Emit(1);
        }
    }
}
