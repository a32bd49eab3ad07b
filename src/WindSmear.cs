/*
 * Draws the wind effects for a fighter's attacks. WindSmear rebuilds a world-space arc mesh every
 * frame from a history of (time, angle) samples. The angles come from a scripted sweep or from a
 * tracked weapon tip, and the arc fades out after sampling stops. SweepStreaks emits a fan of
 * streak particles spread over a short duration. WindRibbon scales, drifts, spins and fades a
 * mesh, and can optionally wipe it in along its UV v coordinate. WindBlastFx sends a wind front
 * forward at a fixed speed, and its LateUpdate drops distortion puffs and ground dust along the
 * front's path.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// Runs after default-order scripts, so it samples bone positions after they have been posed
    /// for the frame; it destroys itself once its owner is gone or its fade-out has ended.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class WindSmear : MonoBehaviour
    {
        public CharVisual v;
        /// <summary>
        /// When set, the tip is projected from the left arm and the right upper arm is not used.
        /// </summary>
        public bool kama;
        public bool vertical;
        /// <summary>
        /// When set, angles come from sa0 to sa1 over from..until instead of from tracking a bone.
        /// </summary>
        public bool scripted;
        public float sa0, sa1, born, from, until, width = 1f, alpha = 0.6f;
        public float radius = 1.9f, height = 1.05f, life = 0.2f, tilt;
        /// <summary>
        /// Arc resolution: Build emits Seg + 1 vertex pairs, so the default 40 gives 82 vertices.
        /// </summary>
        public static int Seg = 40;
        /// <summary>
        /// Degrees the drawn arc extends past the latest sampled angle, in the direction of travel.
        /// </summary>
        public static float Ahead = 4f;

        /// <summary>
        /// Samples as x = time and y = unwrapped angle in degrees, in increasing time order.
        /// </summary>
        readonly List<Vector2> hist = new();
        private Mesh mesh;
        Transform tip, grip, shoulder, handL;
        bool have;
        float head, lastRaw, dir, stopAt = -1f, origin, lastSample = -1f;
        readonly List<Vector3> vx = new();
        readonly List<Color> cx = new();
        readonly List<Vector2> ux = new();
        readonly List<int> tx = new();

        static Material mat;
        static Texture2D tex;

        /// <summary>
        /// Creates one shared material for all arcs, made lazily. The texture's alpha varies only
        /// along v (across the band): a = smoothstep(t/0.7)^1.6 * smoothstep((1-t)/0.3), e.g. t =
        /// 0.35 gives 0.5^1.6 ≈ 0.33, and t = 1 gives 0.
        /// </summary>
        static Material Mat()
        {
            if (mat) return mat;
            tex = new Texture2D(4, 64, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "MadaraWindArc"
            };
            Color[] px = new Color[256];
            for (int y = 0; y < 64; y++)
            {
                float t = y / 63f;
                float a = Mathf.Pow(Mathf.SmoothStep(0f, 1f, t / 0.7f), 1.6f)
                        * Mathf.SmoothStep(0f, 1f, (1f - t) / 0.3f);
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color(1, 1, 1, a);
            }
            tex.SetPixels(px);
            tex.Apply(true);
            mat = Fx.Additive(tex);
            mat.SetColor("_TintColor", new Color(WindFx.Pale.r * 0.5f, WindFx.Pale.g * 0.5f, WindFx.Pale.b * 0.5f, 0.5f));
            mat.SetFloat("_VertexColorOn", 1f);
            mat.EnableKeyword("VERTEXCOLOR");
            mat.SetFloat("_VertexAlphaOn", 1f);
            mat.EnableKeyword("VERTEXALPHA");
            return mat;
        }

        /// <summary>
        /// The mesh and renderer live on this object; Build fills the mesh each frame.
        /// </summary>
        void Start()
        {
            var f = gameObject.AddComponent<MeshFilter>();
            mesh = new Mesh { name = "MadaraWindArc" };
            mesh.MarkDynamic();
            f.sharedMesh = mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            tip = v.Bone("bigfan01_bone03");
            grip = v.Bone("bigfan01 hand root");
            shoulder = v.Bone(kama ? "l upperarm" : "r upperarm");
            handL = v.Bone("l hand");
        }

        /// <summary>
        /// Builds the arc's plane around a point height above the character. An angle a maps to
        /// U*cos(a) + W*sin(a), so 0° points along U and 90° along W; tilt rolls the plane about
        /// the flattened forward.
        /// </summary>
        void Frame(out Vector3 c, out Vector3 U, out Vector3 W)
        {
            var p = v.Presentation;
            Vector3 f = p ? Aim.Flat(p.forward) : Vector3.forward;
            Vector3 r = Vector3.Cross(Vector3.up, f);
            c = (p ? p.position : transform.position) + Vector3.up * height;
            if (vertical)
            {
                U = Quaternion.AngleAxis(tilt, f) * Vector3.up;
                W = f;
                return;
            }
            U = f;
            W = Quaternion.AngleAxis(tilt, f) * r;
        }

        bool Tip(out Vector3 t)
        {
            t = Vector3.zero;
            if (kama)
            {
                if (!handL || !shoulder) return false;
                // Extends the line from shoulder through left hand by 0.55 past the hand.
                t = handL.position + (handL.position - shoulder.position).normalized * 0.55f;
                return true;
            }
            if (!tip) return false;
            t = tip.position;
            return true;
        }

        void LateUpdate()
        {
            float t = Time.time;
            if (!v) { Destroy(gameObject); return; }
            // The first frame past until marks the stop; with life 0.2 the object lasts 0.2*1.3 +
            // 0.1 = 0.36 s more, long enough for the fade in Build.
            if (t > until && stopAt < 0f) stopAt = t;
            if (stopAt >= 0f && t > stopAt + life * 1.3f + 0.1f) { Destroy(gameObject); return; }
            // Vertices are written in world space, so the transform is pinned to the origin with
            // no rotation.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Frame(out Vector3 c, out Vector3 U, out Vector3 W);
            if (scripted && t >= from && t <= until)
            {
                float u = Mathf.Clamp01((t - from) / Mathf.Max(0.01f, until - from));
                // Vertical sweeps ease in (u²); horizontal ones ease in and out.
                u = vertical ? u * u : Mathf.SmoothStep(0f, 1f, u);
                head = Mathf.Lerp(sa0, sa1, u);
                dir = Mathf.Sign(sa1 - sa0);
                have = true;
                hist.Add(new Vector2(t, head));
                lastSample = t;
            }
            else if (!scripted && t >= from && t <= until && Tip(out Vector3 tp))
            {
                Vector3 d = tp - c;
                // Angle of the tip around c, measured in the same U/W frame that Build uses to
                // place vertices.
                float ang = Mathf.Atan2(Vector3.Dot(d, W), Vector3.Dot(d, U)) * Mathf.Rad2Deg;
                if (!have)
                {
                    have = true;
                    head = ang;
                    lastRaw = ang;
                    origin = ang;
                }
                else
                {
                    // DeltaAngle unwraps the jump at ±180°, so head keeps accumulating past a full
                    // turn.
                    float delta = Mathf.DeltaAngle(lastRaw, ang);
                    lastRaw = ang;
                    float nh = head + delta;
                    // Direction is only locked after the tip moves more than 8° from where
                    // tracking began; until then head follows freely.
                    if (dir == 0f && Mathf.Abs(nh - origin) > 8f) dir = Mathf.Sign(nh - origin);
                    // Once dir is set, head only advances, so a backswing never pulls the arc
                    // back. With origin 10 and samples 15 and 20, dir becomes +1 at 20; a later 17
                    // leaves head at 20.
                    head = dir == 0f ? nh : (dir > 0f ? Mathf.Max(head, nh) : Mathf.Min(head, nh));
                }
                hist.Add(new Vector2(t, head));
                lastSample = t;
            }
            // Trimming is measured from the last sample rather than now, so after sampling stops
            // the history freezes instead of draining. One sample older than life is kept so
            // AngleAt(head - life) can still interpolate.
            float sampled = lastSample > 0f ? Mathf.Min(t, lastSample) : t;
            while (hist.Count > 2 && sampled - hist[1].x > life) hist.RemoveAt(0);
            Build(t, c, U, W);
        }

        /// <summary>
        /// Piecewise-linear lookup in hist, clamped to the first and last samples; the 0.0001 floor
        /// guards against two samples with the same time.
        /// </summary>
        float AngleAt(float t)
        {
            if (hist.Count == 0) return 0f;
            if (t <= hist[0].x) return hist[0].y;
            for (int i = 1; i < hist.Count; i++)
            {
                if (t <= hist[i].x)
                    return Mathf.Lerp(hist[i - 1].y, hist[i].y,
                        (t - hist[i - 1].x) / Mathf.Max(0.0001f, hist[i].x - hist[i - 1].x));
            }
            return hist[hist.Count - 1].y;
        }

        /// <summary>
        /// Nothing is drawn until there are two samples and a direction.
        /// </summary>
        void Build(float now, Vector3 c, Vector3 U, Vector3 W)
        {
            vx.Clear();
            cx.Clear();
            ux.Clear();
            tx.Clear();
            mesh.Clear();
            if (hist.Count < 2 || dir == 0f) return;
            // The arc spans from the angle one life earlier to the latest angle plus Ahead; arcs
            // under 3° are skipped.
            float sampled = Mathf.Min(now, lastSample);
            float a1 = AngleAt(sampled) + dir * Ahead;
            float a0 = AngleAt(sampled - life);
            float span = Mathf.Abs(a1 - a0);
            if (span < 3f) return;
            float noFresh = now - lastSample;
            // Fades over max(0.12, 1.2*life) after the last sample, squared, then scaled down for
            // spans under 40°. With life 0.2, 0.12 s after the last sample and a 20° span: (1 -
            // 0.5)² * 0.5 = 0.125.
            float env = Mathf.Clamp01(1f - noFresh / Mathf.Max(0.12f, life * 1.2f));
            env *= env;
            env *= Mathf.Clamp01(span / 40f);
            // Splits width 55% inward and 45% outward; the defaults give 1.35 to 2.35.
            float rIn = radius - width * 0.55f, rOut = radius + width * 0.45f;
            for (int i = 0; i <= Seg; i++)
            {
                float t = (float)i / Seg;
                float a = Mathf.Lerp(a0, a1, t) * Mathf.Deg2Rad;
                Vector3 d = U * Mathf.Cos(a) + W * Mathf.Sin(a);
                // Taper along the arc (t = 0 at the tail, 1 at the lead): it ramps up over the
                // first 45% and down over the last 12%. It pulls the inner edge toward radius and
                // scales alpha, so both ends thin out and vanish.
                float lead = Mathf.SmoothStep(0f, 1f, t / 0.45f) * Mathf.SmoothStep(0f, 1f, (1f - t) / 0.12f);
                float rr = Mathf.Lerp(radius, rIn, Mathf.Sqrt(lead));
                vx.Add(c + d * rr);
                vx.Add(c + d * rOut);
                Color pc = new(1f, 1f, 1f, alpha * env * lead);
                cx.Add(pc);
                cx.Add(pc);
                ux.Add(new Vector2(t, 0f));
                ux.Add(new Vector2(t, 1f));
            }
            // Each quad is added twice with opposite winding, so the arc shows from either side.
            for (int i = 0; i < Seg; i++)
            {
                int k = i * 2;
                tx.Add(k); tx.Add(k + 1); tx.Add(k + 2);
                tx.Add(k + 1); tx.Add(k + 3); tx.Add(k + 2);
                tx.Add(k); tx.Add(k + 2); tx.Add(k + 1);
                tx.Add(k + 1); tx.Add(k + 2); tx.Add(k + 3);
            }
            mesh.SetVertices(vx);
            mesh.SetColors(cx);
            mesh.SetUVs(0, ux);
            mesh.SetTriangles(tx, 0);
            mesh.RecalculateBounds();
            // While still active, about one frame in seven throws a mote outward from the outer
            // edge at the arc's lead.
            if (stopAt < 0f && Random.value < 0.15f)
            {
                float a = a1 * Mathf.Deg2Rad;
                Vector3 d = U * Mathf.Cos(a) + W * Mathf.Sin(a);
                WindFx.Motes().Emit(new ParticleSystem.EmitParams
                {
                    position = c + d * rOut + Random.insideUnitSphere * 0.2f,
                    velocity = d * Random.Range(1.5f, 3f),
                    startSize = Random.Range(0.3f, 0.5f),
                    startLifetime = Random.Range(0.2f, 0.3f),
                    startColor = new Color(WindFx.Pale.r, WindFx.Pale.g, WindFx.Pale.b, WindFx.MoteAlpha * 0.8f)
                }, 1);
            }
        }

        void OnDestroy()
        {
            // Only the per-instance mesh is destroyed; the material is static and shared.
            if (mesh) Destroy(mesh);
        }
    }

    /// <summary>
    /// Emits n particles evenly over dur seconds, starting on the first Update, across a horizontal
    /// fan of sweep degrees centred on fwd around c.
    /// </summary>
    public sealed class SweepStreaks : MonoBehaviour
    {
        public ParticleSystem ps;
        public Vector3 c, fwd;
        public float sweep, dirSign = 1f, dur = 0.1f;
        public int n;
        private float born = -1f;
        private int done;

        void Update()
        {
            if (born < 0f) born = Time.time;
            if (!ps) return;
            // Cumulative count due so far: n = 10 and dur = 0.1 gives 5 by 0.05 s; a slow frame
            // catches up by emitting several at once.
            int target = Mathf.CeilToInt(Mathf.Clamp01((Time.time - born) / dur) * n);
            while (done < target)
            {
                // Walks from -sweep/2 to +sweep/2 with up to half a step of jitter, negated when
                // dirSign is positive, so the fan is filled in the order given by the sign.
                float a = (dirSign > 0f ? -1f : 1f) * (-sweep / 2f + sweep * (done + Random.value * 0.5f) / n);
                Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * fwd;
                // Velocity is mostly sideways along the fan (flipped by dirSign) with some outward
                // push, so streaks sweep around rather than fly straight out.
                Vector3 tangent = Vector3.Cross(Vector3.up, d) * dirSign;
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = c + d * 2.6f + Vector3.up * Random.Range(-0.4f, 0.5f),
                    velocity = (tangent * 0.8f + d * 0.4f) * 22f,
                    startSize = Random.Range(0.35f, 0.55f),
                    startLifetime = Random.Range(0.22f, 0.3f),
                    startColor = new Color(WindFx.Pale.r, WindFx.Pale.g, WindFx.Pale.b, 0.45f)
                }, 1);
                done++;
            }
        }
    }

    /// <summary>
    /// Mesh effect that grows from s0 to s1 with ease-out, drifts by vel and spins about its local
    /// z over life seconds after delay. It writes mat's tint every frame and destroys mat on
    /// removal, so mat is treated as belonging to this ribbon.
    /// </summary>
    public sealed class WindRibbon : MonoBehaviour
    {
        public Material mat;
        public float life = 0.5f, alpha = 0.5f, s0 = 1.0f, s1 = 2.0f, spin;
        public Vector3 vel;
        public Color color;
        public float delay;
        private float born = -1f;
        private float reveal = -1f;
        private Mesh own;
        private Color[] cols;
        private Vector2[] uvs;

        /// <summary>
        /// Switches to a wipe-in mode. It needs a MeshFilter with a mesh and must come before the
        /// first Update to take effect. The mesh is cloned, so per-vertex alpha does not touch the
        /// shared source; returns this for chaining.
        /// </summary>
        public WindRibbon Reveal(float seconds)
        {
            reveal = seconds;
            var mf = GetComponent<MeshFilter>();
            own = Instantiate(mf.sharedMesh);
            mf.sharedMesh = own;
            uvs = own.uv;
            cols = new Color[uvs.Length];
            mat.SetFloat("_VertexColorOn", 1f);
            mat.EnableKeyword("VERTEXCOLOR");
            mat.SetFloat("_VertexAlphaOn", 1f);
            mat.EnableKeyword("VERTEXALPHA");
            return this;
        }

        void ApplyReveal(float t)
        {
            // head reaches the end when elapsed time equals reveal seconds. tail starts erasing at
            // 35% of life and passes the end at life's close. Both run to 1.25 so the 0.25 ramps
            // can clear the UV range.
            float head = Mathf.Clamp01(t * life / reveal) * 1.25f;
            float tail = Mathf.Clamp01((t - 0.35f) / 0.65f) * 1.25f;
            for (int i = 0; i < cols.Length; i++)
            {
                float along = uvs[i].y;
                // Alpha along v: with life 0.5, reveal 0.25 and t 0.5, head is 1.25 and tail ≈
                // 0.29, so v = 0.5 is fully opaque and v = 0.1 gets (0.1 - 0.04)/0.25 ≈ 0.25.
                float a = Mathf.Clamp01((head - along) / 0.25f) * Mathf.Clamp01((along - (tail - 0.25f)) / 0.25f);
                cols[i] = new Color(1, 1, 1, a);
            }
            own.colors = cols;
        }

        void Update()
        {
            // born is set on the first Update, so delay counts from then; a negative t keeps the
            // renderer hidden.
            if (born < 0f) born = Time.time + delay;
            float t = (Time.time - born) / life;
            if (t >= 1f) { Destroy(gameObject); return; }
            var mr = GetComponent<Renderer>();
            if (t < 0f)
            {
                if (mr) mr.enabled = false;
                return;
            }
            if (mr) mr.enabled = true;
            // Ease-out: half of life gives 75% of the scale growth.
            float e = 1f - (1f - t) * (1f - t);
            transform.localScale = Vector3.one * Mathf.Lerp(s0, s1, e);
            transform.position += vel * Time.deltaTime;
            transform.Rotate(0f, 0f, spin * Time.deltaTime, Space.Self);
            // Revealed ribbons begin at full tint because the wipe already handles the fade-in;
            // the others ramp in over the first 12% of life.
            float flat = reveal > 0f ? Mathf.Pow(1f - t, 0.8f) : Mathf.Clamp01(t / 0.12f) * Mathf.Pow(1f - t, 1.4f);
            mat.SetColor("_TintColor", new Color(color.r, color.g, color.b, alpha * flat));
            if (reveal > 0f && own) ApplyReveal(t);
        }

        void OnDestroy()
        {
            if (mat) Destroy(mat);
            if (own) Destroy(own);
        }
    }

    /// <summary>
    /// Begin sets up the blast from data and spawns every one-shot burst; LateUpdate then tracks
    /// the moving front until it passes range + 2.
    /// </summary>
    public sealed class WindBlastFx : FxBase
    {
        private Vector3 dir;
        private float range, speed, halfW;
        private float nextFront, nextDust;
        private ParticleSystem streaks, front, dust, distort;
        private Transform root;

        /// <summary>
        /// Cone radius at distance d: 1.2 plus d times 0.85·tan(ReturnAngle), capped at halfW. If
        /// ReturnAngle were 45°, halfW = 20 and Radius(10) = 9.7.
        /// </summary>
        float Radius(float d) => Mathf.Min(halfW, 1.2f + d * Mathf.Tan(Tuning.ReturnAngle.Value * Mathf.Deg2Rad) * 0.85f);

        protected override void Begin()
        {
            dir = data.start - data.origin;
            // Range is at least 8. Speed is at least 75 and otherwise makes the front cover range
            // in 0.5 s. Range 30 gives speed 75, a 0.4 s trip and life 1.5 s; range 50 gives 100,
            // 0.5 s and 1.6 s.
            range = Mathf.Max(8f, data.scale);
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            speed = Mathf.Max(75f, range / 0.5f);
            halfW = 25f * Mathf.Tan(Tuning.ReturnAngle.Value * Mathf.Deg2Rad) * 0.8f;
            life = range / speed + 1.1f;
            root = transform;
            transform.rotation = Quaternion.LookRotation(dir);
            streaks = WindFx.Streaks(root, 0.5f, 60);
            // Launches 26 streaks from a ring of radius 0.6–1.6 around the origin, across dir,
            // angled outward. Their lifetimes are sized to end near range and capped at 1.4 s.
            for (int i = 0; i < 26; i++)
            {
                Vector2 p = Random.insideUnitCircle.normalized * Random.Range(0.6f, 1.6f);
                Vector3 o = data.origin + transform.right * p.x + transform.up * p.y;
                Vector3 side = (transform.right * p.x + transform.up * p.y * 0.7f).normalized;
                Vector3 vd = (dir + side * Random.Range(0.3f, 0.55f)).normalized;
                float v = speed * Random.Range(0.75f, 1.08f);
                streaks.Emit(new ParticleSystem.EmitParams
                {
                    position = o,
                    velocity = vd * v,
                    startSize = Random.Range(0.45f, 0.9f),
                    startLifetime = Mathf.Min(1.4f, range / v * Random.Range(0.85f, 1.05f)),
                    startColor = new Color(WindFx.Pale.r, WindFx.Pale.g, WindFx.Pale.b, Random.Range(0.3f, 0.55f))
                }, 1);
            }
            front = WindFx.Streaks(root, 0.45f, 200);
            dust = WindFx.Dust(root, 120, false);
            distort = WindFx.DistortPuffs(root, 8f, 0.4f, 40, false);
            var lob = WindFx.Helix(200f, 1.6f, 0.7f, 0.55f, false);
            // Three band ribbons, rolled about 120° apart with ±20° jitter, get dir*speed*0.92 and
            // delays 0, 0.05 and 0.1 s. The other three sit farther out with dir*6 and no delay.
            // Spin sign alternates with k.
            for (int k = 0; k < 6; k++)
            {
                bool band = k < 3;
                var rq = Quaternion.LookRotation(dir) * Quaternion.AngleAxis(k * 120f + Random.Range(-20f, 20f), Vector3.forward);
                WindFx.Ribbon(data.origin + dir * (band ? 1.5f : 2.5f + k), rq, lob,
                    band ? Mathf.Min(1.1f, range / speed + 0.15f) : 0.45f, band ? 0.38f : 0.28f, band ? 1.4f : 1.2f,
                    band ? halfW * 0.9f : 3.2f, (k % 2 == 0 ? 1 : -1) * (band ? 420f : 700f),
                    band ? dir * speed * 0.92f : dir * 6f).delay = band ? k * 0.05f : 0f;
            }
            WindFx.Ribbon(data.origin + dir * 1.2f, Quaternion.LookRotation(dir), WindFx.Helix(350f, 0.1f, 0.16f, 0.95f, false),
                0.24f, 0.28f, 1f, 4.5f, 300f, Vector3.zero);
            // distort may be absent, so every emission into it is guarded.
            if (distort)
            {
                distort.Emit(new ParticleSystem.EmitParams { position = data.origin + dir * 2f, startSize = 9f, startLifetime = 0.35f, startColor = Color.white }, 1);
                distort.Emit(new ParticleSystem.EmitParams { position = data.origin + dir * 4f, startSize = 6f, startLifetime = 0.3f, startColor = Color.white }, 1);
            }
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 2f, frequency = 22f }, 0.4f, 50f, true);
            RoR2.Util.PlaySound("Play_Madara_Gust_Big", gameObject);
        }

        /// <summary>
        /// Does nothing unless Begin made front.
        /// </summary>
        void LateUpdate()
        {
            if (!front) return;
            // d stops at range while going runs 2 units longer, so the last puffs and dust gather
            // at the far end.
            float d = Mathf.Min(range, speed * Age);
            bool going = speed * Age < range + 2f;
            Vector3 c = data.origin + dir * d;
            // nextFront starts at 0, so a distortion puff sized to the cone appears on the first
            // frame and then every 0.05 s.
            if (going && Time.time >= nextFront)
            {
                nextFront = Time.time + 0.05f;
                float r = Radius(d);
                if (distort) distort.Emit(new ParticleSystem.EmitParams { position = c, startSize = r * 2.4f, startLifetime = 0.35f, startColor = Color.white }, 1);
            }
            if (going && Time.time >= nextDust)
            {
                nextDust = Time.time + 0.04f;
                // Dust needs ground within 14 units below a point 2 above the front; over empty
                // space none is thrown.
                if (Physics.Raycast(c + Vector3.up * 2f, Vector3.down, out var hit, 14f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    float r = Radius(d);
                    // Two puffs per tick are spread across 80% of the cone width and pushed
                    // sideways, forward and slightly up. Size scales with r/6, clamped to 0.7–1.4.
                    for (int k = 0; k < 2; k++)
                    {
                        float side = Random.Range(-1f, 1f);
                        Vector3 s = Vector3.Cross(Vector3.up, dir).normalized;
                        Vector3 p = hit.point + s * side * r * 0.8f + Vector3.up * 0.4f;
                        dust.Emit(new ParticleSystem.EmitParams
                        {
                            position = p - Vector3.up * 0.25f,
                            velocity = s * side * Random.Range(5f, 10f) + dir * Random.Range(4f, 10f) + Vector3.up * Random.Range(0.3f, 1.5f),
                            startSize = Random.Range(1f, 3.4f) * Mathf.Clamp(r / 6f, 0.7f, 1.4f),
                            startLifetime = Random.Range(0.45f, 0.8f),
                            rotation = Random.Range(0f, 360f),
                            startColor = WindFx.DustTint()
                        }, 1);
                    }
                }
            }
        }
    }
}
