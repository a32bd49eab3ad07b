/*
 * Spawns the ground-contact effect for a blade strike. At hands the point, surface normal, cut
 * direction and scale straight to ChakraFx.GroundPuff. OldAt keeps a static pool of up to 14
 * scorch decals, each with a glow strip child, under one holder, plus shared spark and dust
 * systems. It reuses a decal older than 2.2 s, otherwise grows the pool, otherwise takes the first
 * one. Each decal's own Update fades its glow and deactivates it after 2.2 s.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace MadaraMod
{
    // Ground cut where the blade meets it. Rests on a flat decal quad — oriented-quad only, no cross.
    public sealed class SwordGouge : MonoBehaviour
    {
        private static readonly List<SwordGouge> pool = new List<SwordGouge>();
        private static Material scorch;
        private static ParticleSystem sparks, dust;
        private static Transform holder;

        private Material glowM;
        private Transform glow;
        private float born;

        // A puff at the point of contact: a heavy mass putting its full weight down.
        public static void At(Vector3 p, Vector3 n, Vector3 along, float scale, ParticleSystem wisps)
        {
            ChakraFx.GroundPuff(p, n, along, scale);
        }

        private static void OldAt(Vector3 p, Vector3 n, Vector3 along, float scale, ParticleSystem wisps)
        {
            // The holder is created lazily. If it has been destroyed, the pooled decals went with
            // it, so the pool is emptied and the particle systems are rebuilt.
            if (!holder)
            {
                holder = new GameObject("MadaraSwordGouges").transform;
                pool.Clear();
                sparks = Fx.Particles(holder, SusanooFx.SparkMat, new Color(0.75f, 0.9f, 1f, 1f), 0.30f, 0.35f, 18f, 80);
                var sr = sparks.GetComponent<ParticleSystemRenderer>();
                sr.renderMode = ParticleSystemRenderMode.Stretch;
                sr.lengthScale = 3f; sr.velocityScale = 0.05f; sr.maxParticleSize = 0.04f;
                var m = sparks.main; m.gravityModifier = 1.2f;
                dust = WindFx.Dust(holder, 60, true);
            }
            if (!scorch)
            {
                scorch = Fx.AlphaTex(Fx.Soft);
                scorch.SetColor("_TintColor", new Color(0.07f, 0.06f, 0.06f, 0.55f));
            }
            SwordGouge g = null;
            // The born check and the null check skip destroyed entries; the first expired decal is
            // reused.
            foreach (var x in pool) if (x && Time.time - x.born > 2.2f) { g = x; break; }
            if (!g && pool.Count < 14)
            {
                var o = Fx.Quad(holder, scorch, "gouge");
                g = o.AddComponent<SwordGouge>();
                g.glowM = Fx.Additive(Fx.Soft);
                var gl = Fx.Quad(o.transform, g.glowM, "glow");
                // Local −z points along the normal, because the decal faces into the ground. The
                // glow therefore sits just above the scorch, as a narrow strip down its length.
                gl.transform.localPosition = new Vector3(0f, 0f, -0.02f);
                gl.transform.localScale = new Vector3(0.2f, 0.95f, 1f);
                g.glow = gl.transform;
                pool.Add(g);
            }
            // With all 14 busy, the first-created decal is restarted.
            if (!g) g = pool[0];
            g.born = Time.time;
            g.gameObject.SetActive(true);
            // Lifted 0.06 along the normal to stay off the ground surface.
            g.transform.position = p + n * 0.06f;
            // Forward points into the ground and up along the cut, so the 2.6 Y scale stretches
            // the decal along the cut's direction.
            g.transform.rotation = Quaternion.LookRotation(-n, along);
            g.transform.localScale = new Vector3(0.7f, 2.6f, 1f) * scale;
            // Nine sparks per hit fly off the surface and along the cut, at 8–16 × scale speed.
            for (int i = 0; i < 9; i++)
                sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = p + n * 0.1f,
                    velocity = (n * Random.Range(0.6f, 1.2f) + along * Random.Range(0.3f, 1.2f) + Random.insideUnitSphere * 0.6f) * Random.Range(8f, 16f) * scale,
                    startSize = Random.Range(0.15f, 0.3f) * scale, startLifetime = Random.Range(0.2f, 0.4f),
                    startColor = new Color(0.8f, 0.93f, 1f, 1f)
                }, 1);
            for (int i = 0; i < 2; i++)
                dust.Emit(new ParticleSystem.EmitParams
                {
                    position = p + n * 0.3f,
                    velocity = (n * Random.Range(0.5f, 1.5f) + along * Random.Range(1f, 3f) + Random.insideUnitSphere) * scale,
                    startSize = Random.Range(1.2f, 2.4f) * scale, startLifetime = Random.Range(0.5f, 0.8f), rotation = Random.Range(0f, 360f),
                    startColor = WindFx.DustTint()
                }, 1);
        }

        private void Update()
        {
            float age = Time.time - born;
            // Deactivating after 2.2 s matches the reuse age in OldAt.
            if (age > 2.2f) { gameObject.SetActive(false); return; }
            var rend = GetComponent<Renderer>();
            float g = Mathf.Clamp01(1f - (age - 1.2f) / 1f);
            scorch.SetColor("_TintColor", new Color(0.07f, 0.06f, 0.06f, 0.55f));
            rend.enabled = false;
            transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, 1f);
            // Glow alpha falls linearly from 0.7 to 0 over 0.9 s. At age 0.45 it is 0.35.
            glowM.SetColor("_TintColor", new Color(0.45f, 0.75f, 1f, 0.7f * Mathf.Clamp01(1f - age / 0.9f)));
        }
    }
}
