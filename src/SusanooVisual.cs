/*
 * Draws a translucent construct that follows the owning body while its controller is in the
 * Susanoo form: it builds in stage by stage, plays movement and action clips, lights up on attacks
 * and guard hits, and dissolves out. Start runs once and builds everything: it instantiates the
 * rig, gives each skinned renderer a remapped translucent material plus extra layered passes, and
 * creates rib arcs, a build band, a point light, flame and aura particle systems, arm hulls and a
 * blade trail, then hides the root. Each LateUpdate picks the phase from form, health and dying
 * state, moves and scales the root onto the presentation transform, and picks a clip. It then
 * calls Look, which drives every tint and per-frame effect from the shared phase age. The static
 * tunables are shared by all instances and read live each frame, while PerfMask and IsoMask
 * changes rebuild material stacks lazily.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace MadaraMod
{
    /// The Susanoo construct drawn around the owner while the Susanoo form is active:
    /// it builds in, follows the body, plays the current action and dissolves out.
    [DefaultExecutionOrder(1001)]
    public sealed class SusanooVisual : MonoBehaviour
    {
        /// <summary>
        /// Phase flow: Hidden goes to Building when the form is wanted; Building becomes Shown once
        /// BuildTime has passed; Building or Shown goes to Dissolving when it is no longer wanted;
        /// Dissolving becomes Hidden after DissolveTime, or after 0.35 s for a dead body.
        /// Dissolving goes straight back to Building if the form is wanted again, and every
        /// transition restarts the phase age at zero.
        /// </summary>
        public enum Phase { Hidden, Building, Shown, Dissolving }

        // Tunable so one look can be rejected without waiting on a build.
        public static float ShellR = 1f, ShellG = 1f, ShellB = 1f, FireR = 0.26f, FireG = 0.5f, FireB = 1f;
        /// <summary>
        /// FireAlpha is the base tint alpha for fire parts in Look. ShellBoost scales shell
        /// emission in Look and the intensity of the rib bands.
        /// </summary>
        public static float FireAlpha = 0.085f, ShellBoost = 1f;
        public static float ZWrite = 0f;
        public static float CrestR = 0.16f, CrestG = 0.36f, CrestB = 0.95f, CrestAlpha = 0.025f;
        /// <summary>
        /// TsubaK multiplies the fire alpha of parts flagged tsuba. StarK multiplies the whole
        /// weight of parts flagged star, so at the default 0 those renderers stay disabled.
        /// </summary>
        public static float TsubaK = 0f, StarK = 0f;
        /// <summary>
        /// Per instance, unlike the statics around it; it multiplies the fire alpha of parts
        /// flagged blade.
        /// </summary>
        public float BladeBoost = 1f;
        /// <summary>
        /// Base opacity for constructs whose body lacks effective authority; the owner reads
        /// Tuning.SusanooAlpha instead.
        /// </summary>
        public static float OtherAlpha = 0.6f;
        /// <summary>
        /// Seconds. BuildTime is how long Building lasts before Shown, and DissolveTime is how long
        /// Dissolving lasts while alive. BuildPop scales the brightness bump 4k(1-k) in Look, which
        /// peaks at k = 0.5 and is zero when a part is fully in or out.
        /// </summary>
        public static float BuildTime = 1.35f, DissolveTime = 0.95f, BuildPop = 1.4f;
        /// <summary>
        /// Build ages where the first and last rib arcs begin. Rib i starts at RibStart + (RibEnd -
        /// RibStart) * i / count, so with 6 ribs the starts are 0.12, 0.183 and so on up to 0.437.
        /// </summary>
        public static float RibStart = 0.12f, RibEnd = 0.5f;
        /// <summary>
        /// SweepStart and SweepEnd bound the band's climb and, through H in PartWeight, spread the
        /// regions' fade-in start times between them. RingAt is the build age that fires the ring
        /// effect and its sound once.
        /// </summary>
        public static float SweepStart = 0.42f, SweepEnd = 1.12f, RingAt = 1.14f;
        public static float GlowLight = 1.2f;
        /// <summary>
        /// Look multiplies alphas and emission by 1 + BreathAmp * sin(t * BreathHz * 2π), so the
        /// defaults swing ±5% every 2 s. FlickAmp adds Perlin jitter at FlickHz and is off at 0.
        /// </summary>
        public static float BreathAmp = 0.05f, BreathHz = 0.5f;
        public static float FlickAmp = 0f, FlickHz = 7f;
        /// <summary>
        /// Only RimPower is read here; RimMaterial sets it as the fresnel exponent.
        /// </summary>
        public static float RimR = 0.03f, RimG = 0.14f, RimB = 0.75f, RimAlpha = 0.3f, RimPower = 2.4f;
        /// <summary>
        /// CloudScale, ScrollU and ScrollV set the cloud layers in Living. CloudLo is the floor
        /// grey of NoiseTex, which is generated once on first access, so later changes to CloudLo
        /// do not reach it.
        /// </summary>
        public static float CloudScale = 0.8f, ScrollU = 0.03f, ScrollV = 0.55f, CloudLo = 0.28f;
        public static float BandAlpha = 0.3f;
        /// <summary>
        /// WispRate is particles per second for Wisps at full weight. WispFar is the camera
        /// distance past which wisps stop; past half of it the rate drops.
        /// </summary>
        public static float WispRate = 22f, WispFar = 70f;
        /// <summary>
        /// For HeavyTime seconds after a heavy guard impact, Look adds up to HeavyBright to the
        /// attack pulse, fading linearly.
        /// </summary>
        public static float HeavyTime = 0.16f, HeavyBright = 1.2f;
        /// <summary>
        /// World distances, times scale, that a guard impact pushes the construct away from the
        /// hit. RecoilTime is the push-out time; the return takes 1.5 times as long.
        /// </summary>
        public static float RecoilDist = 0.35f, RecoilHeavy = 0.9f, RecoilTime = 0.14f;
        /// <summary>
        /// Envelope offsets are EnvIn or EnvOut times scale times EnvUnit, swelled by ±EnvThick at
        /// EnvHz. The outer layer's swell lags by 1.4 rad so the two layers breathe out of step.
        /// </summary>
        public static float EnvUnit = 1f, EnvIn = 0.22f, EnvOut = 0.65f;
        public static float EnvThick = 0.25f, EnvBright = 0.3f, EnvHz = 0.75f;
        public static float EnvR = 0.12f, EnvG = 0.36f, EnvB = 1f;
        public static float EnvInAlpha = 0.11f, EnvOutAlpha = 0.2f;
        public static float EnvPowerIn = 2.6f, EnvPowerOut = 1.5f, EnvScrollV = 0.9f, EnvCloud = 0.55f;
        /// <summary>
        /// RibBandCount is how many height bands BuildRibBands splits the rib mesh into. RibPairs
        /// is how many arc pairs BuildRibArcs makes; it needs at least 2, because the arc spacing
        /// divides by RibPairs - 1.
        /// </summary>
        public static int RibBandCount = 5, RibPairs = 6;
        public static float RibAlpha = 0.5f;
        /// <summary>
        /// Alpha and world size of the ground light pool in Ground; size is multiplied by scale, or
        /// by its square root for a giant.
        /// </summary>
        public static float PoolAlpha = 0.14f, PoolSize = 8f;
        /// <summary>
        /// At 15, for example, the nut0 clip is held at 0.5 s and Look's clock is pinned at 10, so
        /// breath and flicker stop moving too.
        /// </summary>
        public static float FreezeNut = -1f;           // -1 playing, >=0 frozen at that frame
        /// <summary>
        /// Tested against Bit(p): 1 fire, 2 torso and other regions, 4 arms, 8 head, 16 wings, 32
        /// sword. A set bit forces that part's weight to 0 whatever the phase says.
        /// </summary>
        public static int HideMask;
        /// <summary>
        /// Generated or created on first access and then shared by every instance for the rest of
        /// the process.
        /// </summary>
        static Texture2D noiseTex, tongueTex;
        static Material tongueMat;

        /// <summary>
        /// One entry per skinned renderer in the rig, filled in Start; Look walks it every frame
        /// and ApplyPart rebuilds each entry's material stack.
        /// </summary>
        readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Extra passes that ApplyPart stacks onto each shell part. preMat, edgeMat, rim and aura
        /// are shared by all parts; eyeLine is shared by every eye part.
        /// </summary>
        Material preMat, edgeMat, auraMat, auraIn, eyeLine;
        ParticleSystem aura;
        SkinnedMeshRenderer auraArms;
        SkinnedMeshRenderer rimArms;
        Part armsPart;
        float attackStr;
        /// <summary>
        /// Parallel lists: each wispRegions entry holds bone-relative surface points for the key at
        /// the same index in wispRegionNames. BuildWispPoints shuffles both together.
        /// </summary>
        readonly List<List<WP>> wispRegions = new List<List<WP>>();
        readonly List<string> wispRegionNames = new List<string>();
        /// <summary>
        /// Static and shared by all instances: AuraWisps adds one per emitted wisp at region index
        /// mod 16.
        /// </summary>
        public static int[] WispRegionCount = new int[16];
        /// <summary>
        /// wispNext steps round-robin through the regions; auraWispAcc carries the fractional part
        /// of the aura emit rate between frames.
        /// </summary>
        int wispNext;
        float auraWispAcc;
        /// <summary>
        /// Line materials keyed by source texture so parts sharing a sheet share one material.
        /// Cape, wings and grip parts use the fine map, whose alpha is scaled down by FineLineK.
        /// </summary>
        readonly Dictionary<Texture2D, Material> lineMats = new Dictionary<Texture2D, Material>();
        readonly Dictionary<Texture2D, Material> fineLineMats = new Dictionary<Texture2D, Material>();
        public static float EdgeR = 0.05f, EdgeG = 0.13f, EdgeB = 0.45f, EdgeAlpha = 0.38f, EdgePower = 1.6f;
        public static float LineR = 0.78f, LineG = 0.93f, LineB = 1f, LineIntensity = 0.6f, LineLo = 0.5f, LineHi = 0.9f;
        public static float BaseR = 0.16f, BaseG = 0.38f, BaseB = 0.82f, BaseA = 0.55f;
        public static float FlowScale = 0.32f, FlowSpeed = 0.1f, FlowLoShell = 0.72f, FlowLoEdge = 0.1f;
        /// <summary>
        /// Remap results keyed by source texture, and flow noise keyed by floor value, so each is
        /// built once per process.
        /// </summary>
        static readonly Dictionary<Texture2D, Texture2D> chakraCache = new Dictionary<Texture2D, Texture2D>();
        static readonly Dictionary<Texture2D, Texture2D> chakraShellCache = new Dictionary<Texture2D, Texture2D>();
        static readonly Dictionary<float, Texture2D> flowTex = new Dictionary<float, Texture2D>();
        public static float HullRimR = 0.22f, HullRimG = 0.55f, HullRimB = 1f, RimIntensity = 0.62f, RimWidth = 0.035f;
        public static float ConR = 0.2f, ConG = 0.52f, ConB = 1f, EyeGlow = 2.2f, FineLineK = 0.15f;
        public static float AuraR = 0.17f, AuraG = 0.42f, AuraB = 0.8f, AuraOpacity = 0.3f, AuraScale = 0.32f, AuraPower = 2.2f;
        public static float AuraDensity = 1f;
        public static float AuraWispRate = 16f, WispAlpha = 0.8f, WispScale = 1f, WispTrail = 0.35f;
        /// <summary>
        /// ApplyPart tests bit 2 for outer wings and bit 1 for the outer torso, and LayerColors tests
        /// bit 4 for the separate arm hull. The default 5 turns on body and arms.
        /// </summary>
        public static int AuraParts = 5;               // bit0 body, bit1 wings, bit2 arms
        /// <summary>
        /// AttackBoost scales the 0.5 s decaying boost left by AttackPulse. BloomMul multiplies the
        /// edge and rim colours.
        /// </summary>
        public static float AttackBoost = 0.25f, BloomMul = 1f;
        public static float ArmR = 0.02f, ArmG = 0.06f, ArmB = 0.30f,
                            ArmDetailR = 0.06f, ArmDetailG = 0.20f, ArmDetailB = 0.72f;
        public static float ArmOpacity = 1.45f;
        public static float InnerEmission = 1f;
        /// <summary>
        /// Earliest time the next gouge raycast may fire; Gouge pushes it 0.045 s ahead on each
        /// hit.
        /// </summary>
        float nextGouge;
        /// <summary>
        /// When Giant is set, LateUpdate hands over to GiantFrame: the phase machine, clip choice
        /// and body following are skipped. GiantFade, GiantPos, GiantRot and GiantScale place it
        /// instead.
        /// </summary>
        public bool Giant;
        public float GiantFade;
        public Vector3 GiantPos;

        MadaraRemoteMotion motion;
        public CharVisual madara;
        CharacterBody body;
        MadaraController ctrl;
        public Transform Root;
        public Transform Rig;
        public Animation Anim;
        public ActionPlay Action;
        /// <summary>
        /// Name of the clip last crossfaded, so loops are not restarted every frame.
        /// Begin(Building) and EndAction set it to null.
        /// </summary>
        string current;
        bool groundedBefore = true;
        float lookBreath = 1f;
        /// <summary>
        /// Per-instance row into the Perlin field, so flicker differs between constructs. Drawn in
        /// Start, since the engine's Random can't be used in a component's field initializers.
        /// </summary>
        float seed;

        bool trailOn;
        Light glow;
        ParticleSystem wisps;
        TrailRenderer trail;
        Transform trailTip;
        readonly List<Transform> wispBones = new List<Transform>();
        public Phase State = Phase.Hidden;
        float phaseStart;
        /// <summary>
        /// Timestamps start at -9 so the effects they drive are long over on the first frame.
        /// </summary>
        float recoilAt = -9f;
        float recoilAmt;
        Vector3 recoilDir;
        readonly List<Rib> ribs = new List<Rib>();
        float eyeAt = -9f;
        float eyeStr;
        Transform[] eyes;
        GameObject[] eyeQ;
        Material eyeM;
        float lastRipple = -9f;
        /// <summary>
        /// guardK eases guarding in and out between 0 and 1. lookFlash and lookBreath keep Look's
        /// last pulse and breath so the guard plate can match them.
        /// </summary>
        float guardK, lookFlash;
        /// <summary>
        /// Static, so HitFlash on any instance brightens every construct until this time passes.
        /// </summary>
        public static float GuardFlash;
        float airTime;
        float landUntil;
        Material rimMat;
        ParticleSystem flames;
        float wispAcc;
        float attackUntil = -9f;
        SlashRibbon slash;
        float slashFrame = -1f;
        float slashTime = -9f;
        GameObject band;
        Material bandMat;
        /// <summary>
        /// Bit 1 is set once the sweep surge has fired and bit 2 once the ring has fired; Begin
        /// clears both.
        /// </summary>
        int stagesFired;
        /// <summary>
        /// Masks last pushed into the material stacks; -1 never equals a real mask, so the first
        /// Look applies them.
        /// </summary>
        int appliedMask = -1;
        /// <summary>
        /// PerfMask bits seen here: 1 rim, 2 base clouds, 4 wisps, 16 slash ribbon, 32 aura hulls,
        /// each turning that feature off. IsoMask hides layers: 1 shell, 2 fire, 4 crest, 8 rim, 16
        /// lines, 32 aura, 64 wisps, 128 edge, 256 light.
        /// </summary>
        public static int PerfMask, IsoMask;
        int appliedIso = -1;
        /// <summary>
        /// Set by GuardImpact on heavy hits; Look fades the heavy flash out over HeavyTime up to
        /// this time.
        /// </summary>
        public float HeavyUntil;
        readonly List<RippleFx> ripples = new List<RippleFx>();
        Material envIn, envOut;
        GameObject spine;
        Material spineMat;
        GameObject pool;
        Material poolMat;
        GameObject plate;
        Material plateMat;
        static Texture2D plateTex;

        /// Body region name, "rib" for a skeleton piece. Used to decide alpha and build timing.
        sealed class Part { public Renderer r; public Material m; public string region; public bool fire, crest; public Texture2D src; public Material lines; public bool outer, tsuba, star, eye, grip, blade; public bool preOn = true; }

        /// <summary>
        /// Position and normal stored in the bone's space, so emitted wisps follow the animated
        /// surface.
        /// </summary>
        struct WP { public Transform bone; public Vector3 lp, ln; }
        /// <summary>
        /// An arc pair with its own material; y is its spawn height and fired records that its
        /// sound has played this build.
        /// </summary>
        sealed class Rib { public GameObject go; public Material m; public float y; public bool fired; }

        /// <summary>
        /// A pooled ring quad with a flare child; heavy picks the bigger, longer ripple. born at -9
        /// makes a new entry free for reuse.
        /// </summary>
        sealed class RippleFx { public GameObject go; public Material m, f; public Transform flare; public bool heavy; public float born = -9f; }

        /// <summary>
        /// Goes through the CharVisual found for the body; returns null when there is none.
        /// </summary>
        public static SusanooVisual Find(CharacterBody b)
        {
            var cv = CharVisual.Find(b);
            return cv ? cv.GetComponent<SusanooVisual>() : null;
        }

        /// <summary>
        /// Fetched lazily and cached; while the lookup returns nothing it is tried again on each
        /// access.
        /// </summary>
        MadaraRemoteMotion Motion { get { return motion ? motion : motion = MadaraRemoteMotion.For(body); } }

        public bool Visible => State != Phase.Hidden;

        /// <summary>
        /// The order matters. parts must be filled before SetupLayers, which reads their textures.
        /// SetupLayers must run before BuildArmsAura, which needs auraMat and rimMat. Root must exist
        /// before BuildRibArcs, BuildWispPoints and the band. Without a body the component disables
        /// itself and builds nothing.
        /// </summary>
        void Start()
        {
            seed = Random.Range(0f, 100f);
            body = madara ? madara.body : null;
            if (!body) { enabled = false; return; }
            ctrl = body.GetComponent<MadaraController>();

            // Everything that moves with the construct hangs under Root; LateUpdate rewrites its
            // world position, rotation and scale every frame.
            Root = new GameObject("Susanoo construct").transform;
            Root.SetParent(transform, false);

            var go = Rigs.Instantiate("Susanoo", Root);
            Rig = go.transform;
            Anim = go.GetComponent<Animation>();
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The text after the last '@' in the renderer name is its region, so "x@arms" maps
                // to "arms"; a name with no '@' counts as torso.
                var raw = smr.name; int at = raw.LastIndexOf('@');
                string region = at >= 0 ? raw.Substring(at + 1) : "torso";
                // Fire parts keep their own texture and are drawn as flames; every other part
                // becomes a shell layer with the remapped sheet.
                bool fire = raw.Contains("fire") || raw.Contains("_eff") || raw.Contains("tsuba");
                var src = smr.sharedMaterial ? smr.sharedMaterial.mainTexture : null;

                var m = Fx.Transparent(fire);
                // A missing source texture falls back to Fx.Soft; shell sheets go through ChakraShell
                // and are cached by source.
                m.mainTexture = src ? (fire ? src : ChakraShell(src as Texture2D)) : Fx.Soft;
                // Cull value 2 is CullMode.Back. Queue 2990 puts the shell after preMat at 2989
                // and before the edge, rim and line passes at 2991 to 2993.
                if (!fire) { m.SetInt("_Cull", (int)CullMode.Back); m.renderQueue = 2990; }
                smr.sharedMaterial = m;

                smr.shadowCastingMode = ShadowCastingMode.Off;
                smr.receiveShadows = false;
                smr.quality = SkinQuality.Bone2;

                if (!fire) LivingFlow(m, FlowLoShell);

                // Only body_0 pieces of the five big regions are outer; that flag decides which
                // parts get aura hulls, which count as the arm mesh, and which are sampled for
                // wisp points.
                bool outer = !fire && raw.Contains("body_0") && (region == "torso" || region == "arms" || region == "cape" || region == "legs" || region == "wings");
                parts.Add(new Part { r = smr, m = m, region = region, fire = fire, crest = raw.Contains("fire_hair"),
                    src = fire ? null : src as Texture2D, outer = outer, tsuba = raw.Contains("eff02"), star = raw.Contains("tsuba"), eye = raw.Contains("eye_"), grip = raw.Contains("grip"), blade = raw.Contains("_eff") && !raw.Contains("eff02") });
            }
            SetupLayers();
            // Forces ApplyPerfMask on the first Look, which is what first gives each shell part
            // its stacked materials.
            appliedMask = -1;

            BuildRibArcs();

            // Bone suffixes Wisps picks from at random; a repeated name doubles that bone's
            // chance, and a suffix that finds no bone is skipped.
            string[] flareBones = { "head", "fire_hair_head", "fire_hair_head", "fire_hair", "r clavicle", "l clavicle",
                "r sholdarmer  bone03", "l sholdarmer  bone03", "r wing04", "l wing04" };
            foreach (var n in flareBones) { var t = Bone(n); if (t) wispBones.Add(t); }
            slash = new SlashRibbon(transform);

            // Vertex colour and alpha are switched on so each particle's start colour and the
            // lifetime gradient reach the texture.
            var tongue = Fx.AlphaTex(TongueTex);
            tongue.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            tongue.SetFloat("_VertexColorOn", 1f); tongue.EnableKeyword("VERTEXCOLOR");
            tongue.SetFloat("_VertexAlphaOn", 1f); tongue.EnableKeyword("VERTEXALPHA");
            flames = Fx.Particles(transform, tongue, Color.white, 1f, 0.6f, 0f, 260);
            var fr = flames.GetComponent<ParticleSystemRenderer>();
            fr.renderMode = ParticleSystemRenderMode.Billboard;
            fr.maxParticleSize = 0.3f;
            var col = flames.colorOverLifetime;
            var flameGrad = new Gradient();
            // Hue runs from near white to deep blue; alpha rises to full by 15% of life, holds
            // 0.55 at mid-life and fades out.
            flameGrad.SetKeys(new[] { new GradientColorKey(new Color(0.85f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.4f, 0.62f, 1f), 0.35f), new GradientColorKey(new Color(0.12f, 0.25f, 0.85f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.55f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = flameGrad;
            var size = flames.sizeOverLifetime;
            // Particles grow from half size to full by 30% of life, then shrink to a quarter.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.25f)));

            band = BuildBand(Root);

            var lg = new GameObject("Susanoo glow");
            lg.transform.SetParent(Root, false);
            // Sits under Root, so it moves and scales with the construct; it stays dark until Look
            // sets its intensity.
            lg.transform.localPosition = new Vector3(0, 3.4f, 0.3f);
            glow = lg.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = MadaraFx.Blue;
            glow.range = 10f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;

            BuildArmsAura();
            BuildWispPoints();

            trailTip = new GameObject("Susanoo blade tip").transform;
            trailTip.SetParent(transform, false);
            trail = trailTip.gameObject.AddComponent<TrailRenderer>();
            // A short 0.16 s tail tapering from full width to zero; it starts with emitting off.
            trail.time = 0.16f;
            trail.minVertexDistance = 0.3f;
            trail.widthMultiplier = 1.4f;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            trail.material = Fx.Additive(Fx.Soft);
            trail.material.SetColor("_TintColor", new Color(0.45f, 0.75f, 1f, 0.45f));
            trail.emitting = false;
            trail.shadowCastingMode = ShadowCastingMode.Off;

            // Hidden until the first Begin turns the root on.
            Root.gameObject.SetActive(false);

            // Non-giant instances add one PerfectSusanoo and hand it this instance; the
            // GetComponent check prevents a second one.
            if (!Giant && !GetComponent<PerfectSusanoo>()) gameObject.AddComponent<PerfectSusanoo>().sv = this;
            // Giant aura particles use hierarchy scaling, so they follow the giant root's scale.
            if (Giant && aura) { var am = aura.main; am.scalingMode = ParticleSystemScalingMode.Hierarchy; }
        }

        public float CleaverFade = 1f;
        public float GiantScale = 1f, GiantThin = 1f;
        public Quaternion GiantRot = Quaternion.identity;
        /// <summary>
        /// Weight per region in Giant mode in place of PartWeight; the default shows every region
        /// fully.
        /// </summary>
        public System.Func<string, float> GiantWeight = r => 1f;

        /// <summary>
        /// Clips are timed at 30 frames per second, and speed stretches the chosen frame span over
        /// the duration. For ent0, frames 0 to 18 in 0.85 s give speed 0.6 / 0.85 ≈ 0.71. The time
        /// is set after CrossFade so the clip starts at startF.
        /// </summary>
        public void PlayAction(ActionPlay a)
        {
            // Without an Animation, or when the clip is missing, the call does nothing beyond a
            // log and the previous action stays current.
            if (!Anim) return;
            var st = Anim[a.clip];
            if (!st) { Plugin.Log.LogWarning("MADARA_SUSANOO missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            st.wrapMode = WrapMode.ClampForever;
            st.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            // Blends in over 0.1 s from nothing or from the idle, run and fall loops, and over a
            // quicker 0.06 s when another action was running.
            Anim.CrossFade(a.clip, current == null || current == "nut0" || current == "run1" || current == "dow0" ? 0.1f : 0.06f);
            current = a.clip;
            st.time = a.startF / 30f;
        }

        public void EndAction(ActionPlay a)
        {
            // A stale end for an action that has since been replaced is ignored.
            if (Action != a) return;
            Action = null;
            current = null;
        }

        /// Plays the loop if it is not already the current clip, otherwise just holds its speed.
        void Loop(string clip, float speed, float fade = 0.2f)
        {
            // Speed is updated every call, but the crossfade only happens when the loop is not
            // already current, so repeated calls keep the clip playing.
            var st = Anim[clip];
            if (!st) return;
            st.speed = speed;
            if (current != clip) { Anim.CrossFade(clip, fade); current = clip; }
        }

        /// Frame inside the currently playing action, or -1.
        public float ActionFrame => Action == null ? -1f : Action.Frame;

        /// <summary>
        /// The class's execution order of 1001 runs this LateUpdate after components with lower
        /// order values. Giant instances skip everything below.
        /// </summary>
        void LateUpdate()
        {
            if (!body || !Root) return;
            if (Giant) { GiantFrame(); return; }

            bool alive = body.healthComponent && body.healthComponent.alive;
            // The form is wanted only while the controller says Susanoo, the body is alive and the
            // visual is not dying.
            bool want = ctrl && ctrl.CurrentForm == MadaraController.Form.Susanoo && alive && !madara.Dying;

            if (want && (State == Phase.Hidden || State == Phase.Dissolving)) Begin(Phase.Building);
            else if (!want && (State == Phase.Building || State == Phase.Shown)) Begin(Phase.Dissolving);
            if (State == Phase.Hidden) return;

            float age = Time.time - phaseStart;
            if (State == Phase.Building && age >= BuildTime) { State = Phase.Shown; phaseStart = Time.time; }
            // A dead body's dissolve ends after 0.35 s. Ending hides the root and stops the trail,
            // slash ribbon, band and light pool together.
            if (State == Phase.Dissolving && age >= (alive ? DissolveTime : 0.35f)) { State = Phase.Hidden; Root.gameObject.SetActive(false); trail.emitting = false; slash.Clear(); if (band) band.SetActive(false); if (pool) pool.SetActive(false); return; }

            Root.position = madara.Presentation.position;
            // Only yaw is followed; a forward that is nearly vertical leaves the last rotation in
            // place.
            var f = madara.Presentation.forward; f.y = 0f;
            if (f.sqrMagnitude > 1e-4f) Root.rotation = Quaternion.LookRotation(f.normalized, Vector3.up);
            float scale = ctrl ? ctrl.ConstructScale : 1f;
            // Build scale eases from 0.72 to 1 with an ease-out cubic. Halfway through the build,
            // 1 - 0.5³ = 0.875, so the scale is 0.72 + 0.28 × 0.875 ≈ 0.965.
            if (State == Phase.Building) scale *= Mathf.Lerp(0.72f, 1f, 1f - Mathf.Pow(1f - Mathf.Clamp01(age / BuildTime), 3f));
            var ls = transform.lossyScale;
            // Dividing by the parent's x scale makes the world size equal scale, assuming the
            // parent is scaled uniformly.
            Root.localScale = Vector3.one * scale / Mathf.Max(0.01f, ls.x);

            // An action without holdEnd ends on its own after its duration, so movement clips take
            // over again.
            if (Action != null && !Action.holdEnd && Action.Age >= Action.duration) Action = null;
            if (Action == null)
            {
                var cm = body.characterMotor;
                var mv = Motion ? Motion.Velocity : Vector3.zero;
                float hs = new Vector2(mv.x, mv.z).magnitude;
                bool grounded = !cm || cm.isGrounded;
                if (!grounded) airTime += Time.deltaTime;
                // A landing after more than 0.35 s airborne while Shown drops a ring sized 3.5
                // times the construct scale.
                if (grounded && !groundedBefore && airTime > 0.35f && State == Phase.Shown) Fx.Local(SusanooFx.Ring, Root.position, 3.5f * (ctrl ? ctrl.ConstructScale : 1f), Root.position + Root.forward);
                // The landing clip plays at 1.3× and is protected for 0.32 s, unless horizontal
                // speed reaches 1.5 first.
                if (grounded && !groundedBefore && airTime > 0.35f && Anim["lan0"])
                {
                    var lan = Anim["lan0"]; lan.wrapMode = WrapMode.ClampForever; lan.speed = 1.3f;
                    Anim.CrossFade("lan0", 0.08f); lan.time = 0f; current = "lan0"; landUntil = Time.time + 0.32f;
                }
                if (grounded) airTime = 0f;
                groundedBefore = grounded;

                // Let the landing clip finish before handing over to a loop.
                if (Time.time < landUntil && current == "lan0" && hs < 1.5f) { }
                else if (!grounded)
                {
                    // While airborne, rising faster than 2 starts jmp0 once and holds its end;
                    // otherwise the fall loop dow0 plays.
                    if (mv.y > 2f)
                    {
                        var jmp = Anim["jmp0"];
                        if (current != "jmp0" && jmp) { jmp.wrapMode = WrapMode.ClampForever; jmp.speed = 1f; Anim.CrossFade("jmp0", 0.12f); jmp.time = 0f; current = "jmp0"; }
                    }
                    else Loop("dow0", 1f, 0.25f);
                }
                else if (hs > 1.2f) Loop("run1", Mathf.Clamp(hs / 8.5f, 0.6f, 1.6f), 0.2f);
                else
                {
                    // Idle below 1.2 horizontal speed. Above it, run1 plays at hs / 8.5 clamped to
                    // 0.6 to 1.6, so 12 m/s gives about 1.41.
                    Loop("nut0", 1f, 0.25f);
                    if (FreezeNut >= 0f) { var s = Anim["nut0"]; if (s) { s.speed = 0f; s.time = FreezeNut / 30f; } }
                }
            }
            else groundedBefore = body.characterMotor ? body.characterMotor.isGrounded : true;
            // Actions with warp data drive the clip by hand: the speed is zeroed and the time is
            // set from Action.Frame each frame.
            if (Action != null && Action.warp != null)
            {
                var st = Anim[Action.clip];
                if (st) { st.speed = 0f; st.time = Action.Frame / 30f; }
            }

            // Runs after the clip choice and root placement so every effect samples this frame's
            // pose.
            Look(age, alive, scale);

            // Moves at 6 per second, so the guard fades fully in or out in about 0.17 s, and only
            // while Shown.
            guardK = Mathf.MoveTowards(guardK, ctrl && ctrl.Guarding && State == Phase.Shown ? 1f : 0f, Time.deltaTime * 6f);
            // The plate is built on the first guard and keeps updating until guardK reaches 0 and
            // hides it.
            if (guardK > 0f || (plate && plate.activeSelf))
            {
                if (!plate) plate = GuardPlate(Root);
                plate.SetActive(guardK > 0f);
                float pulse = 1f + 0.12f * Mathf.Sin(Time.time * 9f);
                // Alpha is 0.3 times a 9 rad/s pulse, with breath amplified 1.6×, plus 0.55 times
                // the attack flash, all scaled by guardK.
                plateMat.SetColor("_TintColor", new Color(0.12f, 0.34f, 1f, (0.3f * pulse * (1f + (lookBreath - 1f) * 1.6f) + 0.55f * lookFlash) * guardK));
            }
            // Ripples only exist once the plate does.
            if (plate) UpdateRipples();

            // A swing is an atk or itm clip that SusanooBlade has blade samples for.
            bool isSwing = Action != null && (Action.clip.StartsWith("atk") || Action.clip.StartsWith("itm")) && SusanooBlade.Has(Action.clip);
            bool slashing = false; Vector3 hilt = Vector3.zero, tip = Vector3.zero;
            if (isSwing)
            {
                SusanooBlade.Sample(Action.clip, Action.Frame, out var b0, out var b1);
                hilt = Root.position + Root.rotation * (b0 * scale);
                tip = Root.position + Root.rotation * (b1 * scale);
                // The tip is pushed 1.2 × scale past the sampled blade end along the blade.
                tip += (tip - hilt).normalized * 1.2f * scale;
                // The ribbon only draws while Shown, on atk clips, with tip speed above 30.
                slashing = State == Phase.Shown && Action.clip.StartsWith("atk") && SusanooBlade.TipSpeed(Action.clip, Action.Frame) > 30f;
            }
            if (slashing && (PerfMask & 16) == 0)
            {
                float frame = Action.Frame;
                // When the frame has moved on within 0.12 s of the last sample, the gap is filled
                // at 0.25-frame steps, capped at 16. A jump of 1 frame gives n = 4: three extra
                // points at 0.25, 0.5 and 0.75 of the way, with times spread to match, before
                // Update adds the current one.
                if (slashFrame >= 0f && frame > slashFrame && Time.time - slashTime < 0.12f)
                {
                    int n = Mathf.Clamp(Mathf.CeilToInt((frame - slashFrame) / 0.25f), 1, 16);
                    for (int i = 1; i < n; i++)
                    {
                        float cf = Mathf.Lerp(slashFrame, frame, i / (float)n);
                        SusanooBlade.Sample(Action.clip, cf, out var b0, out var b1);
                        var h = Root.position + Root.rotation * (b0 * scale);
                        var t = Root.position + Root.rotation * (b1 * scale);
                        t += (t - h).normalized * 1.2f * scale;
                        // The ribbon's inner edge sits 80% of the way from hilt to tip, so only
                        // the outer fifth leaves a band.
                        slash.Push(Vector3.Lerp(h, t, 0.8f), t, Mathf.Lerp(slashTime, Time.time, i / (float)n));
                    }
                }
                // Remembered so the next frame can fill the gap; outside a slash the -1 stops any
                // fill.
                slashFrame = frame; slashTime = Time.time;
            }
            else slashFrame = -1f;
            slash.Update(slashing && (PerfMask & 16) == 0, Vector3.Lerp(hilt, tip, 0.8f), tip, flames, scale);
            // Gouge marks are only tried during a live slash; Gouge throttles them itself.
            if (slashing) Gouge(hilt, tip, scale);
        }

        void Look(float age, bool alive, float scale)
        {
            // The owner sees the tuned opacity; other players see OtherAlpha.
            float a = body.hasEffectiveAuthority ? Tuning.SusanooAlpha.Value : OtherAlpha;
            // Right after HitFlash, GuardFlash - now is 0.25, so atkPulse starts at 0.625 and
            // falls to 0 over 0.25 s; a heavy hit adds up to HeavyBright on top.
            float atkPulse = Mathf.Clamp01(GuardFlash - Time.time) * 2.5f;
            float heavyPulse = Mathf.Clamp01((HeavyUntil - Time.time) / HeavyTime);
            atkPulse += heavyPulse * HeavyBright;
            // FreezeNut pins the clock at 10 so breath, flicker and oscillators hold still.
            float now = FreezeNut >= 0f ? 10f : Time.time;
            float breath = 1f + BreathAmp * Mathf.Sin(now * BreathHz * 6.2832f) + FlickAmp * (Mathf.PerlinNoise(now * FlickHz, seed) - 0.5f) * 2f;
            lookBreath = breath; lookFlash = atkPulse;

            float maxK = 0f;
            float gScale = Giant ? GiantThin : 1f;
            foreach (var p in parts)
            {
                // In Giant mode ribs are 0 and other regions take GiantWeight; otherwise
                // PartWeight follows the phase, scaled by CleaverFade.
                float k = Giant ? (p.region == "rib" ? 0f : GiantWeight(p.region)) : PartWeight(p.region, age, alive) * CleaverFade;
                // Hide gates win over the build/dissolve weight.
                if ((HideMask & Bit(p)) != 0) k = 0f;
                // IsoMask bit 4 hides the crest, 2 the other fire parts and 1 the shell parts.
                if ((IsoMask & (p.crest ? 4 : p.fire ? 2 : 1)) != 0) k = 0f;
                if (p.star) k *= StarK;
                maxK = Mathf.Max(maxK, k);
                // Rib renderers are kept disabled here; the separate rib arc objects draw the
                // ribs.
                if (p.region == "rib") { if (p.r.enabled) p.r.enabled = false; continue; }
                // The renderer is only toggled when its state changes. Weights at or below 0.002
                // count as off and skip the tint work.
                if (p.r.enabled != k > 0.002f) p.r.enabled = k > 0.002f;
                if (k <= 0.002f) continue;

                if (p.crest) p.m.SetColor("_TintColor", new Color(CrestR, CrestG, CrestB, CrestAlpha * k));
                else if (p.fire) p.m.SetColor("_TintColor", new Color(FireR, FireG, FireB, FireAlpha * k * (1f + atkPulse) * breath * (p.tsuba ? TsubaK : 1f) * (p.blade ? BladeBoost : 1f) * gScale));
                else
                {
                    // The depth pass is dropped once a part's weight falls to 0.55 or lower, and
                    // added back above it; ApplyPart only runs when that flips.
                    bool pre = k > 0.55f;
                    if (p.preOn != pre) { p.preOn = pre; ApplyPart(p); }
                    // Build/dissolve pop peaks just inside the sweep band.
                    float pop = (State == Phase.Building || State == Phase.Dissolving) ? BuildPop * 4f * k * (1f - k) : 0f;
                    // Halfway through a fade, with k = 0.5 and the default BuildPop, pop = 1.4 × 4
                    // × 0.25 = 1.4, so emission rises 2.4× before breath.
                    float em = 0.5f * ShellBoost * InnerEmission * (1f + atkPulse * 0.6f + pop) * (1f + (breath - 1f) * 0.8f);
                    // Alpha is capped at 1, since ArmOpacity and the pulses can push the product
                    // past it.
                    p.m.SetColor("_TintColor", new Color(em, em, em, Mathf.Min(1f, a * ArmOpacity * k * (1f + atkPulse * 0.5f + pop * 0.8f) * breath * gScale)));
                }
            }
            // maxK is the strongest visible part's weight, thinned in Giant mode; it drives the
            // light, envelopes, pool, wisps and the layered passes.
            maxK *= gScale;

            LayerColors(maxK, breath, atkPulse, scale, now);
            if (envIn)
            {
                float osc = Mathf.Sin(now * EnvHz * 6.2832f);
                float oso = Mathf.Sin(now * EnvHz * 6.2832f - 1.4f);
                float u = scale * EnvUnit;
                envIn.SetFloat("_OffsetAmount", EnvIn * u * (1f + EnvThick * osc));
                envOut.SetFloat("_OffsetAmount", EnvOut * u * (1f + EnvThick * oso));
                envIn.SetColor("_TintColor", new Color(EnvR, EnvG, EnvB, EnvInAlpha * maxK * (1f + EnvBright * osc + atkPulse * 0.5f)));
                envOut.SetColor("_TintColor", new Color(EnvR * 0.8f, EnvG * 0.9f, EnvB, EnvOutAlpha * maxK * (1f + EnvBright * oso + atkPulse * 0.5f)));
            }
            // IsoMask bit 256 turns the light off. A giant's light range grows with its scale.
            if (glow) { glow.intensity = (IsoMask & 256) != 0 ? 0f : GlowLight * maxK * (1f + atkPulse) * breath; if (Giant) glow.range = 10f * scale; }
            if (wisps && wisps.gameObject.activeSelf != ((IsoMask & 128) == 0)) wisps.gameObject.SetActive((IsoMask & 128) == 0);

            // The material stacks are rebuilt only when either mask has changed since the last
            // apply.
            if (PerfMask != appliedMask || IsoMask != appliedIso) ApplyPerfMask();
            // Recoil runs after LateUpdate has placed Root this frame, so its offset is added to a
            // fresh position and never builds up.
            Recoil(scale);
            RibArcs(age, alive);
            AuraWisps(maxK, scale);
            Ground(maxK * breath, scale);
            Eyes();
            StageEvents(age, scale);
        }

        /// <summary>
        /// Returns 0 to 1 for a region at the given phase age. While Shown every region is 1 and
        /// ribs are 0.
        /// </summary>
        float PartWeight(string region, float age, bool alive)
        {
            if (State == Phase.Shown) return region == "rib" ? 0f : 1f;
            // H spreads region starts across the sweep window in order from legs to wings. With
            // defaults the span is 0.7: legs start at 0.455, torso at 0.665, head at 0.945 and
            // other regions at 1.085, each taking 0.26 s, so even the last region is done by
            // 1.345, inside BuildTime.
            System.Func<float,float> H = f => SweepStart + (SweepEnd - SweepStart) * f;
            float s;
            float soft = 0.26f;
            switch (region)
            {
                case "rib": s = RibStart; soft = 0.12f; break;
                case "legs": s = H(0.05f); break;
                case "cape": s = H(0.2f); break;
                case "torso": s = H(0.35f); break;
                case "arms": s = H(0.55f); break;
                case "head": s = H(0.75f); break;
                case "wings": s = H(0.82f); break;
                default: s = H(0.95f); break;
            }
            if (State == Phase.Building)
            {
                // Smoothstep fade-in. Ribs also fade out over the 0.3 s before the build ends, so
                // they are gone as Shown begins.
                float t = Mathf.Clamp01((age - s) / soft);
                if (region == "rib") t *= Mathf.Clamp01((BuildTime - 0.02f - age) / 0.3f);
                return t * t * (3f - 2f * t);
            }
            // Dissolve runs in reverse order, sword first, each region fading over 35% of the
            // span. With DissolveTime 0.95, arms start at 0.285 and are gone by 0.6175. Other
            // regions start at 0.665 and still sit at about 0.14 when the phase ends.
            float span = alive ? DissolveTime : 0.35f;
            float delay = region == "sword" ? 0.0f : region == "wings" ? 0.10f : region == "head" ? 0.18f :
                       region == "arms" ? 0.30f : region == "torso" ? 0.42f : region == "cape" ? 0.50f : region == "legs" ? 0.55f : 0.70f;
            if (region == "rib")
            {
                // Alive dissolve: pop in, hold, then fade out. A corpse drops them at once.
                if (!alive) return 0f;
                // Ribs peak at 0.9. They rise over 0.15 s from 35% of the span, hold, and fade
                // from 65% to 95%.
                float t0 = span * 0.35f, t1 = span * 0.95f;
                float sk = Mathf.Clamp01((age - t0) / 0.15f);
                float se = Mathf.Clamp01((t1 - age) / (span * 0.3f));
                return sk * se * 0.9f;
            }
            float de = delay * span;
            return 1f - Mathf.Clamp01((age - de) / (span * 0.35f));
        }

        void Begin(Phase p)
        {
            State = p;
            phaseStart = Time.time;
            Root.gameObject.SetActive(true);
            // Clearing the stage bits lets the sweep and ring fire again on the next build.
            stagesFired = 0;
            if (p == Phase.Building)
            {
                // Clearing current makes ent0 blend in over the longer 0.1 s.
                current = null; Action = null;
                var ent = new ActionPlay { clip = "ent0", startF = 0, endF = 18, duration = 0.85f };
                PlayAction(ent);
            }
            if (p == Phase.Dissolving)
            {
                // end0 holds its last frame, so the closing pose stays until the root hides.
                var end = new ActionPlay { clip = "end0", startF = 0f, endF = 27f, duration = DissolveTime, holdEnd = true };
                PlayAction(end);
                trail.emitting = false;
                // The closing sound and voice only play for a living body.
                if (body.healthComponent && body.healthComponent.alive)
                {
                    Snd.Sfx("Susanoo_End", body.gameObject);
                    Snd.Voice(body, "S_End", 1.4f, false);
                }
            }
        }

        public static Material TongueMat
        {
            // Built on first access and shared.
            get { if (!tongueMat) tongueMat = Fx.Additive(TongueTex); return tongueMat; }
        }

        /// A single flame tongue, widest at the base and leaning as it rises.
        public static Texture2D TongueTex
        {
            get
            {
                // Generated once; the cached field is set before the pixels are filled.
                if (tongueTex) return tongueTex;
                const int W = 32, H = 64;
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                tex.name = "MadaraFlameTongue";
                tongueTex = tex;
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // u runs -1 to 1 across and v runs 0 to 1 up. The flame narrows from 0.8 wide
                    // at the base to 0.25 at the top and leans on a sine of height. It fades in
                    // over the bottom 18% and out over the top half. Colour stays white, so tint
                    // comes from the material and particles.
                    float u = x / (W - 1f) * 2f - 1f, v = y / (H - 1f);
                    float width = Mathf.Lerp(0.8f, 0.25f, Mathf.Pow(v, 0.8f));
                    float lean = 0.1f * Mathf.Sin(v * 7f) * v;
                    float body = 0.8f * Mathf.SmoothStep(0f, 1f, (1f - Mathf.Abs(u)) / 0.35f) * Mathf.Exp(-Mathf.Pow((u - lean) / width, 2f) * 3.2f)
                               * Mathf.SmoothStep(0f, 1f, v / 0.18f) * Mathf.SmoothStep(0f, 1f, (1f - v) / 0.5f);
                    px[y * W + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(body));
                }
                tongueTex.SetPixels(px);
                tongueTex.Apply(true);
                return tongueTex;
            }
        }

        static Texture2D NoiseTex
        {
            get
            {
                if (noiseTex) return noiseTex;
                // A 64-pixel texture sampled from an 8×8 lattice of values from a fixed seed,
                // smoothly interpolated. Every run makes the same texture. The % 8 indices wrap
                // the last cell onto the first, so it tiles seamlessly; grey runs from CloudLo to
                // 1.
                const int N = 64;
                var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                tex.name = "MadaraChakraNoise";
                noiseTex = tex;
                var r = new System.Random(11);
                float[,] cell = new float[8, 8];
                for (int j = 0; j < 8; j++) for (int i = 0; i < 8; i++) cell[j, i] = (float)r.NextDouble();
                var px = new Color[N * N];
                for (int v = 0; v < N; v++)
                for (int u = 0; u < N; u++)
                {
                    float gx = u / (float)N * 8f, gy = v / (float)N * 8f;
                    int ax = (int)gx, ay = (int)gy;
                    float fx = Mathf.SmoothStep(0f, 1f, gx - ax), fy = Mathf.SmoothStep(0f, 1f, gy - ay);
                    float h = Mathf.Lerp(Mathf.Lerp(cell[ax % 8, ay % 8], cell[(ax + 1) % 8, ay % 8], fx),
                                         Mathf.Lerp(cell[ax % 8, (ay + 1) % 8], cell[(ax + 1) % 8, (ay + 1) % 8], fx), fy);
                    float grey = Mathf.Lerp(CloudLo, 1f, Mathf.SmoothStep(0f, 1f, h));
                    px[v * N + u] = new Color(grey, grey, grey, grey);
                }
                noiseTex.SetPixels(px);
                noiseTex.Apply(true);
                return noiseTex;
            }
        }

        /// <summary>
        /// Switches on the shader's cloud masking with two layers of NoiseTex.
        /// </summary>
        static void Living(Material m)
        {
            m.EnableKeyword("USE_CLOUDS");
            m.SetFloat("_CloudsOn", 1f);
            m.SetTexture("_Cloud1Tex", NoiseTex);
            m.SetTexture("_Cloud2Tex", NoiseTex);
            // The second layer at a different scale and scroll keeps it from moving as one copy of the first.
            m.SetTextureScale("_Cloud1Tex", Vector2.one * CloudScale);
            m.SetTextureScale("_Cloud2Tex", new Vector2(CloudScale * 1.7f, CloudScale * 0.8f));
            // Layer one scrolls at (ScrollU, ScrollV). Layer two drifts the other way at 1.5 times
            // the sideways speed and rises at 0.7 times the vertical speed.
            m.SetVector("_CutoffScroll", new Vector4(ScrollU, ScrollV, -ScrollU * 1.5f, ScrollV * 0.7f));
        }

        static Texture2D envNoise;
        static bool loggedProps;
        /// <summary>
        /// Same tiling lattice as NoiseTex with seed 23. Its grey is contrast-stretched by
        /// smoothstep between 0.15 and 0.85 rather than floored.
        /// </summary>
        static Texture2D EnvNoise
        {
            get
            {
                if (envNoise) return envNoise;
                const int N = 64;
                var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                tex.name = "MadaraAuraNoise"; envNoise = tex;
                var r = new System.Random(23);
                float[,] cell = new float[8, 8];
                for (int j = 0; j < 8; j++) for (int i = 0; i < 8; i++) cell[j, i] = (float)r.NextDouble();
                var px = new Color[N * N];
                for (int v = 0; v < N; v++)
                for (int u = 0; u < N; u++)
                {
                    float gx = u / (float)N * 8f, gy = v / (float)N * 8f;
                    int ax = (int)gx, ay = (int)gy;
                    float fx = Mathf.SmoothStep(0f, 1f, gx - ax), fy = Mathf.SmoothStep(0f, 1f, gy - ay);
                    float h = Mathf.Lerp(Mathf.Lerp(cell[ax % 8, ay % 8], cell[(ax + 1) % 8, ay % 8], fx),
                                         Mathf.Lerp(cell[ax % 8, (ay + 1) % 8], cell[(ax + 1) % 8, (ay + 1) % 8], fx), fy);
                    float grey = Mathf.SmoothStep(0.15f, 0.85f, h);
                    px[v * N + u] = new Color(grey, grey, grey, grey);
                }
                envNoise.SetPixels(px); envNoise.Apply(true);
                return envNoise;
            }
        }

        /// <summary>
        /// Returns null when the shader lacks vertex offset or fresnel, so callers must check. The
        /// outer layer draws after the inner one, at queue 2997 against 2996.
        /// </summary>
        static Material EnvMaterial(bool outer)
        {
            var m = Fx.Transparent(true);
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_Cull", (int)CullMode.Back);
            m.renderQueue = outer ? 2997 : 2996;
            if (!m.HasProperty("_OffsetAmount") || !m.HasProperty("_FresnelPower"))
            {
                Plugin.Log.LogInfo("MADARA_SUSANOO no vertex offset/fresnel: envelope off");
                return null;
            }
            m.EnableKeyword("VERTEXOFFSET"); m.SetFloat("_VertexOffsetOn", 1f);
            m.SetFloat("_OffsetAmount", outer ? EnvOut : EnvIn);
            m.EnableKeyword("FRESNEL"); m.SetFloat("_FresnelOn", 1f);
            m.SetFloat("_FresnelPower", outer ? EnvPowerOut : EnvPowerIn);
            m.EnableKeyword("USE_CLOUDS"); m.SetFloat("_CloudsOn", 1f);
            m.SetTexture("_Cloud1Tex", EnvNoise); m.SetTexture("_Cloud2Tex", EnvNoise);
            m.SetTextureScale("_Cloud1Tex", Vector2.one * EnvCloud);
            m.SetTextureScale("_Cloud2Tex", new Vector2(EnvCloud * 1.6f, EnvCloud * 0.7f));
            // The two layers rise at different speeds.
            m.SetVector("_CutoffScroll", new Vector4(0.05f, EnvScrollV * (outer ? 1.3f : 1f), -0.07f, EnvScrollV * 0.8f));
            return m;
        }

        /// <summary>
        /// Logs the shader's property names once per process. Returns null without a fresnel term;
        /// SetupLayers builds rimMat through Hull instead.
        /// </summary>
        static Material RimMaterial()
        {
            var m = Fx.Transparent(true);
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_Cull", (int)CullMode.Back);
            m.renderQueue = 2995;
            if (!loggedProps)
            {
                loggedProps = true;
                var s = m.shader;
                var sb = new System.Text.StringBuilder("MADARA_SUSANOO cloudremap props:");
                for (int i = 0; i < s.GetPropertyCount(); i++) sb.Append(" " + s.GetPropertyName(i));
                Plugin.Log.LogInfo(sb.ToString());
            }
            if (!m.HasProperty("_FresnelPower"))
            {
                Plugin.Log.LogInfo("MADARA_SUSANOO no fresnel term: rim pass off");
                return null;
            }
            m.EnableKeyword("FRESNEL");  // does nothing unless _FresnelOn is also set
            if (m.HasProperty("_FresnelOn")) m.SetFloat("_FresnelOn", 1f);
            m.SetFloat("_FresnelPower", RimPower);
            Living(m);
            return m;
        }

        /// <summary>
        /// Splits the rib mesh into RibBandCount submeshes by height, each with its own copy of the
        /// rib material, so bands can fade one at a time. Vertex heights come from the baked
        /// current pose in Root space. Any exception logs and leaves ribMats null.
        /// </summary>
        void BuildRibBands(Transform rig)
        {
            try
            {
                Part src = null;
                foreach (var p in parts) if (p.region == "rib" && p.r is SkinnedMeshRenderer) { src = p; break; }
                if (src == null) return;
                var smr = (SkinnedMeshRenderer)src.r;
                var mesh = smr.sharedMesh;
                if (!mesh) return;

                // Height of each vertex in Root space decides which band it falls in.
                var baked = new Mesh(); smr.BakeMesh(baked);
                var bv = baked.vertices;
                float[] ny = new float[bv.Length];
                float minY = float.MaxValue, maxY = float.MinValue;
                for (int i = 0; i < bv.Length; i++)
                {
                    ny[i] = Root.InverseTransformPoint(smr.transform.TransformPoint(bv[i])).y;
                    minY = Mathf.Min(minY, ny[i]); maxY = Mathf.Max(maxY, ny[i]);
                }
                Object.Destroy(baked);

                var tris = mesh.triangles;
                var band = new List<int>[RibBandCount];
                for (int b = 0; b < RibBandCount; b++) band[b] = new List<int>();
                for (int t = 0; t < tris.Length; t += 3)
                {
                    float c = (ny[tris[t]] + ny[tris[t + 1]] + ny[tris[t + 2]]) / 3f;
                    // A triangle goes into the band holding its centroid height. With 5 bands over
                    // heights 0 to 4, a centroid at 2.5 gives 2.5 / 4 × 5 = 3.125, which is band
                    // 3; the top height is clamped into band 4.
                    int b = Mathf.Clamp((int)((c - minY) / Mathf.Max(1e-4f, maxY - minY) * RibBandCount), 0, RibBandCount - 1);
                    band[b].Add(tris[t]); band[b].Add(tris[t + 1]); band[b].Add(tris[t + 2]);
                }

                // The split works on a copy, so the original shared mesh is left untouched.
                var split = Object.Instantiate(mesh);
                split.name = mesh.name + "_bands";
                split.subMeshCount = RibBandCount;
                for (int b = 0; b < RibBandCount; b++) split.SetTriangles(band[b], b);

                smr.sharedMesh = split;
                ribMats = new Material[RibBandCount];
                ribPop = new float[RibBandCount];
                for (int b = 0; b < RibBandCount; b++) ribMats[b] = new Material(src.m);
                smr.sharedMaterials = ribMats;
                ribR = smr;
                Plugin.Log.LogInfo("MADARA_SUSANOO rib bands " + RibBandCount + " y " + minY.ToString("0.00") + ".." + maxY.ToString("0.00"));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_SUSANOO rib bands " + e.Message); ribMats = null; }
        }

        Material[] ribMats;
        Renderer ribR;
        float[] ribPop;

        /// Each band's alpha goes through the material it sits under.
        void RibBands(float age, float regionK)
        {
            bool bld = State == Phase.Building;
            float any = 0f;
            float a0 = body.hasEffectiveAuthority ? Tuning.SusanooAlpha.Value : OtherAlpha;
            for (int b = 0; b < RibBandCount; b++)
            {
                // Bottom band first.
                int rank = RibBandCount - 1 - b;
                float k;
                if (bld)
                {
                    float t0 = RibStart + (RibEnd - RibStart) * rank / RibBandCount;
                    k = Mathf.Clamp01((age - t0) / 0.1f) * Mathf.Clamp01((BuildTime - 0.02f - age) / 0.3f);
                    // The first frame a band shows during a build records its pop time and plays
                    // its sound; a nonzero ribPop stops it firing again.
                    if (k > 0f && ribPop[b] == 0f) { ribPop[b] = Time.time; if (body) Snd.Sfx("Sus_Rib", body.gameObject); Combat.Trace?.Invoke("SUS_STAGE rib " + rank + " age=" + age.ToString("0.00") + " enabled=" + ribR.enabled + " vis=" + ribR.isVisible + " c=" + (ribR.bounds.center - Root.position).ToString("F2") + " s=" + ribR.bounds.size.ToString("F2") + " a=" + ribMats[b].GetColor("_TintColor").a.ToString("0.00") + " rt=" + Time.realtimeSinceStartup.ToString("0.000")); }
                }
                else k = regionK;

                // The pop decays over 0.18 s, raising intensity up to 3.2× and alpha up to 2×.
                float pop = ribPop[b] > 0f ? Mathf.Clamp01(1f - (Time.time - ribPop[b]) / 0.18f) : 0f;
                any = Mathf.Max(any, k);
                float intensity = ShellBoost * (1f + pop * 2.2f);
                ribMats[b].SetColor("_TintColor", new Color(ShellR * intensity, ShellG * intensity, ShellB * intensity, Mathf.Min(1f, a0 * 1.3f * k * (1f + pop))));
            }
            if (ribR.enabled != (any > 0.002f)) ribR.enabled = any > 0.002f;
            // Pops are cleared outside Building so the next build replays them.
            if (!bld) for (int b = 0; b < RibBandCount; b++) ribPop[b] = 0f;
        }

        /// <summary>
        /// Builds the spine quad plus RibPairs arc groups, each holding two mirrored meshes that
        /// share one material. Heights step from 4.0 down to 2.7. Radius widens down the ribs:
        /// about 1.0 for the first and 1.32 for the last with six pairs.
        /// </summary>
        void BuildRibArcs()
        {
            spineMat = Fx.Additive(WindFx.ArcTex);
            spine = Fx.Quad(Root, spineMat, "Susanoo spine");
            spine.SetActive(false);

            for (int i = 0; i < RibPairs; i++)
            {
                float t = i / (float)(RibPairs - 1);
                float height = Mathf.Lerp(4.0f, 2.7f, t);
                float radius = Mathf.Lerp(0.8f, 1.35f, Mathf.Sin(Mathf.Lerp(0.2f, 1f, t) * Mathf.PI * 0.6f));
                var m = Fx.Additive(WindFx.ArcTex);
                var go = new GameObject("Susanoo rib " + i);
                go.transform.SetParent(Root, false);
                go.transform.localPosition = new Vector3(0, height, -0.15f);
                foreach (float side in new[] { -1f, 1f })
                {
                    var bone = new GameObject("bone");
                    bone.transform.SetParent(go.transform, false);
                    bone.AddComponent<MeshFilter>().sharedMesh = RibMesh(side, radius);
                    var r = bone.AddComponent<MeshRenderer>();
                    r.sharedMaterial = m;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                go.SetActive(false);
                ribs.Add(new Rib { go = go, m = m, y = height });
            }
        }

        /// <summary>
        /// A strip of 21 vertex pairs. The angle sweeps from 0.12 to 2.35 rad, so the arc goes out
        /// to the side, drops one unit and curls behind. side mirrors it across x, and the
        /// thickness is along y.
        /// </summary>
        static Mesh RibMesh(float side, float R)
        {
            const int SEG = 20;
            var v = new Vector3[(SEG + 1) * 2];
            var uv = new Vector2[v.Length];
            var tri = new int[SEG * 6];
            for (int s = 0; s <= SEG; s++)
            {
                float t = s / (float)SEG;
                float ang = Mathf.Lerp(0.12f, 2.35f, t);
                // Out to the side, down, and around behind.
                var c = new Vector3(side * R * Mathf.Sin(ang) * 1.05f, -1.0f * Mathf.Pow(t, 1.4f), -R * Mathf.Cos(ang) * 0.9f);
                // Thickness tapers from 0.3 to 0.07. Near the root it starts at 30% of that and
                // reaches full by about 4% of the length.
                float th = Mathf.Lerp(0.3f, 0.07f, t) * Mathf.Clamp01(t / 0.06f + 0.3f);
                var rad = new Vector3(0, 1, 0) * th * 0.5f;
                v[s * 2] = c - rad; v[s * 2 + 1] = c + rad;
                uv[s * 2] = new Vector2(0, t); uv[s * 2 + 1] = new Vector2(1, t);
                if (s < SEG)
                {
                    int o = s * 6, b = s * 2;
                    tri[o] = b; tri[o + 1] = b + 1; tri[o + 2] = b + 2;
                    tri[o + 3] = b + 1; tri[o + 4] = b + 3; tri[o + 5] = b + 2;
                }
            }
            var m = new Mesh { name = "MadaraRib" };
            m.vertices = v; m.uv = uv; m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// With defaults the spine and ribs are gated by sweepK, full until age 0.54 and gone by
        /// 0.74. The spine appears from 0.08 and is full by 0.18. Ribs show only while building, or
        /// during a living body's dissolve.
        /// </summary>
        void RibArcs(float age, bool alive)
        {
            bool building = State == Phase.Building;
            float sweepK = Mathf.Clamp01(1f - (age - (SweepStart + 0.12f)) / 0.2f);
            float k = building ? Mathf.Clamp01((age - RibStart + 0.04f) / 0.1f) * sweepK : 0f;
            if (spine)
            {
                bool on = k > 0.01f;
                if (spine.activeSelf != on) spine.SetActive(on);
                if (on)
                {
                    var cam = Fx.Cam();
                    spine.transform.localPosition = new Vector3(0, 2.75f, -0.35f);
                    if (cam)
                    {
                        Vector3 up = Root.up;
                        // The spine faces the camera about Root.up only, so it stays upright while
                        // turning.
                        Vector3 to = Vector3.ProjectOnPlane(cam.transform.forward, up);
                        if (to.sqrMagnitude > 1e-4f) spine.transform.rotation = Quaternion.LookRotation(to, up);
                    }
                    spine.transform.localScale = new Vector3(0.32f, 3.2f, 1f);
                    spineMat.SetColor("_TintColor", new Color(0.4f, 0.7f, 1f, RibAlpha * 0.8f * k));
                }
            }
            for (int i = 0; i < ribs.Count; i++)
            {
                var r = ribs[i];
                float start = RibStart + (RibEnd - RibStart) * i / ribs.Count;
                float ri = building ? Mathf.Clamp01((age - start) / 0.08f) * sweepK : 0f;
                // On a living dissolve, ribs come back from 30% of DissolveTime over 0.12 s. They
                // end at 0.97 × DissolveTime minus 0.04 s per step from the last index, so rib 0
                // fades first, and they peak at 0.85.
                if (State == Phase.Dissolving && alive)
                {
                    float s0 = DissolveTime * 0.3f;
                    ri = Mathf.Clamp01((age - s0) / 0.12f)
                       * Mathf.Clamp01((DissolveTime * 0.97f - (ribs.Count - 1 - i) * 0.04f - age) / (DissolveTime * 0.25f)) * 0.85f;
                    start = s0;
                }
                // Each rib plays its sound once per build; fired is cleared whenever the phase is
                // not Building.
                if (building && ri > 0f && !r.fired) { r.fired = true; if (body) Snd.Sfx("Sus_Rib", body.gameObject); Combat.Trace?.Invoke("SUS_STAGE rib " + i + " age=" + age.ToString("0.00") + " rt=" + Time.realtimeSinceStartup.ToString("0.000")); }
                if (!building) r.fired = false;
                bool on = ri > 0.01f;
                if (r.go.activeSelf != on) r.go.SetActive(on);
                if (!on) continue;
                // For 0.16 s after a rib's start it flashes: emission up to 2.5×, alpha up to 2×
                // and scale up to 1.08.
                float pass = Mathf.Clamp01(1f - (age - start) / 0.16f);
                float em = 1f + pass * 1.5f;
                r.m.SetColor("_TintColor", new Color(0.35f * em, 0.62f * em, 1f, Mathf.Min(1f, RibAlpha * ri * (1f + pass))));
                r.go.transform.localScale = Vector3.one * (1f + 0.08f * pass);
            }
        }

        /// <summary>
        /// An open unit cylinder one unit tall, centred on its origin, with 33 columns; U wraps the
        /// texture four times around.
        /// </summary>
        GameObject BuildBand(Transform parent)
        {
            const int SEG = 32;
            var verts = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int i = 0; i <= SEG; i++)
            {
                float a = i / (float)SEG * Mathf.PI * 2f;
                var c = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                verts.Add(c - Vector3.up * 0.5f); verts.Add(c + Vector3.up * 0.5f);
                uv.Add(new Vector2(i / (float)SEG * 4f, 0f)); uv.Add(new Vector2(i / (float)SEG * 4f, 1f));
                if (i < SEG) { int b = i * 2; tri.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 }); }
            }
            var mesh = new Mesh { name = "MadaraSusanooBand" };
            mesh.SetVertices(verts); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateBounds();
            var go = new GameObject("Susanoo build band");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            bandMat = Fx.Additive(WindFx.BandSoft);
            Living(bandMat);
            r.sharedMaterial = bandMat;
            go.SetActive(false);
            return go;
        }

        void StageEvents(float age, float scale)
        {
            bool building = State == Phase.Building;
            bool dissolving = State == Phase.Dissolving;

            float bandT = -1f;
            // During the build, bandT climbs from 0 to 1 over SweepEnd - SweepStart + 0.05 s, 0.75
            // s with defaults, and is held at 1 for 0.1 s more. A living dissolve runs it back
            // down over 85% of DissolveTime.
            if (building && age >= SweepStart - 0.05f && age <= SweepEnd + 0.1f)
                bandT = Mathf.Clamp01((age - (SweepStart - 0.05f)) / (SweepEnd - SweepStart + 0.05f));
            // Alive only: a corpse's exit sweeps no band.
            if (dissolving && body.healthComponent && body.healthComponent.alive && age <= DissolveTime * 0.85f)
                bandT = 1f - Mathf.Clamp01(age / (DissolveTime * 0.85f));
            if (band) band.SetActive(bandT >= 0f);
            if (bandT >= 0f && band)
            {
                // The band rises from 0.2 to 6.3. Its radius bulges from 1.3 to 1.9 at mid-climb
                // and narrows above 4.8 to 0.6× at the top. At bandT 0.5: height 3.25, radius 1.9.
                float h = Mathf.Lerp(0.2f, 6.3f, bandT);
                float rad = Mathf.Lerp(1.3f, 1.9f, Mathf.Sin(bandT * Mathf.PI)) * (h > 4.8f ? Mathf.Lerp(1f, 0.6f, (h - 4.8f) / 1.5f) : 1f);
                band.transform.localPosition = new Vector3(0, h, 0.1f);
                band.transform.localScale = new Vector3(rad, 0.32f, rad * 0.85f);
                // Alpha fades in over the first 8% and out over the last 10%, so the band is
                // invisible while held at bandT 1.
                float edge = Mathf.Clamp01(bandT / 0.08f) * Mathf.Clamp01((1f - bandT) / 0.1f);
                bandMat.SetColor("_TintColor", new Color(0.3f, 0.6f, 1f, BandAlpha * edge));
                // About 80% of frames emit one rising flame at a random point on the band's rim.
                if (flames && Random.value < 0.8f)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    Vector3 p = Root.TransformPoint(new Vector3(Mathf.Sin(a) * rad, h, Mathf.Cos(a) * rad * 0.85f));
                    flames.Emit(new ParticleSystem.EmitParams
                    {
                        position = p,
                        velocity = Vector3.up * Random.Range(2.5f, 4.5f) * scale,
                        startSize = Random.Range(0.5f, 1f) * scale,
                        startLifetime = Random.Range(0.3f, 0.5f),
                        startColor = Color.white
                    }, 1);
                }
            }

            if (!building) return;
            // Surge on the sweep front, the ring a beat later.
            if ((stagesFired & 1) == 0 && age >= SweepStart) { stagesFired |= 1; Snd.Sfx("Sus_Surge", body.gameObject); Combat.Trace?.Invoke("SUS_STAGE sweep age=" + age.ToString("0.00") + " rt=" + Time.realtimeSinceStartup.ToString("0.000")); }
            // Fires once per build at RingAt, with a ring twice the size of the landing one.
            if ((stagesFired & 2) == 0 && age >= RingAt)
            {
                stagesFired |= 2;
                Snd.Sfx("Sus_Boom", body.gameObject);
                Combat.Trace?.Invoke("SUS_STAGE ring age=" + age.ToString("0.00") + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
                Fx.Local(SusanooFx.Ring, Root.position, 7f * scale, Root.position + Root.forward);
            }
        }

        /// Soft light pool on the ground under the construct.
        void Ground(float k, float scale)
        {
            // The pool is created on first use under this object, not Root, and shown again after
            // an ended dissolve or a giant's fade hid it. It is placed by a 4-unit ray down from
            // one unit above Root and lifted 0.08 along the hit normal; when the ray misses it
            // sits at Root.
            if (!pool)
            {
                poolMat = Fx.Additive(Fx.Soft);
                pool = Fx.Quad(transform, poolMat, "Susanoo light pool");
            }
            if (!pool.activeSelf) pool.SetActive(true);
            Vector3 at = Root.position;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                at = hit.point + hit.normal * 0.08f;
            pool.transform.position = at;
            pool.transform.rotation = Quaternion.LookRotation(Vector3.down, Root.forward);
            // A giant's pool grows only with the square root of its scale.
            pool.transform.localScale = Vector3.one * PoolSize * (Giant ? Mathf.Sqrt(scale) : scale) / Mathf.Max(0.01f, transform.lossyScale.x);
            poolMat.SetColor("_TintColor", new Color(0.25f, 0.5f, 1f, PoolAlpha * Mathf.Clamp01(k)));
        }

        /// <summary>
        /// Also starts an attack pulse of the same strength, so the layered passes brighten with the
        /// eyes.
        /// </summary>
        public void EyeFlare(float strength) { eyeAt = Time.time; eyeStr = strength; AttackPulse(strength); }

        /// Short camera-facing flare over both eyes after EyeFlare.
        void Eyes()
        {
            // k fades from strength to 0 over 0.3 s. The two quads and the eye bones are looked up
            // only the first time k is nonzero.
            float k = Mathf.Clamp01(1f - (Time.time - eyeAt) / 0.3f) * eyeStr;
            if (k <= 0f && eyeQ == null) return;
            if (eyeQ == null)
            {
                eyes = new[] { Bone("eye_l"), Bone("eye_r") };
                eyeM = Fx.Additive(Fx.Soft);
                eyeQ = new GameObject[2];
                for (int i = 0; i < 2; i++) eyeQ[i] = Fx.Quad(transform, eyeM, "Susanoo eye flare");
            }
            var cam = Fx.Cam();
            for (int i = 0; i < 2; i++)
            {
                // A quad shows only while Shown, while the flare is above 0.01 and while its eye
                // bone exists.
                bool on = k > 0.01f && eyes[i] && State == Phase.Shown;
                eyeQ[i].SetActive(on);
                if (!on) continue;
                eyeQ[i].transform.position = eyes[i].position;
                if (cam) eyeQ[i].transform.rotation = cam.transform.rotation;
                // Size 0.3 + 0.45k, scaled for a giant and divided by the parent's scale to stay
                // at world size.
                eyeQ[i].transform.localScale = Vector3.one * (0.3f + 0.45f * k) * (Giant ? GiantScale : 1f) / Mathf.Max(0.01f, transform.lossyScale.x);
            }
            eyeM.SetColor("_TintColor", new Color(0.75f, 0.9f, 1f, Mathf.Clamp01(k) * 0.55f));
        }

        void Wisps(float total, float scale, float age)
        {
            // Skipped below 0.05 total weight, while hidden, or when PerfMask bit 4 or IsoMask bit
            // 64 is set.
            if (!flames || wispBones.Count == 0 || total <= 0.05f || State == Phase.Hidden || (PerfMask & 4) != 0 || (IsoMask & 64) != 0) return;
            var cam = Fx.Cam();
            float dist = cam ? Vector3.Distance(cam.transform.position, Root.position) : 0f;
            float lod = dist > WispFar ? 0f : dist > WispFar * 0.5f ? 0.45f : 1f;
            // The accumulator turns rate into whole particles. At WispRate 22, full weight and 60
            // fps it gains about 0.37 a frame, so one flame leaves roughly every third frame; a
            // dissolve emits 2.5× as many.
            wispAcc += Time.deltaTime * WispRate * lod * total * (State == Phase.Dissolving ? 2.5f : 1f);
            while (wispAcc >= 1f)
            {
                wispAcc -= 1f;
                var bone = wispBones[Random.Range(0, wispBones.Count)];
                var dir = bone.position - Root.position;
                dir.y = 0f;
                // When a bone sits directly above or below Root's centre there is no horizontal
                // outward direction, so a random one is used.
                dir = dir.sqrMagnitude > 1e-3f ? dir.normalized : Random.insideUnitSphere;
                var pos = bone.position + dir * Random.Range(0.2f, 0.6f) * scale + Random.insideUnitSphere * 0.25f * scale;
                flames.Emit(new ParticleSystem.EmitParams
                {
                    position = pos,
                    velocity = (Vector3.up * Random.Range(2f, 3.6f) + dir * Random.Range(0.2f, 0.7f)) * scale,
                    startSize = Random.Range(0.9f, 1.8f) * scale,
                    startLifetime = Random.Range(0.45f, 0.8f),
                    startColor = new Color(0.55f, 0.78f, 1f, Random.Range(0.5f, 0.85f))
                }, 1);
            }
        }

        /// <summary>
        /// Always starts the heavy window for heavy hits, an attack pulse and a recoil away from
        /// the hit in the horizontal plane. The visual impact needs the plate. A light hit within
        /// 0.07 s of the last one still recoils but shows no new impact.
        /// </summary>
        public void GuardImpact(Vector3 at, bool heavy)
        {
            if (heavy) HeavyUntil = Time.time + HeavyTime;
            AttackPulse(heavy ? 1f : 0.5f);
            recoilAt = Time.time;
            recoilAmt = heavy ? RecoilHeavy : RecoilDist;
            Vector3 d = Root ? Root.position - at : Vector3.zero;
            d.y = 0f;
            // With no usable horizontal direction, the recoil pushes backwards from Root's facing.
            recoilDir = d.sqrMagnitude > 1e-3f ? d.normalized : Root ? -Root.forward : Vector3.back;
            if (!plate || !Root || (!heavy && Time.time - lastRipple < 0.07f)) return;
            lastRipple = Time.time;
            Vector3 o = plate.transform.position, to = at - o;
            // 4.6 is the plate's radius in GuardPlate, so the impact lands on the plate surface.
            float R = 4.6f * plate.transform.lossyScale.x;
            Vector3 lp = plate.transform.InverseTransformDirection(to.sqrMagnitude > 1e-4f ? to.normalized : plate.transform.forward);
            // Azimuth is clamped to ±55° inside the plate's ±60°. Elevation is compressed to 35%
            // plus 6° and clamped to -25..30. A level hit straight ahead lands at azimuth 0 and
            // elevation 6.
            float az = Mathf.Clamp(Mathf.Atan2(lp.x, lp.z) * Mathf.Rad2Deg, -55f, 55f);
            float el = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(lp.y, -1, 1)) * Mathf.Rad2Deg * 0.35f + 6f, -25f, 30f);
            // Rotate in plate space so elevation stays about the plate's own axes.
            Vector3 n = plate.transform.TransformDirection(Quaternion.Euler(-el, az, 0f) * Vector3.forward);
            Vector3 landAt = o + n * R;
            SusanooFx.GuardImpact(landAt + n * 0.3f, heavy);
            Combat.Trace?.Invoke("GUARD_IMPACT heavy=" + heavy + " plate=" + landAt.ToString("F1") + " az=" + az.ToString("0") + " el=" + el.ToString("0"));
        }

        void ApplyPerfMask()
        {
            // Recording the masks first means Look only calls this again after a new change.
            appliedMask = PerfMask;
            appliedIso = IsoMask;
            foreach (var p in parts) ApplyPart(p);
        }

        /// <summary>
        /// Stacks, after the base shell: depth pass, edge, rim, lines and aura hulls. Queue values,
        /// not list order, decide which draws first. Fire and rib parts keep their single material.
        /// </summary>
        void ApplyPart(Part p)
        {
            if (p.fire || p.region == "rib") return;
            var mats = new List<Material> { p.m };
            if (preMat && p.preOn) mats.Add(preMat);
            if (edgeMat && (IsoMask & 128) == 0) mats.Add(edgeMat);
            // Grip parts never get the rim. Outer arms skip it when the separate rimArms hull
            // exists, because that hull draws their rim without the hands.
            if (rimMat && !p.grip) { if (!(p.outer && p.region == "arms" && rimArms)) { if ((PerfMask & 1) == 0 && (IsoMask & 8) == 0) mats.Add(rimMat); } }
            if (p.lines && (IsoMask & 16) == 0) mats.Add(p.lines);
            // Only the outer torso and outer wings can reach this, since outer covers five regions
            // and arms, cape and legs are excluded. The arms get their aura from auraArms instead.
            if (p.outer && p.region != "arms" && p.region != "cape" && p.region != "legs" && (AuraParts & (p.region == "wings" ? 2 : 1)) != 0 && (PerfMask & 32) == 0 && (IsoMask & 32) == 0)
            {
                if (auraIn) mats.Add(auraIn); if (auraMat) mats.Add(auraMat);
            }
            p.r.sharedMaterials = mats.ToArray();
            // PerfMask bit 2 turns off the moving cloud mask on the base shell to save cost.
            if ((PerfMask & 2) != 0) p.m.DisableKeyword("USE_CLOUDS"); else p.m.EnableKeyword("USE_CLOUDS");
        }

        /// Vertex-offset hull over the body mesh, front faces culled so only the extruded shell shows.
        static Material Hull(bool add, int queue, float offset)
        {
            // Returns null when the shader has no vertex offset, and every caller checks for that.
            var m = Fx.Transparent(add);
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_Cull", (int)CullMode.Front);
            m.renderQueue = queue;
            if (!m.HasProperty("_OffsetAmount"))
            {
                Plugin.Log.LogInfo("MADARA_SUSANOO no vertex offset: hull off");
                return null;
            }
            m.EnableKeyword("VERTEXOFFSET"); m.SetFloat("_VertexOffsetOn", 1f);
            m.SetFloat("_OffsetAmount", offset);
            return m;
        }

        void SetupLayers()
        {
            preMat = Fx.Transparent(false);
            preMat.mainTexture = Texture2D.whiteTexture;
            // Zero/One blending leaves colour unchanged while ZWrite fills depth. At queue 2989 it
            // lays down the part's nearest surface first, so later layers are depth-tested against
            // it and its own back layers stay hidden.
            preMat.SetInt("_SrcBlend", (int)BlendMode.Zero);
            preMat.SetInt("_DstBlend", (int)BlendMode.One);
            preMat.SetInt("_ZWrite", 1);
            preMat.SetInt("_Cull", (int)CullMode.Back);
            preMat.renderQueue = 2989;
            preMat.SetColor("_TintColor", Color.white);

            edgeMat = Fx.Transparent(true);
            edgeMat.mainTexture = Texture2D.whiteTexture;
            edgeMat.SetInt("_Cull", (int)CullMode.Back);
            edgeMat.renderQueue = 2991;
            LivingFlow(edgeMat, FlowLoEdge);

            // The rim hull sits RimWidth out; the inner aura uses half of AuraScale and draws
            // before the outer at 2980 against 2981. LayerColors resets these offsets every frame.
            rimMat = Hull(true, 2992, RimWidth);
            auraIn = Hull(false, 2980, AuraScale * 0.5f);
            auraMat = Hull(false, 2981, AuraScale);
            foreach (var am in new[] { auraIn, auraMat })
            {
                if (!am) continue;
                am.EnableKeyword("USE_CLOUDS"); am.SetFloat("_CloudsOn", 1f);
                am.SetTexture("_Cloud1Tex", EnvNoise); am.SetTexture("_Cloud2Tex", EnvNoise);
                am.SetTextureScale("_Cloud1Tex", Vector2.one * 0.5f);
                am.SetTextureScale("_Cloud2Tex", new Vector2(0.8f, 0.35f));
                am.SetVector("_CutoffScroll", new Vector4(0.02f, 0.3f, -0.03f, 0.22f));
            }

            foreach (var p in parts)
            {
                // Fire, rib and untextured parts get no line pass. Every eye part shares the one
                // eyeLine material.
                if (p.fire || p.region == "rib" || !p.src) continue;
                if (p.eye)
                {
                    if (!eyeLine) { var m = LineMask(p.src); if (m) { eyeLine = Fx.Additive(m); eyeLine.SetInt("_Cull", (int)CullMode.Back); eyeLine.renderQueue = 2993; } }
                    p.lines = eyeLine;
                    continue;
                }
                // A failed LineMask is cached as null, so that sheet is not retried and its parts
                // get no line pass.
                var map = (p.region == "cape" || p.region == "wings" || p.r.name.Contains("grip")) ? fineLineMats : lineMats;
                if (!map.TryGetValue(p.src, out var lm))
                {
                    var tex = LineMask(p.src);
                    if (tex) { lm = Fx.Additive(tex); lm.SetInt("_Cull", (int)CullMode.Back); lm.renderQueue = 2993; }
                    map[p.src] = lm;
                }
                p.lines = lm;
            }

            // The aura system simulates in Root's local space with up to 80 particles. 3D start
            // size lets each wisp be taller than wide, and low-quality damped noise gives a slow
            // wobble.
            var tongue = Fx.AlphaTex(TongueTex);
            tongue.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            tongue.SetFloat("_VertexColorOn", 1f); tongue.EnableKeyword("VERTEXCOLOR");
            tongue.SetFloat("_VertexAlphaOn", 1f); tongue.EnableKeyword("VERTEXALPHA");
            // Queue 3000 draws the wisps after every shell and hull layer.
            tongue.renderQueue = 3000;  // after every body layer
            aura = Fx.Particles(Root, tongue, Color.white, 1f, 1f, 0f, 80);
            var am0 = aura.main;
            am0.simulationSpace = ParticleSystemSimulationSpace.Local;
            am0.gravityModifier = 0f;
            am0.startSize3D = true;
            var ar0 = aura.GetComponent<ParticleSystemRenderer>();
            ar0.renderMode = ParticleSystemRenderMode.Billboard;
            ar0.maxParticleSize = 0.3f;
            var cols = aura.colorOverLifetime;
            cols.enabled = true;
            var g0 = new Gradient();
            g0.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.22f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            cols.color = g0;
            var siz = aura.sizeOverLifetime;
            siz.enabled = true;
            siz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.8f)));
            var noi = aura.noise;
            noi.enabled = true;
            noi.strength = 0.12f;
            noi.frequency = 0.55f;
            noi.scrollSpeed = 0.25f;
            noi.quality = ParticleSystemNoiseQuality.Low;
            noi.damping = true;
        }

        /// Aura and rim hulls for the outer arms mesh, cut so the hands stay clear.
        void BuildArmsAura()
        {
            // Copies the outer arm mesh twice, keeping only chosen triangles, onto new skinned
            // renderers that share the source's bones so they animate with it. Any failure logs
            // and leaves auraArms null.
            try
            {
                foreach (var p in parts) if (p.outer && p.region == "arms") { armsPart = p; break; }
                if (armsPart == null || !(armsPart.r is SkinnedMeshRenderer src) || !src.sharedMesh || !auraMat) return;
                var mesh = src.sharedMesh;
                var weights = mesh.boneWeights;
                var bones = src.bones;
                if (weights == null || weights.Length != mesh.vertexCount) return;

                // Aura keeps only shoulder, spine and neck vertices; everything down the arm is cut.
                var hand = new bool[weights.Length];
                int cut = 0;
                for (int i = 0; i < weights.Length; i++)
                {
                    // Classification uses only each vertex's first bone index. A vertex with a
                    // missing bone is kept.
                    int b = weights[i].boneIndex0;
                    if (b < 0 || b >= bones.Length || !bones[b]) continue;
                    var n = bones[b].name.ToLower();
                    if (!(n.Contains("clavicle") || n.Contains("shold") || n.Contains("spine") || n.Contains("neck"))
                        || n.Contains("hand") || n.Contains("finger") || n.Contains("forearm")
                        || n.Contains("upperarm") || n.Contains("thumb") || n.Contains("wrist") || n.Contains("grip") || n.Contains("nub")) { hand[i] = true; cut++; }
                }
                var tris = mesh.triangles;
                var keep = new List<int>(tris.Length);
                // A triangle survives only when none of its three vertices is cut.
                for (int t = 0; t < tris.Length; t += 3)
                    if (!hand[tris[t]] && !hand[tris[t + 1]] && !hand[tris[t + 2]])
                    { keep.Add(tris[t]); keep.Add(tris[t + 1]); keep.Add(tris[t + 2]); }

                var sub = Object.Instantiate(mesh);
                sub.name = mesh.name + "_aura";
                sub.subMeshCount = 1;
                sub.SetTriangles(keep, 0);

                var go = new GameObject("Susanoo arms aura");
                // The copy sits under the same parent with the same local transform, bounds and
                // offscreen setting, so it lines up with the source.
                go.transform.SetParent(src.transform.parent, false);
                go.transform.localPosition = src.transform.localPosition;
                go.transform.localRotation = src.transform.localRotation;
                go.transform.localScale = src.transform.localScale;
                var r = go.AddComponent<SkinnedMeshRenderer>();
                r.bones = bones;
                r.rootBone = src.rootBone;
                r.sharedMesh = sub;
                r.quality = SkinQuality.Bone2;
                r.localBounds = src.localBounds;
                r.updateWhenOffscreen = src.updateWhenOffscreen;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sharedMaterials = auraIn ? new Material[] { auraIn, auraMat } : new Material[] { auraMat };
                auraArms = r;

                // The rim only leaves out hands, fingers and grip.
                var grip = new bool[weights.Length];
                for (int i = 0; i < weights.Length; i++)
                {
                    int b = weights[i].boneIndex0;
                    if (b < 0 || b >= bones.Length || !bones[b]) continue;
                    var n = bones[b].name.ToLower();
                    grip[i] = n.Contains("hand") || n.Contains("finger") || n.Contains("thumb") || n.Contains("nub") || n.Contains("grip");
                }
                var keep2 = new List<int>(tris.Length);
                for (int t = 0; t < tris.Length; t += 3)
                    if (!grip[tris[t]] && !grip[tris[t + 1]] && !grip[tris[t + 2]])
                    { keep2.Add(tris[t]); keep2.Add(tris[t + 1]); keep2.Add(tris[t + 2]); }
                if (rimMat)
                {
                    var sub2 = Object.Instantiate(mesh); sub2.name = mesh.name + "_rim"; sub2.subMeshCount = 1; sub2.SetTriangles(keep2, 0);
                    var rimGo = new GameObject("Susanoo arms rim"); rimGo.transform.SetParent(src.transform.parent, false);
                    rimGo.transform.localPosition = src.transform.localPosition; rimGo.transform.localRotation = src.transform.localRotation; rimGo.transform.localScale = src.transform.localScale;
                    var rimSmr = rimGo.AddComponent<SkinnedMeshRenderer>();
                    rimSmr.bones = bones; rimSmr.rootBone = src.rootBone; rimSmr.sharedMesh = sub2; rimSmr.quality = SkinQuality.Bone2;
                    rimSmr.localBounds = src.localBounds; rimSmr.updateWhenOffscreen = src.updateWhenOffscreen;
                    rimSmr.shadowCastingMode = ShadowCastingMode.Off; rimSmr.receiveShadows = false;
                    rimSmr.sharedMaterials = new Material[] { rimMat };
                    rimArms = rimSmr;
                }
                // These logs report how much of the mesh each hull kept, as a check on the
                // bone-name filters.
                Plugin.Log.LogInfo("MADARA_SUSANOO arms rim: kept " + (keep2.Count / 3) + "/" + (tris.Length / 3) + " tris");
                Plugin.Log.LogInfo("MADARA_SUSANOO arms aura: cut " + cut + "/" + weights.Length + " verts, kept " + (keep.Count / 3) + "/" + (tris.Length / 3) + " tris");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_SUSANOO arms aura " + e.Message); auraArms = null; }
        }

        /// <summary>
        /// Sets the per-frame tints of the layered passes from the total weight, breath, flash and
        /// attack boost. The arm hulls switch on and off with the arm renderer and the same mask
        /// bits as the body layers.
        /// </summary>
        void LayerColors(float total, float breath, float flash, float scale, float t)
        {
            if (auraArms)
            {
                bool on = armsPart.r.enabled && (AuraParts & 4) != 0 && (IsoMask & 32) == 0 && (PerfMask & 32) == 0;
                if (auraArms.enabled != on) auraArms.enabled = on;
            }
            if (rimArms)
            {
                bool on = armsPart.r.enabled && (IsoMask & 8) == 0 && (PerfMask & 1) == 0;
                if (rimArms.enabled != on) rimArms.enabled = on;
            }
            // Decays over 0.5 s. Just after AttackPulse(1), atk is 0.25, which raises aura alpha
            // by 25% and edge alpha by 12.5% of base.
            float atk = Mathf.Clamp01((attackUntil - Time.time) / 0.5f) * AttackBoost * attackStr;
            if (edgeMat) edgeMat.SetColor("_TintColor", new Color(EdgeR * BloomMul, EdgeG * BloomMul, EdgeB * BloomMul, Mathf.Clamp01(EdgeAlpha * total * (1f + (breath - 1f) * 1.5f + flash * 0.6f + atk * 0.5f))));
            if (rimMat)
            {
                rimMat.SetFloat("_OffsetAmount", RimWidth * scale);
                rimMat.SetColor("_TintColor", new Color(HullRimR * BloomMul, HullRimG * BloomMul, HullRimB * BloomMul, Mathf.Clamp01(RimIntensity * total * (1f + flash * 0.8f + atk * 0.4f))));
            }
            foreach (var kv in lineMats)
                if (kv.Value) kv.Value.SetColor("_TintColor", new Color(ConR, ConG, ConB, Mathf.Clamp01(LineIntensity * total * (1f + flash * 0.6f + atk * 0.3f))));
            foreach (var kv in fineLineMats)
                if (kv.Value) kv.Value.SetColor("_TintColor", new Color(ConR, ConG, ConB, Mathf.Clamp01(LineIntensity * FineLineK * total * (1f + flash * 0.6f + atk * 0.3f))));
            if (eyeLine) eyeLine.SetColor("_TintColor", new Color(ConR * 1.3f, ConG * 1.3f, ConB, Mathf.Clamp01(LineIntensity * EyeGlow * total * (1f + flash + atk * 0.5f))));
            if (auraMat)
            {
                // The aura hull swells ±10% at EnvHz and by up to 0.4 × atk, and the inner hull
                // follows at 45% of the outer offset.
                float osc = 1f + 0.1f * Mathf.Sin(t * EnvHz * 6.2832f) + atk * 0.4f;
                auraMat.SetFloat("_OffsetAmount", AuraScale * scale * osc);
                auraMat.SetColor("_TintColor", new Color(AuraR, AuraG, AuraB, Mathf.Clamp01(AuraOpacity * total * (1f + flash * 0.5f + atk))));
                if (auraIn) { auraIn.SetFloat("_OffsetAmount", AuraScale * 0.45f * scale * osc); auraIn.SetColor("_TintColor", new Color(AuraR * 1.15f, AuraG * 1.15f, AuraB * 1.1f, Mathf.Clamp01(AuraOpacity * 1.2f * total * (1f + flash * 0.5f + atk)))); }
            }
        }

        /// <summary>
        /// While a pulse is still open the stronger strength is kept; otherwise the new one
        /// replaces it. The window always restarts at 0.5 s, so a pulse of 1 followed 0.2 s later
        /// by 0.5 stays at 1 for another 0.5 s.
        /// </summary>
        public void AttackPulse(float strength)
        {
            bool open = Time.time < attackUntil;
            attackStr = open ? Mathf.Max(attackStr, strength) : strength;
            attackUntil = Time.time + 0.5f;
        }

        /// Remaps a body sheet to a dark blue base with brighter line detail.
        public static Texture ChakraShell(Texture2D src)
        {
            // Pixel brightness is the largest channel, normalised to the sheet's own darkest and
            // brightest. A flat sheet makes InverseLerp return 0 everywhere, giving pure base
            // colour. Dark pixels get the Arm colour and bright ones the ArmDetail colour; alpha
            // rises from 0.62 to 0.8 on lines. Only successes are cached, and a sheet that cannot
            // be read comes back as itself.
            if (!src) return Fx.Soft;
            if (chakraShellCache.TryGetValue(src, out var hit)) return hit;
            try
            {
                var px = src.GetPixels();
                float lo = 1f, hi = 0f;
                foreach (var c in px) { float l = Mathf.Max(c.r, c.g, c.b); lo = Mathf.Min(lo, l); hi = Mathf.Max(hi, l); }
                for (int i = 0; i < px.Length; i++)
                {
                    float l = Mathf.InverseLerp(lo, hi, Mathf.Max(px[i].r, px[i].g, px[i].b));
                    float line = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.85f, l));
                    // Mid tones up to a 0.45 normalised brightness give a faint 35% detail tint
                    // even where there is no line.
                    float detail = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.45f, l)) * 0.35f;
                    float k = Mathf.Max(line, detail);
                    px[i] = new Color(Mathf.Lerp(ArmR, ArmDetailR, k), Mathf.Lerp(ArmG, ArmDetailG, k), Mathf.Lerp(ArmB, ArmDetailB, k), Mathf.Lerp(0.62f, 0.8f, line));
                }
                var dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { wrapMode = src.wrapMode, filterMode = FilterMode.Trilinear, name = src.name + "_chakra5" };
                dst.SetPixels(px); dst.Apply(true, true);
                // The Arm colours are read at the first remap of each sheet; later changes do not
                // reach cached results.
                return chakraShellCache[src] = dst;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_SUSANOO chakra5 remap " + e.Message); return src; }
        }

        static Texture2D LineMask(Texture2D src)
        {
            try
            {
                // Output is white with alpha equal to the square of a smoothstep between LineLo
                // and LineHi. With defaults, a pixel at 0.7 normalised brightness gives 0.5, so
                // alpha 0.25. Results are not cached here; SetupLayers caches the materials.
                var px = src.GetPixels();
                float lo = 1f, hi = 0f;
                foreach (var c in px) { float l = Mathf.Max(c.r, Mathf.Max(c.g, c.b)); lo = Mathf.Min(lo, l); hi = Mathf.Max(hi, l); }
                for (int i = 0; i < px.Length; i++)
                {
                    float l = Mathf.InverseLerp(lo, hi, Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)));
                    float m = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(LineLo, LineHi, l));
                    px[i] = new Color(1f, 1f, 1f, m * m);
                }
                var dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { wrapMode = src.wrapMode, filterMode = FilterMode.Trilinear, name = src.name + "_lines" };
                dst.SetPixels(px); dst.Apply(true, true);
                return dst;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_SUSANOO line mask " + e.Message); return null; }
        }

        /// <summary>
        /// Uses the same two-layer cloud setup as Living but with flow noise whose floor is lo, so
        /// the shell never drops below that grey.
        /// </summary>
        static void LivingFlow(Material m, float lo)
        {
            m.EnableKeyword("USE_CLOUDS"); m.SetFloat("_CloudsOn", 1f);
            var t = FlowTex(lo);
            m.SetTexture("_Cloud1Tex", t); m.SetTexture("_Cloud2Tex", t);
            m.SetTextureScale("_Cloud1Tex", Vector2.one * FlowScale);
            m.SetTextureScale("_Cloud2Tex", new Vector2(FlowScale * 1.6f, FlowScale * 0.7f));
            m.SetVector("_CutoffScroll", new Vector4(0.01f, FlowSpeed, -0.012f, FlowSpeed * 0.7f));
        }

        /// 4x4 bilinear cell noise; floor is the lo clamp.
        static Texture2D FlowTex(float lo)
        {
            // Keyed by the exact float floor; an entry whose texture was destroyed is rebuilt.
            if (flowTex.TryGetValue(lo, out var hit) && hit) return hit;
            const int N = 64;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "MadaraChakraFlow" };
            // A 4×4 lattice from a fixed seed gives broader, slower blotches than the 8×8 noise,
            // and tiles the same way.
            var r = new System.Random(5);
            float[,] cell = new float[4, 4];
            for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++) cell[j, i] = (float)r.NextDouble();
            var px = new Color[N * N];
            for (int v = 0; v < N; v++) for (int u = 0; u < N; u++)
            {
                float gx = u / (float)N * 4f, gy = v / (float)N * 4f;
                int ax = (int)gx, ay = (int)gy;
                float fx = Mathf.SmoothStep(0f, 1f, gx - ax), fy = Mathf.SmoothStep(0f, 1f, gy - ay);
                float h = Mathf.Lerp(Mathf.Lerp(cell[ax % 4, ay % 4], cell[(ax + 1) % 4, ay % 4], fx),
                                     Mathf.Lerp(cell[ax % 4, (ay + 1) % 4], cell[(ax + 1) % 4, (ay + 1) % 4], fx), fy);
                float grey = Mathf.Lerp(lo, 1f, Mathf.SmoothStep(0f, 1f, h));
                px[v * N + u] = new Color(grey, grey, grey, grey);
            }
            tex.SetPixels(px); tex.Apply(true);
            return flowTex[lo] = tex;
        }

        /// Samples outward-facing surface points per body region, held relative to their bones.
        void BuildWispPoints()
        {
            // Samples every third vertex of outer shells and head pieces from the baked current
            // pose. Each accepted point is filed under a region key such as shoulder_L, and stored
            // in its first bone's space. Any failure only logs, leaving fewer or no regions.
            try
            {
                var byRegion = new Dictionary<string, List<WP>>();
                var rng = new System.Random(3);
                foreach (var p in parts)
                {
                    if (p.fire) continue;
                    var smr = p.r as SkinnedMeshRenderer;
                    if (smr == null || !smr.sharedMesh) continue;
                    string rname = p.r.name;
                    bool head = rname.Contains("kami") || (rname.Contains("body_0") && p.region == "head");
                    if (!p.outer && !head) continue;

                    var baked = new Mesh();
                    smr.BakeMesh(baked);
                    var verts = baked.vertices;
                    var norms = baked.normals;
                    var weights = smr.sharedMesh.boneWeights;
                    var bones = smr.bones;
                    Object.Destroy(baked);
                    if (weights == null || weights.Length != verts.Length || norms == null || norms.Length != verts.Length) continue;

                    for (int i = 0; i < verts.Length; i += 3)
                    {
                        var wp = smr.transform.TransformPoint(verts[i]);
                        var wn = smr.transform.TransformDirection(norms[i]).normalized;
                        var lp = Root.InverseTransformPoint(wp);
                        var ln = Root.InverseTransformDirection(wn);
                        int bi = weights[i].boneIndex0;
                        if (bi < 0 || bi >= bones.Length || !bones[bi]) continue;
                        string bn = bones[bi].name.ToLower();
                        // Side comes from " l " or " r " in the bone name, or else from which side
                        // of Root's centre the point is on.
                        string side = bn.Contains(" l ") ? "L" : bn.Contains(" r ") ? "R" : lp.x < 0f ? "L" : "R";
                        var flat = new Vector2(lp.x, lp.z);
                        var flatN = new Vector2(ln.x, ln.z);
                        // A point is outward when its horizontal normal lies within about 75° of
                        // its horizontal direction from the centre (dot above 0.25), which keeps
                        // inner faces from emitting.
                        bool outward = flat.sqrMagnitude > 1e-4f && flatN.sqrMagnitude > 1e-4f && Vector2.Dot(flat.normalized, flatN.normalized) > 0.25f;
                        string key = null;
                        if (head)
                        {
                            if (ln.y > 0.2f || outward) key = "crest";
                        }
                        else if (p.region == "wings")
                        {
                            if (outward || ln.z < -0.3f) key = "back_" + side;
                        }
                        else if (p.region == "arms")
                        {
                            if ((bn.Contains("clavicle") || bn.Contains("shold")) && (outward || ln.y > 0.4f)) key = "shoulder_" + side;
                            else if (bn.Contains("upperarm") && outward) key = "upperarm_" + side;
                        }
                        else if (p.region == "torso")
                        {
                            if (outward && Mathf.Abs(lp.x) > 0.3f) key = "torso_" + side;
                            else if (ln.z < -0.4f) key = "back_" + side;
                        }
                        else if (p.region == "cape" || p.region == "legs")
                        {
                            // Cape and leg points count only between heights 0.5 and 2.6, which
                            // skips the feet and the top edge.
                            if (outward && lp.y > 0.5f && lp.y < 2.6f) key = "lower_" + side;
                        }
                        if (key == null) continue;
                        if (!byRegion.TryGetValue(key, out var points)) byRegion[key] = points = new List<WP>();
                        points.Add(new WP { bone = bones[bi], lp = bones[bi].InverseTransformPoint(wp), ln = bones[bi].InverseTransformDirection(wn) });
                    }
                }

                var sb = new System.Text.StringBuilder("MADARA_SUSANOO wisp regions:");
                foreach (var kv in byRegion)
                {
                    var list = kv.Value;
                    while (list.Count > 48) list.RemoveAt(rng.Next(list.Count));
                    if (list.Count < 3) continue;
                    wispRegions.Add(list);
                    wispRegionNames.Add(kv.Key);
                    sb.Append(" " + kv.Key + "=" + list.Count);
                }
                // Shuffle so consecutive emits land on different regions.
                for (int i = wispRegions.Count - 1; i > 0; i--)
                {
                    // Both lists swap together so every name stays with its points.
                    int j = rng.Next(i + 1);
                    var tr = wispRegions[i]; wispRegions[i] = wispRegions[j]; wispRegions[j] = tr;
                    var tn = wispRegionNames[i]; wispRegionNames[i] = wispRegionNames[j]; wispRegionNames[j] = tn;
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_SUSANOO wisp points " + e.Message); }
        }

        void AuraWisps(float total, float scale)
        {
            // Skipped below 0.05 total weight, while hidden, with no regions, or when PerfMask bit
            // 4 or IsoMask bit 64 is set.
            if (!aura || wispRegions.Count == 0 || total <= 0.05f || State == Phase.Hidden || (PerfMask & 4) != 0 || (IsoMask & 64) != 0) return;
            var cam = Fx.Cam();
            float dist = cam ? Vector3.Distance(cam.transform.position, Root.position) : 0f;
            // Giants always emit at full rate. Others drop to half past WispFar / 2 and stop past
            // WispFar.
            float lod = Giant ? 1f : dist > WispFar ? 0f : dist > WispFar * 0.5f ? 0.5f : 1f;
            float atk = Mathf.Clamp01((attackUntil - Time.time) / 0.5f) * AttackBoost * attackStr;
            auraWispAcc += Time.deltaTime * AuraWispRate * AuraDensity * lod * total * (State == Phase.Dissolving ? 2f : 1f) * (1f + atk);
            var vel = Motion ? Motion.Velocity : Vector3.zero;
            // Lifetime shrinks with speed: at 10 m/s it is 1 / 1.6 = 0.625×, so trails stay short
            // when moving fast.
            float life = 1f / (1f + vel.magnitude * 0.06f);
            while (auraWispAcc >= 1f)
            {
                auraWispAcc -= 1f;
                // Round-robin over the shuffled regions spreads consecutive wisps across the body.
                int ri = wispNext++ % wispRegions.Count;
                var region = wispRegions[ri];
                var w = region[Random.Range(0, region.Count)];
                // A destroyed bone skips the emit, and the accumulated unit is still spent.
                if (!w.bone) continue;
                WispRegionCount[ri % 16]++;
                var pos = w.bone.TransformPoint(w.lp);
                var n = w.bone.TransformDirection(w.ln).normalized;
                // Wisps rise, drift back against Root's facing and push off the surface;
                // subtracting velocity × WispTrail leaves them trailing behind motion.
                var v = (Vector3.up * Random.Range(0.7f, 1.1f) - Root.forward * Random.Range(0.2f, 0.35f) + n * Random.Range(0.04f, 0.12f)) * scale - vel * WispTrail;
                float size = Random.Range(0.8f, 1.2f) * WispScale * scale;
                // A giant's aura uses hierarchy scaling, which would apply Root's scale a second
                // time, so the size is divided by it first.
                if (Giant) size /= Mathf.Max(0.01f, Root.lossyScale.x);
                aura.Emit(new ParticleSystem.EmitParams
                {
                    position = Root.InverseTransformPoint(pos + n * 0.05f * scale),
                    velocity = Root.InverseTransformVector(v),
                    startSize3D = new Vector3(0.55f * size, 1.35f * size, 1f),
                    startLifetime = Random.Range(0.45f, 0.65f) * life,
                    startColor = new Color(0.5f, 0.78f, 1f, Mathf.Clamp01(WispAlpha * Random.Range(0.7f, 1f) * (1f + atk * 0.5f)))
                }, 1);
            }
        }

        RippleFx Ripple()
        {
            // Reuses any ripple older than 0.5 s. Once six exist and none is free, the first one
            // is taken over mid-play.
            foreach (var r in ripples) if (Time.time - r.born > 0.5f) return r;
            if (ripples.Count >= 6) return ripples[0];
            var fx = new RippleFx();
            fx.go = Fx.Quad(transform, null, "Susanoo guard ripple");
            fx.m = Fx.Additive(Fx.Ring);
            fx.go.GetComponent<Renderer>().sharedMaterial = fx.m;
            var fl = Fx.Quad(fx.go.transform, null, "flare");
            fx.f = Fx.Additive(Fx.Soft);
            fl.GetComponent<Renderer>().sharedMaterial = fx.f;
            fx.flare = fl.transform;
            ripples.Add(fx);
            fx.go.SetActive(false);
            return fx;
        }

        void UpdateRipples()
        {
            foreach (var r in ripples)
            {
                if (!r.go.activeSelf) continue;
                // Light ripples last 0.38 s and heavy ones 0.5 s; at the end the quad hides
                // itself.
                float t = (Time.time - r.born) / (r.heavy ? 0.5f : 0.38f);
                if (t >= 1f) { r.go.SetActive(false); continue; }
                // Size eases out from 25% to full: 3.2, or 5.5 for heavy. Halfway through, 1 -
                // 0.25 = 0.75 gives 0.8125 of full.
                float size = (r.heavy ? 5.5f : 3.2f) * Mathf.Lerp(0.25f, 1f, 1f - (1f - t) * (1f - t));
                r.go.transform.localScale = Vector3.one * size;
                r.m.SetColor("_TintColor", new Color(0.6f, 0.85f, 1f, (1f - t) * (r.heavy ? 0.95f : 0.7f)));
                // The flare burns over the first third, shrinking from 1.1 to 0.6 while it fades.
                float ft = Mathf.Clamp01(t * 3f);
                r.flare.localScale = Vector3.one * (1.1f - 0.5f * ft);
                r.flare.localRotation = Quaternion.identity;
                r.f.SetColor("_TintColor", new Color(0.8f, 0.93f, 1f, (1f - ft) * (r.heavy ? 1f : 0.75f)));
            }
        }

        void Recoil(float scale)
        {
            // Out over RecoilTime with a sine ease and back over 1.5 × RecoilTime, with both
            // halves smoothstepped. With 0.14 the peak is at 0.14 s and Root is back by 0.35 s.
            float t = (Time.time - recoilAt) / RecoilTime;
            if (t < 0f || t > 2.5f) return;
            float k = t < 1f ? Mathf.Sin(t * Mathf.PI * 0.5f) : Mathf.Clamp01(1f - (t - 1f) / 1.5f);
            k = k * k * (3f - 2f * k);
            Root.position += recoilDir * recoilAmt * k * scale;
        }

        void Gouge(Vector3 hilt, Vector3 tip, float scale)
        {
            // Casts from hilt to tip against world geometry and marks the first hit, throttled to
            // one mark every 0.045 s.
            if (Time.time < nextGouge) return;
            var d = tip - hilt;
            float len = d.magnitude;
            if (len < 0.1f) return;
            if (!Physics.Raycast(hilt, d / len, out var hit, len, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            nextGouge = Time.time + 0.045f;
            var along = Vector3.ProjectOnPlane(d, hit.normal);
            // The mark runs along the blade projected onto the surface; a blade nearly normal to
            // the surface falls back to a fixed tangent.
            along = along.sqrMagnitude > 1e-3f ? along.normalized : Vector3.Cross(hit.normal, Vector3.right);
            SwordGouge.At(hit.point, hit.normal, along, scale, flames);
        }

        /// <summary>
        /// Sets the static GuardFlash, so every construct flashes for 0.25 s.
        /// </summary>
        public void HitFlash() { GuardFlash = Time.time + 0.25f; }

        public SlashRibbon Slash => slash;
        public ParticleSystem Flames => flames;

        void GiantFrame()
        {
            // Fades at or below 0.002 hide the whole root, clear the slash and turn off the pool.
            bool live = GiantFade > 0.002f;
            if (Root.gameObject.activeSelf != live) Root.gameObject.SetActive(live);
            if (!live)
            {
                if (slash != null) slash.Clear();
                if (pool && pool.activeSelf) pool.SetActive(false);
                return;
            }
            // Forcing Shown and passing age 10 keeps ribs, band and stage events idle while Look
            // drives the rest.
            State = Phase.Shown;
            Root.position = GiantPos;
            Root.rotation = GiantRot;
            Root.localScale = Vector3.one * GiantScale / Mathf.Max(0.01f, transform.lossyScale.x);
            Look(10f, true, GiantScale);
        }

        /// <summary>
        /// Bit layout matches HideMask; any region without its own bit, torso included, uses 2.
        /// </summary>
        static int Bit(Part p) { return p.fire ? 1 : p.region == "arms" ? 4 : p.region == "head" ? 8 : p.region == "wings" ? 16 :
            p.region == "sword" ? 32 : 2; }

        /// Curved plate held ahead of the chest while guarding.
        GameObject GuardPlate(Transform parent)
        {
            // A spherical patch of radius 4.6 about a centre 2.4 behind Root's origin, so its
            // front surface sits about 2.2 ahead. The grid is 17 by 11 vertices over ±60°
            // horizontally and ±45° vertically.
            var go = new GameObject("Susanoo guard plate");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, 3.1f, -2.4f);
            float R = 4.6f, elMax = 45f, azMax = 60f;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int j = 0; j <= 10; j++) for (int i = 0; i <= 16; i++)
            {
                float az = Mathf.Lerp(-azMax, azMax, i / 16f) * Mathf.Deg2Rad;
                float el = Mathf.Lerp(-elMax, elMax, j / 10f) * Mathf.Deg2Rad;
                v.Add(new Vector3(Mathf.Sin(az) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Cos(az) * Mathf.Cos(el)) * R);
                uv.Add(new Vector2(i / 16f, j / 10f));
            }
            for (int j = 0; j < 10; j++) for (int i = 0; i < 16; i++)
            {
                int a = j * 17 + i;
                tri.AddRange(new[] { a, a + 17, a + 1, a + 1, a + 17, a + 18 });
            }
            var mesh = new Mesh { name = "MadaraGuardPlate" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            plateMat = Fx.Additive(PlateTex());
            plateMat.mainTextureScale = Vector2.one;
            Living(plateMat);
            r.sharedMaterial = plateMat;
            go.SetActive(false);
            return go;
        }

        static Texture2D PlateTex()
        {
            const int N = 128;
            // Generated once and shared by every plate.
            if (plateTex) return plateTex;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            plateTex = tex;
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float u = x / (N - 1f), v = y / (N - 1f);
                    // Alpha fades in over the outer 22% of each edge. A bright line runs 0.15 in
                    // from the nearest edge with a width of about 0.07, and a soft vertical bar
                    // brightens the middle.
                    float field = Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) / 0.22f) * Mathf.SmoothStep(0f, 1f, Mathf.Min(v, 1f - v) / 0.22f);
                    float ring = Mathf.Exp(-Mathf.Pow((Mathf.Min(u, 1f - u, v, 1f - v) - 0.15f) / 0.07f, 2f));
                    float a = field * (0.18f + 0.75f * ring) + 0.12f * Mathf.Pow(1f - Mathf.Abs(u - 0.5f) * 2f, 2f) * field;
                    px[y * N + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            }
            plateTex.SetPixels(px);
            plateTex.Apply(true);
            return plateTex;
        }

        /// Remaps a body sheet between the base and line colours.
        public static Texture Chakra(Texture2D src)
        {
            // Same brightness normalisation as ChakraShell. Colour runs from the Base colour to the
            // Line colour and alpha from BaseA to 1 as lines brighten. Only successes are cached;
            // an unreadable sheet comes back as itself.
            if (!src) return Fx.Soft;
            if (chakraCache.TryGetValue(src, out var hit)) return hit;
            try
            {
                var px = src.GetPixels();
                float lo = 1f, hi = 0f;
                foreach (var c in px) { float l = Mathf.Max(c.r, Mathf.Max(c.g, c.b)); lo = Mathf.Min(lo, l); hi = Mathf.Max(hi, l); }
                for (int i = 0; i < px.Length; i++)
                {
                    float l = Mathf.InverseLerp(lo, hi, Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)));
                    float line = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.85f, l));
                    px[i] = new Color(Mathf.Lerp(BaseR, LineR, line), Mathf.Lerp(BaseG, LineG, line), Mathf.Lerp(BaseB, LineB, line), Mathf.Lerp(BaseA, 1f, line));
                }
                var dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { wrapMode = src.wrapMode, filterMode = FilterMode.Trilinear, name = src.name + "_chakra" };
                dst.SetPixels(px); dst.Apply(true, true);
                return chakraCache[src] = dst;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MADARA_SUSANOO chakra remap " + e.Message); return src; }
        }

        /// <summary>
        /// Matches the rig's fixed name prefix plus the suffix exactly, including inactive
        /// children. Each call scans the whole rig, so callers keep the result, as with wispBones
        /// and eyes. Returns null before the rig exists or when no name matches.
        /// </summary>
        public Transform Bone(string suffix)
        {
            if (!Rig) return null;
            foreach (var t in Rig.GetComponentsInChildren<Transform>(true))
                if (t.name == "3kms02t0 " + suffix) return t;
            return null;
        }
    }
}
