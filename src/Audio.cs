/*
 * Registers a Wwise sound bank, posts named sound events, and limits voice lines per character
 * body with a time lock and an optional random skip. PrimaryVoice plans at most one attack shout
 * per swing combo. ChakraFx builds one persistent holder of nine particle systems and three
 * procedural textures the first time any emitter runs. Every public emitter calls Warm first, then
 * emits single particles whose count, size, speed and lifetime follow from a radius and the shared
 * static Size, WaveK and alpha fields, read at emit time. CleaverSkillDef adds a form and state
 * check on top of the base skill checks.
 */
using RoR2;
using UnityEngine;
using R2API;
using AK.Wwise;
using System.Collections.Generic;

namespace MadaraMod
{
    public static class Snd
    {
        /// <summary>
        /// Reads the whole bank file into memory and hands the bytes to SoundAPI; if the file is
        /// absent it only logs a warning, and no bank is registered by this method.
        /// </summary>
        public static void Init()
        {
            var bnk = System.IO.Path.Combine(Media.Assets, "Audio", "Madara.bnk");
            if (System.IO.File.Exists(bnk)) SoundAPI.SoundBanks.Add(System.IO.File.ReadAllBytes(bnk));
            else Plugin.Log.LogWarning("MADARA_AUDIO bank missing");
        }

        /// <summary>
        /// The event name is always "Play_Madara_" plus key. A null or destroyed target fails
        /// Unity's bool conversion, so nothing is posted and 0 is returned. Because Trace is
        /// invoked with ?., the trace string is only built when a listener is attached.
        /// </summary>
        public static uint Sfx(string key, GameObject at)
        {
            var id = at ? AkSoundEngine.PostEvent("Play_Madara_" + key, at) : 0;
            Combat.Trace?.Invoke("SFX Play_Madara_" + key + " playingId=" + id + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            return id;
        }

        /// <summary>
        /// Maps a body's instance ID to the Time.time at which its current voice line ends. Entries
        /// are overwritten but never removed, and the static dictionary outlives individual bodies.
        /// </summary>
        static readonly Dictionary<int, float> voiceUntil = new Dictionary<int, float>();
        /// <summary>
        /// The busy check runs before the grunt roll, and the lock is written only when the line
        /// actually plays, so a skipped grunt never blocks later lines. Example: length 2 at time
        /// 10 stores 12; a call at 11.5 is refused, and one at exactly 12.0 passes because now &lt;
        /// ok is false.
        /// </summary>
        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false)
        {
            if (!body) return false;
            int id = body.GetInstanceID();
            float now = Time.time;
            if (voiceUntil.TryGetValue(id, out float ok) && now < ok) return false;
            // A grunt plays only when Random.value is at most 0.55, which is roughly a 55 percent
            // chance.
            if (grunt && Random.value > 0.55f) return false;
            voiceUntil[id] = now + length;
            // The per-body loadout picks the English event prefix VE_ or the default V_. The same
            // prefix goes to both the sound event and the trace.
            bool en = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            Sfx((en ? "VE_" : "V_") + key, body.gameObject);
            Combat.Trace?.Invoke("VOICE " + (en ? "VE_" : "V_") + key);
            return true;
        }
    }

    // Occasional attack barks. At most ONE bark may play per swing-combo; each combo start
    // rolls a fresh independent chance and picks the stage it would play on.
    public static class PrimaryVoice
    {
        /// <summary>
        /// last starts at -999 so the first bark of a body passes any cooldown. target holds the
        /// stage index on which this combo's bark will play, or -1 for none.
        /// </summary>
        sealed class St { public float last = -999f; public int target = -1; }
        static readonly Dictionary<int, St> state = new Dictionary<int, St>();
        /// <summary>
        /// Stage 0 starts a new combo and re-rolls the plan, so callers must report stage 0 first.
        /// Calls for any other stage only compare against the stored plan.
        /// </summary>
        public static void Swing(CharacterBody body, int stage, int finisher, string key, float length)
        {
            if (!body) return;
            int id = body.GetInstanceID();
            if (!state.TryGetValue(id, out var s)) state[id] = s = new St();
            if (stage == 0)
            {
                // With PrimaryVoiceChance at 0.3, about 30 percent of combos plan a bark, split
                // evenly between stage 0 and the finisher stage. If finisher is 0, both halves
                // land on stage 0.
                s.target = Random.value < Tuning.PrimaryVoiceChance.Value
                               ? Random.value < 0.5f ? 0 : finisher : -1;
                Combat.Trace?.Invoke("PRIMARYVOICE string start plan=" + s.target);
            }
            if (s.target != stage) return;
            s.target = -1; // this fight's chance is now spent regardless of outcome below
            float age = Time.time - s.last;
            // A planned bark inside the cooldown is dropped rather than deferred, because target
            // was already cleared above.
            if (age < Tuning.PrimaryVoiceCooldown.Value)
            {
                Combat.Trace?.Invoke("PRIMARYVOICE cooldown skip age=" + age.ToString("0.0"));
                return;
            }
            // Snd.Voice can still refuse because of that body's voice lock. last is updated only
            // on a real play, so refusals do not restart the cooldown.
            if (Snd.Voice(body, key, length, grunt: false))
            {
                s.last = Time.time;
                Combat.Trace?.Invoke("PRIMARYVOICE played " + key + " stage=" + stage);
            }
        }
    }

    // Blue chakra energy blasts: a hot white core flash plus blue light shards and a soft bloom,
    // off the pooled Fx particles. Size scales with the blast radius.
    public static class ChakraFx
    {
        /// <summary>
        /// Parent of every system; its existence is what tells Warm that setup is already done.
        /// </summary>
        static Transform holder;
        /// <summary>
        /// Created once in Warm and shared by every emitter below. Each Emit adds particles to the
        /// same pooled system.
        /// </summary>
        static ParticleSystem core, hot, rim, ring, gring, frag, dust, tongue, ember;
        /// <summary>
        /// add selects an additive or an alpha-blended base material. The keywords switch on vertex
        /// colour and vertex alpha, so each EmitParams startColor, including its alpha, shows up on
        /// screen.
        /// </summary>
        static Material Mat(Texture tex, bool add)
        {
            var m = add ? Fx.Additive(tex) : Fx.AlphaTex(tex); // Fx already uses these exact materials
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f)); // per-particle colour drives it
            m.SetFloat("_VertexColorOn", 1f); m.EnableKeyword("VERTEXCOLOR");
            m.SetFloat("_VertexAlphaOn", 1f); m.EnableKeyword("VERTEXALPHA");
            return m;
        }
        // Size curves shape each particle over its life; the screen clamp keeps near-camera
        // particles bounded so a close blast can't swallow the view.
        static ParticleSystem Sys(string name, Material m, int max, ParticleSystemRenderMode mode,
                                   AnimationCurve size, Gradient col, float drag = 0f, float gravity = 0f, float maxScreen = 2f)
        {
            // Fx.Particles builds the system under holder. Sys then overrides start rotation to a
            // random 0 to 2π, render mode, screen-size cap, size-over-life curve and
            // colour-over-life gradient.
            var ps = Fx.Particles(holder, m, UnityEngine.Color.white, 1f, 1f, 0f, max);
            ps.gameObject.name = "MadaraChakra " + name;
            var main = ps.main; main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = mode; r.maxParticleSize = maxScreen;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, size); // multiplied by emit size
            var col2 = ps.colorOverLifetime; col2.enabled = true; col2.color = col;
            if (drag > 0f)
            {
                // A velocity limit of 0 with a dampen factor makes every particle's speed exceed
                // the limit, so the system keeps slowing particles by that fraction throughout
                // their life.
                var lv = ps.limitVelocityOverLifetime; lv.enabled = true; lv.limit = 0f; lv.dampen = drag;
            }
            return ps;
        }
        /// <summary>
        /// Alpha keys are flat (time, alpha) pairs. For example G(0,1, 0.7,0.9, 1,0) holds alpha 1
        /// at birth, 0.9 at 70 percent of life and 0 at death. An odd trailing value is dropped by
        /// the integer division.
        /// </summary>
        static Gradient G(params float[] ak) => GC(Color.white, Color.white, ak);
        static Gradient GC(Color c0, Color c1, params float[] ak)
        {
            var g = new Gradient();
            var ka = new GradientAlphaKey[ak.Length / 2];
            for (int i = 0; i < ka.Length; i++) ka[i] = new GradientAlphaKey(ak[i * 2 + 1], ak[i * 2]);
            g.SetKeys(new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) }, ka);
            return g;
        }
        /// <summary>
        /// Takes flat (time, value) pairs and smooths every key's tangents. C(0,0.35, 0.15,0.9, …)
        /// starts a particle at 35 percent of its emit size and reaches 90 percent by 15 percent of
        /// its life.
        /// </summary>
        static AnimationCurve C(params float[] k)
        {
            var a = new AnimationCurve();
            for (int i = 0; i < k.Length; i += 2) a.AddKey(new Keyframe(k[i], k[i + 1]));
            for (int i = 0; i < a.length; i++) a.SmoothTangents(i, 0f);
            return a;
        }
        // Thin light ring texture: one annulus, no filler.
        static Texture2D thinRing;
        static Texture2D chunk; // rounded chunk for detonation breakup
        static Texture2D puff;

        // Normalized ring, 256px: a thin bright annulus plus a soft glow just inside it.
        static Texture2D ThinRing
        {
            get
            {
                if (!thinRing)
                {
                    // dist is normalized so that 1 is the texture edge. band rises from 0 at 0.86
                    // to 1 at 0.89 and falls back to 0 between 0.965 and 0.985, and glow adds at
                    // most 0.25 between 0.70 and 0.985. A pixel at dist 0.92 gets alpha 1, and
                    // anything past 0.985 is transparent. Apply(true) also builds mipmaps.
                    thinRing = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                    var px = new Color[256 * 256];
                    const float C = 127.5f;
                    for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
                    {
                        float dist = Vector2.Distance(new Vector2(x, y), new Vector2(C, C)) / C;
                        float band = Mathf.Clamp01((dist - 0.86f) / 0.030f) * Mathf.Clamp01((0.985f - dist) / 0.020f);
                        float glow = 0.25f * Mathf.Clamp01((dist - 0.70f) / 0.16f) * Mathf.Clamp01((0.985f - dist) / 0.020f);
                        px[y * 256 + x] = new Color(1f, 1f, 1f, Mathf.Max(band, glow));
                    }
                    thinRing.SetPixels(px); thinRing.Apply(true);
                }
                return thinRing;
            }
        }

        // Chunk for detonation breakup: soft edge, opaque body.
        static Texture2D Chunk
        {
            get
            {
                if (!chunk)
                {
                    chunk = new Texture2D(32, 32, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                    var px = new Color[32 * 32];
                    for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                    {
                        // superellipse with exponent 1.4: rounded diamond, not a square
                        float ax = Mathf.Abs(x / 31f * 2f - 1f), ay = Mathf.Abs(y / 31f * 2f - 1f);
                        float dist = Mathf.Pow(Mathf.Pow(ax, 1.4f) + Mathf.Pow(ay, 1.4f), 1f/1.4f);
                        float fill = Mathf.Clamp01((1f - dist) / 0.25f); // soft edge
                        px[y * 32 + x] = new Color(1f, 1f, 1f, fill);
                    }
                    chunk.SetPixels(px); chunk.Apply(true);
                }
                return chunk;
            }
        }

        // Procedural cloud/smoke puff: interpolated value noise in a disc.
        static Texture2D Puff
        {
            get
            {
                if (!puff)
                {
                    puff = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                    var coarse = new float[9, 9]; var fine = new float[17, 17];
                    // The fixed seed gives the same noise every run, so the puff texture is
                    // identical each session.
                    var r = new System.Random(41);
                    for (int a = 0; a < 9; a++) for (int b = 0; b < 9; b++) coarse[a, b] = (float)r.NextDouble();
                    for (int a = 0; a < 17; a++) for (int b = 0; b < 17; b++) fine[a, b] = (float)r.NextDouble();
                    float V(float[,] g, int N, float x, float y)
                    {
                        // Clamping the cell to N-1 keeps x0+1 at N or less, which is why the grids
                        // hold N+1 points (9 and 17). At u = 1, x = 8 gives x0 = 7 with tx = 1, so
                        // the sample reads g[8].
                        int x0 = Mathf.Min(N - 1, (int)x), y0 = Mathf.Min(N - 1, (int)y);
                        float tx = Mathf.SmoothStep(0f, 1f, x - x0), ty = Mathf.SmoothStep(0f, 1f, y - y0);
                        return Mathf.Lerp(Mathf.Lerp(g[x0, y0], g[x0 + 1, y0], tx), Mathf.Lerp(g[x0, y0 + 1], g[x0 + 1, y0 + 1], tx), ty);
                    }
                    var px = new Color[64 * 64];
                    for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        float u = x / 63f, v = y / 63f;
                        float disc = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f; // disc
                        float noise = V(coarse, 8, u * 8f, v * 8f) * 0.65f + V(fine, 16, u * 16f, v * 16f) * 0.35f;
                        // The disc falloff minus weighted noise gives a ragged edge. At the centre
                        // with noise 0.5 the value is (1.5-0.3)/0.35, clamped to 1, and at disc
                        // 0.8 with the same noise it is 0. Squaring fill makes the fade toward the
                        // edge steeper.
                        float fill = Mathf.Clamp01(((1f - disc) * 1.5f - noise * 0.6f) / 0.35f);
                        px[y * 64 + x] = new Color(1f, 1f, 1f, fill * fill);
                    }
                    puff.SetPixels(px); puff.Apply(true);
                }
                return puff;
            }
        }

        /// <summary>
        /// Setup runs once: the early return makes repeat calls free. If the holder object is
        /// destroyed, Unity null makes the next call rebuild every system. DontDestroyOnLoad keeps
        /// the systems alive across scene loads.
        /// </summary>
        public static void Warm()
        {
            if (holder) return;
            var go = new GameObject("MadaraChakraFx"); Object.DontDestroyOnLoad(go); holder = go.transform;
            // core blast for the initial burst (clamped: big sizes would eat the frame if close)
            core = Sys("core", Mat(Fx.Soft, true), 60, ParticleSystemRenderMode.Billboard,
                C(0f, 0.35f, 0.15f, 0.9f, 0.7f, 1.0f, 1f, 1.1f), G(0f, 1f, 0.7f, 0.9f, 1f, 0f), maxScreen: 2f);
            // hot blast: white→blue ramp on additive puffs
            hot = Sys("hot", Mat(Puff, true), 400, ParticleSystemRenderMode.Billboard,
                C(0f, 0.4f, 0.3f, 0.9f, 1f, 1.25f),
                GC(Color.white, new Color(0.35f, 0.6f, 1f), 0f, 0f, 0.05f, 1f, 0.45f, 0.7f, 1f, 0f),
                drag: 0.08f, maxScreen: 2f);
            // Gives each hot puff a random constant spin between -0.8 and 0.8 radians per second.
            var hr = hot.rotationOverLifetime; hr.enabled = true; hr.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            rim = Sys("rim", Mat(Puff, false), 400, ParticleSystemRenderMode.Billboard,
                C(0f, 0.5f, 0.35f, 0.95f, 1f, 1.3f), G(0f, 0f, 0.06f, 1f, 0.5f, 0.55f, 1f, 0f), 0.08f, 0f, 2f);
            // wide fading ring: fast shockwave shell + linger
            ring = Sys("ring", Mat(ThinRing, true), 40, ParticleSystemRenderMode.Billboard,
                C(0f, 0.08f, 0.3f, 0.9f, 1f, 1f), G(0f, 1f, 0.55f, 0.7f, 1f, 0f), maxScreen: 2f);
            gring = Sys("gring", Mat(ThinRing, true), 40, ParticleSystemRenderMode.HorizontalBillboard,
                C(0f, 0.06f, 0.3f, 0.85f, 1f, 1f), G(0f, 1f, 0.6f, 0.65f, 1f, 0f), maxScreen: 2f);
            // Overrides the random start rotation set by Sys, so the flat ground ring is never
            // spun.
            var gm = gring.main; gm.startRotation = 0f; // lies flat at ground height
            frag = Sys("frag", Mat(Chunk, true), 400, ParticleSystemRenderMode.Billboard,
                C(0f, 1f, 0.7f, 0.75f, 1f, 0.3f), G(0f, 1f, 0.6f, 0.9f, 1f, 0f),
                drag: 0.05f, gravity: 1.4f, maxScreen: 0.2f);
            dust = Sys("dust", Fx.SmokeMat, 500, ParticleSystemRenderMode.Billboard,
                C(0f, 0.4f, 0.3f, 0.85f, 1f, 1.25f), G(0f, 0f, 0.08f, 1f, 0.5f, 0.55f, 1f, 0f), 0.1f, -0.05f, 2f);
            var dr = dust.rotationOverLifetime; dr.enabled = true; dr.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            // tongue panels: alpha-blended, drawn in the transparent queue (3000)
            var tm = Mat(SusanooVisual.TongueTex, false); tm.renderQueue = 3000;
            tongue = Sys("tongue", tm, 300, ParticleSystemRenderMode.Billboard,
                C(0f, 0.55f, 0.4f, 1f, 1f, 0.75f), G(0f, 0f, 0.2f, 1f, 0.6f, 0.6f, 1f, 0f),
                drag: 0.05f, gravity: -0.15f, maxScreen: 0.35f); // flying panels, may cross camera
            // With startSize3D on, the x and y of EmitParams.startSize3D become the panel width
            // and height. A zero start rotation keeps the panels aligned with the screen.
            var tmn = tongue.main; tmn.startRotation = 0f; tmn.startSize3D = true; // w x h panels
            ember = Sys("ember", Mat(Fx.Soft, true), 300, ParticleSystemRenderMode.Billboard,
                C(0f, 1f, 0.6f, 0.8f, 1f, 0.2f),
                G(0f, 0f, 0.1f, 1f, 0.7f, 0.8f, 1f, 0f), 0.06f, -0.25f, 0.03f);
        }
        // One tongue-of-light panel. StartSize3D carries WIDTH and HEIGHT.
        public static void Tongue(UnityEngine.Vector3 p, UnityEngine.Vector3 v, float w, float h, float life, Color c)
        {
            Warm();
            tongue.Emit(new ParticleSystem.EmitParams { position = p, velocity = v, startSize3D = new UnityEngine.Vector3(w, h, 1f),
                                                        startLifetime = life, startColor = c }, 1);
        }
        /// <summary>
        /// Emits exactly one particle, overriding only position, velocity, uniform size, lifetime
        /// and colour. Everything else comes from the system's own settings.
        /// </summary>
        static void E(ParticleSystem ps, UnityEngine.Vector3 p, UnityEngine.Vector3 v, float size, float life, Color c)
            => ps.Emit(new ParticleSystem.EmitParams { position = p, velocity = v, startSize = size,
                                                       startLifetime = life, startColor = c }, 1);

        /// <summary>
        /// Alpha multipliers read on each emit. Changing them affects only particles emitted
        /// afterward.
        /// </summary>
        public static float HotAlpha = 0.85f, RimAlpha = 0.5f, CoreAlpha = 1f, RingAlpha = 1f, FragAlpha = 1f, DustAlpha = 0.6f;
        /// <summary>
        /// Only Burst and Detonation multiply their radius by Size. Ground receives a radius that
        /// Burst has already scaled. The value persists across calls until a caller changes it.
        /// </summary>
        public static float Size = 1f; // set per-blast; scales everything
        public static float WaveK = 1f; // WaveSlice-only intensity (emission + size); 1 = unchanged
        static readonly Color CoreC = new Color(0.85f, 0.96f, 1f);   // white-blue
        static readonly Color HotC  = new Color(0.7f, 0.9f, 1f);     // bright chakra blue
        static readonly Color RimC  = new Color(0.15f, 0.45f, 1f);   // deep royal-blue rim
        /// <summary>
        /// DetCore multiplies the size of the main detonation core, and DetColumn multiplies the
        /// upward speed of the column puffs.
        /// </summary>
        public static float DetCore = 2.1f, DetColumn = 1.35f; // detonation: bigger core, taller column
        static readonly Color FragC = new Color(0.75f, 0.92f, 1f);
        static readonly Color RingC = new Color(0.75f, 0.93f, 1f); // pale ice-white

        // Impact blast at a point; power scales the ring, the fragments and the ground effect.
        public static void Burst(UnityEngine.Vector3 at, float R, float power, bool groundFx = true)
        {
            Warm();
            R *= Size; // Size scales the whole blast
            // Fragment sizes use the square root of the radius, so they grow more slowly than the
            // blast: R = 4 gives sizes of 0.5 to 0.9.
            float sk = Mathf.Sqrt(R);
            E(core, at, UnityEngine.Vector3.zero, R * 1.3f, 0.26f, new Color(CoreC.r, CoreC.g, CoreC.b, CoreAlpha));
            // R = 4 gives 8 + 10 = 18 hot puffs, while R = 10 would give 33 and is clamped to 28.
            int nh = Mathf.Clamp(Mathf.RoundToInt(8f + R * 2.5f), 8, 28); // hot parts; superheated blue-white heat
            for (int i = 0; i < nh; i++)
            {
                // Folding y to a positive value plus an offset keeps every puff moving at least
                // slightly upward. The vector is not renormalized, so speeds vary a little with
                // direction.
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.7f + 0.1f;
                E(hot, at + d * R * 0.1f, d * R * Random.Range(1.6f, 2.6f),
                  R * Random.Range(0.7f, 1.05f), Random.Range(0.35f, 0.55f),
                  new Color(HotC.r, HotC.g, HotC.b, HotAlpha * Random.Range(0.75f, 1f)));
                // A rim puff is emitted on each even index, which gives ceil(nh/2) rim puffs.
                if (i % 2 == 0) // blue shell flying out around the fireball
                {
                    d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.6f + 0.05f;
                    E(rim, at + d * R * 0.3f, d * R * Random.Range(2.4f, 3.4f) /* faster shell flies out */, R * Random.Range(0.8f, 1.2f), Random.Range(0.45f, 0.7f),
                      new Color(RimC.r, RimC.g, RimC.b, RimAlpha * Random.Range(0.7f, 1f)));
                }
            }
            // The ring diameter is 3R, and its life grows with power: power 1 gives 0.35 seconds.
            E(ring, at, UnityEngine.Vector3.zero, R * 3f, 0.30f + 0.05f * power, new Color(RingC.r, RingC.g, RingC.b, RingAlpha));
            // R = 4 at power 1 gives 6 + 6 = 12 fragments, and at power 0 it gives 6 + 3 = 9.
            int nf = Mathf.Clamp(Mathf.RoundToInt(6f + R * 1.5f * (0.5f + power * 0.5f)), 6, 16);
            for (int i = 0; i < nf; i++)
            {
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) + 0.25f;
                E(frag, at + d * R * 0.2f, d.normalized * R * Random.Range(4f, 7f), // fast and brief
                  Random.Range(0.25f, 0.45f) * sk, Random.Range(0.4f, 0.7f), new Color(FragC.r, FragC.g, FragC.b, FragAlpha));
            }
            // dust ring on the ground below
            if (groundFx && Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit,
                                            R * 1.5f + 1.5f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                Ground(hit.point, hit.normal, R * 2.2f, power, false);
        }

        // Large detonation with a rising column; k scales intensity (small k = small local pop).
        public static void Detonation(UnityEngine.Vector3 at, float R, float k = 1f)
        {
            Warm();
            R *= Size; // Size scales the whole blast
            // p shortens lifetimes for weak pops: k = 0 gives 0.7, k = 0.5 gives 0.85, and any k
            // of 1 or more gives 1.
            float p = k >= 1f ? 1f : Mathf.Lerp(0.7f, 1f, k);
            E(core, at + UnityEngine.Vector3.up * R * 0.3f, UnityEngine.Vector3.zero, R * DetCore, 0.34f * p, new Color(CoreC.r, CoreC.g, CoreC.b, CoreAlpha));
            // The second, rising core puff only appears for k of 0.6 or more.
            if (k >= 0.6f) E(core, at + UnityEngine.Vector3.up * R * 0.9f, UnityEngine.Vector3.up * R * 2f, R * 1.3f, 0.4f, new Color(0.6f, 0.85f, 1f, CoreAlpha * 0.7f));
            // &~1 clears the low bit, so the count is always even and every upward puff has an
            // outward partner. k = 0.5 gives round(13) = 13, cleared to 12 hot puffs, and round(7)
            // = 7 embers.
            int nh = k >= 1f ? 26 : Mathf.Max(6, Mathf.RoundToInt(26f * k)) & ~1; // even: partner pairing below
            int nf = k >= 1f ? 14 : Mathf.Max(3, Mathf.RoundToInt(14f * k));
            for (int i = 0; i < nh; i++)
            {
                // Even indices feed the rising column, scaled by DetColumn and R. Odd indices
                // spread outward and each also spawns a rim puff.
                bool up = i % 2 == 0;
                var d = Random.onUnitSphere;
                d.y = Mathf.Abs(d.y) * 0.6f + 0.1f;
                Vector3 v = up
                    ? (Vector3.up * Random.Range(2.4f, 4.2f) * DetColumn + new Vector3(d.x, 0f, d.z) * 0.6f) * R
                    : d * R * Random.Range(1.8f, 2.8f);
                E(hot, at + (up ? UnityEngine.Vector3.up * R * 0.3f : d * R * 0.15f), v,
                  R * Random.Range(0.75f, 1.15f), Random.Range(0.45f, 0.7f) * p,
                  new Color(HotC.r, HotC.g, HotC.b, HotAlpha * Random.Range(0.8f, 1f)));
                if (i % 2 == 1)
                {
                    d = Random.onUnitSphere;
                    d.y = Mathf.Abs(d.y) * 0.7f + 0.1f;
                    E(rim, at + d * R * 0.35f, d * R * Random.Range(2.4f, 3.4f) + Vector3.up * R,
                      R * Random.Range(0.85f, 1.25f), Random.Range(0.55f, 0.8f) * p,
                      new Color(RimC.r, RimC.g, RimC.b, RimAlpha * Random.Range(0.8f, 1f)));
                }
            }
            // sparks, no FRAGMENTS — fragments read as off-palette debris that clash with the pillar
            for (int i = 0; i < nf; i++)
            {
                var d = Random.onUnitSphere;
                d.y = Mathf.Abs(d.y) + 0.4f;
                // Ember sizes are fixed and do not scale with R, unlike the rest of the
                // detonation.
                E(ember, at + d * R * 0.2f, d.normalized * R * Random.Range(2.5f, 5f),
                  Random.Range(0.25f, 0.45f), Random.Range(0.5f, 0.9f), new Color(0.7f, 0.9f, 1f, 0.9f)); // baked white-blue, no lerp wash
            }
        }

        public static void Spark(UnityEngine.Vector3 p, UnityEngine.Vector3 v, float size, float life)
        {
            Warm();
            // A single ember using the caller's own position, velocity, size and lifetime.
            E(ember, p, v, size, life, new Color(0.65f, 0.88f, 1f, 0.85f)); // baked white-blue, no lerp wash
        }
        public static void GroundDust(UnityEngine.Vector3 g, UnityEngine.Vector3 n, float R)
        {
            Warm();
            // A near-zero normal falls back to world up. The spread directions below stay
            // horizontal whatever the normal is.
            Vector3 up = n.sqrMagnitude > 0.1f ? n : UnityEngine.Vector3.up;
            for (int i = 0; i < 10; i++)
            {
                var ring = Random.insideUnitCircle.normalized;
                Vector3 dir = new Vector3(ring.x, 0f, ring.y);
                // Tint colour comes from WindFx.DustTint, and the alpha is DustAlpha times a
                // random 0.4 to 0.7.
                Color tint = WindFx.DustTint(); tint.a = DustAlpha * Random.Range(0.4f, 0.7f);
                E(dust, g + dir * R * 0.35f + up * 0.6f,
                  (dir * Random.Range(1.2f, 2.2f) + up * Random.Range(0.4f, 1f)) * R * 0.6f,
                  R * Random.Range(0.45f, 0.7f), Random.Range(0.9f, 1.3f), tint);
            }
        }
        // Ground ring plus dust; wall=true throws tall plumes along the surface normal instead of a flat spread.
        public static void Ground(UnityEngine.Vector3 g, UnityEngine.Vector3 n, float D, float power, bool wall)
        {
            Warm();
            Vector3 up = n.sqrMagnitude > 0.1f ? n : Vector3.up;
            // D is treated as a diameter, and half is used as the radius for spawn spread, speed
            // and puff size.
            float half = D * 0.5f;
            E(gring, g + up * 0.2f, Vector3.zero, D, 0.35f + 0.08f * power,
              new Color(RingC.r, RingC.g, RingC.b, RingAlpha));
            // From Burst with R = 4, D = 8.8 and half = 4.4; at power 1 that gives round(14.8) =
            // 15 dust puffs, clamped to the range 4 to 36.
            int nd = Mathf.Clamp(Mathf.RoundToInt((6f + half * 2f) * (0.5f + power * 0.5f)), 4, 36);
            for (int i = 0; i < nd; i++)
            {
                var ring = Random.insideUnitCircle.normalized;
                Vector3 dir = new Vector3(ring.x, 0f, ring.y);
                Color tint = WindFx.DustTint(); tint.a = DustAlpha * Random.Range(0.6f, 1f);
                // Wall mode spawns near the rim and throws puffs 3 to 7 units per second along the
                // normal. Their size grows with the square root of half, not linearly as in the
                // flat spread.
                if (wall)
                    E(dust, g + dir * half * Random.Range(0.6f, 0.9f) + up * 0.5f,
                      dir * half * Random.Range(0.6f, 1.2f) + up * Random.Range(3f, 7f),
                      Random.Range(1.6f, 2.6f) * Mathf.Sqrt(half), Random.Range(0.9f, 1.4f), tint);
                else
                    E(dust, g + dir * half * 0.3f + up * 0.4f,
                      (dir * Random.Range(1.8f, 3.2f) + up * Random.Range(0.4f, 1.2f)) * half * 0.7f,
                      half * Random.Range(0.4f, 0.7f), Random.Range(0.8f, 1.2f), tint);
            }
            // Debris is added only for power 0.9 or more, with half times power pieces clamped to
            // 4 to 14.
            if (power >= 0.9f)
                Fx.Debris(g, half * 0.3f, Mathf.Clamp(Mathf.RoundToInt(half * power), 4, 14), 6f + half, 1f, 1f);
        }
        /// <summary>
        /// One dust puff and one faint hot puff, each pushed along both the normal and the along
        /// vector. scale multiplies velocity and size but not lifetime.
        /// </summary>
        public static void GroundPuff(UnityEngine.Vector3 g, UnityEngine.Vector3 n, UnityEngine.Vector3 along, float scale)
        {
            Warm();
            Color tint = WindFx.DustTint(); tint.a = DustAlpha * 0.8f;
            E(dust, g + n * 0.3f, (n * UnityEngine.Random.Range(0.6f, 1.4f) + along * UnityEngine.Random.Range(1f, 2.5f)) * scale,
              UnityEngine.Random.Range(1.2f, 2f) * scale, UnityEngine.Random.Range(0.6f, 0.9f), tint);
            E(hot, g + n * 0.4f, (n * 1.2f + along * 1.5f + Random.insideUnitSphere) * scale,
              Random.Range(0.5f, 0.8f) * scale, Random.Range(0.3f, 0.45f), new Color(HotC.r, HotC.g, HotC.b, HotAlpha * 0.6f));
        }

        // Wave slice: blue puffs thrown forward and up across the width W, with an occasional fragment.
        public static void WaveSlice(UnityEngine.Vector3 p, UnityEngine.Vector3 fwd, UnityEngine.Vector3 side, float W, float H)
        {
            Warm();
            // Four hot and rim pairs are spread randomly across ±W/2 along side, 1 to 4 units up.
            // Only their sizes are multiplied by WaveK.
            for (int i = 0; i < 4; i++)
            {
                float span = Random.Range(-0.5f, 0.5f) * W;
                var pt = p + side * span + UnityEngine.Vector3.up * Random.Range(1f, 4f);
                E(hot, pt, fwd * Random.Range(8f, 14f) + UnityEngine.Vector3.up * Random.Range(6f, 12f),
                  Random.Range(5f, 8f) * WaveK, Random.Range(0.5f, 0.8f),
                  new Color(HotC.r, HotC.g, HotC.b, HotAlpha * 0.9f));
                E(rim, pt + UnityEngine.Vector3.up * 2f, fwd * Random.Range(6f, 10f) + UnityEngine.Vector3.up * Random.Range(4f, 9f),
                  Random.Range(6f, 10f) * WaveK, Random.Range(0.6f, 0.9f),
                  new Color(RimC.r, RimC.g, RimC.b, RimAlpha * 0.8f));
            }
            // A fragment is added on about half the calls, thrown forward, up and with random
            // sideways drift.
            if (Random.value < 0.5f)
            {
                var rv = fwd + Vector3.up * 0.6f;
                E(frag, p + UnityEngine.Vector3.up * 2f, rv * Random.Range(10f, 18f) + side * Random.Range(-6f, 6f),
                  Random.Range(0.6f, 1f), Random.Range(0.5f, 0.8f), new Color(FragC.r, FragC.g, FragC.b, FragAlpha));
            }
        }
    }

    // Usable only in Susanoo form while the cleaver is neither used nor running.
    public sealed class CleaverSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// Each link relies on Unity's bool conversion, so a missing skill, body or
        /// MadaraController makes the check false instead of throwing.
        /// </summary>
        static bool Ok(GenericSkill s) => s && s.characterBody &&
            s.characterBody.GetComponent<MadaraController>() is MadaraController m
            && m.CurrentForm == MadaraController.Form.Susanoo && !m.CleaverUsed && !m.CleaverRunning;
        /// <summary>
        /// Ok runs before the base check, and both CanExecute and IsReady use it, so neither passes
        /// outside these conditions even when the base skill has stock.
        /// </summary>
        public override bool CanExecute(GenericSkill s) => Ok(s) && base.CanExecute(s);
        public override bool IsReady(GenericSkill s) => Ok(s) && base.IsReady(s);
    }
}
