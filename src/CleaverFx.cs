/*
 * Builds and animates a ground-splitting slash effect from reusable renderers and particle
 * systems. Warm creates the shared textures and template materials once. BuildObjects parents one
 * renderer per layer under a given root, each with its own material copy, then hides them all.
 * Impact rebuilds the meshes from the blade samples and from ground points found by raycast along
 * the cut, turns the layers on and fires the one-shot lights, flashes and bursts. Tick is then
 * called with the elapsed time: it moves the wave front along the cut and rewrites vertex alphas
 * and tints until nothing is left showing, reading back the cut points, jag offsets and split row
 * distances that Impact stored.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace MadaraMod
{
    /// The cleave's ground effect:
    ///  - a sky slash that fades quickly after the impact
    ///  - the ground cut: a dark trench, a soft blue glow and a bright core along jagged points
    ///  - a split sheet with a curtain rising from its centreline, revealed along the cut and then faded
    ///  - a crescent wave with foam, a dust veil and a shock sheet that marches to the end of the cut, kicking up dust and debris
    ///  - and an impact burst with light, flash, chakra bursts, a pillar and camera shake (Impact())
    public sealed class CleaverFx
    {
        // meshes are rebuilt on the CPU, so they are marked dynamic
        static Material trailMat, slashMat, coreMat, glowMat, trenchMat, waveMat, foamMat, veilMat, pillarMat, dustMat, splitMat, curtainMat, sheetMat;
        /// <summary>
        /// Generated alpha textures, shared by every instance; Warm rebuilds any that are null or
        /// destroyed.
        /// </summary>
        static Texture2D slashTex, coreTex, glowTex, trenchTex, waveTex, foamTex, pillarTex, splitTex, curtainTex, sheetTex;
        /// Spawn only the split and its curtain, without the wave, the glowing cut, the flash and the dust.
        public static bool OnlySplit = false;

        /// <summary>
        /// One renderer per effect layer, created by BuildObjects; Tick disables each one when its
        /// fade reaches zero.
        /// </summary>
        MeshRenderer slash, core, glow, trench, wave, foam, veil, pillar, split, curtain, sheet;
        /// <summary>
        /// Meshes owned by this instance and rewritten in place by Strip, BuildSplit, Crescent and
        /// Impact.
        /// </summary>
        Mesh slashMesh, coreMesh, glowMesh, trenchMesh, waveMesh, foamMesh, veilMesh, splitMesh, curtainMesh, sheetMesh;
        /// <summary>
        /// Parent of the wave, foam, veil and shock-sheet renderers, so moving, rotating or scaling
        /// this one transform carries all four.
        /// </summary>
        Transform waveRoot;
        /// <summary>
        /// Created in BuildObjects; Manifest and Wisps return early while they are still null.
        /// </summary>
        ParticleSystem dust, flame, glowPs, ring, wisps;
        /// <summary>
        /// Distance along the cut that the front had reached at the previous Tick and at the last
        /// debris burst; Reset and Impact zero both so each cleave starts its dust and debris over.
        /// </summary>
        float lastFront = 0f, lastDebris = 0f;
        /// <summary>
        /// Point passed to the most recent Impact call.
        /// </summary>
        Vector3 impactAt;

        /// Blue additive trail material.
        public static Material TrailMat
        {
            get
            {
                // Unity's bool conversion is false for both null and destroyed objects, so the
                // material is created on first use and again if it was destroyed.
                if (!trailMat) { trailMat = Fx.Additive(Fx.Soft); trailMat.SetColor("_TintColor", new Color(0.32f, 0.6f, 1f, 0.55f)); }
                return trailMat;
            }
        }

        /// <summary>
        /// Fills a white texture whose alpha comes from a(u, v); u runs from 0 at the first column
        /// to 1 at the last, and v does the same over the rows. u divides by w minus one, so w and
        /// h must be at least 2.
        /// </summary>
        static Texture2D Tex(int w, int h, System.Func<float, float, float> a)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var c = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                c[y * w + x] = new Color(1, 1, 1, Mathf.Clamp01(a(x / (w - 1f), y / (h - 1f))));
            t.SetPixels(c); t.Apply(); t.wrapMode = TextureWrapMode.Clamp; return t;
        }
        /// <summary>
        /// Gaussian bump centred at 0.5 with width s. G(.5, .1) is 1 and G(.6, .1) is e^-1, about
        /// 0.37, so a smaller s gives a narrower band.
        /// </summary>
        static float G(float v, float s) => Mathf.Exp(-Mathf.Pow((v - .5f) / s, 2));

        /// Builds the textures and materials up front so the first cleave does not have to.
        public static void Warm()
        {
            // Alpha is zero below v = 0.12, rises smoothly toward v = 1 and grows with u. The last
            // factor trims it near v = 1: it is 1 up to about v = 0.95 and 0.35 at v = 1.
            if (!slashTex) slashTex = Tex(64, 64, (u, v) => Mathf.Pow(Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.12f, 1f, v)), 1.6f) * Mathf.Pow(u, .6f) * Mathf.Clamp01((1 - v) * 14f + .35f));
            // Core profile across the strip: a narrow peak at v = 0.5 plus a halo at 0.3 strength.
            // The centre sums to 1.3, which Tex clamps to 1.
            if (!coreTex) coreTex = Tex(8, 64, (u, v) => G(v, .1f) + .3f * G(v, .28f));
            if (!glowTex) glowTex = Tex(8, 64, (u, v) => G(v, .26f));
            // dark trench, denser toward the middle
            if (!trenchTex) trenchTex = Tex(8, 64, (u, v) => Mathf.Clamp01(G(v, .30f) * 1.25f));
            // Alpha is zero at both sides (u = 0 and 1), peaks at u = 0.5 and fades from the base
            // (v = 0) to the top. The sine ripple scales it between 0.6 and 1.
            if (!waveTex) waveTex = Tex(64, 32, (u, v) => Mathf.Pow(Mathf.Sin(u * Mathf.PI), .55f) * Mathf.Pow(1f - v, 1.1f) * (.8f + .2f * Mathf.Sin(u * 40f + v * 7f)));
            if (!foamTex) foamTex = Tex(64, 16, (u, v) => Mathf.Pow(Mathf.Sin(u * Mathf.PI), .4f) * Mathf.Pow(1f - v, 1.6f));
            // Narrow across u and fading from bottom to top, for a vertical beam.
            if (!pillarTex) pillarTex = Tex(16, 64, (u, v) => G(u, .2f) * Mathf.Pow(1f - v, .7f));
            // Split profile: white at the centre, through pale cyan into orange toward the edges, fading out at the rim.
            if (!splitTex) { splitTex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp }; var row = new Color[256];
                for (int y = 0; y < 64; y++) { float d = Mathf.Abs(y / 63f - .5f) * 2;
                    // d = 0.11 lands halfway from white to pale cyan, and d = 0.385 lands halfway
                    // from pale cyan to orange; past 0.55 it is a flat orange.
                    Color c = d < .22f ? Color.Lerp(new Color(1, 1, 1), new Color(.55f, .88f, 1), d / .22f)
                        : d < .55f ? Color.Lerp(new Color(.55f, .88f, 1), new Color(1, .55f, .15f), (d - .22f) / .33f)
                        : new Color(1, .45f, .1f);
                    // Alpha stays 1 while d is at most 0.65, then falls to 0 at the rim; for
                    // example d = 0.8 gives 0.57.
                    c.a = Mathf.Clamp01((1 - d) / .35f); for (int x = 0; x < 4; x++) row[y * 4 + x] = c; }
                splitTex.SetPixels(row); splitTex.Apply(); }
            // Bright at the base, fading upward.
            if (!curtainTex) curtainTex = Tex(4, 64, (u, v) => Mathf.Pow(1f - v, 1.6f));
            // Shock sheet: soft at the sides, rising off the base and fading toward the top. White so it tints.
            if (!sheetTex) sheetTex = Tex(64, 32, (u, v) => Mathf.Pow(Mathf.Sin(u * Mathf.PI), .5f) * Mathf.Clamp01(v * 6f) * Mathf.Pow(1f - v, .9f) * (.85f + .15f * Mathf.Sin(u * 31f + v * 5f)));
            // The render queues fix the draw order of the transparent layers, with higher numbers
            // drawn later: trench 2995, veil 2996, sheet 3050, split 3100, curtain 3101.
            if (!splitMat) { splitMat = Fx.AlphaTex(splitTex); splitMat.renderQueue = 3100; } // over the trench and the wave
            if (!curtainMat) { curtainMat = Fx.Additive(curtainTex); curtainMat.renderQueue = 3101; }
            if (!sheetMat) { sheetMat = Fx.AlphaTex(sheetTex); sheetMat.renderQueue = 3050; } // in front of the veil
            if (!slashMat) slashMat = Fx.Additive(slashTex);
            if (!coreMat) coreMat = Fx.Additive(coreTex);
            if (!glowMat) glowMat = Fx.Additive(glowTex);
            if (!trenchMat) { trenchMat = Fx.AlphaTex(trenchTex); trenchMat.renderQueue = 2995; }
            if (!waveMat) waveMat = Fx.Additive(waveTex);
            if (!foamMat) foamMat = Fx.Additive(foamTex);
            if (!veilMat) { veilMat = Fx.AlphaTex(waveTex); veilMat.renderQueue = 2996; } // just above the trench
            if (!pillarMat) pillarMat = Fx.Additive(pillarTex);
            if (!dustMat) dustMat = Fx.SmokeMat;
            // Also prepares the aftermath's resources, so one call warms both.
            CleaverAftermath.Warm();
            // Reading TrailMat forces its lazy creation; the value is discarded.
            var _ = TrailMat;
        }

        /// <summary>
        /// Creates a child object with an empty dynamic mesh that the caller fills in. Each
        /// renderer gets its own copy of the template material, so the tints Tick sets through
        /// sharedMaterial affect only this renderer and not the static template or other cleaver
        /// instances.
        /// </summary>
        static MeshRenderer Obj(Transform p, string n, Material m, out Mesh mesh)
        {
            var o = new GameObject(n); o.transform.SetParent(p, false);
            mesh = new Mesh { name = n }; mesh.MarkDynamic();
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = new Material(m);
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; return r;
        }

        /// <summary>
        /// Must run before Impact or Tick. Warm comes first because Obj copies the static
        /// materials, and the closing Reset keeps every layer hidden until Impact.
        /// </summary>
        public void BuildObjects(Transform fxRoot)
        {
            Warm();
            slash = Obj(fxRoot, "slash", slashMat, out slashMesh);
            trench = Obj(fxRoot, "split trench", trenchMat, out trenchMesh);
            glow = Obj(fxRoot, "split glow", glowMat, out glowMesh);
            core = Obj(fxRoot, "split core", coreMat, out coreMesh);
            split = Obj(fxRoot, "split emissive", splitMat, out splitMesh);
            curtain = Obj(fxRoot, "split curtain", curtainMat, out curtainMesh);
            // the wave pieces share one root that marches along the cut
            waveRoot = new GameObject("wave").transform; waveRoot.SetParent(fxRoot, false);
            veil = Obj(waveRoot, "wave veil", veilMat, out veilMesh);
            wave = Obj(waveRoot, "wave wall", waveMat, out waveMesh);
            foam = Obj(waveRoot, "wave foam", foamMat, out foamMesh);
            sheet = Obj(waveRoot, "shock sheet", sheetMat, out sheetMesh);
            // The pillar comes from Fx.Quad rather than Obj, so it gets its own material copy here
            // and starts hidden; Impact turns it on.
            pillar = Fx.Quad(fxRoot, null, "impact pillar").GetComponent<MeshRenderer>();
            pillar.sharedMaterial = new Material(pillarMat); pillar.enabled = false;
            dust = Fx.Particles(fxRoot, dustMat, new Color(.66f, .6f, .54f, .6f), 11f, 1.6f, 9f, 420);
            // Random start rotation of 0 to 2π radians, with a small negative gravity so the dust
            // drifts upward.
            var dm = dust.main; dm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f); dm.gravityModifier = -0.06f; dust.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.5f;
            flame = Fx.Particles(fxRoot, SusanooFx.FlameMat, new Color(.4f, .68f, 1f, .45f), 5f, .9f, 24f, 60);
            // A circle of radius 6, rotated -90° about x so it lies flat on the ground.
            var fsh = flame.shape; fsh.shapeType = ParticleSystemShapeType.Circle; fsh.radius = 6f; fsh.rotation = new Vector3(-90f, 0, 0); flame.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.1f;
            var fm = flame.main;
            fm.gravityModifier = -0.6f; // flames rise
            glowPs = Fx.Particles(fxRoot, MadaraFx.BlueMat, new Color(.35f, .6f, 1f, .22f), 9f, 1f, 6f, 20);
            var gsh = glowPs.shape; gsh.shapeType = ParticleSystemShapeType.Circle; gsh.radius = 10f; gsh.rotation = new Vector3(-90f, 0, 0); glowPs.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.15f;
            ring = Fx.Particles(fxRoot, MadaraFx.RingMat, new Color(.5f, .8f, 1f, .7f), 80f, .9f, 0, 4);
            // Horizontal billboards make the ring lie flat rather than face the camera.
            var rpr = ring.GetComponent<ParticleSystemRenderer>(); rpr.renderMode = ParticleSystemRenderMode.HorizontalBillboard; rpr.maxParticleSize = 3.0f;
            wisps = Fx.Particles(fxRoot, MadaraFx.BlueMat, new Color(.45f, .72f, 1f, .3f), 3.2f, 1.1f, 5f, 90);
            // A box shape; Wisps resizes it on every call.
            var wsh = wisps.shape; wsh.shapeType = ParticleSystemShapeType.Box;
            var wm = wisps.main; wm.gravityModifier = -0.3f; wisps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.08f;
            dm.maxParticles = 700;
            // The aftermath is built on the same root and is handed the same dust system.
            after.Build(fxRoot, dust);
            Reset();
        }

        /// <summary>
        /// Hides every renderer and skips null ones, so it can also run before BuildObjects. The
        /// aftermath is reset and the front trackers are zeroed in every case.
        /// </summary>
        public void Reset()
        {
            foreach (var r in new MeshRenderer[] { slash, core, glow, trench, wave, foam, veil, pillar, split, curtain, sheet })
                if (r) r.enabled = false;
            lastFront = 0; lastDebris = 0; after.Reset();
        }

        /// Flame, glow, ring, a short light and a light shake at the focus.
        public void Manifest(Vector3 at, float S)
        {
            // Nothing happens until BuildObjects has made the particle systems.
            if (!flame) return;
            flame.transform.position = at + Vector3.up * 0.5f; flame.Emit(40);
            glowPs.transform.position = at + Vector3.up * 2f; glowPs.Emit(10);
            ring.transform.position = at + Vector3.up * 0.3f; ring.Emit(1);
            var lo = new GameObject("MadaraCleaverManifestLight"); lo.transform.position = at + Vector3.up * 12f;
            // LightFade is given a 1.2 s life and the object is destroyed at 1.4 s, so the object
            // outlives the fade.
            var lt = lo.AddComponent<Light>(); lt.color = MadaraFx.Blue; lt.range = 70f; lt.intensity = 3f; lo.AddComponent<LightFade>().life = 1.2f;
            UnityEngine.Object.Destroy(lo, 1.4f);
            // A lighter shake than the one in Impact: amplitude 1.6 against 5, and radius 80
            // against 240.
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 1.6f, frequency = 12f }, .8f, 80f, true);
        }

        /// Emit a puff of blue wisps around the anchor, scaled by S.
        public void Wisps(Vector3 anchor, Quaternion rot, float S)
        {
            if (!wisps) return;
            // The box is centred 3.2·S above the anchor and turned by rot. With S = 2 the box is 6
            // by 11 by 4 and centred 6.4 up.
            wisps.transform.position = anchor + Vector3.up * 3.2f * S; wisps.transform.rotation = rot;
            var sh = wisps.shape; sh.scale = new Vector3(3f, 5.5f, 2f) * S;
            wisps.Emit(60);
        }

        /// <summary>
        /// Casts down from 30 units above p, reaching up to 80 units and hitting only the world
        /// layer, ignoring triggers. This finds ground between 30 above and 50 below p; with no
        /// hit, p itself is returned.
        /// </summary>
        static Vector3 Down(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var h, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }

        /// Lay a jagged strip along the cut points.
        void Strip(Mesh mesh, float w, Vector3 side, float lift)
        {
            // Reads pts and jag, so Impact must fill both first. Each point gets a pair of
            // vertices w apart along side, shifted by its jag and raised by lift. v is 0 and 1 on
            // the two edges, so the textures' v profile runs across the strip's width.
            var vs = new List<Vector3>(); var uv = new List<Vector2>(); var ti = new List<int>(); var col = new List<Color>();
            for (int i = 0; i < pts.Count; i++)
            {
                var c = pts[i] + side * jag[i] + Vector3.up * lift;
                vs.Add(c - side * w * .5f); vs.Add(c + side * w * .5f);
                uv.Add(new Vector2(i * .1f, 0)); uv.Add(new Vector2(i * .1f, 1));
                // Alpha starts at 0; Tick later writes two colours per point, matching these
                // vertices.
                col.Add(new Color(1, 1, 1, 0)); col.Add(new Color(1, 1, 1, 0));
                // Two triangles bridge point i-1 and point i; for i = 1 they are (0,2,1) and
                // (1,2,3).
                if (i > 0) { int v = i * 2; ti.AddRange(new[] { v - 2, v, v - 1, v - 1, v, v + 1 }); }
            }
            mesh.Clear(); mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetColors(col); mesh.SetTriangles(ti, 0); mesh.RecalculateBounds();
        }

        /// THE SPLIT. A three-column sheet laid on the ground along the cut plus a curtain standing up from its centreline.
        readonly List<float> splitD = new List<float>();
        /// <summary>
        /// Rows are placed every 1.5 units from d = 3 to the cut length, so a length of 60 gives 39
        /// rows. Each row has three terrain-following sheet vertices (left, centre, right) raised
        /// 0.45, plus two curtain vertices rising CurtainH from the centre.
        /// </summary>
        void BuildSplit(Vector3 ground, Vector3 fwd, Vector3 side)
        {
            var vs = new List<Vector3>(); var uv = new List<Vector2>(); var ti = new List<int>(); var col = new List<Color>();
            var vsCurtain = new List<Vector3>(); var uvCurtain = new List<Vector2>(); var tiCurtain = new List<int>(); var colCurtain = new List<Color>();
            splitD.Clear();
            float len = Tuning.CleaverLength.Value;
            // A fresh random phase per cleave makes each split meander differently, independently
            // of the glowing cut's own phase.
            float ph = UnityEngine.Random.value * 50f;
            int n = 0;
            for (float d = 3f; d <= len + .1f; d += 1.5f, n++)
            {
                // Two noise octaves: PerlinNoise returns about 0 to 1, so the first term spans
                // ±Jag and the second ±Jag/2. With Jag = 1.6 the offset stays within about ±2.4.
                float jx = (Mathf.PerlinNoise(d * .09f, ph) - .5f) * 2f * Jag + (Mathf.PerlinNoise(d * .5f, ph + 7f) - .5f) * Jag;
                Vector3 c = ground + fwd * d + side * jx;
                Vector3 l = Down(c - side * SplitW * .5f) + Vector3.up * .45f;
                Vector3 m = Down(c) + Vector3.up * .45f;
                Vector3 r = Down(c + side * SplitW * .5f) + Vector3.up * .45f;
                // sheet
                vs.Add(l); vs.Add(m); vs.Add(r);
                // u stays 0, while v samples splitTex's bottom, middle and top rows. The centre
                // vertex therefore gets the white core and the edge vertices get the orange rim
                // fading out.
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, .5f)); uv.Add(new Vector2(0, 1));
                // Transparent until Tick reveals the row.
                col.Add(Color.clear); col.Add(Color.clear); col.Add(Color.clear);
                // curtain: base and top on the centreline
                vsCurtain.Add(m); vsCurtain.Add(m + Vector3.up * CurtainH);
                uvCurtain.Add(new Vector2(0, 0)); uvCurtain.Add(new Vector2(0, 1));
                colCurtain.Add(Color.clear); colCurtain.Add(Color.clear);
                if (n > 0)
                {
                    int v = n * 3;
                    // Four triangles join the previous row to this one, two per column gap. For n
                    // = 1 (v = 3) they are (0,3,1), (1,3,4), (1,4,2) and (2,4,5).
                    ti.AddRange(new[] { v - 3, v, v - 2, v - 2, v, v + 1, v - 2, v + 1, v - 1, v - 1, v + 1, v + 2 });
                    int w = n * 2;
                    // One quad per row gap; for n = 1 (w = 2) it is (0,1,3) and (0,3,2).
                    tiCurtain.AddRange(new[] { w - 2, w - 1, w + 1, w - 2, w + 1, w });
                }
                // One distance per row, so Tick can write three sheet colours and two curtain
                // colours per row in matching order.
                splitD.Add(d);
            }
            splitMesh.Clear(); splitMesh.SetVertices(vs); splitMesh.SetUVs(0, uv); splitMesh.SetColors(col); splitMesh.SetTriangles(ti, 0); splitMesh.RecalculateBounds();
            curtainMesh.Clear(); curtainMesh.SetVertices(vsCurtain); curtainMesh.SetUVs(0, uvCurtain); curtainMesh.SetColors(colCurtain); curtainMesh.SetTriangles(tiCurtain, 0); curtainMesh.RecalculateBounds();
        }

        /// Crescent wall across the width W that bends back toward its edges by bulge; back shifts it backward and the top leans back a little.
        static void Crescent(Mesh mesh, float W, float h, float back, float bulge)
        {
            var vs = new List<Vector3>(); var uv = new List<Vector2>(); var ti = new List<int>();
            // 28 segments give 29 columns and 58 vertices, in waveRoot's local space, where z
            // points along the cut.
            int seg = 28;
            for (int i = 0; i <= seg; i++)
            {
                float t = i / (float)seg; // 0..1
                // x spans the width; bulge shapes the depth
                float x = (t - .5f) * W;
                float u = (t - .5f) * 2f;
                // With W = 40, bulge = 12 and back = 0, the centre column sits at x = 0, z = 0
                // with full height h, and the edge columns sit at x = ±20, z = -12 with half
                // height.
                float rear = -u * u * bulge - back; // edges bend back
                float height = h * (1f - .5f * u * u); // lower toward the edges
                vs.Add(new Vector3(x, 0f, rear));
                vs.Add(new Vector3(x, height, rear - h * .12f)); // top leans back a bit
                uv.Add(new Vector2(t, 0)); uv.Add(new Vector2(t, 1));
                if (i > 0) { int v = i * 2; ti.AddRange(new[] { v - 2, v - 1, v + 1, v - 2, v + 1, v }); }
            }
            mesh.Clear(); mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetTriangles(ti, 0); mesh.RecalculateBounds();
        }

        /// <summary>
        /// blade must hold at least two samples, each with two edge points. ground and fwd define
        /// the cut line. The impact's distance along the cut is measured with a dot product on fwd,
        /// so fwd should be unit length.
        /// </summary>
        public void Impact(Vector3 at, List<Vector3[]> blade, Vector3 ground, Vector3 fwd, float S)
        {
            if (!slash) return;
            impactAt = at;
            // the sky blade's mesh from the blade samples
            var vs = new List<Vector3>(); var uv = new List<Vector2>(); var ti = new List<int>();
            // t runs from 0 at the first blade sample to 1 at the last.
            for (int i = 0; i < blade.Count; i++) { vs.Add(blade[i][0]); vs.Add(blade[i][1]); float t = i / (blade.Count - 1f); uv.Add(new Vector2(t, 0)); uv.Add(new Vector2(t, 1));
                if (i > 0) { int v = i * 2; ti.AddRange(new[] { v - 2, v - 1, v + 1, v - 2, v + 1, v }); } }
            slashMesh.Clear(); slashMesh.SetVertices(vs); slashMesh.SetUVs(0, uv); slashMesh.SetTriangles(ti, 0); slashMesh.RecalculateBounds();
            slash.enabled = true;

            pts.Clear(); jag.Clear();
            float ph = UnityEngine.Random.value * 50f;
            // Points every 3 units from 2 up to the cut length. Tick recomputes each point's
            // distance as 2 + 3i, so this start and step must stay matched with that formula.
            for (float d = 2f; d <= Tuning.CleaverLength.Value + .1f; d += 3f)
            {
                pts.Add(Down(ground + fwd * d) + Vector3.up * .2f);
                // Same two-octave meander as the split, but with its own phase, a second octave at
                // 0.45 and a 0.8 weight.
                jag.Add((Mathf.PerlinNoise(d * .09f, ph) - .5f) * 2f * Jag + (Mathf.PerlinNoise(d * .45f, ph + 7f) - .5f) * Jag * .8f);
            }
            // Cross(up, fwd) is the horizontal direction across the cut; with fwd = (0,0,1) it is
            // (1,0,0).
            var side = Vector3.Cross(Vector3.up, fwd);
            // Three strips share the same points; the lifts of 0.12, 0.3 and 0.35 stack the trench
            // under the glow and the glow under the core.
            Strip(trenchMesh, TrenchW, side, .12f);
            Strip(glowMesh, GlowW, side, .3f);
            Strip(coreMesh, CoreW, side, .35f);
            glow.enabled = core.enabled = !OnlySplit;
            trench.enabled = false;
            BuildSplit(ground, fwd, side);
            split.enabled = curtain.enabled = true;
            // In split-only mode nothing past this point runs: no wave, light, flash, bursts,
            // pillar, debris, dust or shake.
            if (OnlySplit) { slash.enabled = false; lastFront = 0; lastDebris = 0; return; }
            float w = Tuning.CleaverWidth.Value, h = PerfectSusanoo.WaveHeight;
            // The wall and foam follow the cut width, the veil is 5 units further back, and the
            // shock sheet uses the fixed SheetW width.
            Crescent(waveMesh, w, h, 0, 12);
            Crescent(foamMesh, w * 1.02f, FoamHeight, -.5f, 12);
            Crescent(veilMesh, w * 1.05f, VeilHeight, 5f, 12);               // dust veil, a little wider and behind the wall
            Crescent(sheetMesh, SheetW, SheetH, -.3f, 10f);
            // Turns the root so the crescents' local z follows fwd.
            waveRoot.rotation = Quaternion.LookRotation(fwd, Vector3.up);
            // Zeroing the trackers makes Tick's first dust pass start behind the impact again.
            wave.enabled = foam.enabled = veil.enabled = true; sheet.enabled = false; lastFront = 0f; lastDebris = 0f;
            var lo = new GameObject("MadaraCleaverImpactLight"); lo.transform.position = at + Vector3.up * 8f;
            var lt = lo.AddComponent<Light>(); lt.color = new Color(.6f, .82f, 1f); lt.range = 150f; lt.intensity = 10f;
            lo.AddComponent<LightFade>().life = .8f; UnityEngine.Object.Destroy(lo, 1f);
            // flash above the impact
            Fx.Local(Fx.CastFlash, at + Vector3.up * 10f, FlashScale * .7f, at, 0, new Color(.6f, .82f, 1f, .8f));
            // stacked chakra bursts, shrinking with height, and a ground burst
            ChakraFx.Burst(at + Vector3.up * 3f, EruptR, 2f, false);
            ChakraFx.Burst(at + Vector3.up * 12f, EruptR * .75f, 1.5f, false);
            ChakraFx.Burst(at + Vector3.up * 22f, EruptR * .5f, 1f, false);
            // A ground burst at five times EruptR, which is 40 with the default of 8.
            ChakraFx.Ground(at, Vector3.up, EruptR * 5f, 2f, true);
            // impact pillar
            pillar.enabled = true; pillar.transform.position = at + Vector3.up * 35f;
            Fx.Debris(at, 10f, 10, 30f, 7f, 1.6f, null);
            // Projects the impact onto the cut: an impact 20 units ahead of ground along fwd
            // passes 20.
            after.Impact(at, ground, fwd, Vector3.Dot(at - ground, fwd), Tuning.CleaverLength.Value);
            dust.transform.position = at;
            var ep = new ParticleSystem.EmitParams();
            // 40 puffs placed randomly inside a 16-unit disc, 1.5 units up. Their velocity is 0.6
            // × (offset, 12 to 24 up), so they spread outward at up to 9.6 and rise at 7.2 to
            // 14.4.
            for (int i = 0; i < 40; i++)
            {
                var o = UnityEngine.Random.insideUnitCircle * 16f;
                ep.position = at + new Vector3(o.x, 1.5f, o.y);
                ep.velocity = new Vector3(o.x, 12f + UnityEngine.Random.value * 12f, o.y) * .6f;
                ep.startSize = UnityEngine.Random.Range(9f, 18f); ep.startLifetime = UnityEngine.Random.Range(1.4f, 2.2f);
                dust.Emit(ep, 1);
            }
            // The strongest shake of the effect, with amplitude 5 and radius 240.
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 5f, frequency = 15f }, 1.1f, 240f, true);
        }

        /// Advance the effect to time t; returns whether anything is still showing.
        public bool Tick(float t, float impactD, float speed, float L, float W, Vector3 ground, Vector3 fwd)
        {
            // t counts from the impact, since the front sits at impactD when t is 0. L is the cut
            // length, W its width and speed the front's speed.
            if (!slash) return false;
            // sky slash fades quickly
            if (slash.enabled)
            {
                // Alpha starts at 0.3 and reaches 0 at t = SlashFade, which is 0.22 s by default.
                float k = Mathf.Clamp01(1f - t / SlashFade) * .3f;
                slash.sharedMaterial.SetColor("_TintColor", new Color(.4f, .7f, 1f, k));
                if (k <= 0) slash.enabled = false;
            }
            if (pillar.enabled)
            {
                // Fades over 0.45 s. At t = 0.225, k is 0.5 and the width is 8.5; it starts 14
                // wide and narrows to 3.
                float k = Mathf.Clamp01(1f - t / .45f);
                // face the camera around the vertical axis
                var cam = Fx.Cam();
                if (cam) { var toCam = cam.transform.position - pillar.transform.position; toCam.y = 0f;
                    // The turn is skipped when the camera is within 1 unit horizontally, which
                    // keeps LookRotation off a near-zero vector.
                    if (toCam.sqrMagnitude > 1f) pillar.transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up); }
                pillar.transform.localScale = new Vector3(Mathf.Lerp(3f, 14f, k), 70f, 1f);
                pillar.sharedMaterial.SetColor("_TintColor", new Color(.75f, .92f, 1f, k));
                if (k <= 0) pillar.enabled = false;
            }

            // Example with impactD = 20, speed = 80 and L = 60: the front is at 40 at t = 0.25,
            // reaches 60 at t = 0.5 and stays there.
            float f = Mathf.Min(L, impactD + t * speed);
            if (split.enabled)
            {
                // the split is revealed along the cut, holds, then fades; the curtain fades over the whole span
                float grow = t / Reveal * L;
                // Stays 1 until t = SplitHold (0.5 s), then falls to 0 at t = 2.0 s.
                float dipA = Mathf.Clamp01(1f - (t - SplitHold) / SplitFade);
                scols.Clear(); ccols.Clear();
                foreach (var d in splitD)
                {
                    // A row reaches full alpha 10 units behind the reveal point. With L = 60 and t
                    // = 0.125, grow is 30: d = 15 gives 1, d = 25 gives 0.5, and d of 30 or more
                    // gives 0.
                    float a = Mathf.Clamp01((grow - d) / 10f) * dipA;
                    var c = new Color(1, 1, 1, a); scols.Add(c); scols.Add(c); scols.Add(c); // sheet tint
                    // The curtain also fades linearly from the start, from 1 at t = 0 to 0 at t =
                    // SplitHold + SplitFade.
                    var ct = new Color(1, 1, 1, a * Mathf.Clamp01(1f - t / (SplitHold + SplitFade))); ccols.Add(ct); ccols.Add(ct); // curtain tint
                }
                splitMesh.SetColors(scols);
                curtainMesh.SetColors(ccols);
                split.sharedMaterial.SetColor("_TintColor", new Color(.62f, .62f, .62f, 1f));
                curtain.sharedMaterial.SetColor("_TintColor", new Color(.35f, .65f, 1f, .7f));
                // Both are turned off once dipA hits zero, which is at t = 2.0 s with the
                // defaults.
                if (dipA <= 0) split.enabled = curtain.enabled = false;
            }
            // the glowing cut holds, then fades out together
            float a2 = Mathf.Clamp01(1f - (t - Hold) / FadeOut);
            // brightness eases down over the hold
            float wB = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(t / Hold));
            // The glow, core and trench are driven only while the core is on, and switch off with
            // it. a2 stays 1 until Hold (1.6 s) and reaches 0 at 2.1 s, while wB eases from 1 to
            // 0.6 over the first 1.6 s.
            if (core.enabled)
            {
                cols.Clear();
                for (int i = 0; i < pts.Count; i++)
                {
                    // points behind the impact come on at once; past it they light up as the wave front reaches them
                    float d = 2f + i * 3f;
                    // Points at or behind the impact fade in within 1/6 s. Ahead of it, with
                    // impactD = 20 and f = 30, the point at d = 26 gets 0.67 and the one at d = 32
                    // gets 0.
                    float region = d <= impactD ? Mathf.Clamp01(t * 6f) : Mathf.Clamp01((f - d) / 6f);
                    // A taper hides the start of the cut: d = 2 and 5 give 0, d = 11 gives 0.5,
                    // and d of 18 or more gives 1.
                    float alpha = region * a2 * Mathf.Clamp01((d - 4f) / 14f);
                    cols.Add(new Color(1, 1, 1, alpha));
                    cols.Add(new Color(1, 1, 1, alpha));
                }
                // One colour list serves all three meshes because Strip built each from pts with
                // two vertices per point.
                coreMesh.SetColors(cols); glowMesh.SetColors(cols); trenchMesh.SetColors(cols);
                core.sharedMaterial.SetColor("_TintColor", new Color(.8f, .95f, 1f, wB));
                glow.sharedMaterial.SetColor("_TintColor", new Color(.3f, .6f, 1f, GlowAlpha * wB));
                trench.sharedMaterial.SetColor("_TintColor", new Color(.06f, .05f, .07f, .8f));
                if (a2 <= 0f) core.enabled = glow.enabled = trench.enabled = false;
            }

            if (wave.enabled)
            {
                // sit the wave on the ground at the front
                var gp = Down(ground + fwd * f);
                // Each frame the whole wave assembly is placed on the ground under the current
                // front.
                waveRoot.position = gp;
                // widen from 0.55 to full over the first 0.25s
                waveRoot.localScale = new Vector3(Mathf.Lerp(.55f, 1f, Mathf.Sqrt(Mathf.Clamp01(t / .25f))), 1, 1);
                // The front reaches L at (L - impactD) / speed, which is 0.5 s in the example
                // above. The wave then fades over 0.35 s and is gone by 0.85 s.
                float k = f >= L ? Mathf.Clamp01(1f - (t - (L - impactD) / speed) / .35f) : 1f; // full until the end of the cut, then fade
                wave.sharedMaterial.SetColor("_TintColor", new Color(.62f, .86f, 1f, k * .6f));
                foam.sharedMaterial.SetColor("_TintColor", new Color(.85f, .96f, 1f, k * .5f));
                veil.sharedMaterial.SetColor("_TintColor", new Color(.55f, .5f, .45f, .5f * k)); // dust cloud
                sheet.sharedMaterial.SetColor("_TintColor", new Color(.42f, .52f, .62f, .85f * k));
                if (k <= 0) wave.enabled = foam.enabled = veil.enabled = sheet.enabled = false;
            }

            // Runs only when the front has moved since the last Tick; once f is capped at L, no
            // more dust, slices or debris are made.
            if (f > lastFront && dust && !OnlySplit)
            {
                // dust scattered to both sides of the line as the wave passes
                var ep = new ParticleSystem.EmitParams();
                var right = Vector3.Cross(Vector3.up, fwd);
                // Each call restarts its 5-unit steps at the previous front, so a frame that moves
                // the front less than 5 units still emits one row. The first pass starts 20 units
                // behind the impact, or at 0 if that would be negative.
                for (float d = Mathf.Max(lastFront, impactD - 20f); d < f; d += 5f)
                    for (int k2 = 0; k2 < 4; k2++)
                    {
                        // Offsets of 18% to 50% of W to either side keep the puffs off the centre
                        // line.
                        float side = (UnityEngine.Random.value < .5f ? -1f : 1f) * UnityEngine.Random.Range(.18f, .5f) * W;
                        var p = Down(ground + fwd * d + right * side);
                        ep.position = p + Vector3.up * 2f;
                        // Forward speed of 8 and upward speed of 8 to 18.
                        ep.velocity = fwd * 8f + Vector3.up * UnityEngine.Random.Range(8f, 18f);
                        ep.startSize = UnityEngine.Random.Range(8f, 15f); ep.startLifetime = UnityEngine.Random.Range(1.3f, 2f);
                        dust.Emit(ep, 1);
                    }
                // wave slices over the same stretch
                for (float d = Mathf.Max(lastFront, impactD - 20f); d < f; d += 5f)
                    ChakraFx.WaveSlice(Down(ground + fwd * d), fwd, right, W, PerfectSusanoo.WaveHeight);
                // A debris burst each time the front has travelled more than 18 units since the
                // last one.
                if (f - lastDebris > 18f)
                {
                    lastDebris = f;
                    Fx.Debris(Down(ground + fwd * f), 8f, 5, 22f, 4.5f, 1.2f, null);
                }
                lastFront = f;
            }
            // after.Tick comes first so the aftermath advances on every call. Live dust particles
            // keep the effect reported as active until the last puff dies.
            return after.Tick(t, f, speed) || slash.enabled || core.enabled || wave.enabled || pillar.enabled || split.enabled || dust.particleCount > 0;
        }

        /// <summary>
        /// Ground points of the cut, filled by Impact and read by Strip and Tick; their count fixes
        /// the vertex count of the trench, glow and core meshes.
        /// </summary>
        readonly List<Vector3> pts = new List<Vector3>();
        /// <summary>
        /// Sideways offset of each cut point, in the same order as pts.
        /// </summary>
        readonly List<float> jag = new List<float>();
        /// <summary>
        /// Scratch colour list reused by every Tick.
        /// </summary>
        readonly List<Color> cols = new List<Color>();
        readonly CleaverAftermath after = new CleaverAftermath();
        readonly List<Color> scols = new List<Color>(), ccols = new List<Color>(); // split + curtain tint scratch

        public static float EruptR = 8f;      // chakra burst radius at the impact
        public static float SplitW = 7f;      // split width across the cut
        public static float CurtainH = 6f;    // curtain height
        /// <summary>
        /// The reveal reaches the end of the cut at t = Reveal seconds.
        /// </summary>
        public static float Reveal = .25f;    // time scale of the split's reveal along the cut
        /// <summary>
        /// Seconds the split stays fully lit before its SplitFade-second fade.
        /// </summary>
        public static float SplitHold = .5f;
        public static float SplitFade = 1.5f;
        /// <summary>
        /// Fixed width, not scaled by the cleaver width.
        /// </summary>
        public static float SheetW = 56f;
        public static float SheetH = 15f;     // shock sheet height
        /// <summary>
        /// Used at 0.7 × its value for the flash above the impact.
        /// </summary>
        public static float FlashScale = 72f;
        /// <summary>
        /// Seconds for the sky slash to fade to zero.
        /// </summary>
        public static float SlashFade = .22f;
        /// <summary>
        /// Seconds the glowing cut holds before fading over FadeOut seconds.
        /// </summary>
        public static float Hold = 1.6f;
        public static float FadeOut = .5f;
        public static float CoreW = 5f;       // bright core width
        public static float GlowW = 13f;      // soft glow width
        public static float TrenchW = 15f;    // dark trench width
        /// <summary>
        /// Multiplies the glow's tint alpha together with the brightness ease.
        /// </summary>
        public static float GlowAlpha = .32f;
        public static float Jag = 1.6f;       // sideways meander of the cut
        public static float FoamHeight = 9f;
        public static float VeilHeight = 38f; // dust veil behind the wall
    }
}
