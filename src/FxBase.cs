/*
 * The base of every registered effect prefab's behaviour, and the two such behaviours that only
 * the Fx helpers name. FxBase takes the EffectData the effect was spawned with, runs the
 * subclass's one-shot Begin in Start and destroys the spawned object once its life has passed.
 * WindConeFx blows a cone of wind along the effect's direction; CastFlashFx is a short glow and
 * light in the effect's colour.
 */
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// One-shot effect behaviour. EffectManager hands the spawn data to the EffectComponent before
    /// Start, so data is ready when Begin runs. Subclasses set life in Begin and may animate in
    /// their own LateUpdate, reading Age.
    /// </summary>
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        /// <summary>Seconds the spawned object lives; Begin usually replaces it.</summary>
        protected float life = 1f;
        private float born;
        /// <summary>Seconds since Begin ran.</summary>
        protected float Age => Time.time - born;

        protected abstract void Begin();

        private void Start()
        {
            var ec = GetComponent<EffectComponent>();
            data = ec ? ec.effectData : null;
            born = Time.time;
            Begin();
        }

        private void Update()
        {
            if (Age > life) Destroy(gameObject);
        }
    }

    /// <summary>
    /// A wind cone from data.origin toward data.start, in the manner of WindShockFx: streaks and
    /// motes thrown within 25 degrees of the direction at a speed set by data.scale, dust at the
    /// feet, a shake and the gust sound.
    /// </summary>
    public sealed class WindConeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.9f;
            Vector3 dir = data.start - data.origin;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            // As in WindShockFx, the scale is a speed factor as much as a size.
            float sp = Mathf.Max(0.5f, data.scale);
            var look = Quaternion.LookRotation(dir);
            var streaks = Fx.SoftFade(WindFx.Streaks(transform, 0.5f, 24), 0.2f);
            var motes = WindFx.Motes();
            for (int i = 0; i < 18; i++)
            {
                Vector3 d = look * Quaternion.Euler(Random.Range(-25f, 25f), Random.Range(-25f, 25f), 0f) * Vector3.forward;
                streaks.Emit(new ParticleSystem.EmitParams { position = data.origin + d * 0.8f, velocity = d * sp * Random.Range(4.5f, 6f), startSize = Random.Range(0.5f, 0.8f), startLifetime = 0.26f, startColor = new Color(0.92f, 0.96f, 1f, 0.45f) }, 1);
                // Every third direction also carries a soft mote, at WindShockFx's faint alpha.
                if (i % 3 == 0)
                    motes.Emit(new ParticleSystem.EmitParams { position = data.origin + d * 1.1f, velocity = d * sp * Random.Range(3.2f, 4.2f), startSize = Random.Range(1.6f, 2.4f), startLifetime = Random.Range(0.3f, 0.4f), startColor = new Color(0.9f, 0.95f, 1f, WindShockFx.ShockPuffAlpha) }, 1);
            }
            var dust = WindFx.Dust(transform, 20, true);
            dust.transform.position = Combat.Ground(data.origin + Vector3.up, 4f) + Vector3.up * 0.15f;
            var dm = dust.main; dm.startSpeed = new ParticleSystem.MinMaxCurve(sp * 0.8f, sp * 1.6f);
            dust.Emit(10);
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.2f, frequency = 22f }, 0.3f, 35f, true);
            Util.PlaySound("Play_Madara_Gust_Big", gameObject);
        }
    }

    /// <summary>
    /// A short flash in data.color: one glow of data.scale and a light reaching twice as far, both
    /// gone within a third of a second.
    /// </summary>
    public sealed class CastFlashFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.5f;
            Color c = data.color;
            float s = Mathf.Max(0.5f, data.scale);
            Fx.Particles(transform, Fx.Glow, c, s, 0.3f, 0f, 2).Emit(1);
            var light = gameObject.AddComponent<Light>();
            light.color = c; light.range = s * 2f; light.intensity = 6f;
            gameObject.AddComponent<LightFade>().life = 0.3f;
        }
    }
}
