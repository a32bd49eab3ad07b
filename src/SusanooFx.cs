/*
 * Builds and registers the three Susanoo effect prefabs, lazily creates and caches the shared
 * materials and the magatama mesh, and runs a small pool of reusable blast objects. Prefab effects
 * funnel into ChakraImpact, which scales each hit by its weight w and picks a full or lite
 * detonation. A full detonation then claims a pool entry and drives its light, field, dust and
 * shake. The pool, the time and position of the last full blast, and the Fulls and Lites counters
 * are static state shared by every caller. Warm forces every lazy getter and fills the pool so
 * later calls only reuse them.
 */
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MadaraMod
{
    public static class SusanooFx
    {
        public static GameObject SwordImpact;
        public static GameObject Slam;
        public static GameObject Ring;

        public static readonly Color Chakra = new Color(0.38f, 0.66f, 1f);
        public static readonly Color Core = new Color(0.85f, 0.95f, 1f);

        private static Material flameMat;
        private static Material magaMat;
        private static Material magaCore;
        private static Material sparkMat;
        private static Material magaRim;
        private static Material magaHot;
        private static Material magaTrail;
        private static Material eyeMat;
        private static Material haloMat;
        private static Mesh magaMesh;

        public static float Tilt = 12f;
        /// <summary>
        /// MagaK and YasakaK multiply into the detonation size, so a full blast at RefRadius gets 6
        /// * 0.55 * 1.35 = 4.455.
        /// </summary>
        public static float MagaK = 0.55f;
        public static float HitK = 1.15f;
        public static float SlamK = 0.6f;
        public static float YasakaK = 1.35f;
        public static float YasakaRing = 2.1f;
        // Repeat heavies close in time and space render as a smaller, lighter blast.
        public static float RepeatWindow = 0.45f;
        /// <summary>
        /// Distance limit in units; ChakraImpact compares squared lengths, so this is tested as 81.
        /// </summary>
        public static float RepeatDist = 9f;
        /// <summary>
        /// LiteSize shrinks the lite detonation's size, and LiteCount is passed to
        /// ChakraFx.Detonation where a full blast passes 1.
        /// </summary>
        public static float LiteSize = 0.75f;
        public static float LiteCount = 0.4f;
        // Impact weighting: 1.0 is a full blast at RefRadius.
        public static float RefRadius = 6f;
        /// <summary>
        /// Per-source weights, checked against FieldMinW, ShakeMinW and DustMinW to decide which
        /// layers a hit gets: a sword hit at 0.32 passes only the dust gate, and a stride slam at
        /// 0.72 passes all three.
        /// </summary>
        public static float WSword = 0.32f;
        public static float WFinisher = 0.5f;
        public static float WStride = 0.72f;
        public static float WFinisherSlam = 0.55f;
        public static float WBlock = 0.28f;
        public static float WBlockHeavy = 0.4f;
        public static float FieldMinW = 0.45f;
        public static float ShakeMinW = 0.45f;
        public static float DustMinW = 0.3f;
        public static float SwordLift = 1.4f;

        /// <summary>
        /// One pooled blast: a root under the shared holder that carries the particle systems, a
        /// light with its fade and a YasakaField; busyUntil is the Time.time after which
        /// ChakraImpact may hand it out again.
        /// </summary>
        private sealed class Blast
        {
            public GameObject root;
            public ParticleSystem core, flame, flash, ring, hot, shards, shock, dust;
            public Light light;
            public LightFade fade;
            public float busyUntil;
            public YasakaField field;
        }

        /// <summary>
        /// WarmBlasts grows this to 4 entries and ChakraImpact up to 8 on demand; ChakraImpact also
        /// prunes destroyed entries from it.
        /// </summary>
        private static readonly System.Collections.Generic.List<Blast> blasts = new System.Collections.Generic.List<Blast>();
        /// <summary>
        /// Every ChakraImpact call adds one to exactly one of these; nothing here resets them.
        /// </summary>
        public static int Fulls, Lites;
        /// <summary>
        /// Time and position of the last full blast tagged repeat; starting at -9 keeps the first
        /// repeat hit outside the window.
        /// </summary>
        private static float lastFull = -9f;
        private static Vector3 lastFullAt;
        private static Transform blastHolder;

        /// <summary>
        /// Make runs this on the temporary object to attach the effect's behaviour before cloning.
        /// </summary>
        private delegate void Built(GameObject g);

        public static void Prepare()
        {
            SwordImpact = Make("MadaraSusanooImpact", g => g.AddComponent<SusanooImpactFx>());
            Slam = Make("MadaraSusanooSlam", g => g.AddComponent<SusanooSlamFx>());
            Ring = Make("MadaraSusanooRing", g => g.AddComponent<SusanooRingFx>());
        }

        /// <summary>
        /// Builds a template object, clones it into a prefab with R2API.PrefabAPI.InstantiateClone,
        /// destroys the template at once and adds an EffectDef for the clone to Fx.Effects. The
        /// EffectComponent settings and DoNotPool are set before cloning, so the clone carries
        /// them.
        /// </summary>
        private static GameObject Make(string name, Built build)
        {
            var obj = new GameObject(name);
            var comp = obj.AddComponent<EffectComponent>();
            comp.applyScale = false;
            comp.parentToReferencedTransform = false;
            obj.AddComponent<VFXAttributes>().DoNotPool = true;
            build(obj);
            var clone = R2API.PrefabAPI.InstantiateClone(obj, name, false);
            Object.DestroyImmediate(obj);
            Fx.Effects.Add(new EffectDef(clone));
            return clone;
        }

        public static Material FlameMat
        {
            get
            {
                // Unity's overloaded truth test also rebuilds the material when the cached one was
                // destroyed, not only on first access; the other getters follow the same pattern.
                if (!flameMat)
                {
                    Texture2D t = Media.Texture("Storm_3kms_fire01_0.png");
                    // Uses Fx.Soft when the flame texture does not load.
                    flameMat = Fx.Additive(t ? t : Fx.Soft);
                }
                return flameMat;
            }
        }

        public static Material SparkMat
        {
            get
            {
                if (!sparkMat) sparkMat = Fx.Additive(Fx.Soft);
                return sparkMat;
            }
        }

        public static Material MagaMat
        {
            get
            {
                if (!magaMat)
                {
                    // The shell faces use this dark blue at alpha 1; MagaRim on submesh 1 is
                    // lighter, and MagaCore uses the other Fx.Transparent variant at alpha 0.4.
                    magaMat = Fx.Transparent(false);
                    magaMat.mainTexture = Texture2D.whiteTexture;
                    magaMat.SetColor("_TintColor", new Color(0.03f, 0.13f, 0.5f, 1f));
                }
                return magaMat;
            }
        }

        public static Material MagaCore
        {
            get
            {
                if (!magaCore)
                {
                    magaCore = Fx.Transparent(true);
                    magaCore.mainTexture = Texture2D.whiteTexture;
                    magaCore.SetColor("_TintColor", new Color(0.06f, 0.14f, 0.3f, 0.4f));
                }
                return magaCore;
            }
        }

        public static Material MagaRim
        {
            get
            {
                if (!magaRim)
                {
                    magaRim = Fx.Transparent(false);
                    magaRim.mainTexture = Texture2D.whiteTexture;
                    magaRim.SetColor("_TintColor", new Color(0.13f, 0.32f, 0.5f, 0.97f));
                }
                return magaRim;
            }
        }
        public static Material MagaHot
        {
            get
            {
                if (!magaHot) { magaHot = Fx.Additive(Fx.Soft); magaHot.SetColor("_TintColor", new Color(0.4f, 0.6f, 0.9f, 0.5f)); }
                return magaHot;
            }
        }
        public static Material MagaTrail
        {
            get
            {
                if (!magaTrail) { magaTrail = Fx.Additive(Fx.Soft); magaTrail.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f)); }
                return magaTrail;
            }
        }

        public static Material EyeMat
        {
            get
            {
                if (!eyeMat)
                {
                    eyeMat = Fx.AlphaTex(Fx.Soft);
                    eyeMat.SetColor("_TintColor", new Color(0f, 0.02f, 0.09f, 0.5f));
                    // Queue 3010 is above Unity's default transparent queue of 3000, so the eyes
                    // draw after transparents left at that default.
                    eyeMat.renderQueue = 3010;
                }
                return eyeMat;
            }
        }
        public static Material HaloMat
        {
            get
            {
                if (!haloMat) { haloMat = Fx.Additive(Fx.Soft); haloMat.SetColor("_TintColor", new Color(0.04f, 0.16f, 0.75f, 0.09f)); }
                return haloMat;
            }
        }

        // Builds materials, meshes and pooled blasts ahead of first use.
        public static void Warm()
        {
            // Reading each getter and discarding the result is enough, because the read builds and
            // caches the asset.
            _ = FlameMat; _ = SparkMat; _ = MagaMat; _ = MagaCore; _ = HaloMat;
            _ = MagaRim; _ = MagaHot; _ = MagaTrail; _ = EyeMat; _ = MagatamaMesh;
            WarmBlasts(); ChakraFx.Warm();
            SusanooBlade.Load();
            // Instantiates the Susanoo rig once and destroys it at the end of the frame.
            Object.Destroy(Rigs.Instantiate("Susanoo", null));
            CleaverFx.Warm();
        }

        /// <summary>
        /// One-shot burst at the feet: a rising cone of flame tongues, a flat ring of drifting
        /// particles, one ground mark, a fading blue light and a camera shake. All of it lives on a
        /// temporary object destroyed after 2.2 seconds. A null or destroyed body does nothing.
        /// </summary>
        public static void Eruption(CharacterBody b)
        {
            if (!b) return;
            var obj = new GameObject("MadaraSusanooEruption") { transform = { position = b.footPosition + Vector3.up * 0.2f } };
            var tongue = Fx.Particles(obj.transform, SusanooVisual.TongueMat, new Color(0.30f, 0.58f, 1f, 0.42f), 1.3f, 0.8f, 7f, 110);
            var ts = tongue.shape;
            // The -90 degree X rotation turns the cone from its default forward axis to point up,
            // and the negative gravity then makes the tongues rise.
            ts.shapeType = ParticleSystemShapeType.Cone; ts.angle = 7f; ts.radius = 0.9f;
            ts.rotation = new Vector3(-90f, 0f, 0f);
            var tm = tongue.main; tm.gravityModifier = -0.6f;
            var tr = tongue.GetComponent<ParticleSystemRenderer>(); tr.maxParticleSize = 0.12f;
            tr.maxParticleSize = 0.1f;
            tongue.Emit(90);
            var settle = Fx.Particles(obj.transform, MadaraFx.BlueMat, new Color(0.35f, 0.6f, 1f, 0.32f), 2.2f, 1f, 1.6f, 40);
            var ss = settle.shape;
            // The same rotation lays the emission circle flat on the ground plane.
            ss.shapeType = ParticleSystemShapeType.Circle; ss.radius = 1.8f;
            ss.rotation = new Vector3(-90f, 0f, 0f);
            var sm = settle.main; sm.gravityModifier = -0.2f;
            settle.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.1f;
            var mark = Fx.Particles(obj.transform, MadaraFx.RingMat, new Color(0.5f, 0.78f, 1f, 0.7f), 9f, 0.6f, 0f, 2);
            // Horizontal billboards keep the mark lying flat instead of turning toward the camera.
            mark.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            mark.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.6f;
            mark.Emit(1);
            var light = obj.AddComponent<Light>();
            light.color = MadaraFx.Blue; light.range = 18f; light.intensity = 3.5f;
            obj.AddComponent<LightFade>().life = 1.3f;
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(obj.transform.position, new Wave { amplitude = 1.2f, frequency = 18f }, 0.5f, 30f, true);
            Object.Destroy(obj, 2.2f);
        }

        public static void GuardSpark(Vector3 at) { GuardImpact(at, false); }

        /// <summary>
        /// Blocks use weight 0.28, or 0.4 when heavy. Both stay below FieldMinW and ShakeMinW, so a
        /// block never gets a field or a shake, and only the heavy one clears DustMinW. repeat is
        /// true, so a block near a recent full blast goes lite.
        /// </summary>
        public static void GuardImpact(Vector3 at, bool heavy)
        {
            ChakraImpact(at, RefRadius, heavy ? WBlockHeavy : WBlock, true);
        }

        // Extruded magatama: a circular body with a comma-shaped cutout; submesh 0 is the faces, submesh 1 the rim.
        public static Mesh MagatamaMesh
        {
            get
            {
                if (magaMesh) return magaMesh;
                var v = new System.Collections.Generic.List<Vector3>();
                var t = new System.Collections.Generic.List<int>();
                // Adds each quad twice, at z = 0.22 and z = -0.22, with reversed winding on the
                // back copy so both faces point outward; every quad gets its own four vertices.
                void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
                {
                    foreach (float z in new[] { 0.22f, -0.22f })
                    {
                        int i = v.Count;
                        v.Add(new Vector3(a.x, a.y, z)); v.Add(new Vector3(b.x, b.y, z)); v.Add(new Vector3(c.x, c.y, z)); v.Add(new Vector3(d.x, d.y, z));
                        if (z > 0) t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                        else t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
                    }
                }
                // Xo is the left edge of the unit circle at height y. Xi is the inner edge of the
                // filled band: x = 0 above the middle, and below it the left half of a radius-0.5
                // circle centred at (0, -0.5), which leaves that small disc open. For example,
                // Xo(0.5) = -0.866 and Xi(-0.5) = -0.5.
                float Xo(float y) { return -Mathf.Sqrt(Mathf.Max(0f, 1f - y * y)); }
                float Xi(float y) { return y >= 0f ? 0f : -Mathf.Sqrt(Mathf.Max(0f, 0.25f - (y + 0.5f) * (y + 0.5f))); }
                var out_ = new System.Collections.Generic.List<Vector2>();
                int shellEnd;
                // Builds 24 strips from y = 1 down to y = -1 in steps of 1/12, each running from
                // Xo to Xi; the outer corner of each strip's top also goes into the outline.
                for (int i = 0; i < 24; i++)
                {
                    float y0 = 1f - 2f * i / 24f, y1 = 1f - 2f * (i + 1) / 24f;
                    Quad(new Vector2(Xo(y0), y0), new Vector2(Xo(y1), y1), new Vector2(Xi(y1), y1), new Vector2(Xi(y0), y0));
                    out_.Add(new Vector2(Xo(y0), y0));
                }
                // The outline continues from the bottom point around the cutout's half circle,
                // through (0,-1), (-0.5,-0.5) and (0,0).
                out_.Add(new Vector2(0f, -1f));
                for (int i = 1; i <= 12; i++)
                {
                    float a = Mathf.Lerp(-90f, -270f, i / 12f) * Mathf.Deg2Rad;
                    out_.Add(new Vector2(0f, -0.5f) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.5f);
                }
                // Builds the right half disc of radius 0.5 around (0, 0.5) as fan quads whose
                // first and last corners are the centre; the outline follows its arc from (0,0) up
                // to (0,1), where it meets the first outline point.
                for (int i = 0; i < 24; i++)
                {
                    float a0 = Mathf.Lerp(-90f, 90f, i / 24f) * Mathf.Deg2Rad;
                    float a1 = Mathf.Lerp(-90f, 90f, (i + 1) / 24f) * Mathf.Deg2Rad;
                    Vector2 c = new Vector2(0f, 0.5f);
                    Quad(c, c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 0.5f, c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 0.5f, c);
                    out_.Add(c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 0.5f);
                }
                // Triangles before this index are the faces (submesh 0); the rest become the rim
                // (submesh 1).
                shellEnd = t.Count;
                // The rim is one outward-wound quad between each pair of consecutive outline
                // points through the full depth, wrapping from the last point back to the first.
                for (int i = 0; i < out_.Count; i++)
                {
                    Vector2 a = out_[i], b = out_[(i + 1) % out_.Count];
                    int k = v.Count;
                    v.Add(new Vector3(a.x, a.y, 0.22f)); v.Add(new Vector3(b.x, b.y, 0.22f)); v.Add(new Vector3(b.x, b.y, -0.22f)); v.Add(new Vector3(a.x, a.y, -0.22f));
                    t.AddRange(new[] { k, k + 2, k + 1, k, k + 3, k + 2 });
                }
                // Shifts x from the range -1..0.5 to -0.75..0.75, which centres the shape
                // horizontally and moves the head disc's centre to (0.25, 0.5).
                for (int i = 0; i < v.Count; i++) v[i] = new Vector3(v[i].x + 0.25f, v[i].y, v[i].z);
                magaMesh = new Mesh { name = "MadaraMagatama" };
                magaMesh.SetVertices(v); magaMesh.subMeshCount = 2;
                magaMesh.SetTriangles(t.GetRange(0, shellEnd), 0); magaMesh.SetTriangles(t.GetRange(shellEnd, t.Count - shellEnd), 1);
                // No vertex is shared between the faces and the rim, so the recalculated normals
                // stay hard at the rim edge.
                magaMesh.RecalculateNormals(); magaMesh.RecalculateBounds();
                return magaMesh;
            }
        }

        // Shell with rim, a smaller inner core, an eye on each face and a camera-facing halo.
        public static GameObject MagatamaModel(Transform parent, float size)
        {
            var root = new GameObject("Magatama");
            root.transform.SetParent(parent, false);
            root.transform.localScale = Vector3.one * size;
            var shellObj = new GameObject("shell"); shellObj.transform.SetParent(root.transform, false);
            shellObj.AddComponent<MeshFilter>().sharedMesh = MagatamaMesh;
            var shell = shellObj.AddComponent<MeshRenderer>();
            // The material order matches the submesh order: faces first, then rim.
            shell.sharedMaterials = new[] { MagaMat, MagaRim };
            shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var coreObj = new GameObject("core"); coreObj.transform.SetParent(root.transform, false);
            // The core is a second copy of the same mesh, scaled down and slightly offset inside
            // the shell, with a single material.
            coreObj.transform.localScale = new Vector3(0.8f, 0.8f, 0.9f);
            coreObj.transform.localPosition = new Vector3(0.03f, 0.02f, 0f);
            coreObj.AddComponent<MeshFilter>().sharedMesh = MagatamaMesh;
            var core = coreObj.AddComponent<MeshRenderer>();
            core.sharedMaterial = MagaCore;
            core.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The eyes sit at z ±0.235, just outside the faces at ±0.22, over the shifted
            // head-disc centre at (0.25, 0.5).
            foreach (float zs in new[] { 0.235f, -0.235f })
            {
                var eye = Fx.Quad(root.transform, EyeMat, "eye");
                eye.transform.localPosition = new Vector3(0.25f, 0.5f, zs);
                eye.transform.localScale = Vector3.one * 0.36f;
            }
            var halo = Fx.Quad(root.transform, null, "halo");
            halo.GetComponent<Renderer>().sharedMaterial = HaloMat; halo.transform.localScale = Vector3.one * 1.7f;
            halo.AddComponent<FaceCamera>();
            return root;
        }

        /// <summary>
        /// The holder is created on first need and marked DontDestroyOnLoad, so pooled blasts
        /// outlive scene loads. The light starts at zero intensity, so an idle blast stays dark
        /// until ChakraImpact sets it.
        /// </summary>
        private static Blast NewBlast()
        {
            if (!blastHolder)
            {
                var holder = new GameObject("MadaraMagatamaBlasts"); Object.DontDestroyOnLoad(holder); blastHolder = holder.transform;
            }
            var b = new Blast();
            var root = b.root = new GameObject("MadaraMagatamaBlast");
            root.transform.SetParent(blastHolder, false);
            b.core = Fx.Particles(root.transform, MadaraFx.BlueMat, new Color(0.45f, 0.72f, 1f, 0.75f), 5f, 0.55f, 6f, 40);
            b.core.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.6f;
            b.flame = Fx.Particles(root.transform, FlameMat, new Color(0.4f, 0.7f, 1f, 0.8f), 3f, 0.45f, 18f, 60);
            var fr = b.flame.GetComponent<ParticleSystemRenderer>();
            fr.renderMode = ParticleSystemRenderMode.Stretch; fr.lengthScale = 2f; fr.velocityScale = 0.06f; fr.maxParticleSize = 0.3f;
            b.flash = Fx.Particles(root.transform, SparkMat, new Color(0.85f, 0.95f, 1f, 1f), 9f, 0.16f, 0f, 2);
            b.flash.GetComponent<ParticleSystemRenderer>().maxParticleSize = 1.2f;
            b.ring = Fx.Particles(root.transform, MadaraFx.RingMat, new Color(0.55f, 0.82f, 1f, 0.9f), 14f, 0.4f, 0f, 2);
            b.ring.GetComponent<ParticleSystemRenderer>().maxParticleSize = 2f;
            b.hot = Fx.Particles(root.transform, SparkMat, new Color(0.85f, 0.95f, 1f, 1f), 15f, 0.1f, 0f, 2);
            b.hot.GetComponent<ParticleSystemRenderer>().maxParticleSize = 1.6f;
            b.shards = Fx.Particles(root.transform, SparkMat, new Color(0.55f, 0.8f, 1f, 0.95f), 0.5f, 0.4f, 36f, 30);
            var sr = b.shards.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch; sr.lengthScale = 4f; sr.velocityScale = 0.04f; sr.maxParticleSize = 0.05f;
            b.shock = Fx.Particles(root.transform, MadaraFx.RingMat, new Color(0.45f, 0.75f, 1f, 0.85f), 19f, 0.45f, 0f, 2);
            var hr = b.shock.GetComponent<ParticleSystemRenderer>();
            hr.renderMode = ParticleSystemRenderMode.HorizontalBillboard; hr.maxParticleSize = 3f;
            b.dust = Fx.Particles(root.transform, Fx.DustMat, WindFx.DustCol, 5f, 0.6f, 8f, 20);
            var ss = b.dust.shape;
            ss.shapeType = ParticleSystemShapeType.Circle; ss.radius = 2f;
            ss.rotation = new Vector3(-90f, 0f, 0f);
            b.dust.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.4f;
            b.light = root.AddComponent<Light>();
            b.light.color = MadaraFx.Blue;
            b.light.intensity = 0f;
            b.fade = root.AddComponent<LightFade>();
            b.fade.life = 0.45f;
            b.field = root.AddComponent<YasakaField>();
            blasts.Add(b);
            return b;
        }

        /// <summary>
        /// Fills the pool to four entries; once four exist, calling again does nothing.
        /// </summary>
        public static void WarmBlasts()
        {
            while (blasts.Count < 4) NewBlast();
        }

        /// <summary>
        /// Start size ranges from half to full size and start speed from 40% to full speed;
        /// Size(ps, 2, 10) gives sizes 1–2 and speeds 4–10.
        /// </summary>
        private static void Size(ParticleSystem ps, float size, float speed)
        {
            var m = ps.main;
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        }

        /// <summary>
        /// A full-weight blast with repeat off, so it always takes the full path and never moves
        /// the repeat window.
        /// </summary>
        public static void MagatamaBlast(Vector3 at, float radius) { ChakraImpact(at, radius, 1f, false); }

        /// One detonation shared by Susanoo heavies, hits and blocks. w = normalized strength (1.0 = a full blast).
        /// repeat=true tags this blast for dedupe: a repeat within window and distance of the last full one
        /// renders as a smaller lite detonation instead.
        public static void ChakraImpact(Vector3 at, float radius, float w, bool repeat)
        {
            // Effective radius; a sword hit at RefRadius 6 with w 0.32 gives R = 1.92.
            float R = radius * w;
            // A blast goes lite only when it is tagged repeat and falls within RepeatWindow
            // seconds and RepeatDist units of the last full repeat blast. Lite blasts do not
            // update lastFull, so a quick chain of hits turns full again once 0.45 s have passed
            // since that full blast.
            bool lite = repeat && Time.time - lastFull < RepeatWindow && (at - lastFullAt).sqrMagnitude < RepeatDist * RepeatDist;
            // Casts down from 0.6 units above the point, as far as R * 0.8 + 1.5 (3.04 for R =
            // 1.92), ignoring triggers; the hit supplies the lift, dust and field ground data.
            bool gOk = Physics.Raycast(at + Vector3.up * 0.6f, Vector3.down, out var h, R * 0.8f + 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // The lite path uses no pooled blast; it only emits a smaller detonation, raised by
            // 0.4 * w when ground was found.
            if (lite) { Lites++; ChakraFx.Detonation(at + (gOk ? Vector3.up * 0.4f * w : Vector3.zero), R * MagaK * YasakaK * LiteSize, LiteCount); }
            else
            {
            Fulls++;
            // Only repeat-tagged blasts open the window; MagatamaBlast and slams do not.
            if (repeat) { lastFull = Time.time; lastFullAt = at; }
            blasts.RemoveAll(x => x == null || !x.root);
            Blast b = null;
            // Takes the first idle blast. If none is idle, the pool grows up to 8 entries, after
            // which blasts[0] is reused even while busy.
            foreach (var x in blasts) if (Time.time >= x.busyUntil) { b = x; break; }
            if (b == null) b = blasts.Count < 8 ? NewBlast() : blasts[0];
            // cl scales the durations: 1 for w ≥ 1, otherwise 0.45 to 1. At w = 0.32 it is 0.626,
            // so busyUntil lands about 0.88 s ahead and the light fades over about 0.72 s.
            float cl = w >= 1f ? 1f : Mathf.Lerp(0.45f, 1f, w);
            b.busyUntil = Time.time + 1.4f * cl;
            b.root.transform.position = at;
            // Detonation size is R * 0.7425 (1.43 for R = 1.92); with ground found it is raised by
            // up to 0.4, reached at w = 0.5.
            ChakraFx.Detonation(at + (gOk ? Vector3.up * 0.4f * Mathf.Min(1f, w * 2f) : Vector3.zero), R * MagaK * YasakaK, 1f);
            if (gOk && w >= DustMinW) ChakraFx.GroundDust(h.point, h.normal, R);
            // Light peaks at 7 for full blasts and at 7 * sqrt(w) below that, which is 3.96 at w =
            // 0.32, with range R * 5 (9.6).
            float l = w >= 1f ? 7f : 7f * Mathf.Sqrt(w);
            b.light.range = R * 5f; b.light.intensity = l; b.fade.life = 1.15f * cl; b.fade.Restart(l);
            // The field gets the ground point and normal when the ray hit, otherwise the blast
            // point and world up; below FieldMinW, a reused blast's field is switched off.
            if (w >= FieldMinW) b.field.Begin(at, R, gOk, gOk ? h.point : at, gOk ? h.normal : Vector3.up, cl);
            else b.field.enabled = false;
            // Shake amplitude is 1.3 * min(1, 1.2w) and reaches its full 1.3 at w ≈ 0.83.
            if (w >= ShakeMinW)
                ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 1.3f * Mathf.Min(1f, w * 1.2f), frequency = 22f }, 0.3f, R * 5f, true);
            }
        }
    }
}
