/*
 * Builds and animates the ground wound left by a long forward strike, from pooled objects that are
 * never destroyed. Impact samples the ground with downward raycasts in rows along the cut. It
 * bakes a five-column ravine strip and two lip strips, seats pooled slabs in a ring and throws
 * pooled physics rocks. Tick is called each frame with the elapsed time, the advancing front and a
 * recede speed. It rewrites only the vertex alphas and lip heights, places more slabs as the front
 * and back pass, raises and sinks slabs, shrinks rocks and emits dust. Warm builds the shared
 * static meshes and materials once; Build must run before Impact, and Reset returns every pooled
 * object. The per-row lists written by Impact (rd, rok, bBase, bN, bH) run in parallel, and Tick,
 * BuildLip and Lip read them by row index.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MadaraMod {
// The ground aftermath of the Cleaver: a ravine strip along the cut, thrown-up earth lips
// on both sides, slabs seated along the lips and around the impact, thrown rubble and dust.
// Everything comes from fixed pools and sinks away once its time is up.
public sealed class CleaverAftermath {
    // --- the ground ravine ------------------------------------------------
    // The cut is a vertex-alpha strip textured by RavineTex, laid over the ground along the
    // run; the lips are deformed strips that rise as the front passes and settle back as
    // the whole cut fades.
    private static Mesh[] rockMeshes;
    /// <summary>
    /// Static, so every instance shares these; Warm creates each one only while it is still
    /// missing.
    /// </summary>
    private static Material rockMat, rockMat2, ravineMat;
    private static Texture2D ravineTex;
    /// <summary>
    /// Set during Impact from the first row's centre sample, or a later row if earlier ones yielded
    /// none. When null, the lips, slabs and rubble use rockMat instead.
    /// </summary>
    private Material impactMat; // placed slabs/throws take THIS biome's own surface material
    private MeshRenderer bermL, bermR;
    private Mesh bermMeshL, bermMeshR;
    private MeshRenderer ravine, branch;
    private Mesh ravineMesh, branchMesh;
    private ParticleSystem dust;
    /// <summary>
    /// Remaining crater cracks to lay; Tick counts it down by at most two per call. craterA0 is the
    /// random base angle in degrees.
    /// </summary>
    private int craterQ;
    private float craterA0;
    /// <summary>
    /// side is Cross(up, fwd), so lateral offsets are metres only when fwd is a horizontal unit
    /// vector.
    /// </summary>
    private Vector3 ground, fwd, side, impactAt;
    /// <summary>
    /// impactD is the run distance of the impact point, measured from ground along fwd; L is the
    /// run length that rows are sampled up to.
    /// </summary>
    private float impactD, L;
    /// <summary>
    /// Run distances of the last slab placement ahead of and behind the impact; both start at
    /// impactD, so placement begins one SlabEvery away on each side.
    /// </summary>
    private float lastFwd, lastBack, lastBranch;
    /// <summary>
    /// Fractional particle count carried between frames, so the dust rate does not depend on frame
    /// rate.
    /// </summary>
    private float dustAcc;
    private int branchesBuilt;
    /// <summary>
    /// True from Impact until a Tick finds nothing still visible or active.
    /// </summary>
    private bool live;
    /// <summary>
    /// Random Perlin row in [0,50) for this cut, reused by Impact, Lips and BuildBranch so that all
    /// of them follow the same wandering centreline.
    /// </summary>
    private float seed;
    /// <summary>
    /// Running counters, incremented on each seat, ground rejection and throw; no code in this
    /// class resets them.
    /// </summary>
    public static int Placed, Skipped, Thrown;
    public static float RavineW = 12f;     // full width of the clean-cut zone
    public static float RavineStep = 2f;   // mesh resolution along the cut
    // The cut holds, then fades out.
    public static float RavineHold = 8f, RavineFade = 1.6f;
    /// <summary>
    /// Multiplies every ravine vertex alpha in Tick.
    /// </summary>
    public static float RavineAlpha = 1f;
    public static float SlabEvery = 4.2f;  // spacing of slab placements along the cut
    /// <summary>
    /// Per-side probability that Lips tries a slab at each step.
    /// </summary>
    public static float SlabChance = 0.85f;
    // Pooled slabs and rubble live for a few seconds, then sink back into the ground.
    public static float RockLife = 8.2f, SinkTime = 1.2f;
    /// <summary>
    /// Dust is emitted only while t &lt; DustLinger, at a rate that falls linearly from DustRate
    /// per second; at t=2 that is 34*(1-0.5)=17 per second.
    /// </summary>
    public static float DustLinger = 4f, DustRate = 34f;
    /// <summary>
    /// Compared against the hit normal's y; 0.8 admits slopes up to about 37 degrees.
    /// </summary>
    public static float MaxSlope = 0.8f; // a sheared slab only takes ground you could stand on
    public static float MinSlabD = 12f; // nothing starts mid-field: the stack must stand over the cut itself
    public static float BermH = 1.5f;   // the thrown-up lip, tapered to nothing along the zone
    /// <summary>
    /// GeyserRocks is how many rocks one Impact throws; CraterSlabs is the size of the slab ring;
    /// CraterCracks at 0 lays no crater cracks.
    /// </summary>
    public static int GeyserRocks = 26;
    public static int CraterSlabs = 10;
    public static int CraterCracks = 0; // short radial cracks off the buried point

    /// <summary>
    /// bBase holds six points per row, three for the left lip then three for the right, indexed
    /// (row*2+side)*3+k. bN holds one normal per row and side.
    /// </summary>
    private readonly List<Vector3> bBase = new List<Vector3>();
    private readonly List<Vector3> bN = new List<Vector3>();
    private readonly List<Vector3> bvL = new List<Vector3>();
    private readonly List<Vector3> bvR = new List<Vector3>();
    /// <summary>
    /// One lip height per row; 0 marks a row that was not clean, and BuildLip leaves no quads over
    /// it.
    /// </summary>
    private readonly List<float> bH = new List<float>();
    private readonly List<Slab> slabs = new List<Slab>();
    private readonly List<Chunk> chunks = new List<Chunk>();
    /// <summary>
    /// rd is each row's run distance and rok its clean flag; rc holds five vertex colours per row.
    /// </summary>
    private readonly List<float> rd = new List<float>();
    private readonly List<bool> rok = new List<bool>();
    private readonly List<Color> rc = new List<Color>();
    /// <summary>
    /// Branch geometry, appended to by BranchAt. bd holds each vertex's run distance for alpha
    /// timing, and bc is rebuilt every Tick.
    /// </summary>
    private readonly List<Color> bc = new List<Color>();
    private readonly List<Vector3> bv = new List<Vector3>();
    private readonly List<Vector2> buv = new List<Vector2>();
    private readonly List<int> bt = new List<int>();
    private readonly List<float> bd = new List<float>();

    /// <summary>
    /// A pooled seated slab. born can lie in the future (a placement delay), die is when sinking
    /// starts, and on marks it as taken from the pool.
    /// </summary>
    sealed class Slab {
        public Transform t;
        public MeshRenderer r;
        public Vector3 seat, up;
        public float size, born, die;
        public bool on;
    }
    /// <summary>
    /// A pooled physics rock; s0 is its thrown scale, shrunk toward zero after die.
    /// </summary>
    sealed class Chunk {
        public Transform t;
        public MeshRenderer r;
        public Rigidbody rb;
        public float born, die;
        public Vector3 s0;
        public bool on;
    }

    /// <summary>
    /// Returns a material only when the hit collider's renderer, or one on a parent, uses a shader
    /// whose name contains "Triplanar". The copy is made once per source material with _Cull set to
    /// 0 (culling off, so both faces draw). A cached copy that was destroyed is rebuilt. Every
    /// other case returns null, and callers then fall back to rockMat.
    /// </summary>
    static Material TerrainMat(RaycastHit h) {
        if (!h.collider) return null;
        var r = h.collider.GetComponent<Renderer>();
        if (!r) r = h.collider.GetComponentInParent<Renderer>();
        var m = r ? r.sharedMaterial : null;
        if (!m || !m.shader || m.shader.name.IndexOf("Triplanar", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        if (!terrCache.TryGetValue(m, out var b) || !b) {
            b = new Material(m) { name = m.name + "_MadaraRubble" };
            if (b.HasProperty("_Cull")) b.SetInt("_Cull", 0);
            terrCache[m] = b;
        }
        return b;
    }
    // cached per source material — the arenas each reuse one terrain material
    static readonly Dictionary<Material, Material> terrCache = new Dictionary<Material, Material>();
    static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
    // Low-poly jagged lump: subdivided, irregularised icosahedron with a flattened lower face
    // so it seats on a surface.
    static Mesh RockMesh(int seed) {
        // Seeded, so a given seed always yields the same lump.
        var rng = new System.Random(seed);
        // Golden ratio; the twelve points below are the corners of an icosahedron, normalised onto
        // the unit sphere.
        float ph = (1f + Mathf.Sqrt(5f)) * 0.5f;
        var v = new List<Vector3> {
            V(-1,ph,0), V(1,ph,0), V(-1,-ph,0), V(1,-ph,0), V(0,-1,ph), V(0,1,ph),
            V(0,-1,-ph), V(0,1,-ph), V(ph,0,-1), V(ph,0,1), V(-ph,0,-1), V(-ph,0,1) };
        for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
        var ico = new int[] {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
        // Caches midpoints by unordered vertex pair, so both faces sharing an edge reuse one
        // midpoint. M(5,2) and M(2,5) both key to (2<<32)|5.
        var mid = new Dictionary<long, int>();
        float R() { return (float)rng.NextDouble(); }
        int M(int a, int b) {
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a; int mi;
            if (mid.TryGetValue(key, out mi)) return mi;
            v.Add(((v[a] + v[b]) * 0.5f).normalized); return mid[key] = v.Count - 1;
        }
        var tris = new List<int>();
        // Splits each of the 20 faces into four, giving 80 triangles over 12 corners plus 30 edge
        // midpoints.
        for (int i = 0; i < ico.Length; i += 3) {
            int a = ico[i], b = ico[i + 1], c = ico[i + 2];
            int ab = M(a, b), bc = M(b, c), ca = M(c, a);
            tris.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
        }
        // Jitters each radius into [0.78,1.08), which makes the lump irregular.
        for (int i = 0; i < v.Count; i++) v[i] *= 0.78f + 0.3f * R();
        for (int i = 0; i < v.Count; i++)
            if (v[i].y < -0.42f) v[i] = new Vector3(v[i].x, -0.42f, v[i].z); // flat lower face so it seats well
        // flat shading: duplicate per face with its own normal + a planar UV so the triplanar-sampled
        // biome material renders it as crisp faceted stone (shared verts + smooth normals read as a
        // grey amorphous blob from a distance)
        var fv = new List<Vector3>(); var fu = new List<Vector2>(); var ft = new List<int>();
        // Gives every triangle its own three vertices, so RecalculateNormals yields one normal per
        // face.
        for (int i = 0; i < tris.Count; i += 3) {
            var a = v[tris[i]]; var b = v[tris[i + 1]]; var c = v[tris[i + 2]];
            var n = Vector3.Cross(b - a, c - a);
            Vector2 Uv(Vector3 p) { // planar projection along the face's dominant normal axis
                var an = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                if (an.y >= an.x && an.y >= an.z) return new Vector2(p.x, p.z) * 0.45f;
                if (an.x >= an.z) return new Vector2(p.z, p.y) * 0.45f;
                return new Vector2(p.x, p.y) * 0.45f;
            }
            // Skips faces of near-zero area, whose normal has no direction.
            if (n.sqrMagnitude < 1e-8f) continue; n.Normalize();
            // The lump stays roughly around the origin, so a normal that points away from the
            // centroid direction means the face is wound inward; swapping b and c turns it
            // outward.
            if (Vector3.Dot(n, (a + b + c) / 3f) < 0) { var s = b; b = c; c = s; n = -n; } // wind outward
            int o = fv.Count;
            fv.Add(a); fv.Add(b); fv.Add(c);
            // The per-seed u offset shifts the texture, so the six rock meshes don't show the same
            // pattern.
            fu.Add(Uv(a) + new Vector2(seed * 0.13f, 0)); fu.Add(Uv(b) + new Vector2(seed * 0.13f, 0)); fu.Add(Uv(c) + new Vector2(seed * 0.13f, 0));
            ft.Add(o); ft.Add(o + 1); ft.Add(o + 2);
        }
        var m = new Mesh { name = "MadaraRubble" + seed };
        m.SetVertices(fv); m.SetUVs(0, fu); m.SetTriangles(ft, 0);
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }
    // The cut's texture: across u, a dark core along a wandering kerf, a warmer bleed beside it,
    // then a dim dirt band fading out; along v it repeats down the run.
    static Texture2D RavineTex() {
        // Built once and then returned from the static cache.
        if (ravineTex) return ravineTex;
        // 128 texels across the cut (u, clamped) by 512 down the run (v, repeating).
        var t = new Texture2D(128, 512, TextureFormat.RGBA32, true); // mipped: the cut recedes to a thin crease far down the run — unmipped it shimmers/moires
        t.wrapModeU = TextureWrapMode.Clamp;
        t.wrapModeV = TextureWrapMode.Repeat;
        t.name = "MadaraRavine";
        t.anisoLevel = 9;
        t.filterMode = FilterMode.Trilinear;
        ravineTex = t;
        float[] kerfs, farK, rufK; // bands along the run: 8 core kerf cells + 32 far cells + 128 fine noise cells
        var rng = new System.Random(77);
        kerfs = new float[9]; farK = new float[33]; rufK = new float[129];
        for (int i = 0; i < 9; i++) kerfs[i] = (float)rng.NextDouble();
        for (int i = 0; i < 33; i++) farK[i] = (float)rng.NextDouble();
        for (int i = 0; i < 129; i++) rufK[i] = (float)rng.NextDouble();
        // Copying the first cell into the last lets N1 wrap with no seam when v repeats.
        kerfs[8] = kerfs[0]; farK[32] = farK[0]; rufK[128] = rufK[0];
        float N1(float[] ka, float u) { // wrapped smoothed noise (loops seamlessly down the run)
            // With n cells, f=u*n and i is clamped to n-1. For kerfs (n=8) at u=0.3, f=2.4 and
            // i=2, so the result blends kerfs[2] toward kerfs[3] by SmoothStep(0.4).
            int n = ka.Length - 1; float f = u * n; int i = Mathf.Min(n - 1, (int)f);
            return Mathf.Lerp(ka[i], ka[i + 1], Mathf.SmoothStep(0f, 1f, f - i));
        }
        // The last y column copies the first, so N2 wraps in v; x is clamped, not wrapped.
        var sk = new float[17, 65]; // stratigraphy: 16 x-cells x 64 y-cells
        for (int i = 0; i < 17; i++) for (int j = 0; j < 65; j++) sk[i, j] = (float)rng.NextDouble();
        for (int i = 0; i < 17; i++) sk[i, 64] = sk[i, 0];
        float N2(float cx, float cy) { // bilinear (the y cells wrap -> seamless in v)
            float fx = cx * 16f, fy = cy * 64f;
            int ii = Mathf.Min(15, (int)fx), jj = Mathf.Min(63, (int)fy);
            float tx = Mathf.SmoothStep(0f, 1f, fx - ii), ty = Mathf.SmoothStep(0f, 1f, fy - jj);
            return Mathf.Lerp(Mathf.Lerp(sk[ii, jj], sk[ii + 1, jj], tx), Mathf.Lerp(sk[ii, jj + 1], sk[ii + 1, jj + 1], tx), ty);
        }
        var px = new Color[512 * 128];
        for (int yy = 0; yy < 512; yy++) {
            // v is the row's position down the run, in [0,1).
            float v = yy / 512f;
            // the cut WANDERS along the run — a dead-straight seam read as a wall on the ground
            float kerf = 0.5f + (N1(kerfs, v) - 0.5f) * 0.14f + (N1(farK, v) - 0.5f) * 0.05f;
            // the core's half-width also wanders
            float glow = 0.19f + (N1(farK, (v + 0.37f) % 1f) - 0.5f) * 0.1f + (N1(rufK, v) - 0.5f) * 0.045f;
            for (int xx = 0; xx < 128; xx++) {
                float u = xx / 127f;
                // side is the distance in u from this row's kerf centre. With glow=0.19 the core
                // reaches 0.114, the bleed 0.19 and the dirt band 0.34; beyond that a texel stays
                // fully transparent.
                float side = Mathf.Abs(u - kerf);
                // strata shading the bands
                float strat = N2(u, v);
                Color c = new Color(0, 0, 0, 0);
                if (side < glow * 0.6f) { // the dark core
                    float d = 0.1f + 0.04f * strat; c = new Color(d * 1.15f, d * 0.85f, d * 0.62f, 0.95f);
                } else if (side < glow) { // the BLEED: warmth fanning out from the open gouge
                    float f = (side - glow * 0.6f) / (glow * 0.4f);
                    float b = Mathf.Lerp(0.13f, 0.27f, f) * (0.75f + 0.5f * strat);
                    c = new Color(b * 1.05f, b * 0.9f, b * 0.76f, 0.97f);
                } else if (side < glow + 0.15f) { // the walk band: dim dirt, fading out
                    float f = (side - glow) / 0.15f;
                    // The band's alpha follows the strata noise and falls off quadratically to
                    // zero at the band's outer edge.
                    float g = Mathf.SmoothStep(0.3f, 0.62f, strat) * (1f - f * f);
                    float lift = 0.36f + 0.22f * strat; // dim dirt, not a metal band
                    c = new Color(lift, lift * 0.87f, lift * 0.72f, Mathf.Clamp01(g * 1.5f) * 0.95f);
                }
                px[yy * 128 + xx] = c;
            }
        }
        // Apply(true) rebuilds the mip chain from the new pixels.
        ravineTex.SetPixels(px); ravineTex.Apply(true);
        return ravineTex;
    }

    /// <summary>
    /// Six rock meshes with fixed seeds (101, 138, …), so every run gets the same shapes.
    /// </summary>
    public static void Warm() { // idempotent; meshes and materials are shared by every instance
        if (rockMeshes == null) {
            rockMeshes = new Mesh[6];
            for (int i = 0; i < rockMeshes.Length; i++) rockMeshes[i] = RockMesh(101 + i * 37);
        }
        // the slabs/throws fall back to the bundled rock texture, tinted
        if (!rockMat) { rockMat = new Material(Rigs.Mat("rock.png")) { name = "MadaraRubbleRock" }; rockMat.color = new Color(0.74f, 0.7f, 0.66f); }
        if (!rockMat2) { rockMat2 = new Material(Rigs.Mat("rock.png")) { name = "MadaraRubbleRock2" }; rockMat2.color = new Color(0.55f, 0.5f, 0.46f); }
        // the ground cut: the alpha-texture shader over RavineTex, driven by vertex color and alpha
        if (!ravineMat) {
            ravineMat = Fx.AlphaTex(RavineTex());
            // Just below the transparent queue (3000), so the cut draws before later transparent
            // effects.
            ravineMat.renderQueue = 2995;
            ravineMat.SetFloat("_VertexColorOn", 1f); ravineMat.EnableKeyword("VERTEXCOLOR");
            ravineMat.SetFloat("_VertexAlphaOn", 1f); ravineMat.EnableKeyword("VERTEXALPHA");
            ravineMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 1f));
        }
    }
    /// <summary>
    /// Call once per instance before Impact. Creates four hidden strips, 48 slabs with no collider
    /// and 44 rocks with colliders and rigidbodies; the final Reset leaves them all inactive.
    /// </summary>
    public void Build(Transform root, ParticleSystem dustPs) {
        Warm();
        dust = dustPs;
        ravine = Strip(root, "cleaver ravine", out ravineMesh);
        branch = Strip(root, "cleaver fracture branches", out branchMesh);
        bermL = Strip(root, "cleaver lip L", out bermMeshL);
        bermR = Strip(root, "cleaver lip R", out bermMeshR);
        foreach (var m in new[] { bermL, bermR }) { m.shadowCastingMode = ShadowCastingMode.On; m.receiveShadows = true; }
        var rub = new GameObject("cleaver rubble").transform;
        rub.SetParent(root, false);
        for (int i = 0; i < 48; i++) { // pre-parented, pre-materialed: Impact only toggles + seats
            var go = new GameObject("slab"); go.transform.SetParent(rub, false);
            go.AddComponent<MeshFilter>().sharedMesh = rockMeshes[i % rockMeshes.Length];
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = i % 3 == 0 ? rockMat2 : rockMat; r.shadowCastingMode = ShadowCastingMode.On;
            go.SetActive(false);
            slabs.Add(new Slab { t = go.transform, r = r });
        }
        for (int i = 0; i < 44; i++) {
            // Rubble goes on the debris layer, and Hit only queries the world layer, so later
            // raycasts do not strike thrown rocks.
            var go = new GameObject("rubble"); go.layer = LayerIndex.debris.intVal;
            go.transform.SetParent(rub, false);
            var m = rockMeshes[(i + 3) % rockMeshes.Length];
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = i % 2 == 0 ? rockMat2 : rockMat; r.shadowCastingMode = ShadowCastingMode.On;
            // The box is 85% of the mesh bounds, so a resting rock sits a little into the ground.
            var box = go.AddComponent<BoxCollider>(); box.size = m.bounds.size * 0.85f; box.center = m.bounds.center;
            var rb = go.AddComponent<Rigidbody>();
            rb.drag = 0.15f; rb.angularDrag = 0.6f; rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            go.SetActive(false);
            chunks.Add(new Chunk { t = go.transform, rb = rb, r = r });
        }
        Reset();
    }
    // a child mesh strip for the ravine deformations — the shared ravine material, shadowless,
    // dynamic, hidden until Impact
    static MeshRenderer Strip(Transform p, string n, out Mesh mesh) {
        var go = new GameObject(n); go.transform.SetParent(p, false);
        // Marked dynamic because Tick rewrites these vertices or colours every frame.
        mesh = new Mesh { name = n }; mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = ravineMat;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        mr.enabled = false;
        return mr;
    }
    /// <summary>
    /// Returns every slab and rock to the pool and hides all strips; Impact calls this first, so a
    /// new impact cancels the previous wound.
    /// </summary>
    public void Reset() {
        live = false;
        if (ravine) ravine.enabled = false;
        if (branch) branch.enabled = false;
        // bermR is only touched here when bermL exists, since Build creates the two together.
        if (bermL) bermL.enabled = bermR.enabled = false;
        foreach (var s in slabs) { s.on = false; if (s.t) s.t.gameObject.SetActive(false); }
        foreach (var c in chunks) { c.on = false; if (c.t) c.t.gameObject.SetActive(false); }
    }
    /// <summary>
    /// Casts from 30 m above p straight down for 80 m, so it finds world geometry from 30 m above
    /// to 50 m below p, ignoring triggers.
    /// </summary>
    static bool Hit(Vector3 p, out RaycastHit h) {
        return Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out h, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    // Kicks off the cleave wound: the ground ravine along the cut, the lips beside it, a ring of
    // slabs and a geyser of thrown rock and dust at the impact centre. No-op before Build.
    public void Impact(Vector3 at, Vector3 groundAt, Vector3 forward, float impactDist, float length) {
        // ravine exists only after Build.
        if (!ravine) return;
        Reset();
        live = true;
        impactAt = at; ground = groundAt; fwd = forward;
        side = Vector3.Cross(Vector3.up, fwd);
        impactD = impactDist; L = length;
        seed = UnityEngine.Random.value * 50f;
        lastFwd = impactD; lastBack = impactD; lastBranch = 6f;
        branchesBuilt = 0;
        dustAcc = 0f;
        // Branch buffers start empty for each cut; BranchAt appends to them later from Tick.
        bv.Clear(); buv.Clear(); bt.Clear(); bd.Clear(); bc.Clear(); branchMesh.Clear();
        var pv = new List<Vector3>(); var pu = new List<Vector2>(); var pt = new List<int>();
        rd.Clear(); rok.Clear(); rc.Clear();
        // per row: a 5-column cross-section across the cut, each sample snapped to the ground;
        // a row is clean only if every sample hit walkable ground and the height spread is small
        var hits = new RaycastHit[5];
        int rows = 0;
        bBase.Clear(); bN.Clear(); bH.Clear(); impactMat = null;
        // Rows run every RavineStep metres from 8 m out to L, with 0.1 m tolerance for float
        // steps; L=40 with step 2 gives 17 rows.
        float dpos = 8f; // nothing at the very mouth: the cut starts a few metres ahead
        while (dpos <= L + 0.1f) {
            // Lateral wander of the centreline; Lips and BuildBranch use the same formula, so
            // slabs and branches track the same curve.
            float off = (Mathf.PerlinNoise(dpos * 0.09f, seed) - 0.5f) * 2f * CleaverFx.Jag;
            var c = ground + fwd * dpos + side * off;
            bool clean = true;
            float lo = 1e9f, hi = -1e9f;
            for (int i = 0; i < 5; i++) {
                // A missed sample becomes the row centre with an up normal, so the row still has
                // five vertices and the index maths holds. The row is marked unclean, and that
                // sample's height is not counted in lo/hi.
                if (!Hit(c + side * ((i - 2) * RavineW * 0.25f), out hits[i])) { clean = false; hits[i].point = c; hits[i].normal = Vector3.up; continue; }
                if (hits[i].normal.y < 0.7f) clean = false;
                lo = Mathf.Min(lo, hits[i].point.y); hi = Mathf.Max(hi, hits[i].point.y);
            }
            // Samples at 10.0 and 13.0 m give a spread of 3 m, over the 2.5 m limit, so the whole
            // row is unclean.
            if (hi - lo > 2.5f) clean = false; // a steep step under any sample spoils the whole row
            for (int i = 0; i < 5; i++) {
                // Lifts the strip off the ground along the normal, inner columns 0.3 m and edge
                // columns 0.14 m, so it doesn't z-fight with the terrain.
                pv.Add(hits[i].point + hits[i].normal * (i == 0 || i == 4 ? 0.14f : 0.3f));
                // u runs 0..1 across the five columns; v = dpos/8, so the texture repeats every 8
                // m of run.
                pu.Add(new Vector2(i / 4f, dpos / 8f));
                rc.Add(new Color(1, 1, 1, 0)); // vertex alpha starts at 0; Tick lights it as the front passes
            }
            if (rows == 0 || !impactMat) impactMat = TerrainMat(hits[2]);
            // lip bases per side: outer point, a noisy midpoint toward the edge sample, and the
            // edge sample just below the ground, plus their averaged normal
            foreach (int s in new[] { 0, 1 }) {
                // oi is the inner column (1 or 3) and ci the edge column (0 or 4). The midpoint
                // sits 0.42±0.15 of the way toward the edge.
                int oi = s == 0 ? 1 : 3, ci = s == 0 ? 0 : 4;
                var o = hits[oi].point; var edge = hits[ci].point;
                float w = (Mathf.PerlinNoise(dpos * 0.31f, seed + s * 13f) - 0.5f) * 0.3f;
                bBase.Add(o + hits[oi].normal * 0.05f);
                bBase.Add(Vector3.Lerp(o, edge, 0.42f + w));
                bBase.Add(edge - hits[ci].normal * 0.15f);
                bN.Add(((hits[oi].normal + hits[ci].normal) * 0.5f).normalized);
            }
            // At dpos=impactD with noise 0.5, the height is 1.5*(0.55+0.45)*1.15 = 1.725 m; 70 m
            // further down the run the last factor drops to 0.6.
            bH.Add(clean ? BermH * (0.55f + 0.9f * Mathf.PerlinNoise(dpos * 0.23f, seed + 5f))
                * Mathf.Lerp(1.15f, 0.6f, Mathf.Clamp01((dpos - impactD) / 70f)) : 0f); // the lip rises high at the mouth, shallower down the run
            // Vertex index is row*5+column, and two triangles fill each column gap between
            // consecutive rows. Unclean rows get triangles too; Tick just gives them zero alpha.
            if (rows > 0) for (int k = 0; k < 4; k++) { int a0 = (rows - 1) * 5 + k, a1 = rows * 5 + k; pt.AddRange(new[] { a0, a1, a0 + 1, a0 + 1, a1, a1 + 1 }); }
            rd.Add(dpos); rok.Add(clean); rows++;
            dpos += RavineStep;
        }
        ravineMesh.Clear();
        // rc holds all-zero alpha here, so the strip is invisible until Tick lights it.
        ravineMesh.SetVertices(pv); ravineMesh.SetUVs(0, pu); ravineMesh.SetColors(rc);
        ravineMesh.SetTriangles(pt, 0);
        ravineMesh.RecalculateBounds();
        ravine.enabled = true;
        BuildLip(bermMeshL, 0);
        BuildLip(bermMeshR, 1);
        bermL.sharedMaterial = bermR.sharedMaterial = impactMat ? impactMat : rockMat; // the berms take this biome's exposed ground surface
        bermL.enabled = bermR.enabled = true;
        for (int i = 0; i < CraterSlabs; i++) { // a jittered ring of slabs around the impact
            float ang = (i / (float)CraterSlabs + UnityEngine.Random.Range(-0.05f, 0.05f)) * Mathf.PI * 2f;
            var outw = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // A tiltMin of 8 gives a tilt of 20 to 36 degrees; each slab's rise is delayed 12 ms
            // more than the previous one.
            PlaceSlab(at + outw * UnityEngine.Random.Range(7f, 11f), outw, UnityEngine.Random.Range(3.5f, 5.8f), 8f, i * 0.012f);
        }
        // Only queues the cracks; Tick lays up to two per call.
        craterQ = CraterCracks; craterA0 = UnityEngine.Random.value * 360f;
        for (int i = 0; i < GeyserRocks; i++) { // thrown up, falling back over the field
            var r2 = UnityEngine.Random.insideUnitCircle;
            var dir = new Vector3(r2.x, 0, r2.y);
            // Launched 1.5 m up and 3 m out from the impact, mostly upward at 15 to 30 m/s.
            Throw(at + Vector3.up * 1.5f + dir * 3f, dir * UnityEngine.Random.Range(4f, 14f) + Vector3.up * UnityEngine.Random.Range(15f, 30f), UnityEngine.Random.Range(0.7f, 2.2f));
        }
        if (dust) {
            for (int i = 0; i < 30; i++) { // a field burst plus a COLUMN of dust rising up out of the impact
                var r2 = UnityEngine.Random.insideUnitCircle;
                var tint = WindFx.DustTint(); tint.r *= 0.8f; tint.g *= 0.75f; tint.b *= 0.7f;
                tint.a = UnityEngine.Random.Range(0.55f, 0.8f);
                // The first 18 particles form the rising column; the remaining 12 spread outward
                // across the field.
                bool col = i < 18;
                dust.Emit(new ParticleSystem.EmitParams {
                    position = at + new Vector3(r2.x, 0, r2.y) * (col ? 3f : 6f) + Vector3.up * (col ? UnityEngine.Random.Range(1f, 6f) : 1f),
                    velocity = col ? Vector3.up * UnityEngine.Random.Range(10f, 24f) + new Vector3(r2.x, 0, r2.y) * 3f
                        : new Vector3(r2.x, 0, r2.y).normalized * UnityEngine.Random.Range(10f, 18f) + Vector3.up * 2f,
                    startSize = UnityEngine.Random.Range(7f, 14f), startLifetime = UnityEngine.Random.Range(2.0f, 3.2f),
                    rotation = UnityEngine.Random.Range(0f, 6.28f), startColor = tint }, 1);
            }
        }
    }
    // A slab seated on whatever it lands against: the contact normal tilted outward as its up
    // vector, spun, started below the surface and raised into place over time. Skipped if the
    // ground there is missing, too steep or too far from the guess.
    bool PlaceSlab(Vector3 guess, Vector3 outward, float size, float tiltMin, float delay) {
        RaycastHit h;
        // Only ground rejections are counted in Skipped; an exhausted pool below returns false
        // without counting. A hit more than 7 m above or below the guess is rejected.
        if (!Hit(guess, out h) || h.normal.y < MaxSlope || Mathf.Abs(h.point.y - guess.y) > 7f) { Skipped++; return false; }
        Slab s = null;
        // Takes the first free slab by linear scan; when all 48 are taken, nothing is placed.
        foreach (var x in slabs) if (!x.on) { s = x; break; }
        if (s == null) return false;
        float tilt = UnityEngine.Random.Range(12f + tiltMin, 36f) * Mathf.Deg2Rad;
        // Tilts the surface normal toward outward by the chosen angle, so the slab leans away from
        // the cut.
        var up = (h.normal * Mathf.Cos(tilt) + outward * Mathf.Sin(tilt)).normalized;
        // A random yaw, projected onto the tilted plane so it stays perpendicular to up for
        // LookRotation.
        var fw = Vector3.ProjectOnPlane(Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward, up).normalized;
        s.t.rotation = Quaternion.LookRotation(fw, up);
        s.t.localScale = new Vector3(size * UnityEngine.Random.Range(0.8f, 1.15f), size * UnityEngine.Random.Range(0.75f, 1.05f), size * UnityEngine.Random.Range(0.75f, 1.05f));
        var stm = TerrainMat(h);
        s.r.sharedMaterial = stm ? stm : rockMat; // THIS biome's own surface material, so the cut reads as having bitten THIS ground
        s.up = up; s.size = size;
        // Sunk by a fifth of the size along the normal; a size-5 slab sits 1 m into the ground.
        s.seat = h.point - h.normal * size * 0.2f; // slightly sunk, so they settle into the surface rather than hover
        // Lifetime runs from born, not from now, so a delayed slab keeps its full RockLife after
        // rising.
        s.born = Time.time + delay; s.die = s.born + RockLife + UnityEngine.Random.Range(-0.4f, 0.8f); s.on = true;
        // Starts one full size below the seat along up; Tick raises it from there.
        s.t.position = s.seat - up * size;
        s.t.gameObject.SetActive(true);
        Placed++;
        if (dust) {
            var tint = WindFx.DustTint(); tint.a = 0.5f;
            dust.Emit(new ParticleSystem.EmitParams {
                position = h.point + h.normal * 0.8f,
                velocity = outward * UnityEngine.Random.Range(2f, 5f) + Vector3.up * UnityEngine.Random.Range(2f, 4f),
                startSize = size * UnityEngine.Random.Range(1.6f, 2.4f), startLifetime = UnityEngine.Random.Range(1.2f, 1.9f), startColor = tint }, 1);
        }
        return true;
    }
    // A loose physics rock from the pool, in the impact ground's material, thrown with the given velocity.
    void Throw(Vector3 p, Vector3 vel, float size) {
        Chunk c = null;
        foreach (var x in chunks) if (!x.on) { c = x; break; }
        // When every rock is already in use, the throw is dropped.
        if (c == null) return;
        c.on = true; c.born = Time.time;
        c.die = c.born + RockLife + UnityEngine.Random.Range(-0.6f, 0.6f);
        c.s0 = Vector3.one * size;
        c.t.position = p; c.t.rotation = UnityEngine.Random.rotation; c.t.localScale = c.s0;
        c.r.sharedMaterial = impactMat ? impactMat : rockMat;
        c.t.gameObject.SetActive(true);
        c.rb.isKinematic = false;
        // Mass grows with volume: size 1 gives 2.2 and size 2 gives 16.2.
        c.rb.mass = 2f * size * size * size + 0.2f;
        c.rb.velocity = vel; c.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
        c.rb.WakeUp();
        Thrown++;
    }
    /// <summary>
    /// t is the seconds since Impact, front the run distance reached ahead of the impact, speed the
    /// rate at which back recedes behind it. Returns true while anything is visible or active; once
    /// it returns false, live is cleared and later calls return false until the next Impact.
    /// </summary>
    public bool Tick(float t, float front, float speed) {
        if (!live) return false;
        bool any = false;
        // Rows behind the impact light as back sweeps past them toward the mouth.
        float back = impactD - t * speed;
        // With hold 8 and fade 1.6: t=8.8 gives 0.5, and t≥9.6 gives 0.
        float fade = Mathf.Clamp01(1f - (t - RavineHold) / RavineFade);
        if (ravine.enabled) {
            // per-row alpha: lit between the back and the front (6m ramps), only on clean rows,
            // ramping in over the first metres of the cut and fading with the whole effect;
            // the outer edge columns are a little dimmer
            rc.Clear();
            for (int r = 0; r < rd.Count; r++) {
                float d = rd[r];
                // Rows behind the impact follow back and rows ahead follow front, each with a 6 m
                // ramp; with front=20, a row at 17 m has range 0.5.
                float range = d <= impactD ? Mathf.Clamp01((d - back) / 6f) : Mathf.Clamp01((front - d) / 6f);
                // The extra ramp keeps the first row at 8 m fully transparent and reaches full
                // alpha at 18 m.
                float a = rok[r] ? range * fade * RavineAlpha * Mathf.Clamp01((d - 8f) / 10f) : 0f;
                for (int i = 0; i < 5; i++) rc.Add(new Color(1, 1, 1, i == 0 || i == 4 ? a * 0.85f : a));
            }
            ravineMesh.SetColors(rc);
            // Once faded out, the ravine is disabled and this block is skipped on later calls.
            if (fade <= 0f) ravine.enabled = false; else any = true;
        }
        Lip(bermMeshL, bvL, 0, front, back, fade);
        Lip(bermMeshR, bvR, 1, front, back, fade);
        if (fade <= 0f) bermL.enabled = bermR.enabled = false; else any = true;
        int made = 0;
        while (made < 2 && craterQ > 0) { // up to two crater cracks per tick
            craterQ--;
            // Cracks are spaced 360/CraterCracks degrees apart from craterA0, each jittered by up
            // to 15 degrees.
            float ang = (craterA0 + craterQ * 360f / CraterCracks + UnityEngine.Random.Range(-15f, 15f)) * Mathf.Deg2Rad;
            var outw = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // Passing impactD as d0 times the crack's alpha from the impact distance.
            BranchAt(impactAt + outw * 4f, outw, UnityEngine.Random.Range(9f, 16f), UnityEngine.Random.Range(2.6f, 3.8f), impactD);
            made++;
        }
        if (bv.Count > 0) {
            // per-vertex alpha: lit between the back and the front (6m ramps), the centerline brightest
            bc.Clear();
            for (int i = 0; i < bv.Count; i++) {
                float d = bd[i];
                float range = d <= impactD ? Mathf.Clamp01((d - back) / 6f) : Mathf.Clamp01((front - d) / 6f);
                // Only the centre column has u exactly 0.5 (0.5 + 0*k), so it gets 0.8 while the
                // sides get 0.55.
                bc.Add(new Color(1, 1, 1, range * fade * (buv[i].x == 0.5f ? 0.8f : 0.55f)));
            }
            // Vertices, UVs and triangles are re-uploaded only when BranchAt appended this tick.
            if (made > 0) { // positions only change when cracks were added this tick
                branchMesh.Clear();
                branchMesh.SetVertices(bv); branchMesh.SetUVs(0, buv); branchMesh.SetTriangles(bt, 0);
                branchMesh.RecalculateBounds();
            }
            branchMesh.SetColors(bc); // alpha-only per frame
            branch.enabled = fade > 0f;
            if (fade > 0f) any = true;
        }
        // slabs are placed along the lips as the front and the back pass each step
        while (lastFwd + SlabEvery < Mathf.Min(front, L - 2f)) { lastFwd += SlabEvery; Lips(lastFwd); }
        // Behind the impact, placement stops at whichever is farther out, back or MinSlabD.
        while (lastBack - SlabEvery > Mathf.Max(back, MinSlabD)) { lastBack -= SlabEvery; Lips(lastBack); }
        foreach (var s in slabs) {
            if (!s.on) continue; any = true;
            float age = Time.time - s.born;
            Vector3 p;
            // Still in its placement delay: held fully buried.
            if (age < 0f) p = s.seat - s.up * s.size;
            else if (Time.time < s.die) {
                // Rises with an ease-out over 0.16 s. bump is a sine pulse between 0.12 and 0.37 s
                // that pushes the slab up to 0.08*size past the seat before settling.
                float k = Mathf.Clamp01(age / 0.16f); float ease = 1f - (1f - k) * (1f - k);
                float bump = Mathf.Sin(Mathf.Clamp01((age - 0.12f) / 0.25f) * Mathf.PI) * 0.08f; // the settle: overshoots once, then seats
                p = s.seat - s.up * s.size * (1f - ease - bump);
            } else { // dissolving away: sinks straight back into the ground, then returns to the pool
                // Sinks with an ease-in to 1.1*size below the seat over SinkTime, then goes back
                // to the pool.
                float k = Mathf.Clamp01((Time.time - s.die) / SinkTime);
                p = s.seat - s.up * s.size * (1.1f * k * k);
                if (k >= 1f) { s.on = false; s.t.gameObject.SetActive(false); continue; }
            }
            s.t.position = p;
        }
        foreach (var c in chunks) {
            if (!c.on) continue; any = true;
            // Scale factor: 1 until die, then down to 0 over 0.9 s.
            float hid = Time.time < c.die ? 1f : 1f - Mathf.Clamp01((Time.time - c.die) / 0.9f);
            // On release the rigidbody is stopped and made kinematic, so the next Throw starts
            // from rest.
            if (hid <= 0f || c.t.position.y < ground.y - 80f) { // shrunk away, or fell out of the level
                c.on = false; c.rb.velocity = Vector3.zero; c.rb.isKinematic = true; c.t.gameObject.SetActive(false);
            } else {
                c.t.localScale = c.s0 * hid;
            }
        }
        if (dust && t < DustLinger) { // dust off the fresh parting, thinning out over DustLinger
            // At DustRate 34 and about 60 fps, roughly 0.57 is added per frame early on, so a
            // particle goes out about every other frame.
            dustAcc += Time.deltaTime * DustRate * (1f - t / DustLinger);
            while (dustAcc >= 1f) {
                dustAcc -= 1f;
                // Dust only falls between the back and the front, never closer than 10 m; if that
                // span is empty the loop stops and dustAcc keeps its remainder.
                float lo = Mathf.Max(10f, back), hi = Mathf.Min(L, front);
                if (hi <= lo) break;
                // Lateral offset up to 0.9*RavineW to either side; the particle drifts away from
                // the centreline on that side.
                float dpos = UnityEngine.Random.Range(lo, hi), off = UnityEngine.Random.Range(-1f, 1f) * RavineW * 0.9f;
                RaycastHit h;
                if (Hit(ground + fwd * dpos + side * off, out h)) {
                    var tint = WindFx.DustTint(); tint.a = UnityEngine.Random.Range(0.25f, 0.42f);
                    dust.Emit(new ParticleSystem.EmitParams {
                        position = h.point + Vector3.up * UnityEngine.Random.Range(0.8f, 2f),
                        velocity = side * Mathf.Sign(off) * UnityEngine.Random.Range(0.5f, 2f) + Vector3.up * UnityEngine.Random.Range(0.3f, 1.4f),
                        startSize = UnityEngine.Random.Range(6f, 11f), startLifetime = UnityEngine.Random.Range(2.4f, 3.6f),
                        rotation = UnityEngine.Random.Range(0f, 6.28f), startColor = tint }, 1);
                }
            }
            any = true;
        }
        // Clearing live here makes later Ticks return immediately.
        if (!any) live = false;
        return any;
    }
    // Bakes the lip strip for one side (s=0 left / 1 right) over the whole run, once at impact:
    // three vertices per row (outer ridge, the mid point Lip raises, inner foot), quads only
    // between rows that both have a lip. Per frame only the mid vertices move (Lip).
    void BuildLip(Mesh m, int s) {
        int rows = bH.Count;
        var pv = new List<Vector3>(); var pu = new List<Vector2>(); var pt = new List<int>();
        for (int i = 0; i < rows; i++) for (int k = 0; k < 3; k++) {
            // Takes side s's three base points of row i; u is 0, 0.5 and 1 across the lip, and v
            // advances 0.5 per row.
            pv.Add(bBase[(i * 2 + s) * 3 + k]); pu.Add(new Vector2(k * 0.5f, i * 0.5f));
        }
        for (int i = 1; i < rows; i++) {
            // Both rows must have a lip, so a single unclean row breaks the strip into separate
            // pieces.
            if (bH[i] <= 0f || bH[i - 1] <= 0f) continue; // no lip over rows that weren't clean
            for (int k = 0; k < 2; k++) {
                int a0 = (i - 1) * 3 + k, a1 = i * 3 + k;
                pt.AddRange(new[] { a0, a1, a0 + 1, a0 + 1, a1, a1 + 1 });
            }
        }
        m.Clear(); m.SetVertices(pv); m.SetUVs(0, pu); m.SetTriangles(pt, 0);
        m.RecalculateNormals(); m.RecalculateBounds();
        // if the strip as a whole faces down, flip its winding so it faces up
        var nrm = m.normals;
        float pn = 0f;
        for (int i = 0; i < nrm.Length; i++) pn += nrm[i].y;
        if (pn < 0f) {
            for (int i = 0; i < pt.Count; i += 3) { int tmp = pt[i + 1]; pt[i + 1] = pt[i + 2]; pt[i + 2] = tmp; }
            m.SetTriangles(pt, 0);
        }
        // Keeps a per-side copy, so that Lip can move only the mid vertices and upload it whole.
        if (s == 0) { bvL.Clear(); bvL.AddRange(pv); }
        else { bvR.Clear(); bvR.AddRange(pv); }
    }

    /// <summary>
    /// Each frame raises every row's mid vertex along the side's normal by bH*range*fade*ramp; the
    /// ramp reaches full at 16 m. With bH 1.5, full range and fade, a row at 12 m rises 0.75 m. The
    /// lip strip is rebuilt from the stored copy, so it needs BuildLip to have run for this cut.
    /// </summary>
    void Lip(Mesh m, List<Vector3> v, int s, float front, float back, float fade) {
        int rows = bH.Count;
        // A mismatch means BuildLip has not run for the current row set.
        if (rows == 0 || v.Count != rows * 3) return; // skirt not built for this cut (BuildLip)
        for (int i = 0; i < rows; i++) {
            float d = rd[i];
            float range = d <= impactD ? Mathf.Clamp01((d - back) / 6f) : Mathf.Clamp01((front - d) / 6f);
            float h = bH[i] * range * fade * Mathf.Clamp01((d - 8f) / 8f);
            v[i * 3 + 1] = bBase[(i * 2 + s) * 3 + 1] + bN[i * 2 + s] * h;
        }
        m.SetVertices(v);
        // Normals are recomputed because the mid vertices move each frame.
        m.RecalculateNormals(); m.RecalculateBounds();
    }
    // Slabs on both lips at run distance d (bigger near the mouth, smaller down the run), each
    // seated one sometimes throwing a small rock up and out.
    void Lips(float d) {
        float off = (Mathf.PerlinNoise(d * 0.09f, seed) - 0.5f) * 2f * CleaverFx.Jag;
        var c = ground + fwd * d + side * off;
        // Slabs within 14 m of the impact are 1.3 times larger; size then shrinks linearly to 0.7
        // times at 70 m past the impact.
        bool nearMouth = Mathf.Abs(d - impactD) < 14f;
        float sz = UnityEngine.Random.Range(2.2f, 4.2f) * (nearMouth ? 1.3f : 1f)
            * Mathf.Lerp(1f, 0.7f, Mathf.Clamp01((d - impactD) / 70f));
        foreach (float sgn in new[] { -1f, 1f }) {
            if (UnityEngine.Random.value > SlabChance) continue;
            var outw = side * sgn;
            // Aimed 0.55*RavineW plus 0.2 to 3.2 m out (6.6 to 9.8 m at width 12), jittered ±1.5 m
            // along the run. A tiltMin of 0 gives 12 to 36 degrees of lean, with no delay.
            if (!PlaceSlab(c + outw * (RavineW * 0.55f + UnityEngine.Random.Range(0.2f, 3.2f)) + fwd * UnityEngine.Random.Range(-1.5f, 1.5f), outw, sz * UnityEngine.Random.Range(0.8f, 1.15f), 0f, 0f)) continue;
            // A rock is thrown only after a slab actually seats, with 60% chance, from 0.4*RavineW
            // out and 1.2 m up.
            if (UnityEngine.Random.value < 0.6f) Throw(c + outw * (RavineW * 0.4f) + Vector3.up * 1.2f,
                outw * UnityEngine.Random.Range(3f, 8f) + fwd * UnityEngine.Random.Range(-2f, 4f)
                    + Vector3.up * UnityEngine.Random.Range(8f, 15f), UnityEngine.Random.Range(0.35f, 0.9f));
        }
    }
    /// <summary>
    /// Starts 0.35*RavineW toward the chosen side of the wandering centreline and passes d0, so the
    /// crack lights as the run reaches that distance.
    /// </summary>
    void BuildBranch(float d0) {
        // a crack forking off the cut at 25-55 degrees to one side, heading downfield
        float sgn = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        float a0 = UnityEngine.Random.Range(25f, 55f) * Mathf.Deg2Rad;
        var dir = (fwd * Mathf.Cos(a0) + side * sgn * Mathf.Sin(a0)).normalized;
        float off = (Mathf.PerlinNoise(d0 * 0.09f, seed) - 0.5f) * 2f * CleaverFx.Jag;
        BranchAt(ground + fwd * d0 + side * (off + sgn * RavineW * 0.35f), dir,
            UnityEngine.Random.Range(7f, 16f), UnityEngine.Random.Range(1.8f, 2.8f), d0);
    }
    // A fracture branch: an alpha-only strip laid along the ground, tapering toward its end.
    // Rows track until the ground is missing, too steep, or jumps > 1.5m between neighbours,
    // so the crack ENDS at a cliff instead of reading through it
    void BranchAt(Vector3 start, Vector3 dir, float len, float w, float d0) {
        var side = Vector3.Cross(Vector3.up, dir);
        // Angle between the branch and the cut direction. Its cosine converts distance along the
        // branch into downfield distance; at 60 degrees, 10 m along the branch counts as 5 m. A
        // branch aimed backward has its cosine clamped to 0, so all its rows share d0.
        float slope = Mathf.Acos(Mathf.Clamp(Vector3.Dot(dir, fwd), -1f, 1f));
        // n is where this branch's vertices begin in bv; laid counts the rows laid so far.
        int laid = 0, n = bv.Count;
        float prevY = float.NaN;
        // Rows every 1.5 m; k narrows the width from full at the start to a quarter at the end.
        for (float d = 0f; d <= len; d += 1.5f) {
            float k = Mathf.Lerp(1f, 0.25f, d / len);
            var c = start + dir * d;
            var row = new RaycastHit[3];
            bool clean = true;
            for (int i = 0; i < 3; i++) {
                // Three samples across the row at -w/2*k, 0 and +w/2*k; one miss or steep normal
                // ends the branch at this row.
                if (!Hit(c + side * ((i - 1) * w * 0.5f * k), out row[i]) || row[i].normal.y < 0.7f) { clean = false; break; }
            }
            // The centre sample's height must stay within 1.5 m of the previous row's.
            if (!clean || (!float.IsNaN(prevY) && Mathf.Abs(row[1].point.y - prevY) > 1.5f)) break;
            prevY = row[1].point.y;
            for (int i = 0; i < 3; i++) {
                bv.Add(row[i].point + row[i].normal * 0.13f);
                // u spans 0..1 at the start and narrows to 0.375..0.625 at the end, which tapers
                // the texture with the strip; v matches the ravine's 8 m repeat.
                buv.Add(new Vector2(0.5f + (i - 1) * 0.5f * k, (d0 + d) / 8f));
                bd.Add(d0 + d * Mathf.Max(0f, Mathf.Cos(slope))); // along-run age is the DOWNFIELD span, not slope length
            }
            // Triangles are added only from the second row on, so they always reference rows that
            // are already laid.
            if (laid > 0) for (int i = 0; i < 2; i++) {
                int al = n + (laid - 1) * 3 + i, ar = n + laid * 3 + i;
                bt.AddRange(new[] { al, ar, al + 1, al + 1, ar, ar + 1 });
            }
            laid++;
        }
        // With fewer than two rows no triangles were added, so trimming the appended vertices, UVs
        // and distances leaves bt consistent.
        if (laid < 2) { // fewer than two rows — drop it
            bv.RemoveRange(n, bv.Count - n); buv.RemoveRange(n, buv.Count - n); bd.RemoveRange(n, bd.Count - n);
            return;
        }
        branchesBuilt++;
    }
}
}
