/*
 * Warns the local player's character of incoming hits by drawing pooled cues every frame. Warm
 * creates one persistent object holding this component, the textures, the materials and fixed
 * pools of lines and quads, all hidden at first. Update finds the local body, runs Scan about ten
 * times a second to fill the shared threat list, then Draw shows the soonest threats in the cue
 * slots and DrawActive places an eye on each nearby body holding Genjutsu. Scan also records when
 * the nearest projectile should land, which other code reads through ImminentWithin and
 * ImminentSource.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace MadaraMod
{
    // Warns the local Madara of incoming hits. A projectile on course to hit him gets a line along its path and a
    // ring where it will meet him. An enemy winding up an attack gets a ring at its feet and an eye above its head.
    // Every body holding Genjutsu gets a resting eye of its own.
    public sealed class Foresight : MonoBehaviour
    {
        // One eye per threat, capped. Cues are billboard quads, with no light.
        public const int MaxCues = 4;
        /// <summary>
        /// Sizes the resting-eye pools and the per-slot arrays below, so ActiveEyesNow never goes
        /// above it.
        /// </summary>
        public const int MaxActive = 4;   // resting eyes also cost material writes, so they share the cap
        /// <summary>
        /// CueCountNow is written by Draw and Hide, and ActiveEyesNow by DrawActive and HideActive;
        /// both give how many cues of each kind are on screen.
        /// </summary>
        public static int CueCountNow, ProjectileCuesTotal, EnemyCuesTotal, ActiveEyesNow;

        /// <summary>
        /// Set once by Warm, which returns early after that, so the pools are never built twice;
        /// the object it lives on survives scene loads.
        /// </summary>
        private static Foresight instance;
        /// <summary>
        /// One line material is shared by every cue line, so the tiling and scroll offset Draw
        /// writes apply to all lines at once.
        /// </summary>
        private static Material lineMat, ringMat;
        /// <summary>
        /// Built on first use by the properties below and cached here for every later caller.
        /// </summary>
        private static Texture2D eyeTex, lineTex, tomoeRingTex;

        /// <summary>
        /// Slot arrays indexed 0..MaxCues-1; slot i always shows shown[i] from the current frame.
        /// </summary>
        private LineRenderer[] lines;      //   |  projectile: traces the path it will take
        private GameObject[] rings, eyes;   //  OC  <- the ring an enemy stood in
        private GameObject[] actEyes, actGlows;      // Sage Eye on every body holding Genjutsu; they spin down to rest
        /// <summary>
        /// Each quad owns its material, so setting the tint of one slot never changes another.
        /// </summary>
        private Material[] eyeMats, ringMats, actMats, glowMats;

        /// <summary>
        /// Rebuilt by Scan about every 0.1s and kept between scans; Draw redraws from it every
        /// frame. shown holds at most MaxCues entries taken from its front.
        /// </summary>
        private static readonly List<Threat> threats = new List<Threat>();
        private static readonly List<Threat> shown = new List<Threat>();

        // Time the nearest projectile is expected to reach Madara, keyed by his body's game object.
        private static readonly Dictionary<GameObject, float> imminentAt = new Dictionary<GameObject, float>();
        // owner of that nearest projectile
        private static readonly Dictionary<GameObject, GameObject> imminentSrc = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// True until a scan finds any threat, so the flash fires only on the step from no threats
        /// to some.
        /// </summary>
        private static bool hadNone = true;   // re-arms the eyes flash on each new threat
        /// <summary>
        /// True when a hit on who is recorded between 0.05s ago and window seconds ahead, and the
        /// last scan is under 0.25s old so a stale entry never counts. Example: a scan at 10.0
        /// finds a hit in 0.4s and stores 10.4; at 10.2 with window 0.3 the gap is 0.2 and the scan
        /// age is 0.2, so this returns true.
        /// </summary>
        public static bool ImminentWithin(GameObject who, float window)
        {
            float t;
            return who && imminentAt.TryGetValue(who, out t)
                && t - Time.time <= window && t - Time.time >= -0.05f && Time.time - lastScanAt < 0.25f;
        }
        // who fired the hit that ImminentWithin reports, or null
        public static GameObject ImminentSource(GameObject who)
        {
            GameObject s;
            return who && imminentSrc.TryGetValue(who, out s) ? s : null;
        }

        /// <summary>
        /// ProjectileRadius is added to the body's radius as the largest miss distance that still
        /// counts; Lookahead caps the time to closest approach and scales proximity in Draw;
        /// EnemyRange is added to each enemy's radius.
        /// </summary>
        public static float ProjectileRadius = 3f, Lookahead = 1.2f, EnemyRange = 25;
        public static string LastCueText = "";   // what the eye currently warns about, for QA
        /// <summary>
        /// EyeIdleAlpha is halved for wind-up eyes, EyeIdleSpin is their counter-spin in degrees
        /// per second, and LineWidth is the base line width that proximity can raise by up to 40%.
        /// </summary>
        public static float EyeIdleAlpha = 0.62f, EyeIdleSpin = 40f,
            LineWidth = 0.32f;

        /// <summary>
        /// Paints the eye image once at 256x256 with mipmaps, in coordinates running -1..1 from
        /// edge to edge. From the centre out it gives a near-black disc, a red iris that darkens
        /// outward with a dark band at radius 0.5, a dark ring, then an alpha edge that fades to
        /// nothing by radius 0.99, so the corners stay transparent.
        /// </summary>
        public static Texture2D EyeTex
        {
            get
            {
                if (eyeTex) return eyeTex;
                eyeTex = new Texture2D(256, 256, TextureFormat.RGBA32, true, false);
                eyeTex.wrapMode = TextureWrapMode.Clamp;
                eyeTex.anisoLevel = 4;
                // A negative bias picks sharper mip levels, so the eye keeps its detail when it is
                // small on screen.
                eyeTex.mipMapBias = -0.7f;
                var p = new Color[256 * 256];
                var marks = new Vector2[3];
                for (int i = 0; i < 3; i++)
                {
                    // Three marks spaced 120 degrees apart, turned by 0.5 rad, on radius 0.5,
                    // which sits on the iris's dark band.
                    float a = i * 2f * Mathf.PI / 3f + 0.5f;
                    marks[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.5f;
                }
                Color black = new Color(0.02f, 0f, 0f, 1f);
                for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
                {
                    // Maps pixel 0..255 to -1..1; x=255 gives 1 and the centre lies between pixels
                    // 127 and 128.
                    Vector2 q = new Vector2(x / 255f * 2f - 1f, y / 255f * 2f - 1f);
                    float r = q.magnitude;
                    Color c;
                    if (r < 0.18f) c = black;
                    else if (r < 0.80f)
                    {
                        // t runs from 0 at the inner edge to 1 at the outer edge; squaring it
                        // keeps most of the darkening near the outer edge.
                        float t = (r - 0.18f) / 0.62f;
                        c = Color.Lerp(new Color(0.95f, 0.04f, 0.05f), new Color(0.50f, 0.00f, 0.02f), t * t);
                        c.a = 1f;   // the iris is opaque
                        if (Mathf.Abs(r - 0.50f) < 0.03f) c = new Color(0.12f, 0f, 0f, 1f);   // ring between the hook and the pupil
                    }
                    else if (r < 0.95f) c = black;
                    else c = new Color(black.r, black.g, black.b, Mathf.Clamp01(1f - (r - 0.95f) / 0.04f));
                    // Marks are painted after the rings so they override them. Each mark is a dark
                    // disc of radius 0.14 and a trail of 8 shrinking dots that step back 0.085 rad
                    // and out 0.012 each; the dot radius goes from about 0.116 at k=1 to about
                    // 0.014 at k=8.
                    foreach (var b in marks)
                    {
                        if ((q - b).magnitude < 0.14f) { c = black; continue; }
                        float baseA = Mathf.Atan2(b.y, b.x);
                        for (int k = 1; k <= 8; k++)
                        {
                            float a = baseA - k * 0.085f;
                            var tp = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (0.5f + k * 0.012f);
                            if ((q - tp).magnitude < 0.13f * (1f - k / 9f)) { c = black; break; }
                        }
                    }
                    // Row-major, with y=0 as the bottom row, matching the order SetPixels reads.
                    p[y * 256 + x] = c;
                }
                eyeTex.SetPixels(p);
                // Apply(true) rebuilds the mip chain from the painted top level before upload.
                eyeTex.Apply(true);
                return eyeTex;
            }
        }

        /// <summary>
        /// Strip texture: rows run across the line width and columns along its length. A centred
        /// core and two rims at |across|=0.55 set the alpha, and seg brightens a short stretch of
        /// each tile. Example: along=0.25 gives sin 1 and seg 1; along=0.75 gives a negative sine,
        /// clamped to 0, so seg is 0.55.
        /// </summary>
        private static Texture2D LineTex
        {
            get
            {
                if (lineTex) return lineTex;
                lineTex = new Texture2D(64, 16, TextureFormat.RGBA32, true);
                lineTex.wrapMode = TextureWrapMode.Repeat;   // scrolls along the ball's flight
                var p = new Color[64 * 16];
                for (int y = 0; y < 16; y++) for (int x = 0; x < 64; x++)
                {
                    // Dividing by 64 rather than 63 keeps the sine continuous where one repeated
                    // tile meets the next.
                    float across = y / 15f * 2f - 1f, along = x / 64f;
                    float core = Mathf.Exp(-across * across * 3.2f);
                    float edge = Mathf.Exp(-(Mathf.Abs(across) - 0.55f) * (Mathf.Abs(across) - 0.55f) * 40f);
                    // lit segments AND lit gaps along it; a Sage Eye tail, not a glowing tube
                    float seg = 0.55f + 0.45f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(along * Mathf.PI * 2f)), 6f);
                    float a = Mathf.Clamp01(core * 0.55f + edge * 0.5f) * seg;
                    p[y * 64 + x] = new Color(1f, Mathf.Lerp(0.04f, 0.30f, edge), Mathf.Lerp(0.04f, 0.25f, edge), a);
                }
                lineTex.SetPixels(p);
                lineTex.Apply(true);
                return lineTex;
            }
        }

        // A ring with three tomoe riding it.
        private static Texture2D TomoeRingTex
        {
            get
            {
                // White pixels with alpha only, so the colour comes from each ring material's
                // tint. The ring is a sharp and a soft Gaussian at radius 0.8, beads of radius
                // 0.085 sit on it every 120 degrees from angle 0, and Max keeps overlaps from
                // adding up.
                if (tomoeRingTex) return tomoeRingTex;
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
                tex.wrapMode = TextureWrapMode.Clamp;
                tomoeRingTex = tex;
                var px = new Color[128 * 128];
                for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                {
                    Vector2 q = new Vector2(x / 127f * 2f - 1f, y / 127f * 2f - 1f);
                    float r = q.magnitude;
                    float a = Mathf.Exp(-(r - 0.8f) * (r - 0.8f) * 260f) * 0.9f + Mathf.Exp(-(r - 0.8f) * (r - 0.8f) * 30f) * 0.25f;
                    for (int i = 0; i < 3; i++)
                    {
                        float an = i * 2f * Mathf.PI / 3f;
                        Vector2 c = new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * 0.8f;
                        a = Mathf.Max(a, Mathf.Clamp01(1f - (q - c).magnitude / 0.085f) * 1.2f);
                        for (int k = 1; k <= 4; k++)
                        {   // comma tail sweeping around the bead
                            float a2 = an - k * 0.07f;
                            Vector2 c2 = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * 0.8f;
                            // Tail dot radius shrinks from 0.061 at k=1 to 0.019 at k=4, each dot
                            // 0.07 rad further back.
                            a = Mathf.Max(a, Mathf.Clamp01(1f - (q - c2).magnitude / (0.07f * (1f - k / 5f) + 0.005f)) * 0.9f);
                        }
                    }
                    // Everything at radius 1 or more is zeroed, so the corners stay empty.
                    px[y * 128 + x] = new Color(1, 1, 1, Mathf.Clamp01(a) * (r < 1f ? 1 : 0));
                }
                tomoeRingTex.SetPixels(px);
                tomoeRingTex.Apply(true);
                return tomoeRingTex;
            }
        }

        /// <summary>
        /// Must run before any cue can show, since Update lives on the object made here; later
        /// calls do nothing. It fills MaxCues line, ring and eye slots and MaxActive eye and glow
        /// pairs, all parented under one object and left hidden. Queues 3040, 3050 and 3060 put
        /// glows behind lines and eyes on top.
        /// </summary>
        public static void Warm()
        {
            if (instance) return;
            var go = new GameObject("MadaraForesight");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<Foresight>();
            lineMat = Fx.AlphaTex(LineTex); lineMat.renderQueue = 3050;
            ringMat = Fx.Additive(TomoeRingTex);

            var f = instance;
            f.lines = new LineRenderer[MaxCues];
            f.rings = new GameObject[MaxCues];
            f.eyes = new GameObject[MaxCues];
            f.eyeMats = new Material[MaxCues];
            f.ringMats = new Material[MaxCues];
            // Width along the line from 0.15 at the projectile end to 1 at the impact end, so it
            // thickens toward where the hit lands.
            var curve = new AnimationCurve(new Keyframe(0, 0.15f), new Keyframe(0.6f, 0.7f), new Keyframe(1, 1f));
            for (int i = 0; i < MaxCues; i++)
            {
                var lo = new GameObject("cueLine"); lo.transform.SetParent(go.transform, false);
                var lr = lo.AddComponent<LineRenderer>();
                lr.sharedMaterial = lineMat;
                lr.positionCount = 2; lr.useWorldSpace = true;
                lr.widthMultiplier = LineWidth; lr.widthCurve = curve;
                lr.numCapVertices = 4; lr.textureMode = LineTextureMode.Tile; lr.alignment = LineAlignment.View;
                var grad = new Gradient();
                // Dark and transparent at the projectile end, bright and nearly opaque at the
                // impact point.
                grad.SetKeys(new[] { new GradientColorKey(new Color(0.45f, 0f, 0.02f), 0f), new GradientColorKey(new Color(0.9f, 0.04f, 0.04f), 0.7f), new GradientColorKey(new Color(1f, 0.2f, 0.15f), 1f) },
                             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.35f), new GradientAlphaKey(0.95f, 1f) });
                lr.colorGradient = grad;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.enabled = false;
                f.lines[i] = lr;

                // A ring material per slot lets Draw give each ring its own alpha.
                f.ringMats[i] = Fx.Additive(TomoeRingTex);
                f.rings[i] = Fx.Quad(go.transform, f.ringMats[i], "cueRing"); f.rings[i].SetActive(false);

                f.eyeMats[i] = Fx.AlphaTex(EyeTex); f.eyeMats[i].renderQueue = 3060;   // highest on the quad layer, above red glows
                f.eyes[i] = Fx.Quad(go.transform, f.eyeMats[i], "cueEye"); f.eyes[i].SetActive(false);
            }
            // The resting eye is two cards: an alpha one holding the image and an additive halo.
            f.actEyes = new GameObject[MaxActive];
            f.actGlows = new GameObject[MaxActive];
            f.actMats = new Material[MaxActive];
            f.glowMats = new Material[MaxActive];
            for (int i = 0; i < MaxActive; i++)
            {
                f.glowMats[i] = Fx.Additive(Fx.Soft);
                f.glowMats[i].renderQueue = 3040;   // behind the line
                f.actGlows[i] = Fx.Quad(go.transform, f.glowMats[i], "actGlow"); f.actGlows[i].SetActive(false);
                f.actMats[i] = Fx.AlphaTex(EyeTex); f.actMats[i].renderQueue = 3060;
                f.actEyes[i] = Fx.Quad(go.transform, f.actMats[i], "actEye"); f.actEyes[i].SetActive(false);
            }
        }

        // ---------------- scan ----------------
        private float[] spinAngle = new float[MaxActive];
        private CharacterBody[] slotBody = new CharacterBody[MaxActive];
        private float[] fadeOut = new float[MaxActive];
        private static readonly List<CharacterBody> activeList = new List<CharacterBody>();
        /// <summary>
        /// Time each body was first seen holding Genjutsu within range; drives the spin-down, the
        /// size pop and the fade-in.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> activeSince = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Scratch list, since entries can't be removed from activeSince while looping over it.
        /// </summary>
        private static readonly List<CharacterBody> drop = new List<CharacterBody>();
        // state-name fragments that count as a wind-up
        private static readonly string[] Keys = { "Charge", "Prep", "Windup", "WindUp", "Fire", "Attack", "Slam", "Leap",
            "Lunge", "Bite", "Swing", "Spit", "Laser", "Throw", "Smash", "Sunder", "Beam", "Shoot", "Slash",
            "Pound", "Stomp", "Barrage", "Blast", "Cast" };
        /// <summary>
        /// Result of the name match per state type, so the substring search runs once per type.
        /// </summary>
        private static readonly Dictionary<System.Type, bool> cache = new Dictionary<System.Type, bool>();

        private static readonly System.Comparison<Threat> ByTime = (x, y) => x.time.CompareTo(y.time);

        /// <summary>
        /// time is the arrival estimate used for sorting, measured from the scan; lead is the raw
        /// estimate; from and to are the line ends; size is the base scale of the ring.
        /// </summary>
        private struct Threat
        {
            public float time;
            public float lead;
            public Vector3 from;
            public Vector3 to;
            public bool projectile;
            public CharacterBody enemy;
            public float size;
        }

        /// <summary>
        /// Null when there is no local user, master or body, when the body has no MadaraController,
        /// or when it is dead, so every cue hides for any other character.
        /// </summary>
        private static CharacterBody LocalMadara()
        {
            var u = LocalUserManager.GetFirstLocalUser();
            var b = u?.cachedMasterController && u.cachedMasterController.master ? u.cachedMasterController.master.GetBody() : null;
            if (!b || !b.GetComponent<MadaraController>() || !b.healthComponent || !b.healthComponent.alive) return null;
            return b;
        }

        private CharacterBody body;
        private float nextScan;
        private static float lastScanAt;
        /// <summary>
        /// Drawing runs every frame from the last scan's results, so enemy cues follow their
        /// bodies, while a projectile line keeps the points measured at its scan.
        /// </summary>
        private void Update()
        {
            body = LocalMadara();
            if (!body) { Hide(0); HideActive(0); return; }
            if (Time.time >= nextScan) { nextScan = Time.time + 0.1f; Scan(); }   // ~10 Hz
            Draw();
            DrawActive();
        }

        // Projectiles on course to hit Madara, and enemies in range winding up an attack.
        private void Scan()
        {
            threats.Clear();
            // Draw's proximity and ImminentWithin both measure from this stamp.
            lastScanAt = Time.time;
            var myTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            var me = body.corePosition;
            // Smallest projectile arrival time and that projectile's owner, written to the
            // imminent tables at the end.
            var dead = float.MaxValue; GameObject deadOwner = null;
            foreach (var pc in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                if (!pc || !pc.teamFilter || pc.teamFilter.teamIndex == myTeam) continue;
                if (pc.owner == body.gameObject) continue;
                var rb = pc.GetComponent<Rigidbody>();
                var v = rb ? rb.velocity : Vector3.zero;
                // Projectiles slower than 2 m/s, and any without a Rigidbody since their velocity
                // is taken as zero, are skipped.
                if (v.sqrMagnitude < 4f) continue;
                // Time of closest approach on a straight path: the offset projected on velocity,
                // divided by speed squared. Example: 10m away closing at 20 m/s gives 200/400 =
                // 0.5s. One moving away gives a negative value, clamped to 0 and skipped; one
                // arriving after Lookahead is clamped to 1.2s and is judged by where it will be
                // then.
                float t = Mathf.Clamp(Vector3.Dot(me - pc.transform.position, v) / v.sqrMagnitude, 0, Lookahead);
                if (t <= 0) continue;
                var hit = pc.transform.position + v * t;
                // Example: 30m out at 20 m/s is clamped to 1.2s and will still be 6m off, beyond
                // 3m plus the body radius, so it is dropped.
                if ((hit - me).magnitude > ProjectileRadius + body.radius) continue;
                threats.Add(new Threat { time = t, lead = t, from = pc.transform.position, to = hit, projectile = true, size = 1.1f });
                if (t < dead) { dead = t; deadOwner = pc.owner; }
            }
            foreach (var e in CharacterBody.readOnlyInstancesList)
            {
                if (!e || e == body || !e.teamComponent || e.teamComponent.teamIndex == myTeam) continue;
                if (!e.healthComponent || !e.healthComponent.alive) continue;
                float d = Vector3.Distance(e.corePosition, me);
                if (d > EnemyRange + e.radius) continue;
                // an enemy under Genjutsu already carries its own eye
                if (e.HasBuff(Plugin.Genjutsu)) continue;
                if (!WindingUp(e, out float eta)) continue;
                // a wind-up that has to travel (mid-range) arrives later than one that is already point blank
                threats.Add(new Threat { time = eta + d * 0.01f, lead = eta, from = e.corePosition, to = e.corePosition,
                                         projectile = false, enemy = e, size = Mathf.Max(1.2f, e.radius * 2.2f) });
            }
            threats.Sort(ByTime);
            if (threats.Count > 0 && hadNone)
            {   // the eyes just opened on something: flash them for a quarter second
                var cv = CharVisual.Find(body);
                if (cv && cv.Eyes) cv.Eyes.Flash(0.25f, 0.7f);
            }
            hadNone = threats.Count == 0;
            // Stored as an absolute time, so readers compare it with Time.time.
            if (dead < float.MaxValue) { imminentAt[body.gameObject] = Time.time + dead; imminentSrc[body.gameObject] = deadOwner; }
            else { imminentAt.Remove(body.gameObject); imminentSrc.Remove(body.gameObject); }
        }

        /// <summary>
        /// The first state on any of the body's state machines whose type name contains one of the
        /// Keys counts. Matching is case-sensitive, hence both Windup and WindUp, and a state such
        /// as FireBolt matches through Fire. Names with Charge, Prep or Wind give 0.8s, the rest
        /// 0.3s; the 0.6 default is only left when false is returned.
        /// </summary>
        private static bool WindingUp(CharacterBody e, out float eta)
        {
            eta = 0.6f;
            foreach (var sm in e.GetComponents<EntityStateMachine>())
            {
                var s = sm.state; if (s == null) continue;
                var t = s.GetType();
                if (!cache.TryGetValue(t, out bool hit))
                {
                    var n = t.Name; hit = false;
                    foreach (var k in Keys) if (n.Contains(k)) { hit = true; break; }
                    if (t.Namespace != null && t.Namespace.Contains("Idle")) hit = false;   // idle states are no wind-up
                    cache[t] = hit;
                }
                if (hit)
                {
                    eta = (t.Name.Contains("Charge") || t.Name.Contains("Prep") || t.Name.Contains("Wind")) ? 0.8f : 0.3f;
                    return true;
                }
            }
            return false;
        }

        // ---------------- draw ----------------
        private void Draw()
        {
            shown.Clear();
            // threats is sorted soonest first, so the slots take the most urgent ones.
            for (int i = 0; i < threats.Count && shown.Count < MaxCues; i++) shown.Add(threats[i]);
            CueCountNow = shown.Count;
            var cam = Fx.Cam();
            // The offset keeps falling, so the pattern on every line flows toward the impact point
            // at 3.5 tiles a second.
            float flow = -Time.time * 3.5f;
            for (int i = 0; i < MaxCues; i++)
            {
                if (i >= shown.Count) { lines[i].enabled = false; rings[i].SetActive(false); eyes[i].SetActive(false); continue; }
                var th = shown[i];
                // 0..1 as it closes: shrinks the ring and widens the line, so urgency reads without a word
                float prox = 1f - Mathf.Clamp01((th.time - (Time.time - lastScanAt)) / Lookahead);
                if (th.projectile)
                {
                    lines[i].enabled = true;
                    lines[i].SetPosition(0, th.from);
                    lines[i].SetPosition(1, th.to);
                    float len = (th.to - th.from).magnitude;
                    // One tile per 3m of path, never fewer than one.
                    lineMat.mainTextureScale = new Vector2(Mathf.Max(1f, len / 3f), 1f);
                    lineMat.mainTextureOffset = new Vector2(flow, 0);
                    lines[i].widthMultiplier = LineWidth * (1f + 0.4f * prox);
                    rings[i].SetActive(true);
                    rings[i].transform.position = th.to;   // ON the line, not lifted above it
                    if (cam) rings[i].transform.rotation = cam.transform.rotation * Quaternion.Euler(0, 0, Time.time * 90f);
                    // With size 1.1 the ring goes from 1.65 when far to about 0.94 when close.
                    rings[i].transform.localScale = Vector3.one * th.size * Mathf.Lerp(1.5f, 0.85f, prox);
                    // Alpha rises from 0.22 to 0.55 as the hit closes.
                    ringMats[i].SetColor("_TintColor", new Color(0.85f, 0.01f, 0.01f, Mathf.Lerp(0.22f, 0.55f, prox)));
                    eyes[i].SetActive(false);
                }
                else
                {
                    lines[i].enabled = false;
                    var who = th.enemy;
                    // The enemy may have been destroyed since the scan; its slot is then hidden.
                    if (!who) { rings[i].SetActive(false); eyes[i].SetActive(false); continue; }
                    rings[i].SetActive(true);
                    rings[i].transform.position = who.footPosition + Vector3.up * 0.15f;
                    // Laid flat on the ground and turning 60 degrees a second about the vertical.
                    rings[i].transform.rotation = Quaternion.Euler(90f, Time.time * 60f, 0);
                    rings[i].transform.localScale = Vector3.one * th.size * 1.4f;
                    ringMats[i].SetColor("_TintColor", new Color(0.85f, 0.01f, 0.01f, 0.4f));
                    // the eye floats just above the target's head so the body never hides it
                    eyes[i].SetActive(true);
                    eyes[i].transform.position = who.corePosition + Vector3.up * (who.radius * 0.9f + 0.6f);
                    // Example: radius 1 gives 0.8; very small bodies get 0.7 and large ones stop
                    // at 2.4.
                    float sz = Mathf.Clamp(who.radius * 0.8f, 0.7f, 2.4f);
                    if (cam) eyes[i].transform.rotation = cam.transform.rotation * Quaternion.Euler(0, 0, -Time.time * EyeIdleSpin);   // counter-spin
                    eyes[i].transform.localScale = Vector3.one * sz;
                    eyeMats[i].SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, EyeIdleAlpha * 0.5f));
                }
            }
            if (shown.Count > 0)   // QA reads what the first cue shows
            {
                var t0 = shown[0];
                // Reads as, for example, "projectile eta=0.45", using the time from the scan,
                // which does not count down between scans.
                LastCueText = (t0.projectile ? "projectile" : (t0.enemy ? t0.enemy.name : "?")) + " eta=" + t0.time.ToString("0.00");
            }
        }

        // ---------------- resting eyes ----------------
        // Every body within 90m holding Genjutsu keeps an eye while it holds it, nearest first. Quads with
        // pre-made materials, moved each frame: nothing is spawned here.
        private void DrawActive()
        {
            // Rebuilt every frame, not at the scan rate, so eyes appear and vanish at once.
            activeList.Clear();
            var me = body.corePosition;
            foreach (var c in CharacterBody.readOnlyInstancesList)
            {
                if (!c || c == body || !c.healthComponent || !c.healthComponent.alive || !c.HasBuff(Plugin.Genjutsu)) continue;
                // Compares squared distance with 90 squared, so no square root is taken.
                if ((c.corePosition - me).sqrMagnitude >= 90f * 90f) continue;
                activeList.Add(c);
                // The first-seen time stays while the body keeps qualifying; a body that drops out
                // and returns starts over.
                if (!activeSince.ContainsKey(c)) activeSince[c] = Time.time;
            }
            // anyone who stopped holding it does not keep the eye
            drop.Clear();
            // Removes destroyed bodies and any no longer in the list, including those that moved
            // past 90m.
            foreach (var k in activeSince) if (!k.Key || !activeList.Contains(k.Key)) drop.Add(k.Key);
            foreach (var c in drop) activeSince.Remove(c);
            // Nearest first, so only the MaxActive closest bodies get an eye.
            activeList.Sort((x, y) => (x.corePosition - me).sqrMagnitude.CompareTo((y.corePosition - me).sqrMagnitude));
            var cam = Fx.Cam();
            ActiveEyesNow = Mathf.Min(MaxActive, activeList.Count);
            for (int i = 0; i < MaxActive; i++)
            {
                var who = i < activeList.Count ? activeList[i] : null;
                if (!who)
                {
                    actEyes[i].SetActive(false); actGlows[i].SetActive(false); slotBody[i] = null;
                }
                else
                {
                    if (slotBody[i] != who)
                    {
                        // A body that moves up from a later slot brings its spin angle along, so a
                        // change in order doesn't snap its eye; a new body starts at zero.
                        int j = System.Array.IndexOf(slotBody, who);
                        if (j > i) { slotBody[j] = slotBody[i]; (spinAngle[i], spinAngle[j]) = (spinAngle[j], spinAngle[i]); }
                        else spinAngle[i] = 0;
                        slotBody[i] = who;
                    }
                    float age = Time.time - activeSince[who];
                    // spins fast on arrival and slows to a drift over 0.6s, with a brief size pop
                    float spin = Mathf.Lerp(700f, 90f, Mathf.Clamp01(age / 0.6f));
                    spinAngle[i] += spin * Time.deltaTime;
                    // Scale pops to 1.5 on arrival, eases to 1.15 by 0.15s, then holds.
                    float pop = age < 0.15f ? Mathf.Lerp(1.5f, 1.15f, age / 0.15f) : 1.15f;
                    float sz = Mathf.Clamp(who.radius * 0.8f, 0.7f, 2.4f) * pop;
                    var pos = who.corePosition + Vector3.up * (who.radius * 0.9f + 0.7f);
                    actEyes[i].SetActive(true); actGlows[i].SetActive(true);
                    actEyes[i].transform.position = pos;
                    // 0.08m toward the camera
                    actGlows[i].transform.position = pos + (cam ? cam.transform.forward * 0.08f : Vector3.zero);
                    if (cam)
                    {
                        actEyes[i].transform.rotation = cam.transform.rotation * Quaternion.Euler(0, 0, -spinAngle[i]);
                        actGlows[i].transform.rotation = cam.transform.rotation;
                        actEyes[i].transform.position = pos;
                    }
                    actEyes[i].transform.localScale = Vector3.one * sz;
                    // Halo is 1.3 times the eye, pulsing by 0.08 at 9 radians a second.
                    actGlows[i].transform.localScale = Vector3.one * sz * (1.3f + 0.08f * Mathf.Sin(Time.time * 9f));
                    // fades in over 0.08s
                    float fade = Mathf.Clamp01(age / 0.08f);
                    // Alpha climbs from 0 to 0.5 over the first 0.08s.
                    actMats[i].SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f * fade));
                    glowMats[i].SetColor("_TintColor", new Color(0.8f, 0.02f, 0.02f, (age < 0.3f ? 0.30f : 0.16f) * fade));   // bright on arrival, quiet after
                }
            }
        }

        /// <summary>
        /// Hides the slots from index from upward; the null check covers a component whose pools
        /// have not been built.
        /// </summary>
        private void Hide(int from)
        {
            if (lines == null) return;
            for (int i = from; i < MaxCues; i++) { lines[i].enabled = false; rings[i].SetActive(false); eyes[i].SetActive(false); }
            CueCountNow = 0;
        }
        /// <summary>
        /// Same as Hide, for the resting-eye pairs.
        /// </summary>
        private void HideActive(int from)
        {
            if (actEyes == null) return;
            for (int i = from; i < MaxActive; i++) { actEyes[i].SetActive(false); actGlows[i].SetActive(false); }
            ActiveEyesNow = 0;
        }

    }
}
