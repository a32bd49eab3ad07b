/*
 * Builds the character's visual and sound effects. Prepare makes two effect prefabs once and
 * registers them in the shared effect list. Every other effect is a one-off GameObject created
 * where it is called, filled with particle systems from the Fx helpers, and destroyed on a timer a
 * little after its particles expire. Materials are built lazily, cached in static fields, and can
 * be built early with Warm. Small MonoBehaviours attached to spawned objects do the per-frame
 * work: FollowFlash tracks the mouth or a bone, LightFade dims a light, and WindShockFx plays the
 * shock burst each time its prefab is spawned.
 *
 * The static Fx class holds the helpers these effects and the rest of the mod share. Fx.Prepare
 * makes every effect prefab once (its own Hit and CastFlash, and those of MadaraFx, WindFx and
 * SusanooFx) and collects them in Effects; Emit and Local spawn them. Its particle, quad,
 * material and texture builders and Cam serve every effect in the mod.
 *
 * Builds three character effects: a kama prop, a pair of red eye billboards, and one-shot
 * afterimages. The kama's mesh, texture and material are generated in code once and shared by
 * every instance. The eye billboards appear only while a timed flash runs. KamaProp.Show places
 * the prop at the left hand on each call and keeps it visible briefly after on turns false.
 * EyeGlow.Flash only stores timing, which LateUpdate turns into fading quads. Afterimage.Spawn
 * bakes the current pose into a new object whose AfterimageFade drifts it, fades it and finally
 * destroys it.
 */
using System;
using System.Collections.Generic;
using AK.Wwise;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using R2API;
using BepInEx;
using BepInEx.Logging;
using RoR2.Skills;
using UnityEngine.Events;
// UnityEngine.Object, not System.Object, is meant wherever a bare Object is named.
using Object = UnityEngine.Object;

namespace MadaraMod
{
    public static class MadaraFx
    {
        /// <summary>
        /// Holds the registered prefab returned by MakeFx; it stays null until Prepare has run.
        /// </summary>
        public static GameObject WindShock;
        public static GameObject WindCone;
        private static Material windMat;
        private static Material ringMat;
        private static Material redMat;
        private static Material blueMat;
        private static Material streakMat;
        private static Texture2D streakTex;

        public static void Prepare()
        {
            WindShock = MakeFx("MadaraWindShock", g => g.AddComponent<WindShockFx>());
            WindCone = MakeFx("MadaraWindCone", g => g.AddComponent<WindConeFx>());
        }

        /// <summary>
        /// Builds a template object with an effect component that neither scales nor parents and is
        /// never pooled, then lets the callback attach the behaviour. The template is cloned into a
        /// prefab through PrefabAPI with network registration off, and the clone is registered as
        /// an EffectDef.
        /// </summary>
        internal static GameObject MakeFx(string name, Action<GameObject> build)
        {
            var go = new GameObject(name);
            var ec = go.AddComponent<EffectComponent>(); ec.applyScale = false; ec.parentToReferencedTransform = false;
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            build(go);
            var prefab = PrefabAPI.InstantiateClone(go, name, false);
            // The template is removed immediately, so only the prefab clone survives outside the
            // scene.
            UnityEngine.Object.DestroyImmediate(go);
            Fx.Effects.Add(new EffectDef(prefab));
            return prefab;
        }

        public static Material StreakMat
        {
            get
            {
                // The Unity null test also returns true for a destroyed material, so the texture
                // and material are rebuilt if either has been destroyed.
                if (!streakMat)
                {
                    if (!streakTex)
                    {
                        streakTex = new Texture2D(16, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                        var px = new Color[16 * 64];
                        for (int y = 0; y < 64; y++)
                            for (int x = 0; x < 16; x++)
                            {
                                // u maps the 16 columns onto -1..1 across the streak (x 0 gives
                                // -1, x 15 gives 1), and v maps the 64 rows onto 0..1 along it.
                                float u = x / 15f * 2f - 1f, v = y / 63f;
                                // Across the streak, the exponential is 1 at the centre and about
                                // 0.0025 at the edges. Along it, sin is zero at both ends and the
                                // square root shifts the peak past the middle: v 0.5 gives 0.71, v
                                // 0.6 gives about 0.74.
                                float alpha = Mathf.Exp(-u * u * 6f) * Mathf.Sin(v * Mathf.PI) * Mathf.Pow(v, 0.5f);
                                // Row-major indexing (y times width plus x) matches the order
                                // SetPixels expects.
                                px[y * 16 + x] = new Color(1f, 1f, 1f, alpha);
                            }
                        streakTex.SetPixels(px); streakTex.Apply();
                    }
                    streakMat = Fx.Additive(streakTex);
                }
                return streakMat;
            }
        }
        /// <summary>
        /// Falls back to the soft sprite when the streak image can't be loaded, so the material is
        /// never built from a missing texture.
        /// </summary>
        public static Material WindMat { get { if (!windMat) { var tex = Media.Texture("wind_streak.png"); windMat = Fx.Additive(tex ? tex : Fx.Soft); } return windMat; } }
        public static Material RingMat { get { if (!ringMat) ringMat = Fx.Additive(Fx.Ring); return ringMat; } }
        public static Material RedMat { get { if (!redMat) redMat = Fx.Additive(Fx.Soft); return redMat; } }
        public static Material BlueMat { get { if (!blueMat) blueMat = Fx.Additive(Fx.Cloud); return blueMat; } }

        public static void Warm()
        {
            // Reading each lazy getter with a discard forces the materials and textures to be
            // built now rather than when an effect first uses them.
            _ = WindMat; _ = RingMat; _ = RedMat; _ = BlueMat;
            _ = WindFx.Distort; _ = WindFx.ArcTex;
            ScreenPulse.Ensure();
        }

        public static void Arc(CharacterBody b, Vector3 fwd, bool full) => WindFx.SweepArc(b, fwd, full);

        public static void ArcOld(CharacterBody b, Vector3 fwd, bool full)
        {
            if (!b) return;
            var go = new GameObject("MadaraArc"); go.transform.position = b.corePosition;
            var ps = Fx.Particles(go.transform, Fx.Glow, new Color(0.9f, 0.93f, 1f, 0.5f), 0.5f, 0.2f, 0f, 40);
            var pr = ps.GetComponent<ParticleSystemRenderer>(); pr.maxParticleSize = 0.08f; pr.renderMode = ParticleSystemRenderMode.Stretch; pr.lengthScale = 1f; pr.velocityScale = 0.09f;
            int count = full ? 22 : 14; float sweep = full ? 360f : 160f;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = Quaternion.AngleAxis(-sweep / 2f + sweep * i / (count - 1), Vector3.up) * fwd;
                ps.Emit(new ParticleSystem.EmitParams { position = b.corePosition + d * 2.4f + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.4f), velocity = Vector3.Cross(Vector3.up, d) * (full ? 16f : -16f), startSize = UnityEngine.Random.Range(0.25f, 0.4f), startLifetime = 0.2f, startColor = new Color(0.95f, 0.97f, 1f, 0.5f) }, 1);
            }
            UnityEngine.Object.Destroy(go, 0.5f);
        }

        /// <summary>
        /// Does nothing when the body has no visual. Otherwise it spawns a 0.62 s orange glow that
        /// FollowFlash keeps on the character's mouth.
        /// </summary>
        public static void Seal(CharacterBody b)
        {
            var v = CharVisual.Find(b);
            if (!v) return;
            var flash = new GameObject("MadaraSeal").AddComponent<FollowFlash>();
            flash.v = v; flash.life = 0.62f; flash.color = new Color(1f, 0.55f, 0.15f);
        }

        public static FollowFlash GunbaiGuard(CharacterBody b, float window) => null;

        public static void WhipFlash(CharacterBody b, Vector3 at)
        {
            if (!b) return;
            // A red glow plus 10 streaks flung outward in random directions from the contact
            // point. The object is destroyed after 0.8 s, well after the 0.15 s streak lifetime.
            var go = new GameObject("MadaraWhipFlash"); go.transform.position = at;
            var glow = Fx.Particles(go.transform, Fx.Glow, new Color(1f, 0.25f, 0.2f, 0.7f), 1.3f, 0.14f, 0f, 2);
            glow.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.18f; glow.Emit(1);
            var streaks = WindFx.Streaks(go.transform, 0.5f, 14);
            for (int i = 0; i < 10; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                streaks.Emit(new ParticleSystem.EmitParams { position = at + d * 0.25f, velocity = d * 12f, startSize = 0.22f, startLifetime = 0.15f, startColor = new Color(1f, 0.55f, 0.5f, 0.6f) }, 1);
            }
            UnityEngine.Object.Destroy(go, 0.8f);
        }

        public static void CounterImpact(CharacterBody b, Vector3 at)
        {
            if (!b) return;
            var v = CharVisual.Find(b);
            // The eye flash plays only when both the visual and its eyes are found; the particles
            // and sounds below play either way.
            if (v && v.Eyes) v.Eyes.Flash(0.4f, 1.2f);
            var go = new GameObject("MadaraCounterImpact"); go.transform.position = at;
            var streaks = WindFx.Streaks(go.transform, 0.55f, 16);
            for (int i = 0; i < 12; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                streaks.Emit(new ParticleSystem.EmitParams { position = at + d * 0.3f, velocity = d * 14f, startSize = 0.25f, startLifetime = 0.16f, startColor = new Color(WindFx.Pale.r, WindFx.Pale.g, WindFx.Pale.b, 0.55f) }, 1);
            }
            var puffs = WindFx.DistortPuffs(go.transform, 3f, 0.25f, 2, false);
            // DistortPuffs can return nothing, so the single distortion puff is emitted only when
            // one exists.
            if (puffs) puffs.Emit(new ParticleSystem.EmitParams { position = at, startSize = 3.5f, startLifetime = 0.25f, startColor = Color.white }, 1);
            var ringPs = Fx.Particles(go.transform, RingMat, new Color(0.85f, 0.95f, 1f, 0.3f), 2.2f, 0.22f, 0f, 2);
            ringPs.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.25f; ringPs.Emit(1);
            UnityEngine.Object.Destroy(go, 1f);
            // The sound effect and voice line play on the body's object, not on the short-lived
            // effect object.
            Snd.Sfx("Counter_Absorb", b.gameObject);
            Snd.Voice(b, "Counter", 1.4f, false);
        }

        public static void Gust(CharacterBody b, Vector3 dir, bool big, float range)
        {
            if (!b) return;
            var go = new GameObject("MadaraGust");
            // The emitter sits 1.2 units ahead of the core and faces along dir, so the cone shapes
            // set below blow along dir.
            go.transform.position = b.corePosition + dir * 1.2f;
            go.transform.rotation = Quaternion.LookRotation(dir);
            // The big gust uses larger, longer-lived, faster particles and more of them (90 bursts
            // versus 26), and adds smoke and camera shake.
            var wind = Fx.Particles(go.transform, WindMat, new Color(0.88f, 0.93f, 1f, 0.6f), big ? 3f : 1.4f, big ? 0.55f : 0.3f, big ? 45f : 22f, big ? 120 : 40);
            var sh = wind.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = big ? 34f : 25f; sh.radius = 0.5f;
            var wr = wind.GetComponent<ParticleSystemRenderer>(); wr.renderMode = ParticleSystemRenderMode.Stretch; wr.lengthScale = 3f; wr.velocityScale = 0.05f; wr.maxParticleSize = 0.5f;
            wind.Emit(big ? 90 : 26);
            if (big)
            {
                var smoke = Fx.Particles(go.transform, Fx.SmokeMat, new Color(0.85f, 0.82f, 0.76f, 0.45f), 4f, 0.9f, 26f, 40);
                var ssh = smoke.shape; ssh.shapeType = ParticleSystemShapeType.Cone; ssh.angle = 34f;
                smoke.Emit(26);
                ShakeEmitter.CreateSimpleShakeEmitter(go.transform.position, new Wave { amplitude = 1.4f, frequency = 22f }, 0.35f, 40f, true);
            }
            UnityEngine.Object.Destroy(go, 1.2f);
        }

        public static void Genjutsu(CharacterBody b, List<CharacterBody> targets, bool ghosts = true)
        {
            var v = CharVisual.Find(b);
            int n = 0;
            // Targets are counted only when present, so null entries don't use up one of the six
            // slots. Once six are drawn, the rest are skipped.
            foreach (var t in targets)
            {
                if (!t || n >= 6) continue;
                n++;
                var go = new GameObject("MadaraGenjutsu"); go.transform.position = t.corePosition;
                // The ring is sized from the target's radius with a floor of 3. For example,
                // radius 2 gives 6.4 and radius 0.5 gives 3.
                Fx.Particles(go.transform, RingMat, new Color(1f, 0.12f, 0.1f, 0.9f), Mathf.Max(3f, t.radius * 3.2f), 0.7f, 0f, 3).Emit(2);
                Fx.Particles(go.transform, Fx.Glow, new Color(1f, 0.1f, 0.08f, 0.8f), Mathf.Max(1.5f, t.radius * 1.6f), 0.6f, 0f, 2).Emit(1);
                UnityEngine.Object.Destroy(go, 1.2f);
                // Afterimages go to at most the first three drawn targets, and only when ghosts is
                // set and the caster's visual exists.
                if (ghosts && v && n <= 3) Ghosts(v, b, t);
            }
            // The screen pulse plays only on the instance with authority over the caster.
            if (b && b.hasEffectiveAuthority) ScreenPulse.Pulse(0.35f);
        }

        /// <summary>
        /// Uses the same counting as Genjutsu, but spawns only the afterimages, without rings, glow
        /// or screen pulse.
        /// </summary>
        public static void GenjutsuGhosts(CharacterBody b, List<CharacterBody> targets)
        {
            var v = CharVisual.Find(b);
            if (!v || !b || targets == null) return;
            int n = 0;
            foreach (var t in targets)
            {
                if (!t || n >= 6) continue;
                n++;
                if (n <= 3) Ghosts(v, b, t);
            }
        }

        private static void Ghosts(CharVisual v, CharacterBody b, CharacterBody t)
        {
            Vector3 toTarget = (t.corePosition - b.corePosition).normalized;
            // The cross product gives a horizontal direction perpendicular to the line from caster
            // to target. Looping s over -1 and +1 places one afterimage on each side.
            Vector3 side = Vector3.Cross(Vector3.up, toTarget);
            for (int s = -1; s <= 1; s += 2)
            {
                // Each spot sits the target's radius plus 1.6 units to the side and 0.5 units back
                // toward the caster. A target of radius 1 gets ghosts 2.6 units either side.
                Vector3 spot = t.footPosition + side * s * (t.radius + 1.6f) - toTarget * 0.5f;
                var ghost = Afterimage.Spawn(v, 1.1f, new Color(1f, 0.15f, 0.12f, 0.5f), side * s * 1.2f);
                // The afterimage is shifted by the gap between the spot and the caster's feet, so
                // it keeps its offset from the caster but lands at the spot.
                if (ghost) ghost.transform.position += spot - b.footPosition;
            }
        }

        public static void ChakraBurst(CharacterBody b)
        {
            if (!b) return;
            var go = new GameObject("MadaraChakraBurst"); go.transform.position = b.footPosition + Vector3.up * 0.2f;
            var motes = Fx.Particles(go.transform, BlueMat, new Color(0.45f, 0.7f, 1f, 0.5f), 1.6f, 0.9f, 6f, 120);
            // The -90 degree X rotation turns the circle emitter from its default vertical plane
            // to lie flat on the ground.
            var msh = motes.shape; msh.shapeType = ParticleSystemShapeType.Circle; msh.radius = 1.2f; msh.rotation = new Vector3(-90f, 0f, 0f);
            motes.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.12f;
            // Negative gravity makes the motes rise. The wisps below use -1.2, so they climb twice
            // as fast.
            var mm = motes.main; mm.gravityModifier = -0.6f;
            motes.Emit(70);
            var wisps = Fx.Particles(go.transform, Fx.Additive(Fx.Soft), new Color(0.3f, 0.55f, 1f, 0.45f), 1.3f, 0.8f, 4f, 80);
            wisps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.1f;
            var wsh = wisps.shape; wsh.shapeType = ParticleSystemShapeType.Circle; wsh.radius = 1.6f; wsh.rotation = new Vector3(-90f, 0f, 0f);
            var wm = wisps.main; wm.gravityModifier = -1.2f;
            wisps.Emit(60);
            var ringPs = Fx.Particles(go.transform, RingMat, new Color(0.5f, 0.75f, 1f, 0.8f), 6f, 0.5f, 0f, 2);
            // The horizontal billboard mode makes the ring lie flat around the feet instead of
            // facing the camera.
            ringPs.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            ringPs.Emit(1);
            var light = go.AddComponent<Light>(); light.color = Blue; light.range = 14f; light.intensity = 4f;
            // LightFade takes the light from 4 to 0 over 0.9 s. The object lives until 1.6 s so
            // the slowest particles can finish.
            go.AddComponent<LightFade>().life = 0.9f;
            UnityEngine.Object.Destroy(go, 1.6f);
        }

        public static readonly Color Red = new Color(0.95f, 0.1f, 0.08f);
        public static readonly Color Blue = new Color(0.35f, 0.65f, 1f);
    }

    /// <summary>Camera-facing glow that follows the character's mouth, or the fan bone when atFan is set.</summary>
    public sealed class FollowFlash : MonoBehaviour
    {
        public CharVisual v;
        public Color color;
        public bool atFan;
        public float life = 0.5f;
        private float born;
        private GameObject q;
        private Material m;

        /// <summary>
        /// Only ever shortens the life, so that the flash ends fade seconds from now. For example,
        /// if it was born at 10 with life 0.5 and EndSoon(0.1) is called at 10.1, life becomes 0.2;
        /// a later end time is ignored.
        /// </summary>
        public void EndSoon(float fade) { life = Mathf.Min(life, Time.time - born + fade); }

        private void Start()
        {
            born = Time.time;
            m = Fx.Additive(Fx.Soft);
            q = Fx.Quad(transform, m, "FollowFlash");
        }

        /// <summary>
        /// Runs in LateUpdate so the position is read after animation has moved the mouth or bone
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            float age = Time.time - born;
            // The flash removes itself once its life has passed or its visual is gone.
            if (age > life || !v) { Destroy(gameObject); return; }
            Vector3 pos = v.Mouth();
            if (atFan)
            {
                // The bone is searched by name every frame. If it isn't found, the flash stays at
                // the mouth.
                var bone = FindDeep(v.Rig, CharVisual.Prefix + "bigfan01_bone02");
                if (bone) pos = bone.position;
            }
            transform.position = pos;
            var cam = Fx.Cam();
            // Copying the camera's rotation keeps the quad facing the viewer.
            if (cam) q.transform.rotation = cam.transform.rotation;
            // Fades in over 0.08 s and out over the last 0.15 s. With life 0.62: age 0.04 gives
            // 0.5, and age 0.55 gives 0.07 / 0.15, about 0.47.
            float alpha = Mathf.Clamp01(age / 0.08f) * Mathf.Clamp01((life - age) / 0.15f);
            // Pulses size by up to 15 percent at 40 radians per second, with the fan glow slightly
            // larger. Its alpha is scaled to 0.14 rather than 0.8, so it stays faint.
            q.transform.localScale = Vector3.one * (atFan ? 0.9f : 0.7f) * (1f + 0.15f * Mathf.Sin(age * 40f));
            m.SetColor("_TintColor", new Color(color.r, color.g, color.b, alpha * (atFan ? 0.14f : 0.8f)));
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children and returns the first
        /// match.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (!t) return null;
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                var found = FindDeep(child, name);
                if (found) return found;
            }
            return null;
        }
    }

    /// <summary>Linearly fades the attached light's intensity to zero over its life.</summary>
    public sealed class LightFade : MonoBehaviour
    {
        public float life = 1f;
        private float born;
        private float i0;
        private Light l;

        private void Start()
        {
            born = Time.time;
            l = GetComponent<Light>();
            // The starting intensity is captured once. A light missing at Start leaves the fade at
            // zero until Restart supplies a value.
            i0 = l ? l.intensity : 0f;
        }

        /// <summary>
        /// Restarts the fade from now at the given intensity. It also looks up the light if Start
        /// hasn't found one yet.
        /// </summary>
        public void Restart(float intensity)
        {
            born = Time.time;
            i0 = intensity;
            if (!l) l = GetComponent<Light>();
        }

        private void Update()
        {
            // Intensity falls linearly and stays at zero after life ends. For example, starting at
            // 4 with life 0.9, it is 2 at 0.45 s.
            if (l) l.intensity = i0 * Mathf.Clamp01(1f - (Time.time - born) / life);
        }
    }

    public sealed class WindShockFx : FxBase
    {
        /// <summary>
        /// This public static setting scales the alpha of every shock mote on the non-ring path.
        /// </summary>
        public static float ShockPuffAlpha = 0.12f;
        private GameObject ring;
        private Material m;
        protected override void Begin()
        {
            life = 0.9f;
            // The effect's scale value is reused as a speed factor for the dust and motes, not
            // only as a size.
            float sp = data.scale;
            if (!WindFx.LegacyM1Wind)
            {
                var dust = WindFx.Dust(transform, 30, true); var dsh = dust.shape; dsh.shapeType = ParticleSystemShapeType.Circle; dsh.radius = 0.8f; dsh.rotation = new Vector3(-90f, 0f, 0f); dust.transform.position = data.origin + Vector3.up * 0.15f; var dm = dust.main; dm.startSpeed = new ParticleSystem.MinMaxCurve(sp * 0.8f, sp * 1.6f); dm.startSize = new ParticleSystem.MinMaxCurve(0.8f, 2.2f); dust.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.12f; dust.Emit(14);
                // Finds the horizontal direction from the origin toward the camera. It falls back
                // to -forward when there is no camera or the camera is almost straight above,
                // where the flattened vector is near zero.
                var cam = Fx.Cam(); Vector3 back = cam ? cam.transform.position - data.origin : -Vector3.forward; back.y = 0f; back = back.sqrMagnitude > 0.01f ? back.normalized : -Vector3.forward;
                var motes = WindFx.Motes();
                for (int i = 0, n = 16; i < n; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 360f / n + UnityEngine.Random.Range(-6f, 6f), Vector3.up) * Vector3.forward;
                    // Directions within about 53 degrees of the camera direction (dot above 0.6)
                    // are skipped, so no motes fly straight at the viewer.
                    if (Vector3.Dot(d, back) > 0.6f) continue;
                    motes.Emit(new ParticleSystem.EmitParams { position = data.origin + Vector3.up * UnityEngine.Random.Range(0.35f, 0.9f) + d * 1.1f, velocity = d * sp * UnityEngine.Random.Range(3.2f, 4.2f) + Vector3.up * UnityEngine.Random.Range(0f, 0.6f), startSize = UnityEngine.Random.Range(1.6f, 2.4f), startLifetime = UnityEngine.Random.Range(0.3f, 0.4f), startColor = new Color(0.9f, 0.95f, 1f, ShockPuffAlpha * UnityEngine.Random.Range(0.7f, 1f)) }, 1);
                }
                ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.6f, frequency = 24f }, 0.35f, 45f, true);
                Util.PlaySound("Play_Madara_Gust_Big", gameObject);
                return;
            }
            // The ring path runs only when the flag is set. It is also the only path that creates
            // the ring, so LateUpdate animates nothing on the other path.
            ring = Fx.Quad(transform, null, "WindRing"); m = Fx.Additive(Fx.Ring); ring.GetComponent<Renderer>().sharedMaterial = m;
            ring.transform.rotation = Quaternion.Euler(90f, 0f, 0f); ring.transform.position = data.origin + Vector3.up * 0.2f;
            var dust2 = WindFx.Dust(transform, 30, true); var dsh2 = dust2.shape; dsh2.shapeType = ParticleSystemShapeType.Circle; dsh2.radius = 0.8f; dsh2.rotation = new Vector3(-90f, 0f, 0f); dust2.transform.position = data.origin + Vector3.up * 0.15f; var dm2 = dust2.main; dm2.startSpeed = new ParticleSystem.MinMaxCurve(sp * 0.8f, sp * 1.6f); dm2.startSize = new ParticleSystem.MinMaxCurve(0.8f, 2.2f); dust2.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.12f; dust2.Emit(14);
            var streaks = Fx.SoftFade(Fx.Particles(transform, MadaraFx.StreakMat, new Color(0.92f, 0.96f, 1f, 0.45f), 1f, 0.28f, 0f, 16), 0.2f);
            var sr = streaks.GetComponent<ParticleSystemRenderer>(); sr.renderMode = ParticleSystemRenderMode.Stretch; sr.lengthScale = 4f; sr.velocityScale = 0.06f; sr.maxParticleSize = 0.06f;
            var cam2 = Fx.Cam(); Vector3 back2 = cam2 ? cam2.transform.position - data.origin : -Vector3.forward; back2.y = 0f; back2 = back2.sqrMagnitude > 0.01f ? back2.normalized : -Vector3.forward;
            for (int i = 0, n = 10; i < n; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * (360f / n) + UnityEngine.Random.Range(-8f, 8f), Vector3.up) * Vector3.forward;
                // Same camera-facing cull as above, with a slightly wider cone: dot above 0.55,
                // about 57 degrees.
                if (Vector3.Dot(d, back2) > 0.55f) continue;
                streaks.Emit(new ParticleSystem.EmitParams { position = data.origin + Vector3.up * UnityEngine.Random.Range(0.4f, 1.1f) + d * 1.2f, velocity = d * sp * UnityEngine.Random.Range(4.5f, 6f), startSize = UnityEngine.Random.Range(0.5f, 0.8f), startLifetime = 0.26f, startColor = new Color(0.92f, 0.96f, 1f, 0.45f) }, 1);
            }
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.6f, frequency = 24f }, 0.35f, 45f, true);
            Util.PlaySound("Play_Madara_Gust_Big", gameObject);
        }
        private void LateUpdate()
        {
            if (!ring) return;
            // The ring grows on the square root of t, so most of its growth comes early. Its alpha
            // ramps up over the first 8 percent of t, then decays as (1-t) squared. At t 0.25 the
            // scale is 1.35 times data.scale and the alpha is about 0.09.
            float t = Mathf.Clamp01(Age / 0.45f);
            ring.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 2.1f, Mathf.Sqrt(t)) * data.scale;
            m.SetColor("_TintColor", new Color(0.9f, 0.95f, 1f, Mathf.Clamp01(t / 0.08f) * (1f - t) * (1f - t) * 0.16f));
        }
    }

    /// <summary>
    /// The helpers every effect in the mod shares: the registered effect prefabs and their
    /// spawning, particle systems, quads, the materials and textures built in code, and the game
    /// camera. Shared textures and materials are built on first use and kept.
    /// </summary>
    public static class Fx
    {
        /// <summary>
        /// Every effect prefab the mod makes; Plugin's content provider registers them as the
        /// pack's effect defs, so they must all be made before content loading.
        /// </summary>
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
        /// <summary>
        /// The melee impact puff (SmokeFx) and the short flash tinted by the effect colour; both
        /// stay null until Prepare has run.
        /// </summary>
        public static GameObject Hit, CastFlash;
        private static Texture2D soft, ring, cloud;
        private static Material glow, smokeMat, dustMat;
        private static Mesh quad;

        /// <summary>
        /// Makes every effect prefab once: those of MadaraFx, WindFx and SusanooFx, which nothing
        /// else prepares, and the two of its own.
        /// </summary>
        public static void Prepare()
        {
            MadaraFx.Prepare(); WindFx.Prepare(); SusanooFx.Prepare();
            Hit = MadaraFx.MakeFx("MadaraHit", g => g.AddComponent<SmokeFx>());
            CastFlash = MadaraFx.MakeFx("MadaraCastFlash", g => g.AddComponent<CastFlashFx>());
        }

        /// <summary>
        /// Spawns a registered effect for every peer. start is the effect's second point (most
        /// read their direction from it); genericFloat and color go to the effects that read them.
        /// </summary>
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat = 0f, Color? color = null)
        {
            if (prefab) EffectManager.SpawnEffect(prefab, Data(origin, scale, start, genericFloat, color), true);
        }

        /// <summary>As Emit, but on this machine only, for visuals that every peer already plays itself.</summary>
        public static void Local(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat = 0f, Color? color = null)
        {
            if (prefab) EffectManager.SpawnEffect(prefab, Data(origin, scale, start, genericFloat, color), false);
        }

        private static EffectData Data(Vector3 origin, float scale, Vector3 start, float genericFloat, Color? color)
        {
            var d = new EffectData { origin = origin, scale = scale, start = start, genericFloat = genericFloat };
            if (color.HasValue) d.color = color.Value;
            return d;
        }

        /// <summary>
        /// A child particle system for scripted bursts: it simulates in world space, emits nothing
        /// by itself (callers Emit), and its particles grow a little and fade out over their life.
        /// </summary>
        public static ParticleSystem Particles(Transform parent, Material mat, Color color, float size, float lifetime, float speed, int maxParticles)
        {
            var go = new GameObject("MadaraParticles");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = color; main.startSize = size; main.startLifetime = lifetime; main.startSpeed = speed;
            main.maxParticles = maxParticles;
            var em = ps.emission; em.enabled = false;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.2f));
            SoftFade(ps, 0f);
            // The engine adds the renderer along with the system; it is added here only where it
            // did not.
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (!r) r = go.AddComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            return ps;
        }

        /// <summary>
        /// Alpha over each particle's life rises over its first fade fraction (at once for 0) and
        /// falls to zero at its end, so bursts neither pop in nor vanish.
        /// </summary>
        public static ParticleSystem SoftFade(ParticleSystem ps, float fade)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(fade > 0f ? 0f : 1f, 0f), new GradientAlphaKey(1f, Mathf.Max(0.01f, fade)), new GradientAlphaKey(0f, 1f) });
            var col = ps.colorOverLifetime; col.enabled = true; col.color = g;
            return ps;
        }

        /// <summary>A new additive material per call, so each caller can set its own _TintColor.</summary>
        public static Material Additive(Texture tex) => Mat(true, tex);
        /// <summary>A new alpha-blended material per call, with its own _TintColor.</summary>
        public static Material AlphaTex(Texture tex) => Mat(false, tex);
        /// <summary>A new untextured blend material for meshes; callers set texture, culling and queue.</summary>
        public static Material Transparent(bool additive) => Mat(additive, null);

        private static Material Mat(bool additive, Texture tex)
        {
            var m = new Material(Shader.Find(additive ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));
            m.mainTexture = tex;
            return m;
        }

        /// <summary>Shared soft glow, on the Soft spot.</summary>
        public static Material Glow { get { if (!glow) glow = Additive(Soft); return glow; } }
        /// <summary>Shared billowing smoke, on the Cloud puff.</summary>
        public static Material SmokeMat { get { if (!smokeMat) smokeMat = AlphaTex(Cloud); return smokeMat; } }
        /// <summary>Shared fine dust, on the Soft spot, harder-edged than the smoke.</summary>
        public static Material DustMat { get { if (!dustMat) dustMat = AlphaTex(Soft); return dustMat; } }

        /// <summary>Round soft spot: full at the centre, falling off squared to zero at the rim.</summary>
        public static Texture2D Soft
        {
            get { if (!soft) soft = Tex("MadaraSoft", 64, (u, v) => { float s = Mathf.Clamp01(1f - R(u, v)); return s * s; }); return soft; }
        }
        /// <summary>Thin ring: a band peaking at 0.82 of the radius and cut to zero at the rim.</summary>
        public static Texture2D Ring
        {
            get { if (!ring) ring = Tex("MadaraRing", 128, (u, v) => Mathf.Exp(-Mathf.Pow((R(u, v) - 0.82f) / 0.08f, 2f)) * Mathf.Clamp01((1f - R(u, v)) / 0.05f)); return ring; }
        }
        /// <summary>
        /// Cloud puff: a disc eaten into by two octaves of Perlin noise, so its edge is ragged. The
        /// centre (noise about 0.5) gives 1.5 - 0.35, clamped to 1; toward the rim the noise decides
        /// what is left.
        /// </summary>
        public static Texture2D Cloud
        {
            get
            {
                if (!cloud) cloud = Tex("MadaraCloud", 64, (u, v) =>
                {
                    float nz = Mathf.PerlinNoise(u * 3f + 7.3f, v * 3f + 1.9f) * 0.6f + Mathf.PerlinNoise(u * 7f + 3.1f, v * 7f + 5.7f) * 0.4f;
                    float a = Mathf.Clamp01((1f - R(u, v)) * 1.5f - (1f - nz) * 0.7f);
                    return a * a;
                });
                return cloud;
            }
        }

        private static float R(float u, float v) => Mathf.Sqrt(u * u + v * v);

        /// <summary>
        /// Fills an n by n white texture's alpha from u and v, each running -1 to 1 across it, the
        /// way MadaraFx.StreakMat fills its streak.
        /// </summary>
        private static Texture2D Tex(string name, int n, Func<float, float, float> alpha)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha(x / (n - 1f) * 2f - 1f, y / (n - 1f) * 2f - 1f)));
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        /// <summary>
        /// A 1 by 1 quad facing -z (the way a camera-aligned quad faces its camera), on one shared
        /// mesh, without shadows. parent and mat may be null.
        /// </summary>
        public static GameObject Quad(Transform parent, Material mat, string name)
        {
            if (!quad)
            {
                quad = new Mesh
                {
                    name = "MadaraQuad",
                    vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
                    uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                    triangles = new[] { 0, 2, 1, 2, 3, 1 }
                };
                quad.RecalculateNormals(); quad.RecalculateBounds();
            }
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// The game camera: the scene camera of the rig a local player views through, else of any
        /// rig; null outside a run or before a rig has its camera.
        /// </summary>
        public static Camera Cam()
        {
            Camera any = null;
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (!rig || !rig.sceneCam) continue;
                if (rig.localUserViewer != null) return rig.sceneCam;
                if (!any) any = rig.sceneCam;
            }
            return any;
        }

        /// <summary>
        /// Throws count chunks up and out from within radius of at; they spin, fall under gravity
        /// and are gone by the end of life. Without a material they are dust-coloured.
        /// </summary>
        public static void Debris(Vector3 at, float radius, int count, float speed, float size, float life, Material mat = null)
        {
            var go = new GameObject("MadaraDebris"); go.transform.position = at;
            var ps = Particles(go.transform, mat ? mat : DustMat, new Color(0.38f, 0.34f, 0.3f, 1f), size, life, speed, count);
            var main = ps.main; main.gravityModifier = 2.5f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var sz = ps.sizeOverLifetime; sz.enabled = false;
            for (int i = 0; i < count; i++)
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle;
                Vector3 d = new Vector3(c.x, 0f, c.y);
                // Mostly upward (45 to 63 degrees above the ground), outward from the centre.
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = at + d * radius + Vector3.up * 0.3f,
                    velocity = (d.normalized + Vector3.up * UnityEngine.Random.Range(1f, 2f)).normalized * speed * UnityEngine.Random.Range(0.6f, 1f),
                    startSize = size * UnityEngine.Random.Range(0.4f, 1f),
                    startLifetime = life * UnityEngine.Random.Range(0.7f, 1f)
                }, 1);
            }
            UnityEngine.Object.Destroy(go, life + 0.2f);
        }
    }

    /// <summary>The kama held in Madara's left hand: a small procedural mesh textured
    /// from a four-texel palette (handle, pommel, blade, tip).</summary>
    public sealed class KamaProp : MonoBehaviour
    {
        private MeshRenderer mr;
        private float shown;
        private static Mesh mesh;
        private static Material mat;

        private void Awake()
        {
            // The static mesh and material are built on first use and shared; the renderer stays
            // hidden until Show enables it.
            gameObject.AddComponent<MeshFilter>().sharedMesh = KamaMesh();
            mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat();
            mr.enabled = false;
        }
        private static Material Mat()
        {
            if (mat) return mat;
            mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            mat.color = Color.white;
            mat.mainTexture = KamaTex();
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.35f);
            // Culling is switched off (0) when the shader has the property, so the thin blade shows
            // from both sides.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0);
            return mat;
        }
        private static Texture2D KamaTex()
        {
            // Point filtering and clamping keep each texel a solid band, so the sampled colours never
            // blend.
            var t = new Texture2D(4, 1, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(new[]
            {
                new Color(0.22f, 0.13f, 0.08f), // handle
                new Color(0.08f, 0.07f, 0.09f), // pommel
                new Color(0.45f, 0.47f, 0.5f),  // blade
                new Color(0.85f, 0.87f, 0.9f),  // tip
            });
            t.Apply();
            return t;
        }
        /// <summary>
        /// Appends a bar from a to b, w wide and d deep. The width axis is perpendicular to the bar and
        /// to world forward, falling back to world right when the bar runs along forward. Each face
        /// gets its own four vertices so recalculated normals stay flat. Every vertex samples the
        /// centre of texel u: u = 2 gives 2.5 / 4 = 0.625, the blade colour.
        /// </summary>
        private static void Box(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int> tri, Vector3 a, Vector3 b, float w, float d, float u)
        {
            var f = (b - a).normalized;
            var right = Vector3.Cross(f, Vector3.forward).normalized * w * 0.5f;
            if (right.sqrMagnitude < 1e-6f) right = Vector3.right * w * 0.5f;
            var up = Vector3.Cross(right.normalized, f).normalized * d * 0.5f;
            var p = new[] { a - right - up, a + right - up, a + right + up, a - right + up,
                b - right - up, b + right - up, b + right + up, b - right + up };
            int[][] faces = { new[]{0,1,5,4}, new[]{1,2,6,5}, new[]{2,3,7,6}, new[]{3,0,4,7}, new[]{4,5,6,7}, new[]{3,2,1,0} };
            foreach (var q in faces)
            {
                int s = v.Count;
                foreach (var i in q) { v.Add(p[i]); uv.Add(new Vector2((u + 0.5f) / 4f, 0.5f)); }
                tri.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
        }
        /// <summary>Handle and pommel boxes, then a curved blade of eight tapering
        /// segments sweeping out from the top of the handle.</summary>
        private static Mesh KamaMesh()
        {
            if (mesh) return mesh;
            var v = new System.Collections.Generic.List<Vector3>(); var uv = new System.Collections.Generic.List<Vector2>(); var tr = new System.Collections.Generic.List<int>();
            Box(v, uv, tr, new Vector3(0f, -0.18f, 0), new Vector3(0f, 0.45f, 0), 0.045f, 0.045f, 0f);        // handle
            Box(v, uv, tr, new Vector3(0f, -0.12f, 0), new Vector3(0f, 0.1f, 0), 0.055f, 0.055f, 1f);          // pommel
            var prev = new Vector3(0f, 0.43f, 0f);
            for (int i = 1; i <= 8; i++)
            {
                float t = i / 8f;
                // The angle sweeps from 10° to 120°. At i = 8 the point sits about (0.28, -0.25) from
                // the handle top, so the blade arcs outward and down. Its width tapers from 0.07 to
                // 0.02, and the last two segments use the tip colour.
                float ang = Mathf.Lerp(10f, 120f, t) * Mathf.Deg2Rad;
                var next = new Vector3(0f, 0.43f, 0f) + new Vector3(Mathf.Sin(ang) * 0.32f,
                    (Mathf.Cos(ang) - Mathf.Cos(10f * Mathf.Deg2Rad)) * 0.18f + 0.02f, 0f);
                Box(v, uv, tr, prev, next, Mathf.Lerp(0.07f, 0.02f, t), 0.012f, i < 7 ? 2 : 3);
                prev = next;
            }
            mesh = new Mesh { name = "MadaraKama" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tr, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>Shows the kama in the left hand while on, and briefly after.</summary>
        public void Show(CharVisual v, bool on)
        {
            if (!mr) return;
            // Calls with on refresh the timestamp, so the kama stays up for 0.05 s after on turns
            // false.
            if (on) shown = Time.time;
            bool show = on || Time.time - shown < 0.05f;
            mr.enabled = show;
            if (!show) return;
            var hand = v.Bone("l hand");
            if (!hand) { mr.enabled = false; return; }
            Vector3 holdForward = v.Presentation.forward;
            // The prop sits 0.05 along the hand's local right and faces the body's forward, with up
            // taken from forearm to hand. The -90° turn about X then reorients the mesh's upright
            // handle within that frame.
            transform.position = hand.position + hand.TransformDirection(Vector3.right) * 0.05f;
            transform.rotation = Quaternion.LookRotation(holdForward, hand.position - v.Bone("l forearm").position)
                * Quaternion.Euler(-90f, 0f, 0f);
        }
    }

    /// <summary>Red eye glow: a pair of additive billboards at the eye bones,
    /// flashed on demand.</summary>
    public sealed class EyeGlow : MonoBehaviour
    {
        public CharVisual visual;
        public static Color Red = new Color(1f, 0.12f, 0.08f);
        private GameObject[] q; private Material m; private float until; private float start; private float strength;

        public void Flash(float seconds, float power = 1f) { until = Time.time + seconds; start = Time.time; strength = power; }
        private void LateUpdate()
        {
            if (!visual || visual.Dying)
            {
                if (q != null) foreach (var g in q) if (g) g.SetActive(false);
                return;
            }
            float left = until - Time.time;
            if (left <= 0f)
            {
                if (q != null) foreach (var g in q) if (g && g.activeSelf) g.SetActive(false);
                return;
            }
            // The quads and their shared material are created on the first visible frame; between
            // flashes they are hidden, not destroyed.
            if (q == null)
            {
                m = Fx.Additive(Fx.Soft);
                q = new GameObject[2];
                for (int i = 0; i < 2; i++) q[i] = Fx.Quad(null, m, "MadaraEyeGlow");
            }
            var cam = Fx.Cam();
            float age = Time.time - start;
            // Fades in over 0.06 s and out over the last 0.2 s: Flash(0.5) gives a = 0.5 at age 0.03
            // and again with 0.1 s left.
            float a = Mathf.Clamp01(age / 0.06f) * Mathf.Clamp01(left / 0.2f);
            for (int i = 0; i < 2; i++)
            {
                var t = visual.Bone(i == 0 ? "eye_l" : "eye_r");
                var g = q[i];
                if (!t) { g.SetActive(false); continue; }
                g.SetActive(true);
                g.transform.position = t.position + visual.Presentation.forward * 0.03f;
                if (cam) g.transform.rotation = cam.transform.rotation;
                // Size is 0.16 + 0.1·strength, pulsing ±25 % at 30 rad/s.
                g.transform.localScale = Vector3.one * (0.16f + 0.1f * strength) * (1f + 0.25f * Mathf.Sin(age * 30f));
            }
            // One tint call sets both quads; strength above 1 enlarges them but cannot raise alpha
            // beyond a.
            m.SetColor("_TintColor", new Color(Red.r, Red.g, Red.b, a * Mathf.Clamp01(strength)));
        }
        private void OnDestroy()
        {
            if (q != null) foreach (var g in q) if (g) Object.Destroy(g);
            if (m) Object.Destroy(m);
        }
    }

    /// <summary>Afterimage: bake the skinned meshes into additive ghosts that drift
    /// and fade out.</summary>
    public static class Afterimage
    {
        private static Material mat;
        public static GameObject Spawn(CharVisual v, float life, Color tint, Vector3 drift)
        {
            // The root stays at the world origin while each part copies its renderer's world pose, so
            // drifting the root moves them all together.
            if (!v || !v.Rig) return null;
            if (!mat) mat = Fx.AlphaTex(Fx.Soft);
            var root = new GameObject("MadaraAfterimage");
            var fade = root.AddComponent<AfterimageFade>();
            fade.life = life; fade.tint = tint; fade.drift = drift;
            foreach (var sk in v.Rig.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!sk.enabled || !sk.gameObject.activeInHierarchy) continue;
                var m = new Mesh();
                sk.BakeMesh(m);
                var go = new GameObject("ghost");
                go.transform.SetParent(root.transform, false);
                go.transform.position = sk.transform.position;
                go.transform.rotation = sk.transform.rotation;
                go.transform.localScale = Vector3.one;
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var r = go.AddComponent<MeshRenderer>();
                // Each part gets a fresh baked mesh and material, registered with the fade, which
                // destroys them along with the root.
                var rm = Fx.Additive(sk.sharedMaterial ? sk.sharedMaterial.mainTexture : null);
                r.sharedMaterial = rm;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                fade.Add(m, rm);
            }
            return root;
        }
    }
}
