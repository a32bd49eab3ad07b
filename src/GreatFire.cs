/*
 * Builds and drives a pooled flamethrower effect that fans out across the ground ahead of the
 * caster and deals repeated ignite damage inside it. Begin takes an idle instance from a static
 * pool, or builds one with Create, and calls Run, which captures the aim, reads tuning values and
 * samples the terrain into a height grid. Each frame, Update moves the flame front along FrontAt
 * and spawns particles across nine layers in a shape set by HalfWidth, Height and the grid, then
 * sets the light and scorch marks. It deactivates the instance when done, which returns it to the
 * pool. On the server only, FixedUpdate gathers targets every 0.25 seconds into a queue that
 * DealPending drains a few hits per physics step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace MadaraMod
{
    /// <summary>
    /// Madara's fire. A flamethrower has a profile: narrow at the mouth, wider and taller
    /// with range. This makes that shape, and layered particle systems give it moving parts:
    ///
    ///   front   — the leading lobe; billows forward at the speed the front advances
    ///   body    — soft noise sheets carrying the drifting plume
    ///   tongue  — streaming tendrils from a flipbook
    ///   core    — a hot centre
    ///
    /// The hitbox follows a grid of cells, every cell ray-cast to the ground, so the damage
    /// volume follows the terrain under the flame.
    /// </summary>
    public sealed class GreatFire : MonoBehaviour
    {
        /// <summary>
        /// Cone width, reach, height, time for the front to reach full reach, and linger time; Run
        /// reads them from Tuning for every cast, so changed settings apply from the next cast.
        /// </summary>
        private float W, Reach, H, Advance, Linger;
        /// <summary>
        /// Seconds the front takes to cover StreamReach at constant speed before the eased growth
        /// in FrontAt begins.
        /// </summary>
        private const float StreamTime = 0.3f;
        /// <summary>The covered stretch in flat forward distance.</summary>
        private const float StreamReach = 14f;
        /// <summary>Fade-out time after the linger ends.</summary>
        private const float Tail = 2.6f;
        /// <summary>
        /// When set, the jet starts at the cast origin instead of at the character's mouth.
        /// </summary>
        public static bool LegacyStream;
        /// <summary>
        /// Persistent parent of every pooled instance, made by Holder.
        /// </summary>
        private static UnityEngine.Transform holder;
        /// <summary>
        /// Running count of casts and the most recently started instance, set by Begin.
        /// </summary>
        public static int Casts;
        public static GreatFire Last;

        /// <summary>
        /// One instance's particle layers; Create builds them once and every cast reuses them.
        /// </summary>
        private ParticleSystem front, body, tongue, core, smoke, ember, stream, ground, haze;
        private Light light;
        /// <summary>
        /// Fractional-emission accumulators used by Count, so that low rates still spawn particles
        /// across frames; Run zeroes them.
        /// </summary>
        private float acGround, acHaze;
        /// <summary>
        /// Fixed set of ground marks, switched on one by one as the front passes their distance.
        /// </summary>
        private GameObject[] scorch;
        private Material scorchMat;
        private CharacterBody owner;
        /// <summary>
        /// Cast origin, horizontal unit forward, and unit right; every flame-space point is O + Rt
        /// * x + F * z plus a height.
        /// </summary>
        private Vector3 O, F, Rt;
        /// <summary>
        /// Yaw-only rotation built from F; it orients the damage box and converts hit points into
        /// flame space.
        /// </summary>
        private Quaternion rot;
        private float t0;
        /// <summary>
        /// running is true from Run until Update ends the cast; server records whether this machine
        /// deals damage.
        /// </summary>
        private bool running, server;
        private float acFront, acBody, acTongue, acCore, acSmoke, acEmber, acStream;

        /// <summary>
        /// Terrain grid resolution: 11 samples across the width and 18 along the reach, matching
        /// the 10 and 17 divisors in BuildGrid and Ground.
        /// </summary>
        private const int GX = 11;
        private const int GZ = 18;
        /// <summary>
        /// Extent of the sampled area in metres, and the ground height under the origin that clamps
        /// grid samples.
        /// </summary>
        private float gridW, gridL, baseY;
        /// <summary>
        /// Fixed-time moment of the next damage tick, plus tick counters for logging and outside
        /// readers.
        /// </summary>
        private float nextTick;
        private int tickNo;
        public int TotalHits;
        public int TickCount;

        /// <summary>
        /// Set by WarmJit so that the reflection pass runs once per process.
        /// </summary>
        private static bool jitDone;
        /// <summary>
        /// Shared materials and generated textures, built once in Create or on first use and reused
        /// by every instance.
        /// </summary>
        private static Material cloudA, cloudAdd, coreAdd, emberMat, smokeMat;
        private static Texture2D billow, softFlame, tongueTex;
        private static Material tongueAdd, hazeMat;
        private static Texture2D hazeMask;

        /// <summary>
        /// Index in pending of the next hit to deal; entries before it have already been processed.
        /// </summary>
        private int pendingAt;
        /// <summary>
        /// Crit roll made once per damage tick and applied to every hit dealt until the next tick.
        /// </summary>
        private bool pendingCrit;

        /// <summary>
        /// Terrain heights in row-major order, row along the reach and column across; index is row
        /// * GX + col.
        /// </summary>
        private readonly float[] grid = new float[GX * GZ];
        /// <summary>
        /// Times each target has been queued this cast; compared with FireTicksPerTarget to cap
        /// repeat hits.
        /// </summary>
        private readonly Dictionary<HealthComponent, int> ticks = new Dictionary<HealthComponent, int>();
        /// <summary>
        /// Candidate targets from the latest box query, keyed by health so each target appears
        /// once.
        /// </summary>
        private readonly Dictionary<HealthComponent, HurtBox> found = new Dictionary<HealthComponent, HurtBox>();
        /// <summary>
        /// Hits waiting to be dealt, each with the hurt box and the world point used for the
        /// damage.
        /// </summary>
        private readonly List<KeyValuePair<HurtBox, Vector3>> pending = new List<KeyValuePair<HurtBox, Vector3>>();
        /// <summary>
        /// Static pool shared by every cast; Begin reuses an entry when it is neither running nor
        /// active.
        /// </summary>
        private static readonly List<GreatFire> pool = new List<GreatFire>();

        /// <summary>
        /// Tuning knobs. The Rate values are particles per second fed to Count; GroundLinger scales
        /// ground fire during the linger.
        /// </summary>
        public static float GroundRate = 420f;
        public static float GroundLinger = 0.55f;
        public static float HazeRate = 34f;
        public static float FrontRate = 190f;
        public static float BodyRate = 70f;
        public static float TongueRate = 230f;
        public static float CoreRate = 75f;
        public static float SmokeRate = 40f;
        public static float EmberRate = 160f;
        public static float StreamRate = 220f;
        /// <summary>
        /// Emission strength during the linger, compared with 1 while the front advances.
        /// </summary>
        public static float LingerMul = 0.3f;
        /// <summary>
        /// Exponent of FrontAt's ease-out; values above 1 make the front slow as it nears full
        /// reach.
        /// </summary>
        public static float Ease = 1.35f;
        public static float SizeMul = 1f;
        public static float AlphaMul = 1f;
        /// <summary>
        /// Legacy-only jet start distance ahead of the origin.
        /// </summary>
        public static float StreamStart = 1.2f;
        /// <summary>
        /// Nearest forward distance at which front, tongue, ground and haze particles may spawn,
        /// keeping them off the caster.
        /// </summary>
        public static float MinZ = 6f;
        /// <summary>
        /// Seconds from the start of the cast during which the mouth jet emits.
        /// </summary>
        public static float JetTime = 0.9f;
        /// <summary>
        /// Fraction of the estimated streak length by which jet particles are pushed ahead of the
        /// mouth.
        /// </summary>
        public static float TailK = 0.5f;
        public static float MouthGap = 0.2f;
        /// <summary>
        /// Should match the stream renderer's lengthScale and velocityScale so that the jet offset
        /// estimates the drawn streak.
        /// </summary>
        public static float StreamLen = 2.2f;
        public static float StreamVel = 0.06f;
        /// <summary>
        /// Most hits DealPending applies in one physics step, spreading a tick's damage over
        /// several steps.
        /// </summary>
        public static int HitsPerStep = 3;

        /// <summary>Read-only view: the time this cast started.</summary>
        public float StartTime => t0;
        public Vector3 Origin => O;
        public Vector3 Dir => F;
        public ParticleSystem StreamPs => stream;
        public bool Running => running;

        /// <summary>Builds instances ahead of time and touches the burn effect and its code,
        /// so the first cast grows its flame instead of stalling.</summary>
        public static void WarmPool()
        {
            // Creates the persistent holder first, because Create parents every instance under it.
            Holder();
            // Keeps at least two instances ready; calling this again adds none once two exist.
            while (pool.Count < 2)
                pool.Add(Create());
            // Spawns the game's burn effect once and destroys it after 0.1 seconds; any failure is
            // only logged, so warming never blocks pool setup.
            try
            {
                BurnEffectController.EffectParams burn = BurnEffectController.normalEffect;
                if (burn != null && burn.fireEffectPrefab)
                {
                    GameObject warm = UnityEngine.Object.Instantiate(burn.fireEffectPrefab, holder);
                    warm.SetActive(true);
                    UnityEngine.Object.Destroy(warm, 0.1f);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("MADARA_GFA burn warm skipped " + e.Message);
            }
            // Adds BurnRenderWarm to the holder only when it is missing, so repeated warm calls do
            // not stack copies.
            WarmJit();
            if (!holder.GetComponent<BurnRenderWarm>())
                holder.gameObject.AddComponent<BurnRenderWarm>();
            Plugin.Log.LogInfo("MADARA_GFA pool=" + pool.Count);
        }

        /// <summary>
        /// Forces the runtime to compile every concrete method and constructor of DotController,
        /// BurnEffectController and DotController's nested types ahead of use. It runs once; types
        /// or methods with open generic parameters are skipped because they cannot be prepared, and
        /// any per-method failure is swallowed so that one bad method does not stop the rest.
        /// </summary>
        private static void WarmJit()
        {
            if (jitDone) return;
            jitDone = true;
            Stopwatch watch = Stopwatch.StartNew();
            int prepared = 0;
            // DeclaredOnly with both static and instance, public and non-public flags lists every
            // member the type itself defines, without inherited ones.
            const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            var types = new List<Type> { typeof(DotController), typeof(BurnEffectController) };
            foreach (Type nested in typeof(DotController).GetNestedTypes(all))
                types.Add(nested);
            foreach (Type type in types)
            {
                if (type.ContainsGenericParameters) continue;
                foreach (MethodInfo method in type.GetMethods(all))
                {
                    if (method.IsAbstract || method.ContainsGenericParameters) continue;
                    try
                    {
                        RuntimeHelpers.PrepareMethod(method.MethodHandle);
                        prepared++;
                    }
                    catch
                    {
                    }
                }
                foreach (ConstructorInfo ctor in type.GetConstructors(all))
                {
                    try
                    {
                        RuntimeHelpers.PrepareMethod(ctor.MethodHandle);
                        prepared++;
                    }
                    catch
                    {
                    }
                }
            }
            Plugin.Log.LogInfo("MADARA_GFA jit warm methods=" + prepared + " ms=" + watch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns the pool parent, creating it again if it is missing or a scene change destroyed
        /// it; DontDestroyOnLoad keeps the pooled instances alive across scene loads.
        /// </summary>
        private static UnityEngine.Transform Holder()
        {
            if (!holder)
            {
                GameObject go = new("MadaraGreatFirePool");
                DontDestroyOnLoad(go);
                holder = go.transform;
            }
            return holder;
        }

        /// <summary>
        /// Starts a cast: picks the first pooled instance that still exists, is not running and is
        /// inactive, otherwise builds and adds one. Run then resets all per-cast state on that
        /// instance.
        /// </summary>
        public static void Begin(CharacterBody owner, Vector3 mouth, Vector3 dir)
        {
            GreatFire fire = null;
            foreach (GreatFire candidate in pool)
            {
                // The Unity truth test skips pool entries whose objects were destroyed; such
                // entries stay in the list but are never chosen.
                if (candidate && !candidate.running && !candidate.gameObject.activeSelf)
                {
                    fire = candidate;
                    break;
                }
            }
            if (!fire)
            {
                fire = Create();
                pool.Add(fire);
                Plugin.Log.LogInfo("MADARA_GFA pool grew to " + pool.Count);
            }
            fire.Run(owner, mouth, dir);
            Casts++;
            Last = fire;
        }

        /// <summary>
        /// Builds a cached 128x128 smoke puff: four octaves of smoothed value noise on lattices of
        /// 4, 8, 16 and 32 cells, weighted 0.5, 0.25, 0.125 and 0.0625 and then normalised to 0..1,
        /// shaped by a round falloff. The fixed seed makes the texture the same on every run.
        /// </summary>
        private static Texture2D Billow()
        {
            if (billow) return billow;
            billow = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[128 * 128];
            var rng = new System.Random(11);
            int[] res = { 4, 8, 16, 32 };
            var oct = new float[4][,];
            for (int o = 0; o < 4; o++)
            {
                // Each octave holds res+1 lattice points per side, so cell ix+1 is always valid;
                // ix is capped at res-1 so that the last pixel stays in the final cell.
                oct[o] = new float[res[o] + 1, res[o] + 1];
                for (int x = 0; x <= res[o]; x++)
                    for (int y = 0; y <= res[o]; y++)
                        oct[o][x, y] = (float)rng.NextDouble();
            }
            for (int py = 0; py < 128; py++)
            {
                for (int px = 0; px < 128; px++)
                {
                    float sum = 0f, amp = 0.5f, norm = 0f;
                    for (int o = 0; o < 4; o++)
                    {
                        float sx = px / 127f * res[o];
                        float sy = py / 127f * res[o];
                        int ix = Mathf.Min(res[o] - 1, (int)sx);
                        int iy = Mathf.Min(res[o] - 1, (int)sy);
                        float fx = Mathf.SmoothStep(0f, 1f, sx - ix);
                        float fy = Mathf.SmoothStep(0f, 1f, sy - iy);
                        sum += amp * Mathf.Lerp(
                            Mathf.Lerp(oct[o][ix, iy], oct[o][ix + 1, iy], fx),
                            Mathf.Lerp(oct[o][ix, iy + 1], oct[o][ix + 1, iy + 1], fx), fy);
                        norm += amp;
                        amp *= 0.5f;
                    }
                    float noise = sum / norm;
                    // Distance from the texture centre scaled so that the edge midpoints are 1;
                    // for example pixel (127, 63.5) gives 63.5 / 63.5 = 1, so the falloff there is
                    // 0.
                    float dist = Vector2.Distance(new Vector2(px, py), new Vector2(63.5f, 63.5f)) / 63.5f;
                    float fall = Mathf.Clamp01(1f - dist);
                    fall = fall * fall * (3f - 2f * fall);
                    // Noise moves the opacity around the falloff: at noise 0.5 the centre alpha is
                    // 1.35 - 0.05, clamped to 1; at noise 0 it is 0.9 * fall - 0.05, which gives
                    // ragged edges.
                    float alpha = Mathf.Clamp01(fall * (1.35f + 0.9f * (noise - 0.5f)) - 0.05f);
                    float grey = 0.78f + 0.22f * noise;
                    pixels[py * 128 + px] = new Color(grey, grey, grey, alpha);
                }
            }
            billow.SetPixels(pixels);
            billow.Apply(true);
            return billow;
        }

        /// <summary>
        /// Builds a cached 128x128 flame puff from seeded four-octave noise (lattices 3, 6, 12 and
        /// 24). It bends the sampling coordinates by noise before measuring a squashed distance to
        /// a point just below the centre, which gives an irregular rounded blob.
        /// </summary>
        private static Texture2D SoftFlame()
        {
            if (softFlame) return softFlame;
            softFlame = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[128 * 128];
            var rng = new System.Random(23);
            int[] res = { 3, 6, 12, 24 };
            var oct = new float[4][,];

            // Local function that reads the octave table; it clamps its input to 0..1 so the
            // warped coordinates can never index past the lattice.
            float Noise(float x, float y)
            {
                float sum = 0f, amp = 0.5f, norm = 0f;
                for (int o = 0; o < 4; o++)
                {
                    float sx = Mathf.Clamp01(x) * res[o];
                    float sy = Mathf.Clamp01(y) * res[o];
                    int ix = Mathf.Min(res[o] - 1, (int)sx);
                    int iy = Mathf.Min(res[o] - 1, (int)sy);
                    float fx = Mathf.SmoothStep(0f, 1f, sx - ix);
                    float fy = Mathf.SmoothStep(0f, 1f, sy - iy);
                    sum += amp * Mathf.Lerp(
                        Mathf.Lerp(oct[o][ix, iy], oct[o][ix + 1, iy], fx),
                        Mathf.Lerp(oct[o][ix, iy + 1], oct[o][ix + 1, iy + 1], fx), fy);
                    norm += amp;
                    amp *= 0.5f;
                }
                return sum / norm;
            }

            // The lattice is filled after Noise is declared but before the pixel loop first calls
            // it.
            for (int o = 0; o < 4; o++)
            {
                oct[o] = new float[res[o] + 1, res[o] + 1];
                for (int x = 0; x <= res[o]; x++)
                    for (int y = 0; y <= res[o]; y++)
                        oct[o][x, y] = (float)rng.NextDouble();
            }
            for (int py = 0; py < 128; py++)
            {
                for (int px = 0; px < 128; px++)
                {
                    float u = px / 127f;
                    float v = py / 127f;
                    // Domain warp: each coordinate moves by at most ±0.125 according to noise
                    // sampled at shifted positions, so the outline wobbles.
                    float su = u + (Noise(u * 0.7f + 0.1f, v * 0.7f) - 0.5f) * 0.25f;
                    float sv = v + (Noise(v * 0.7f + 0.3f, u * 0.7f + 0.2f) - 0.5f) * 0.25f;
                    float dx = (su - 0.5f) * 2f;
                    // The vertical distance is scaled by 1.7 and centred at 0.45, so the blob is
                    // shorter than it is wide and sits slightly off centre.
                    float dy = (sv - 0.45f) * 1.7f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float n = Noise(su, sv);
                    // Core opacity falls off as (1 - dist) to the power 1.7 scaled by noise; the
                    // subtracted term removes more of the blob where dist exceeds 0.45 and noise
                    // is low, cutting holes near the rim.
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - dist), 1.7f) * Mathf.Clamp01(0.35f + 1.1f * n)
                                  - Mathf.Clamp01(dist - 0.45f) * (1f - n) * 0.9f;
                    float grey = 0.75f + 0.25f * n;
                    pixels[py * 128 + px] = new Color(grey, grey, grey, Mathf.Clamp01(alpha * 1.25f));
                }
            }
            softFlame.SetPixels(pixels);
            softFlame.Apply(true);
            return softFlame;
        }

        /// <summary>
        /// Builds a cached 256x512 atlas of 16 flame-tongue frames, each 64x128, laid out in the
        /// 4x4 grid that Flipbook expects. Each frame is a wavy, tapering strand whose phase goes
        /// around one full cycle across the 16 frames, so the animation loops.
        /// </summary>
        public static Texture2D TongueTex()
        {
            if (tongueTex) return tongueTex;
            tongueTex = new Texture2D(256, 512, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[256 * 512];
            for (int frame = 0; frame < 16; frame++)
            {
                float phase = frame / 16f * 6.2832f;
                float phase2 = 1.3f + Mathf.Sin(phase) * 1.1f;
                int col = frame % 4;
                // Frame 0 goes to the top band of texels and frame 15 to the bottom, following the
                // top-left-first order of the sheet animation.
                int row = 3 - frame / 4;
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float along = y / 127f;
                        float across = x / 63f * 2f - 1f;
                        // Centreline sway grows with along squared, so the base stays put while
                        // the tip waves.
                        float centre = 0.22f * along * along * Mathf.Sin(along * 7f + phase)
                                       + 0.08f * along * Mathf.Sin(along * 17f + phase2);
                        // Half width shrinks from about 0.64 at the base to 0.02 at the tip, with
                        // a small ripple moving against the phase.
                        float halfW = 0.62f * Mathf.Pow(1f - along, 0.75f) * (0.85f + 0.15f * Mathf.Sin(along * 11f - phase * 2f)) + 0.02f;
                        float off = Mathf.Abs(across - centre);
                        // Above 55% of the height a second band at about half the width away from
                        // the centre fades in, forking the tip.
                        float fork = along > 0.55f
                            ? Mathf.Clamp01(1f - Mathf.Abs(off - halfW * 0.55f) / (halfW * 0.5f + 0.01f)) * (along - 0.55f) * 1.6f
                            : 0f;
                        float shape = Mathf.Clamp01(1f - off / halfW);
                        shape = shape * shape * (3f - 2f * shape);
                        // Base opacity ramps up over the first sixth of the height and fades over
                        // the top 18% except where the fork is; the fork keeps at least 70% of its
                        // own strength.
                        float alpha = Mathf.Max(
                            shape * Mathf.Clamp01(along * 6f) * (1f - Mathf.Clamp01((along - 0.82f) / 0.18f) * (1f - fork)),
                            fork * 0.7f);
                        // Hot is 1 on a narrow centre strip that narrows toward the tip; it raises
                        // opacity there from 0.55 to 1 times the shape value.
                        float hot = Mathf.Clamp01(1f - off / (halfW * 0.45f)) * (1f - along * 0.8f);
                        pixels[(row * 128 + y) * 256 + col * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha * (0.55f + 0.45f * hot)));
                    }
                }
            }
            tongueTex.SetPixels(pixels);
            tongueTex.Apply(true);
            return tongueTex;
        }

        /// <summary>
        /// Makes a layer play the 4x4 atlas once over each particle's life, starting on a random
        /// frame in 0..15.99 so that neighbouring particles are out of step.
        /// </summary>
        private static void Flipbook(ParticleSystem ps)
        {
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = 4;
            sheet.numTilesY = 4;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            sheet.cycleCount = 1;
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);
        }

        /// <summary>
        /// Returns a cached copy of WindFx.Distort with a generated mask, or null when that
        /// material is unavailable; Create then uses a fallback. The mask is built once even if the
        /// material copy is rebuilt.
        /// </summary>
        private static Material HazeMat()
        {
            if (hazeMat) return hazeMat;
            Material distort = WindFx.Distort;
            if (!distort) return null;
            hazeMat = new Material(distort) { name = "MadaraFireHaze" };
            if (!hazeMask)
            {
                hazeMask = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "MadaraHazeMask" };
                var pixels = new Color[64 * 128];
                var rng = new System.Random(31);
                // The 9x17 lattice gives 8x16 cells over the 64x128 mask; indices are capped at 7
                // and 15 so that ix+1 and iy+1 stay inside.
                var lattice = new float[9, 17];
                for (int i = 0; i < 9; i++)
                    for (int j = 0; j < 17; j++)
                        lattice[i, j] = (float)rng.NextDouble();
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float across = x / 63f * 2f - 1f;
                        float along = y / 127f;
                        float lx = (across * 0.5f + 0.5f) * 8f;
                        float ly = along * 16f;
                        int ix = Mathf.Min(7, (int)lx);
                        int iy = Mathf.Min(15, (int)ly);
                        float fx = Mathf.SmoothStep(0f, 1f, lx - ix);
                        float fy = Mathf.SmoothStep(0f, 1f, ly - iy);
                        float n = Mathf.Lerp(
                            Mathf.Lerp(lattice[ix, iy], lattice[ix + 1, iy], fx),
                            Mathf.Lerp(lattice[ix, iy + 1], lattice[ix + 1, iy + 1], fx), fy);
                        float width = 0.55f + 0.25f * Mathf.Sin(along * 9f + 1.3f) * along;
                        // Side mask: a smooth band about 0.55 wide whose centre swings ±0.15 along
                        // the height, so the distortion wobbles instead of forming a straight
                        // column.
                        float side = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((width - Mathf.Abs(across + 0.15f * Mathf.Sin(along * 6f))) / 0.45f));
                        // End mask fades in over the lowest 30% and out over the top 45%, so the
                        // haze has no hard top or bottom.
                        float ends = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(along / 0.3f))
                                     * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - along) / 0.45f));
                        float value = side * ends * Mathf.SmoothStep(0.2f, 0.8f, n);
                        // The same value goes in all four channels, so the shader can read the
                        // mask from any channel.
                        pixels[y * 64 + x] = new Color(value, value, value, value);
                    }
                }
                hazeMask.SetPixels(pixels);
                hazeMask.Apply(true);
            }
            // If the copied shader has no _MaskTex property the material is still returned,
            // without its mask, and a warning is logged.
            if (hazeMat.HasProperty("_MaskTex"))
                hazeMat.SetTexture("_MaskTex", hazeMask);
            else
                Plugin.Log.LogWarning("MADARA_GFA haze: no _MaskTex");
            return hazeMat;
        }

        /// <summary>
        /// Builds a gradient from parallel arrays; each colour array must match its time array in
        /// length, and likewise for alpha.
        /// </summary>
        private static Gradient G(Color[] c, float[] ct, float[] a, float[] at)
        {
            var gradient = new Gradient();
            var colorKeys = new GradientColorKey[c.Length];
            for (int i = 0; i < c.Length; i++)
                colorKeys[i] = new GradientColorKey(c[i], ct[i]);
            var alphaKeys = new GradientAlphaKey[a.Length];
            for (int i = 0; i < a.Length; i++)
                alphaKeys[i] = new GradientAlphaKey(a[i], at[i]);
            gradient.SetKeys(colorKeys, alphaKeys);
            return gradient;
        }

        /// <summary>
        /// Creates a child particle system that only ever emits through explicit Emit calls.
        /// Emission and shape are disabled, start speed is 0, and simulation is in world space, so
        /// each particle keeps the position and velocity Update gives it. screenCap limits a
        /// particle's on-screen size as a fraction of the view; stretch switches to
        /// velocity-stretched billboards and turns off spin.
        /// </summary>
        private static ParticleSystem Layer(UnityEngine.Transform parent, string name, Material mat, int max, float screenCap,
            Gradient color, AnimationCurve size, float gravity, float noise, bool stretch = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Adding the component may start playback, so it is stopped and cleared before its
            // modules are set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            main.duration = 1f;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule colour = ps.colorOverLifetime;
            colour.enabled = true;
            colour.color = color;

            ParticleSystem.SizeOverLifetimeModule sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, size);

            if (noise > 0f)
            {
                ParticleSystem.NoiseModule turbulence = ps.noise;
                turbulence.enabled = true;
                turbulence.strength = noise;
                // One shared set of turbulence settings for every layer; only its strength varies,
                // and 0 leaves the noise module off.
                turbulence.frequency = 0.25f;
                turbulence.scrollSpeed = 0.8f;
                turbulence.quality = ParticleSystemNoiseQuality.Low;
                turbulence.damping = true;
            }

            ParticleSystem.RotationOverLifetimeModule spin = ps.rotationOverLifetime;
            spin.enabled = !stretch;
            spin.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);

            ParticleSystemRenderer psRenderer = ps.GetComponent<ParticleSystemRenderer>();
            psRenderer.sharedMaterial = mat;
            psRenderer.maxParticleSize = screenCap;
            psRenderer.minParticleSize = 0f;
            psRenderer.shadowCastingMode = ShadowCastingMode.Off;
            psRenderer.receiveShadows = false;
            if (stretch)
            {
                psRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                psRenderer.lengthScale = 2.2f;
                psRenderer.velocityScale = 0.06f;
            }
            return ps;
        }

        /// <summary>
        /// Builds one pooled instance: shared materials on first call only, then a root under the
        /// holder with nine particle layers, a point light and 16 hidden scorch quads. Every layer
        /// is started playing and the root is left inactive, ready for Run.
        /// </summary>
        private static GreatFire Create()
        {
            if (!cloudA)
            {
                cloudA = Fx.AlphaTex(SoftFlame());
                cloudAdd = Fx.Additive(Fx.Soft);
                emberMat = Fx.Additive(Fx.Soft);
                smokeMat = Fx.AlphaTex(Billow());
                coreAdd = Fx.Additive(SoftFlame());
                tongueAdd = Fx.Additive(TongueTex());
            }

            GameObject root = new GameObject("MadaraGreatFire");
            root.transform.SetParent(Holder(), false);
            GreatFire fire = root.AddComponent<GreatFire>();

            Color hot = new Color(1f, 0.97f, 0.85f);
            Color pale = new Color(1f, 0.88f, 0.5f);
            Color amber = new Color(1f, 0.7f, 0.2f);
            Color orange = new Color(1f, 0.42f, 0.08f);
            Color red = new Color(0.85f, 0.12f, 0.03f);
            Color dark = new Color(0.3f, 0.05f, 0.02f);

            // Each layer receives a name, material, particle cap, on-screen size cap, colour and
            // alpha over lifetime, growth curve, gravity (negative values make particles rise) and
            // turbulence strength.
            fire.front = Layer(root.transform, "Front", cloudA, 700, 0.55f,
                G(new[] { amber, amber, orange, new Color(0.5f, 0.14f, 0.05f), dark },
                  new[] { 0f, 0.25f, 0.55f, 0.82f, 1f },
                  new[] { 0f, 0.85f, 0.62f, 0.22f, 0f },
                  new[] { 0f, 0.06f, 0.5f, 0.85f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.35f), -0.25f, 2.5f);

            fire.body = Layer(root.transform, "Body", cloudA, 400, 0.6f,
                G(new[] { amber, orange, new Color(0.45f, 0.12f, 0.05f), dark },
                  new[] { 0f, 0.3f, 0.7f, 1f },
                  new[] { 0f, 0.65f, 0.32f, 0f },
                  new[] { 0f, 0.12f, 0.7f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.3f), -0.35f, 2f);

            fire.tongue = Layer(root.transform, "Tongues", tongueAdd, 650, 0.3f,
                G(new[] { hot, amber, orange, red },
                  new[] { 0f, 0.3f, 0.7f, 1f },
                  new[] { 0f, 0.95f, 0.7f, 0f },
                  new[] { 0f, 0.12f, 0.6f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.15f), -0.5f, 1f);
            Flipbook(fire.tongue);

            fire.ground = Layer(root.transform, "GroundFire", tongueAdd, 1200, 0.3f,
                G(new[] { hot, amber, orange, red },
                  new[] { 0f, 0.25f, 0.65f, 1f },
                  new[] { 0f, 0.9f, 0.75f, 0f },
                  new[] { 0f, 0.1f, 0.55f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.2f), -0.35f, 1.2f);
            Flipbook(fire.ground);

            Material hazeMaterial = HazeMat();
            // Without the distortion material the haze falls back to an additive puff whose middle
            // alpha key is 0, so that layer draws nothing.
            fire.haze = Layer(root.transform, "HeatHaze", hazeMaterial ? hazeMaterial : cloudAdd, 90, 0.6f,
                G(new[] { Color.white, Color.white },
                  new[] { 0f, 1f },
                  new[] { 0f, hazeMaterial ? 0.8f : 0f, 0f },
                  new[] { 0f, 0.3f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.3f), -0.2f, 1f, true);
            // Haze streaks are shorter and stretch more with speed than the defaults Layer gives
            // stretched layers.
            ParticleSystemRenderer hazeRenderer = fire.haze.GetComponent<ParticleSystemRenderer>();
            hazeRenderer.lengthScale = 1.6f;
            hazeRenderer.velocityScale = 0.12f;

            fire.core = Layer(root.transform, "Core", coreAdd, 160, 0.45f,
                G(new[] { pale, amber, orange, red },
                  new[] { 0f, 0.35f, 0.7f, 1f },
                  new[] { 0f, 0.45f, 0.3f, 0f },
                  new[] { 0f, 0.15f, 0.55f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.2f), -0.2f, 1.5f);

            fire.smoke = Layer(root.transform, "Smoke", smokeMat, 360, 0.42f,
                G(new[] { new Color(0.24f, 0.2f, 0.18f), new Color(0.16f, 0.14f, 0.13f) },
                  new[] { 0f, 1f },
                  new[] { 0f, 0.5f, 0.38f, 0f },
                  new[] { 0f, 0.35f, 0.65f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.6f), -0.15f, 1.5f);

            // Embers get a tiny screen cap (0.012) so that they stay as sparks however close the
            // camera is.
            fire.ember = Layer(root.transform, "Embers", emberMat, 900, 0.012f,
                G(new[] { pale, orange, red },
                  new[] { 0f, 0.5f, 1f },
                  new[] { 1f, 0.9f, 0f },
                  new[] { 0f, 0.6f, 1f }),
                AnimationCurve.Linear(0f, 1f, 1f, 0.5f), -0.35f, 3f);

            fire.stream = Layer(root.transform, "Stream", cloudAdd, 400, 0.07f,
                G(new[] { pale, amber, orange, red },
                  new[] { 0f, 0.3f, 0.7f, 1f },
                  new[] { 0f, 0.95f, 0.8f, 0f },
                  new[] { 0f, 0.1f, 0.6f, 1f }),
                AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1.6f), 0f, 0.5f, true);

            GameObject lightObject = new GameObject("FrontLight");
            lightObject.transform.SetParent(root.transform, false);
            fire.light = lightObject.AddComponent<Light>();
            fire.light.type = LightType.Point;
            fire.light.color = new Color(1f, 0.5f, 0.15f);
            // Starts dark; Update sets intensity and range every frame from the front position.
            fire.light.range = 55f;
            fire.light.intensity = 0f;
            fire.light.shadows = LightShadows.None;

            fire.scorchMat = Fx.AlphaTex(Fx.Soft);
            fire.scorch = new GameObject[16];
            for (int i = 0; i < fire.scorch.Length; i++)
            {
                GameObject mark = Fx.Quad(root.transform, fire.scorchMat, "Scorch");
                mark.SetActive(false);
                fire.scorch[i] = mark;
            }

            // All layers are started before the root is deactivated; Run starts any system again
            // that is no longer playing once the root is active.
            foreach (ParticleSystem ps in new[] { fire.front, fire.body, fire.tongue, fire.core, fire.smoke, fire.ember, fire.stream, fire.ground, fire.haze })
                ps.Play();
            root.SetActive(false);
            return fire;
        }

        /// <summary>
        /// Resets this instance for a new cast. It flattens the aim to the horizontal, reads the
        /// tuning values, records whether this machine is the server, samples the terrain and
        /// restarts the visuals. Everything else in the cast is timed from t0.
        /// </summary>
        private void Run(CharacterBody caster, Vector3 mouth, Vector3 dir)
        {
            owner = caster;
            O = mouth;
            F = dir;
            F.y = 0f;
            // An aim with almost no horizontal part (looking straight up or down) falls back to
            // world forward, so that F and Rt are never zero.
            F = F.sqrMagnitude > 0.0001f ? F.normalized : Vector3.forward;
            // Up crossed with a horizontal forward gives the unit vector to the right of the
            // flame.
            Rt = Vector3.Cross(Vector3.up, F);
            rot = Quaternion.LookRotation(F, Vector3.up);
            W = Tuning.FireWidth.Value;
            Reach = Tuning.FireReach.Value;
            H = Tuning.FireHeight.Value;
            // Advance is kept at or above 0.6 s, above StreamTime's 0.3 s, so FrontAt's (Advance -
            // StreamTime) divisor stays positive.
            Advance = Mathf.Max(0.6f, Tuning.FireAdvance.Value);
            Linger = Mathf.Max(0f, Tuning.FireLinger.Value);
            server = NetworkServer.active;
            t0 = Time.time;
            running = true;
            ticks.Clear();
            pending.Clear();
            pendingAt = 0;
            // The first damage tick can happen on the first physics step.
            nextTick = Time.fixedTime;
            tickNo = 0;
            TotalHits = 0;
            TickCount = 0;
            acFront = acBody = acTongue = acCore = acSmoke = acEmber = acStream = acGround = acHaze = 0f;
            // The grid must be built before any At or Ground call; Update and FixedUpdate both
            // read it.
            BuildGrid();
            gameObject.SetActive(true);
            foreach (ParticleSystem ps in new[] { front, body, tongue, core, smoke, ember, stream, ground, haze })
            {
                // Clearing removes particles left from the previous cast of this pooled instance.
                ps.Clear();
                if (!ps.isPlaying)
                    ps.Play();
            }
            for (int i = 0; i < scorch.Length; i++)
                scorch[i].SetActive(false);
            ShakeEmitter.CreateSimpleShakeEmitter(O, new Wave { amplitude = 2.2f, frequency = 18f }, 1.4f, 80f, true);
            Combat.Trace?.Invoke("GFA_BEGIN origin=" + O + " dir=" + F + " W=" + W + " reach=" + Reach
                                 + " H=" + H + " advance=" + Advance + " linger=" + Linger);
        }

        /// <summary>
        /// Samples terrain heights over an area 10 m wider than the cone and 8 m past its reach. A
        /// first ray finds the floor under the origin; each cell then casts down from 30 m above
        /// that floor over 70 m, keeps the floor height when it hits nothing, and is clamped to
        /// within 25 m of the floor so that pits or cliffs cannot pull the flame far off.
        /// </summary>
        private void BuildGrid()
        {
            gridW = W + 10f;
            gridL = Reach + 8f;
            baseY = O.y - 1.7f;
            if (Physics.Raycast(O + Vector3.up, Vector3.down, out RaycastHit below, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                baseY = below.point.y;
            for (int row = 0; row < GZ; row++)
            {
                for (int col = 0; col < GX; col++)
                {
                    // Columns go from -gridW/2 at col 0 to +gridW/2 at col 10, and rows from 0 to
                    // gridL at row 17, the same mapping Ground inverts.
                    float x = (col / 10f - 0.5f) * gridW;
                    float z = row / 17f * gridL;
                    Vector3 cell = O + Rt * x + F * z;
                    float y = baseY;
                    if (Physics.Raycast(new Vector3(cell.x, baseY + 30f, cell.z), Vector3.down, out RaycastHit hit, 70f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        y = hit.point.y;
                    grid[row * GX + col] = Mathf.Clamp(y, baseY - 25f, baseY + 25f);
                }
            }
        }

        /// <summary>
        /// Bilinearly interpolates the terrain height at flame-space (x across, z forward). Inputs
        /// outside the grid are clamped to its edge. For example, x = 0 gives gx = 5, so col 5 with
        /// fx 0 reads the middle column exactly.
        /// </summary>
        private float Ground(float x, float z)
        {
            float gx = Mathf.Clamp01(x / gridW + 0.5f) * 10f;
            float gz = Mathf.Clamp01(z / gridL) * 17f;
            // Caps of 9 and 16 keep col+1 and row+1 inside the 11x18 grid when the input lies on
            // the far edge.
            int col = Mathf.Min(9, (int)gx);
            int row = Mathf.Min(16, (int)gz);
            float fx = gx - col;
            float fz = gz - row;
            return Mathf.Lerp(
                Mathf.Lerp(grid[row * GX + col], grid[row * GX + col + 1], fx),
                Mathf.Lerp(grid[(row + 1) * GX + col], grid[(row + 1) * GX + col + 1], fx), fz);
        }

        /// <summary>
        /// Forward distance the flame has reached at time t. It moves linearly to 14 m over the
        /// first 0.3 s, then eases out to Reach at t = Advance. For example, with Reach 40 and
        /// Advance 1.3, at t = 0.8 k is 0.5 and 1 - 0.5^1.35 ≈ 0.608, so the front is 14 + 26 ×
        /// 0.608 ≈ 29.8 m.
        /// </summary>
        public float FrontAt(float t)
        {
            if (t <= StreamTime)
                return StreamReach * (t / StreamTime);
            float k = Mathf.Clamp01((t - StreamTime) / (Advance - StreamTime));
            return StreamReach + (Reach - StreamReach) * (1f - Mathf.Pow(1f - k, Ease));
        }

        /// <summary>
        /// Half width of the cone at distance z: 1.5 m up to 2 m out, easing to W/2 by 28 m.
        /// </summary>
        public float HalfWidth(float z)
        {
            return Mathf.Lerp(1.5f, W * 0.5f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((z - 2f) / 26f)));
        }

        /// <summary>
        /// Flame height at distance z: 2.5 m near the mouth, easing to H by 26 m.
        /// </summary>
        public float Height(float z)
        {
            return Mathf.Lerp(2.5f, H, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((z - 2f) / 24f)));
        }

        /// <summary>
        /// Size factor for particles near the caster: 0.18 at 3 m or closer, up to 1 at 27 m, so
        /// that the mouth area does not fill the screen.
        /// </summary>
        private static float Near(float z)
        {
            return Mathf.Lerp(0.18f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((z - 3f) / 24f)));
        }

        /// <summary>
        /// Converts flame-space coordinates to a world point resting `up` metres above the sampled
        /// terrain; the O.y term cancels the origin height, so the result's y is ground + up.
        /// </summary>
        private Vector3 At(float x, float z, float up)
        {
            return O + Rt * x + F * z + Vector3.up * (Ground(x, z) - O.y + up);
        }

        private static float R(float min, float max)
        {
            return UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// Converts a rate into a whole number of particles this frame and keeps the fraction for
        /// later frames. For example, at 70 per second and 1/144 s frames it adds about 0.49 each
        /// frame and emits one particle every second or third frame. Output is capped at 60; any
        /// excess beyond that is dropped.
        /// </summary>
        private static int Count(ref float acc, float rate)
        {
            acc += rate * Time.deltaTime;
            int n = (int)acc;
            acc -= n;
            return Mathf.Min(n, 60);
        }

        /// <summary>
        /// Runs the visuals on every machine. Phases: the front advances until Advance, emission
        /// weakens until end = Advance + Linger, then nothing new spawns while particles and scorch
        /// marks fade for Tail seconds, after which the instance deactivates and becomes available
        /// to the pool.
        /// </summary>
        private void Update()
        {
            if (!running) return;
            float age = Time.time - t0;
            float end = Advance + Linger;
            if (age > end + Tail)
            {
                running = false;
                // Deactivating the object here is what lets Begin reuse this instance.
                gameObject.SetActive(false);
                return;
            }

            // The front stops growing at Advance; frontSpeed is a finite difference over 0.05 s
            // and is 0 once advancing ends.
            float frontZ = FrontAt(Mathf.Min(age, Advance));
            float frontSpeed = age < Advance ? (FrontAt(age + 0.05f) - FrontAt(age)) / 0.05f : 0f;
            float frontHeight = Height(frontZ);
            // Strength is 1 while advancing, falls from LingerMul to 40% of LingerMul across the
            // linger (0.3 to 0.12 by default), and is 0 afterwards, which stops all emission below
            // except the jet.
            float strength = age < Advance ? 1f
                : age < end ? LingerMul * (1f - 0.6f * (age - Advance) / Mathf.Max(0.01f, Linger))
                : 0f;
            ParticleSystem.EmitParams emit = default(ParticleSystem.EmitParams);

            // The jet comes from the character's mouth when a visual is found; otherwise it comes
            // from the cast origin.
            if (age < JetTime)
            {
                Vector3 mouth = O;
                CharVisual visual = owner ? CharVisual.Find(owner) : null;
                if (visual && !LegacyStream)
                    mouth = visual.MouthFront(F);
                for (int n = Count(ref acStream, StreamRate); n > 0; n--)
                {
                    float size = R(0.9f, 1.6f) * SizeMul;
                    float speed = R(38f, 50f);
                    // Estimated streak length from the same constants as the stretched renderer.
                    // For example, size 1.2 and speed 44 give 1.2 × 0.4 × 2.2 + 44 × 0.06 ≈ 3.7 m;
                    // with TailK 0.5 the spawn moves about 1.85 m past the 0.2 m gap.
                    float lead = size * 0.4f * StreamLen + speed * StreamVel;
                    emit.position = LegacyStream
                        ? O + F * R(StreamStart, StreamStart + 1.5f) + UnityEngine.Random.insideUnitSphere * 0.25f
                        : mouth + F * (MouthGap + lead * TailK + R(0f, 0.8f)) + UnityEngine.Random.insideUnitSphere * 0.2f;
                    emit.velocity = F * speed + UnityEngine.Random.insideUnitSphere * 3f;
                    emit.startSize = size;
                    emit.startLifetime = R(0.25f, 0.38f);
                    emit.startColor = new Color(1f, 0.5f, 0.14f, 0.9f);
                    stream.Emit(emit, 1);
                }
            }

            // Most layers wait 0.15 s, letting the jet lead the flame.
            if (age >= 0.15f && strength > 0f)
            {
                bool advancing = age < Advance;

                for (int n = Count(ref acFront, advancing ? FrontRate : 0f); n > 0; n--)
                {
                    // While advancing, front lobes spawn in the 5 m behind the front; a skipped
                    // spawn still uses up its count.
                    float z = advancing ? frontZ - R(0f, 5f) : R(4f, frontZ);
                    if (z < MinZ) continue;
                    float half = HalfWidth(z);
                    float height = Height(z);
                    float x = R(-half, half);
                    // Raising the random value to the power 1.6 pushes most lobes toward the
                    // ground.
                    float up = Mathf.Pow(R(0f, 1f), 1.6f) * height * (advancing ? 0.75f : 0.18f);
                    float size = R(10f, 20f) * Near(z) * SizeMul * (advancing ? 1f : 0.6f);
                    emit.position = At(x, z, up + size * 0.25f);
                    // Lobes move forward at 55–85% of the front speed, rise, and drift outward in
                    // proportion to their sideways offset.
                    emit.velocity = F * (frontSpeed * R(0.55f, 0.85f)) + Vector3.up * R(2f, 6f) + Rt * (x / Mathf.Max(1f, half)) * R(1f, 4f);
                    emit.startSize = size;
                    emit.startLifetime = R(0.75f, 1.15f);
                    emit.rotation = R(0f, 360f);
                    // Opacity rises from 0.3 at 6 m to full at 22 m, so lobes are faint close to
                    // the caster.
                    emit.startColor = new Color(1f, 1f, 1f, AlphaMul * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((z - 6f) / 16f)));
                    front.Emit(emit, 1);
                }

                for (int n = Count(ref acBody, advancing ? BodyRate : 0f); n > 0; n--)
                {
                    // Body sheets spawn from 3 to 26 m behind the front and are skipped closer
                    // than 10 m.
                    float z = advancing ? Mathf.Max(3f, frontZ - R(3f, 26f)) : R(4f, frontZ);
                    float half = HalfWidth(z);
                    float height = Height(z);
                    float x = R(-half, half) * 0.95f;
                    if (z < 10f) continue;
                    float size = R(16f, 28f) * Near(z) * SizeMul * (advancing ? 1f : 0.55f);
                    emit.position = At(x, z, R(0f, height * (advancing ? 0.55f : 0.12f)) + size * 0.3f);
                    emit.velocity = F * R(2f, 6f) * (advancing ? 1f : 0.3f) + Vector3.up * R(2f, 4f);
                    emit.startSize = size;
                    emit.startLifetime = R(1.1f, 1.7f);
                    emit.rotation = R(0f, 360f);
                    emit.startColor = new Color(1f, 1f, 1f, AlphaMul * 0.85f);
                    body.Emit(emit, 1);
                }

                for (int n = Count(ref acTongue, TongueRate * strength); n > 0; n--)
                {
                    float z = advancing ? frontZ - R(0f, 6f) : R(4f, frontZ);
                    if (z < MinZ) continue;
                    float half = HalfWidth(z);
                    float height = Height(z);
                    float x = R(-half, half);
                    // Tongues are smaller where the flame is lower, scaled by height/H between
                    // 0.45 and 1.
                    float size = R(5f, 10f) * Mathf.Lerp(0.45f, 1f, height / H) * Near(z) * SizeMul * (advancing ? 1f : 0.6f);
                    emit.position = At(x, z, R(0.05f, 0.55f) * height * (advancing ? 1f : 0.25f) + size * 0.45f);
                    emit.velocity = Vector3.up * R(6f, 12f) * Mathf.Lerp(0.5f, 1f, height / H) * (advancing ? 1f : 0.5f) + F * frontSpeed * 0.45f;
                    emit.startSize = size * R(0.7f, 1.25f);
                    emit.startLifetime = R(0.4f, 0.85f);
                    emit.rotation = R(-18f, 18f);
                    emit.startColor = new Color(1f, 1f, 1f, R(0.65f, 1f));
                    tongue.Emit(emit, 1);
                }

                // During the linger the ground fire falls from GroundLinger of its rate to half of
                // that by the end.
                float groundRate = GroundRate * (advancing ? 1f : GroundLinger * (1f - 0.5f * (age - Advance) / Mathf.Max(0.01f, Linger)));
                for (int n = Count(ref acGround, groundRate); n > 0; n--)
                {
                    // While advancing, the 1.8 exponent puts most ground fire close behind the
                    // front; during the linger it spreads evenly from MinZ to the front.
                    float back = Mathf.Pow(R(0f, 1f), advancing ? 1.8f : 1f) * Mathf.Max(0f, frontZ - MinZ);
                    float z = Mathf.Max(MinZ, frontZ - back);
                    float half = HalfWidth(z);
                    float x = R(-half, half);
                    float size = R(5f, 10f) * Near(z) * SizeMul * Mathf.Lerp(0.7f, 1.15f, Mathf.Clamp01(1f - back / 30f));
                    emit.position = At(x, z, size * 0.42f);
                    // Ground fire within 4 m of an advancing front is carried along at half its
                    // speed; the rest drifts slowly.
                    emit.velocity = Vector3.up * R(2.5f, 6f) + F * (advancing && back < 4f ? frontSpeed * 0.5f : R(0f, 2.5f)) + Rt * R(-1.5f, 1.5f);
                    emit.startSize = size * R(0.6f, 1.3f);
                    emit.startLifetime = R(0.5f, 1.15f);
                    emit.rotation = R(-22f, 22f);
                    emit.startColor = new Color(1f, 1f, 1f, R(0.6f, 1f));
                    ground.Emit(emit, 1);
                }

                // Heat haze starts once the front is past 10 m. About 35% of spawns ride the
                // advancing front and the rest rise from the body.
                if (frontZ > 10f)
                {
                    for (int n = Count(ref acHaze, HazeRate * strength); n > 0; n--)
                    {
                        bool atFront = advancing && R(0f, 1f) < 0.35f;
                        float z = atFront ? frontZ - R(0f, 3f) : R(MinZ + 4f, frontZ);
                        float height = Height(z);
                        emit.position = At(R(-HalfWidth(z), HalfWidth(z)) * 0.85f, z, height * (atFront ? R(0.15f, 0.6f) : R(0.3f, 0.8f)));
                        emit.velocity = atFront
                            ? F * frontSpeed * R(0.8f, 1.1f) + Vector3.up * R(1f, 3f)
                            : Vector3.up * R(5f, 9f) + F * R(0f, 2f);
                        emit.startSize = R(5f, 9f) * Mathf.Lerp(0.6f, 1f, height / H);
                        emit.startLifetime = R(0.6f, 0.95f);
                        emit.rotation = 0f;
                        emit.startColor = Color.white;
                        haze.Emit(emit, 1);
                    }
                }

                // The hot core only appears while advancing and once the front passes 8 m.
                if (frontZ > 8f && advancing)
                {
                    for (int n = Count(ref acCore, CoreRate * strength); n > 0; n--)
                    {
                        float z = advancing ? frontZ - R(1f, 7f) : R(6f, frontZ);
                        float half = HalfWidth(z);
                        float height = Height(z);
                        float x = R(-half, half) * 0.9f;
                        emit.position = At(x, z, R(0f, 0.55f) * height + 1f);
                        emit.velocity = F * frontSpeed * 0.6f + Vector3.up * 2f;
                        emit.startSize = R(10f, 19f) * Near(z) * SizeMul;
                        emit.startLifetime = R(0.45f, 0.75f);
                        emit.rotation = R(0f, 360f);
                        emit.startColor = Color.white;
                        core.Emit(emit, 1);
                    }
                }

                // Smoke keeps 80% of its rate during the linger because it ignores strength, and
                // it is skipped closer than 16 m.
                for (int n = Count(ref acSmoke, SmokeRate * (advancing ? 1f : 0.8f)); n > 0; n--)
                {
                    float z = advancing ? frontZ - R(2f, 10f) : R(6f, frontZ);
                    float half = HalfWidth(z);
                    float height = Height(z);
                    float x = R(-half, half) * 0.9f;
                    if (z < 16f) continue;
                    emit.position = At(x, z, height * R(0.7f, 1.05f));
                    emit.velocity = Vector3.up * R(3f, 6f) + F * frontSpeed * 0.3f;
                    emit.startSize = R(12f, 20f) * Mathf.Lerp(0.35f, 1f, height / H) * SizeMul;
                    emit.startLifetime = R(2.4f, 3.4f);
                    emit.rotation = R(0f, 360f);
                    emit.startColor = Color.white;
                    smoke.Emit(emit, 1);
                }

                for (int n = Count(ref acEmber, EmberRate * strength); n > 0; n--)
                {
                    float z = advancing ? frontZ - R(0f, 12f) : R(4f, frontZ);
                    float half = HalfWidth(z);
                    float height = Height(z);
                    float x = R(-half, half);
                    emit.position = At(x, z, R(0f, 0.8f) * height);
                    emit.velocity = Vector3.up * R(5f, 13f) + F * (frontSpeed * 0.6f + R(0f, 6f)) + UnityEngine.Random.insideUnitSphere * 4f;
                    emit.startSize = R(0.25f, 0.55f);
                    emit.startLifetime = R(1f, 2f);
                    emit.startColor = Color.white;
                    ember.Emit(emit, 1);
                }
            }

            // The light follows 4 m behind the front, at 40% of the front height, and never sits
            // closer than 4 m from the origin.
            light.transform.position = At(0f, Mathf.Max(4f, frontZ - 4f), frontHeight * 0.4f);
            // Base intensity 7 with Perlin and sine flicker, ramped in over 0.2 s and faded from
            // Advance over Linger + 1 seconds.
            light.intensity = 7f * (0.82f + 0.18f * Mathf.PerlinNoise(age * 9f, 3.1f) + 0.1f * Mathf.Sin(age * 23f))
                              * Mathf.Clamp01(age / 0.2f)
                              * (age < Advance ? 1f : Mathf.Clamp01(1f - (age - Advance) / (Linger + 1f)));
            light.range = Mathf.Lerp(25f, 60f, Mathf.Clamp01(frontZ / Reach));

            // Scorch marks are spaced evenly from 3 m to Reach; the sideways spread comes from the
            // index.
            for (int i = 0; i < scorch.Length; i++)
            {
                float z = 3f + (Reach - 3f) * (i / (scorch.Length - 1f));
                // i × 7919 mod 11 picks a grid column: i = 1 gives 10, i = 2 gives 9, so
                // neighbours alternate sides. Column 10 maps to +0.6 × half width.
                float x = (i * 7919 % GX / 10f - 0.5f) * HalfWidth(z) * 1.2f;
                GameObject mark = scorch[i];
                if (frontZ < z)
                {
                    if (mark.activeSelf)
                        mark.SetActive(false);
                }
                else
                {
                    // A mark's position, orientation and size are set only when it appears and do
                    // not change while it stays active.
                    if (!mark.activeSelf)
                    {
                        mark.SetActive(true);
                        mark.transform.position = At(x, z, 0.12f);
                        mark.transform.rotation = Quaternion.LookRotation(Vector3.down, F);
                        mark.transform.localScale = Vector3.one * R(10f, 16f);
                    }
                    // Every shown mark writes the same fade into the one scorch material,
                    // darkening together and fading over Tail after the end.
                    float fade = age < end ? 1f : Mathf.Clamp01(1f - (age - end) / Tail);
                    scorchMat.SetColor("_TintColor", new Color(0.05f, 0.03f, 0.02f, 0.55f * fade));
                }
            }
        }

        /// <summary>
        /// Server-only damage. Each physics step deals up to HitsPerStep queued hits. Every 0.25 s
        /// until the end of the linger, it queries a box around the burning area, filters the
        /// candidates against the real flame shape, and queues each target that has been queued
        /// fewer than FireTicksPerTarget times this cast.
        /// </summary>
        private void FixedUpdate()
        {
            if (!running || !server || !owner) return;
            // Queued hits keep being dealt after the linger ends, because this runs before the age
            // check.
            DealPending();
            float age = Time.time - t0;
            float end = Advance + Linger;
            if (age > end || Time.fixedTime < nextTick) return;
            nextTick = Time.fixedTime + 0.25f;
            tickNo++;
            TickCount++;

            // The hit region grows with the front and is never shorter than 3 m.
            float frontZ = Mathf.Max(3f, FrontAt(Mathf.Min(age, Advance)));
            int maxTicks = Mathf.Max(1, Mathf.RoundToInt(Tuning.FireTicksPerTarget.Value));
            // The box is centred halfway to the front and padded generously (3 m on the sides and
            // front, 14 m of extra half height); the shape tests below decide which candidates are
            // hit.
            Vector3 centre = O + F * (frontZ * 0.5f) + Vector3.up * (H * 0.5f - 4f);
            Vector3 halfExtents = new Vector3(W * 0.5f + 3f, H * 0.5f + 14f, frontZ * 0.5f + 3f);
            Combat.Box(owner, centre, halfExtents, rot, found);
            // One crit roll is shared by every hit dealt until the next tick, including hits left
            // over from this one.
            pendingCrit = owner.RollCrit();
            int queued = 0;
            // Only dealt entries are removed; hits not yet dealt from the previous tick stay at
            // the front of the queue.
            pending.RemoveRange(0, Mathf.Min(pendingAt, pending.Count));
            pendingAt = 0;

            foreach (KeyValuePair<HealthComponent, HurtBox> hit in found)
            {
                HealthComponent health = hit.Key;
                HurtBox hurtBox = hit.Value;
                // A missing entry reads as 0, so a new target can be queued.
                ticks.TryGetValue(health, out int count);
                if (count >= maxTicks) continue;
                Vector3 point = Combat.Point(hurtBox, O + F * frontZ * 0.5f);
                // Undoing the yaw gives the hit point in flame space: x across, z forward.
                Vector3 local = Quaternion.Inverse(rot) * (point - O);
                // Keeps points from 2.5 m behind the origin to 3 m past the front, and within 2 m
                // outside the cone's half width at that distance.
                if (local.z < -2.5f || local.z > frontZ + 3f || Mathf.Abs(local.x) > HalfWidth(Mathf.Max(0f, local.z)) + 2f)
                    continue;
                // Height is measured above the sampled terrain, so targets on slopes are tested
                // against the local flame: from 6 m below the ground up to 4 m above the flame
                // top.
                float up = point.y - Ground(local.x, Mathf.Max(0f, local.z));
                if (up < -6f || up > Height(Mathf.Max(0f, local.z)) + 4f)
                    continue;
                // The count rises when a hit is queued, not when it is dealt, so a queued hit
                // always uses up one of the target's allowed hits.
                ticks[health] = count + 1;
                pending.Add(new KeyValuePair<HurtBox, Vector3>(hurtBox, point));
                queued++;
                Combat.Trace?.Invoke("GFA_HIT tick=" + tickNo + " victim=" + (health.body ? health.body.name : health.name)
                                     + " local x=" + local.x.ToString("0.0") + " up=" + up.ToString("0.0")
                                     + " z=" + local.z.ToString("0.0") + " front=" + frontZ.ToString("0.0")
                                     + " n=" + (count + 1));
            }

            if (Tuning.Verbose.Value)
                Plugin.Log.LogInfo("MADARA_GFA tick " + tickNo + " front=" + frontZ.ToString("0.0")
                                   + " candidates=" + found.Count + " queued=" + queued);
        }

        /// <summary>
        /// Deals at most HitsPerStep queued hits, moving pendingAt forward over each entry whether
        /// or not damage lands. Targets destroyed or dead since queuing are skipped but still count
        /// toward this step's limit.
        /// </summary>
        private void DealPending()
        {
            int dealt = 0;
            Combat.Source = "GFA";
            while (pendingAt < pending.Count && dealt < HitsPerStep)
            {
                KeyValuePair<HurtBox, Vector3> entry = pending[pendingAt++];
                dealt++;
                HurtBox hurtBox = entry.Key;
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive
                    && Combat.Deal(owner, hurtBox, entry.Value, Tuning.FireTick.Value, Tuning.FireProc.Value, pendingCrit,
                        F * 400f + Vector3.up * 200f, DamageType.IgniteOnHit, owner.gameObject,
                        DamageColorIndex.Default, DamageSource.Secondary))
                {
                    // Counts only hits that Combat.Deal reports as applied.
                    TotalHits++;
                }
            }
        }
    }
}
