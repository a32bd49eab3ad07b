/*
 * Builds and spawns the character's wind visuals. Distortion material, glow textures, helix meshes
 * and the shared mote system are each made on first request and then reused. Prepare registers the
 * blast effect prefab once. SweepArc and SwingSmear are per-attack entry points that read the
 * public tuning fields at call time, so live changes apply to the next attack. LegacyM1Wind routes
 * sweeps to SweepArcOld, which combines Helix, Ribbon and Streaks into spinning ribbons and
 * streaks.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MadaraMod {
    public static class WindFx {
        public static GameObject Blast;
        /// <summary>
        /// When true, SweepArc uses SweepArcOld and SwingSmear spawns nothing.
        /// </summary>
        public static bool LegacyM1Wind = false;
        public static float MoteAlpha = 0.16f;
        public static float SmearWidth = 1.0f,      SmearWidthSmash = 1.0f;
        public static float SmearAlpha = 0.65f,     SmearAlpha3 = 0.65f,     SmearAlphaSmash = 0.6f;
        /// <summary>
        /// SwingSmear takes ArcR2 for stage 1, ArcR3 for stage 2 and ArcR4 for any other stage;
        /// Tilt2, Tilt3 and Tilt4 follow the same mapping.
        /// </summary>
        public static float ArcR2 = 1.9f,           ArcR3 = 2.0f,            ArcR4 = 1.6f;
        public static float Tilt2 = 14f,            Tilt3 = 8f,              Tilt4 = 34f;
        public static float ArcLife = 0.2f;
        /// <summary>
        /// Spin0 and Spin1 become the smear's sa0 and sa1 for stage 2; Smash0 and Smash1 are used
        /// for every other stage.
        /// </summary>
        public static float Spin0 = 40f, Spin1 = -320f, Smash0 = -15f, Smash1 = 140f;
        public static void Prepare() {
            Blast = MakeFx("MadaraWindBlast", g => g.AddComponent<WindBlastFx>());
        }
        /// <summary>
        /// Builds a throwaway template, lets build add the effect component, clones it into a
        /// prefab with PrefabAPI, then destroys the template so only the clone survives. The clone
        /// is registered in Fx.Effects as an EffectDef and returned. Pooling is disabled on it.
        /// </summary>
        static GameObject MakeFx(string name, System.Action<GameObject> build) {
            var go = new GameObject(name);
            var ec = go.AddComponent<EffectComponent>();
            ec.applyScale = false; ec.parentToReferencedTransform = false;
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            build(go);
            var fx = PrefabAPI.InstantiateClone(go, name, false);
            UnityEngine.Object.DestroyImmediate(go);
            Fx.Effects.Add(new EffectDef(fx));
            return fx;
        }
        public static readonly Color Pale = new Color(0.86f, 0.92f, 1f);
        static Material distort;
        static int distortTries;
        static float distortTriedAt = -99f;
        /// <summary>
        /// Tries at most 4 times, with at least 5 seconds between tries, and returns null until a
        /// try succeeds. Each try walks DistortKeys in order. The first material that loads is
        /// copied and boosted. If none loads, the first material in memory whose name starts with
        /// matDistortion is used as found, without a copy or boost.
        /// </summary>
        public static Material Distort {
            get {
                if (!distort && distortTries < 4 && Time.realtimeSinceStartup - distortTriedAt > 5f) {
                    distortTriedAt = Time.realtimeSinceStartup; distortTries++;
                    string hit = "";
                    foreach (var key in DistortKeys) {
                        try { distort = Addressables.LoadAssetAsync<Material>(key).WaitForCompletion(); }
                        catch (System.Exception e) { Plugin.Log.LogInfo("MADARA_WIND key " + key + ": " + e.GetType().Name); }
                        // The copy keeps BoostDistortion's edits off the loaded asset.
                        if (distort) { hit = key; distort = new Material(distort); BoostDistortion(distort); break; }
                    }
                    if (!distort) {
                        // stock fallback: a matDistortion instance already loaded in memory
                        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                            if (m && m.name.StartsWith("matDistortion")) { distort = m; hit = "loaded:" + m.name; break; }
                    }
                    // Logs each attempt with the key or name that matched and the shader, or
                    // "none".
                    Plugin.Log.LogInfo("MADARA_WIND distortion try " + distortTries + " = " + (distort ? hit + " shader=" + distort.shader.name : "none"));
                }
                return distort;
            }
        }
        public static readonly Color DustCol = new Color(0.5f, 0.45f, 0.39f, 0.38f);
        public static readonly string[] DistortKeys = {
            "RoR2/Base/Common/VFX/Distortion/matDistortionFaded.mat", "RoR2/Base/Common/VFX/matDistortionFaded.mat",
            "RoR2/Base/Common/VFX/Distortion/matDistortion.mat", "RoR2/Base/Common/VFX/matDistortion.mat",
            "RoR2/Base/Common/VFX/matInverseDistortion.mat"
        };
        /// <summary>
        /// Read only when a key loads, so a change after the first successful load has no effect.
        /// </summary>
        public static float DistortBoost = 4f;
        /// <summary>
        /// Logs every shader property with its type. Float or Range properties also get their value
        /// logged. If a property's name contains magnitude, strength, distort or intensity and its
        /// value is positive, the value is multiplied by DistortBoost: with the default 4, a
        /// strength of 0.5 becomes 2. Zero or negative values are left alone.
        /// </summary>
        static void BoostDistortion(Material m) {
            var sb = new System.Text.StringBuilder("MADARA_WIND distortion props:");
            var sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++) {
                string p = sh.GetPropertyName(i);
                var pt = sh.GetPropertyType(i);
                sb.Append(" ").Append(p).Append("(").Append(pt.ToString()).Append(")");
                if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range) {
                    float v = m.GetFloat(p);
                    sb.Append("=").Append(v.ToString("0.###"));
                    string lower = p.ToLowerInvariant();
                    if (lower.Contains("magnitude") || lower.Contains("strength") || lower.Contains("distort") || lower.Contains("intensity")) {
                        if (v > 0f) m.SetFloat(p, v * DistortBoost);
                    }
                }
            }
            if (m.HasProperty("_TintColor")) {
                // The tint keeps its RGB, and its alpha is forced to 1.
                var c = m.GetColor("_TintColor"); c.a = 1f; m.SetColor("_TintColor", c);
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
        static Texture2D arcTex;
        // vertical-blade texture: strongest down the centre, fading both ends AND sides
        public static Texture2D ArcTex {
            get {
                if (arcTex) return arcTex;
                // The field is set before the pixels are filled. Later calls return the same
                // texture.
                var t = new Texture2D(32, 128, TextureFormat.RGBA32, true); t.wrapMode = TextureWrapMode.Clamp; arcTex = t;
                var px = new Color[32 * 128];
                for (int y = 0; y < 128; y++) for (int x = 0; x < 32; x++) {
                    // u runs from -1 to 1 across the 32 columns, and v runs from 0 to 1 along the
                    // 128 rows.
                    float u = x / 31f * 2f - 1f, v = y / 127f;
                    float sway = 0.85f + 0.15f * Mathf.Sin(u * 23f + v * 3f); // lick-like irregularity
                    // A Gaussian across times sin^0.6 along, so alpha is zero at both ends. A ramp
                    // from 0.45 to 1 makes the high-v end brighter. Worked at the centre, u=0 and
                    // v=0.5: 1 × 1 × 0.725 × sway of about 1.0 gives about 0.72.
                    float a = Mathf.Exp(-u * u * 4.5f) * Mathf.Pow(Mathf.Sin(v * Mathf.PI), 0.6f) * (0.45f + 0.55f * v) * sway;
                    px[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
                arcTex.SetPixels(px); arcTex.Apply(); return arcTex;
            }
        }
        static Texture2D bandSoft;
        /// <summary>
        /// 8×64 band that varies only along v. A Gaussian peak at w=0.68 is cut to zero by
        /// smoothsteps over the first 0.25 and the last 0.2 of the length. At w=0.68 both
        /// smoothsteps clamp to 1, so 1 × 1.15 clamps to full alpha.
        /// </summary>
        public static Texture2D BandSoft {
            get {
                if (bandSoft) return bandSoft;
                var t = new Texture2D(8, 64, TextureFormat.RGBA32, true) { name = "MadaraBandSoft" };
                t.wrapMode = TextureWrapMode.Clamp; bandSoft = t;
                var px = new Color[8 * 64];
                for (int v = 0; v < 64; v++) {
                    float w = v / 63f;
                    float arc = Mathf.Exp(-Mathf.Pow((w - 0.68f) / 0.20f, 2f)) * Mathf.SmoothStep(0f, 1f, (1f - w) / 0.2f) * Mathf.SmoothStep(0f, 1f, w / 0.25f);
                    for (int u = 0; u < 8; u++) px[v * 8 + u] = new Color(1, 1, 1, Mathf.Clamp01(arc * 1.15f));
                }
                bandSoft.SetPixels(px); bandSoft.Apply(); return bandSoft;
            }
        }
        static Texture2D arcAcross;
        /// <summary>
        /// Rises as w^1.6 toward the far edge, drops to zero over the last 0.08, and adds a narrow
        /// spike at w=0.9. Worked at w=0.9: 0.845 + 0.55 ≈ 1.39, which clamps to 1.
        /// </summary>
        public static Texture2D ArcTexAcross {
            get {
                if (arcAcross) return arcAcross;
                var t = new Texture2D(8, 64, TextureFormat.RGBA32, true) { name = "MadaraBandAcross" };
                t.wrapMode = TextureWrapMode.Clamp; arcAcross = t;
                var px = new Color[8 * 64];
                for (int v = 0; v < 64; v++) {
                    float w = v / 63f;
                    float a = Mathf.Pow(w, 1.6f) * Mathf.SmoothStep(0f, 1f, (1f - w) / 0.08f) + 0.55f * Mathf.Exp(-Mathf.Pow((w - 0.9f) / 0.05f, 2f));
                    for (int u = 0; u < 8; u++) px[v * 8 + u] = new Color(1, 1, 1, Mathf.Clamp01(a));
                }
                arcAcross.SetPixels(px); arcAcross.Apply(); return arcAcross;
            }
        }
        // Open ribbon along a helix: sweep degrees around local +Z, pitch = net rise(+Z)
        // over the sweep, width = cross-section extent.
        static readonly Dictionary<(int, int, int, int, bool), Mesh> helixCache = new Dictionary<(int, int, int, int, bool), Mesh>();
        // radialMix: radial↔height ratio of the cross-section vector
        // taper: 0 at both ends, 1 in the middle
        public static Mesh Helix(float sweepDeg, float pitch, float width, float radialMix = 0.8f, bool taper = false) {
            // The key holds each argument after truncation, so nearby values share a mesh. For
            // example, widths 0.551 and 0.559 both count as 55. SweepArcOld's full sweep,
            // Helix(330, 0.5, 0.55, 0.35, true), gives (330, 50, 55, 3, true).
            var key = ((int)sweepDeg, (int)(pitch * 100), (int)(width * 100), (int)(radialMix * 10), taper);
            // A cached mesh that has since been destroyed fails the truthiness test and is
            // rebuilt.
            if (helixCache.TryGetValue(key, out var cached) && cached) return cached;
            // 24 segments give 25 vertex pairs and 24 quads of two triangles each.
            const int Segs = 24;
            var verts = new Vector3[(Segs + 1) * 2];
            var uvs = new Vector2[verts.Length];
            var tris = new int[Segs * 6];
            for (int i = 0; i <= Segs; i++) {
                float t = i / (float)Segs, a = sweepDeg * Mathf.Deg2Rad * t;
                var radial = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // The centre line stays on a unit circle in XY and rises along +Z by pitch × t.
                var center = radial + Vector3.forward * pitch * t;
                var outDir = (radial * radialMix + Vector3.forward * (1f - radialMix)).normalized;
                // With taper the width goes from 0 at the ends to 1 in the middle. Without it, the
                // width never drops below 0.35.
                float env = taper ? Mathf.Sin(t * Mathf.PI) : (0.35f + 0.65f * Mathf.Sin(t * Mathf.PI));
                var off = outDir * width * env;
                verts[i * 2] = center - off * 0.5f; verts[i * 2 + 1] = center + off * 0.5f;
                uvs[i * 2] = new Vector2(0f, t); uvs[i * 2 + 1] = new Vector2(1f, t);
                if (i < Segs) {
                    int q = i * 6, b = i * 2;
                    tris[q] = b; tris[q + 1] = b + 1; tris[q + 2] = b + 2;
                    tris[q + 3] = b + 1; tris[q + 4] = b + 3; tris[q + 5] = b + 2;
                }
            }
            var mesh = new Mesh { name = "MadaraWindHelix", vertices = verts, uv = uvs, triangles = tris };
            // The recalculated bounds are replaced with a fixed 4-unit cube at the origin, so
            // culling always uses that box whatever the sweep or pitch.
            mesh.RecalculateBounds(); mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            helixCache[key] = mesh;
            return mesh;
        }
        /// <summary>
        /// Spawns a mesh object with an additive material on ArcTex, shadows off. It hands the
        /// mesh, material and motion values to a WindRibbon and returns it, so callers can chain
        /// calls such as Reveal. Colour defaults to Pale.
        /// </summary>
        public static WindRibbon Ribbon(Vector3 pos, Quaternion rot, Mesh mesh, float life, float alpha,
                float scale0, float scale1, float spinDeg, Vector3 velocity, Color? color = null) {
            var go = new GameObject("MadaraWindArc");
            go.transform.SetPositionAndRotation(pos, rot);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            var mat = Fx.Additive(ArcTex);
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var w = go.AddComponent<WindRibbon>();
            w.mat = mat; w.life = life; w.alpha = alpha; w.s0 = scale0; w.s1 = scale1;
            w.spin = spinDeg; w.vel = velocity;
            w.color = color ?? Pale;
            return w;
        }
        /// <summary>
        /// Returns null while Distort is unavailable, so callers must handle a missing system.
        /// Particle size eases from 0.4 to 1.5 over the lifetime. With flat, particles render as
        /// horizontal billboards.
        /// </summary>
        public static ParticleSystem DistortPuffs(Transform parent, float size, float life, int max, bool flat = false) {
            var mat = Distort;
            if (!mat) return null;
            var ps = Fx.Particles(parent, mat, Color.white, size, life, 0f, max);
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.maxParticleSize = 3f;
            if (flat) rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1.5f));
            return ps;
        }
        /// <summary>
        /// Stretched Pale particles at the given alpha. Size over lifetime is switched off, so each
        /// particle keeps its start size.
        /// </summary>
        public static ParticleSystem Streaks(Transform parent, float alpha, int max) {
            var ps = Fx.Particles(parent, MadaraFx.StreakMat, new Color(Pale.r, Pale.g, Pale.b, alpha), 1f, 0.3f, 0f, max);
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch; rend.lengthScale = 7f; rend.velocityScale = 0.05f; rend.maxParticleSize = 0.05f;
            var sz = ps.sizeOverLifetime; sz.enabled = false;
            return ps;
        }
        // soft=true swaps to the smoke material
        public static ParticleSystem Dust(Transform parent, int max, bool soft = false) {
            // Dust uses a slight gravity of 0.15, a random start rotation over the full circle,
            // size growing from 0.5 to 1.5 and a random spin rate between -1 and 1.
            var ps = Fx.Particles(parent, soft ? Fx.SmokeMat : Fx.DustMat, DustCol, 2.5f, 0.7f, 0f, max);
            ps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.22f;
            var main = ps.main; main.gravityModifier = 0.15f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f));
            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
            return ps;
        }
        /// <summary>
        /// Scales DustCol's RGB by one brightness factor from 0.8 to 1.15. Blue gets a further 0.92
        /// to 1.05 and alpha becomes 0.6 to 1 of 0.38. At most, red reaches 0.5 × 1.15 = 0.575.
        /// </summary>
        public static Color DustTint() {
            var c = DustCol;
            float l = UnityEngine.Random.Range(0.8f, 1.15f);
            return new Color(c.r * l, c.g * l, c.b * l * UnityEngine.Random.Range(0.92f, 1.05f), c.a * UnityEngine.Random.Range(0.6f, 1f));
        }
        static Texture2D gauss;
        static Texture2D Gauss {
            get {
                if (gauss) return gauss;
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "MadaraWindGauss", wrapMode = TextureWrapMode.Clamp };
                gauss = t;
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                    float u = x / 63f * 2f - 1f, v = y / 63f * 2f - 1f;
                    float g = Mathf.Exp(-(u * u + v * v) * 4.5f);
                    // At an edge midpoint exp(-4.5) ≈ 0.0111, so subtracting 0.011 leaves about
                    // zero there. Corners go negative and clamp to 0.
                    px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(g - 0.011f)); // zero at the rim
                }
                gauss.SetPixels(px); gauss.Apply(true);
                return gauss;
            }
        }
        static ParticleSystem motes;
        /// <summary>
        /// One system for all motes, created lazily and kept across scene loads with
        /// DontDestroyOnLoad. It holds up to 200 particles. Alpha fades in by 15% of life, falls to
        /// 0.55 by 55% and reaches zero at the end.
        /// </summary>
        public static ParticleSystem Motes() {
            if (motes) return motes;
            var go = new GameObject("MadaraWindMotes"); Object.DontDestroyOnLoad(go);
            motes = Fx.Particles(go.transform, Fx.Additive(Gauss), Color.white, 1f, 0.3f, 0f, 200);
            motes.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.25f;
            var sz = motes.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.35f));
            var col = motes.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.55f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var lim = motes.limitVelocityOverLifetime; lim.enabled = true;
            // With a limit of 0, every particle exceeds it, so dampen removes part of its speed
            // continuously and each burst slows down.
            lim.limit = 0f; lim.dampen = 0.08f;
            return motes;
        }
        public static void SweepArc(CharacterBody b, Vector3 fwd, bool full) {
            if (LegacyM1Wind) { SweepArcOld(b, fwd, full); return; }
            if (!b) return;
            var center = b.corePosition + Vector3.up * 0.1f;
            var ps = Motes();
            // Full sweeps emit 6 motes over 300°, half sweeps emit 4 over 150°.
            int n = full ? 6 : 4;
            float sweep = full ? 300f : 150f;
            for (int i = 0; i < n; i++) {
                // Each mote takes a slot of sweep/n degrees with random jitter across the first
                // 60% of the slot. Full, i=0: yaw falls between -150° and -120°.
                float yaw = -sweep * 0.5f + sweep * (i + UnityEngine.Random.value * 0.6f) / n;
                var radial = Quaternion.AngleAxis(full ? -yaw : yaw, Vector3.up) * fwd;
                // A full sweep mirrors the yaw and reverses the tangent, so its motes travel the
                // other way round the body.
                var vel = Vector3.Cross(Vector3.up, radial) * (full ? -1f : 1f);
                // Motes start 1.7 to 2.3 units out from the body's core and move mostly along the
                // tangent with some outward push, at 5 to 8 units per second.
                ps.Emit(new ParticleSystem.EmitParams {
                    position = center + radial * UnityEngine.Random.Range(1.7f, 2.3f) + Vector3.up * UnityEngine.Random.Range(-0.35f, 0.45f),
                    velocity = (vel * 0.85f + radial * 0.35f) * UnityEngine.Random.Range(5f, 8f),
                    startSize = UnityEngine.Random.Range(0.35f, 0.6f),
                    startLifetime = UnityEngine.Random.Range(0.22f, 0.3f),
                    startColor = Pale * new Color(1f, 1f, 1f, MoteAlpha * UnityEngine.Random.Range(0.7f, 1f))
                }, 1);
            }
        }
        /// <summary>
        /// Converts the stage into fields on a new WindSmear. Stage 2 is the kama spin, stage 3 the
        /// vertical smash, and stages 2 and above are scripted. The active window is a fraction of
        /// duration. Worked for stage 1 with duration 0.5: from is now+0.11, until is now+0.29, and
        /// life is clamp(0.15, 0.1, ArcLife) = 0.15.
        /// </summary>
        public static void SwingSmear(CharVisual v, int stage, float duration) {
            if (LegacyM1Wind || !v) return;
            var smear = new GameObject("MadaraWindSmear").AddComponent<WindSmear>();
            smear.v = v; smear.born = Time.time; smear.kama = stage == 2;
            smear.vertical = stage == 3; smear.scripted = stage >= 2;
            smear.sa0 = stage == 2 ? Spin0 : Smash0; smear.sa1 = stage == 2 ? Spin1 : Smash1;
            // Any stage other than 1 or 2 takes stage 3's timing, radius, alpha and tilt. Width,
            // height and vertical switch only on stage 3.
            float fromP = stage == 2 ? 0.12f : stage == 1 ? 0.22f : 0.58f;
            float untilP = stage == 2 ? 0.72f : stage == 1 ? 0.58f : 0.68f;
            smear.from = Time.time + fromP * duration;
            smear.until = Time.time + untilP * duration;
            smear.radius = stage == 2 ? ArcR3 : stage == 1 ? ArcR2 : ArcR4;
            smear.width = stage == 3 ? SmearWidthSmash : SmearWidth;
            smear.alpha = stage == 2 ? SmearAlpha3 : stage == 1 ? SmearAlpha : SmearAlphaSmash;
            smear.tilt = stage == 2 ? Tilt3 : stage == 1 ? Tilt2 : Tilt4;
            smear.height = stage == 3 ? 1.35f : 1.05f;
            smear.life = Mathf.Clamp(duration * 0.3f, 0.1f, ArcLife);
        }
        public static void SweepArcOld(CharacterBody b, Vector3 fwd, bool full) {
            if (!b) return;
            var center = b.corePosition + Vector3.up * 0.1f;
            // The helix's local +Z maps to world up and its local +Y to fwd.
            var face = Quaternion.LookRotation(Vector3.up, fwd); // helix local +Z → facing
            // A half sweep starts 85° to one side, so the extra 90° roll puts its start 5° off the
            // reference.
            float sweep = full ? 330 : 170, startYaw = full ? 0 : -85;
            var mesh = Helix(sweep, full ? 0.5f : 0.25f, 0.55f, 0.35f, true); // fatter in middle, points at both ends
            var spin = face * Quaternion.AngleAxis(90 + startYaw, Vector3.forward);
            // The main ribbon grows from scale 2 to 3.2 while spinning; a full sweep spins twice
            // as fast as a half sweep.
            Ribbon(center - Vector3.up * 0.2f, spin, mesh, full ? 0.38f : 0.3f, full ? 0.36f : 0.42f, 2f, 3.2f, full ? -520 : -260, Vector3.zero)
                .Reveal(full ? 0.14f : 0.1f);
            // Full sweeps add a second, dimmer ribbon 0.7 units higher, rotated 140° from the
            // first.
            if (full)
                Ribbon(center + Vector3.up * 0.5f, spin * Quaternion.AngleAxis(140f, Vector3.forward), mesh, 0.36f, 0.24f, 1.6f, 2.8f, -600f, Vector3.zero)
                    .Reveal(0.14f);
            // The streak object carries its own SweepStreaks settings and is destroyed after 0.8
            // seconds.
            var wind = new GameObject("MadaraSweepWind") { transform = { position = center } };
            var ps = SoftFade(Streaks(wind.transform, 0.45f, 24));
            int n = full ? 12 : 8;
            wind.AddComponent<SweepStreaks>().ps = ps; wind.GetComponent<SweepStreaks>().c = center; wind.GetComponent<SweepStreaks>().fwd = fwd;
            wind.GetComponent<SweepStreaks>().sweep = sweep; wind.GetComponent<SweepStreaks>().n = n;
            wind.GetComponent<SweepStreaks>().dirSign = full ? -1f : 1f;
            wind.GetComponent<SweepStreaks>().dur = full ? 0.14f : 0.1f;
            UnityEngine.Object.Destroy(wind, 0.8f);
        }
        /// <summary>
        /// Applies Fx.SoftFade with a fixed 0.2.
        /// </summary>
        static ParticleSystem SoftFade(ParticleSystem ps) => Fx.SoftFade(ps, 0.2f);
    }
}
