/*
 * Samples the blade's hilt and tip positions for an attack animation from a per-clip keyframe
 * table, and renders a fading two-edge ribbon that trails the cut. SusanooBlade loads the table
 * lazily on first use; Has, Sample and TipSpeed all run through Load first, and TipSpeed is built
 * from two Sample calls one frame apart. SlashRibbon keeps a time-stamped list of inner/outer edge
 * points, fed by Push or by Update while the slash is on. Each Update prunes samples older than
 * Life, emits wisps and rebuilds the whole mesh.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace MadaraMod
{
    // The blade's hilt→tip path, keyframed per attack animation.
    public static class SusanooBlade
    {
        /// <summary>
        /// Clip name to keyframes in file order, so list index is the frame number; each entry is
        /// {hilt, tip}. Null until Load runs, then never null again.
        /// </summary>
        private static Dictionary<string, List<Vector3[]>> table;

        public static void Load()
        {
            // Loading happens once: a missing file still leaves an empty, non-null table, so Has
            // returns false and Sample returns zeros without retrying or warning again.
            if (table != null) return;
            table = new Dictionary<string, List<Vector3[]>>();
            string path = Path.Combine(Media.Assets, "SusanooBlade.txt");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("MADARA_SUSANOO blade table missing");
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] p = line.Split(' ');
                // Rows need eight space-separated fields: clip name, one field that is skipped,
                // then hilt x y z and tip x y z. Shorter rows are dropped.
                if (p.Length < 8) continue;
                // The first row for a clip creates its list. Later rows append, so rows for one
                // clip must be in frame order.
                if (!table.TryGetValue(p[0], out var list)) table[p[0]] = list = new List<Vector3[]>();
                // A field float.Parse cannot read throws out of Load with the table already
                // non-null, so later calls keep only the rows read so far.
                list.Add(new[]
                {
                    new Vector3(float.Parse(p[2], inv), float.Parse(p[3], inv), float.Parse(p[4], inv)),
                    new Vector3(float.Parse(p[5], inv), float.Parse(p[6], inv), float.Parse(p[7], inv))
                });
            }
        }

        public static bool Has(string clip)
        {
            Load();
            return table.ContainsKey(clip);
        }

        public static void Sample(string clip, float frame, out Vector3 hilt, out Vector3 tip)
        {
            Load();
            hilt = tip = Vector3.zero;
            List<Vector3[]> list;
            // An unknown clip or empty list leaves both outputs at zero.
            if (!table.TryGetValue(clip, out list) || list.Count == 0) return;
            // Fractional frames interpolate between neighbouring keyframes. With 5 keyframes,
            // frame 2.4 gives a=2, b=3, f=0.4; frame 7 clamps to 4, giving a=b=4, f=0. A single
            // keyframe always returns that keyframe.
            frame = Mathf.Clamp(frame, 0f, list.Count - 1);
            int a = Mathf.FloorToInt(frame), b = Mathf.Min(list.Count - 1, a + 1);
            float f = frame - a;
            hilt = Vector3.Lerp(list[a][0], list[b][0], f);
            tip = Vector3.Lerp(list[a][1], list[b][1], f);
        }

        /// <summary>
        /// Tip displacement over one frame, scaled to units per second. A tip moving 0.1 per frame
        /// gives 3. At the last frame both samples clamp to the same keyframe, so the result is 0.
        /// </summary>
        public static float TipSpeed(string clip, float frame)
        {
            Vector3 a, b, h;
            Sample(clip, frame, out h, out a);
            Sample(clip, frame + 1f, out h, out b);
            return (b - a).magnitude * 30f; // per second at 30 fps
        }

    }

    // Vertex-coloured ribbon following the two-point slash cut.
    public sealed class SlashRibbon
    {
        /// <summary>
        /// Tunables are static, so every ribbon shares them. Life is the seconds a sample stays
        /// visible.
        /// </summary>
        public static float Life = 0.22f;
        public static float HeadR = 0.75f, HeadG = 0.9f, HeadB = 1f;   // hot edge: near-white, then ice
        public static float TailR = 0.05f, TailG = 0.16f, TailB = 0.7f;
        public static float Alpha = 0.85f;
        public static float WispsPerSec = 40f;

        private readonly GameObject go;
        private readonly Mesh mesh;
        private readonly Material mat;
        /// <summary>
        /// Time of the last wisp burst. It advances only when wisps are actually emitted, so
        /// fractional time builds up across frames.
        /// </summary>
        private float lastEmit;

        /// <summary>
        /// One cut sample in world space: a is the inner edge, b the outer edge, t the Time.time it
        /// was taken.
        /// </summary>
        private struct Sample
        {
            public Vector3 a;
            public Vector3 b;
            public float t;
        }
        private readonly List<Sample> samples = new List<Sample>();
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Color> c = new List<Color>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<int> tri = new List<int>();

        public SlashRibbon(Transform parent)
        {
            go = new GameObject("Susanoo slash ribbon");
            // false keeps an identity local transform under the parent. Vertices are converted
            // into this object's space each rebuild.
            go.transform.SetParent(parent, false);
            mesh = new Mesh { name = "MadaraSlash" };
            // The mesh is rebuilt every Update.
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Vertex colour carries the hot-to-cold gradient and alpha in one draw.
            mat = Fx.Additive(WindFx.BandSoft);
            mat.SetFloat("_VertexColorOn", 1f);
            mat.EnableKeyword("VERTEXCOLOR");
            mat.SetFloat("_VertexAlphaOn", 1f);
            mat.EnableKeyword("VERTEXALPHA");
            mat.SetColor("_TintColor", Color.white);
            mr.sharedMaterial = mat;
        }

        public void Clear()
        {
            samples.Clear();
            mesh.Clear();
        }

        /// <summary>
        /// Appends with a caller-supplied time and no pruning. The next Update prunes and draws it.
        /// </summary>
        public void Push(Vector3 inner, Vector3 outer, float t)
        {
            samples.Add(new Sample { a = inner, b = outer, t = t });
        }

        public void Update(bool on, Vector3 inner, Vector3 outer, ParticleSystem wisps, float scale)
        {
            float now = Time.time;
            if (on)
            {
                // A gap over 0.12 s since the last sample starts a fresh trail, so a new swing
                // doesn't bridge to the old one.
                if (samples.Count > 0 && now - samples[samples.Count - 1].t > 0.12f) samples.Clear();
                samples.Add(new Sample { a = inner, b = outer, t = now });
                if (wisps)
                {
                    // At 40 per second and 60 fps each frame adds about 0.67, so one wisp comes
                    // every other frame. The cap of 4 limits the burst after a long pause,
                    // including the first call when lastEmit is 0.
                    int n = Mathf.Min(4, Mathf.FloorToInt((now - lastEmit) * WispsPerSec));
                    if (n > 0) lastEmit = now;
                    for (int i = 0; i < n; i++)
                    {
                        // Wisps spawn only on the outer 55% of the blade.
                        Vector3 p = Vector3.Lerp(inner, outer, Random.Range(0.45f, 1f));
                        wisps.Emit(new ParticleSystem.EmitParams
                        {
                            position = p,
                            velocity = (Vector3.up * Random.Range(1.5f, 3f) + Random.insideUnitSphere * 2f) * scale,
                            startSize = Random.Range(0.3f, 0.6f) * scale,
                            startLifetime = Random.Range(0.3f, 0.55f),
                            startColor = new Color(0.45f, 0.7f, 1f, 0.5f)
                        }, 1);
                    }
                }
            }
            while (samples.Count > 0 && now - samples[0].t > Life) samples.RemoveAt(0);
            // Caps the strip at 110 samples, dropping the oldest.
            if (samples.Count > 110) samples.RemoveRange(0, samples.Count - 110);

            v.Clear(); c.Clear(); uv.Clear(); tri.Clear();
            if (samples.Count < 2) { mesh.Clear(); return; }
            float newest = samples[samples.Count - 1].t;
            // While on, the trail is fully bright. Once off, the whole ribbon fades over Life from
            // its newest sample: 0.11 s after it, with Life 0.22, global is 0.5.
            float global = on ? 1f : Mathf.Clamp01(1f - (now - newest) / Life);
            for (int i = 0; i < samples.Count; i++)
            {
                Sample s = samples[i];
                float k = Mathf.Clamp01((now - s.t) / Life);      // 0 new → 1 old
                // grip is 1 for a brand-new sample and 0 once k reaches 1/6, about 0.037 s with
                // Life 0.22.
                float grip = Mathf.Clamp01(1f - k * 6f);          // a few frames
                Vector3 mid = Vector3.Lerp(s.a, s.b, k * 0.75f);   // drifts a little toward the tip
                // The colour stays hot while grip is high, then follows (1 − 2.2k)². At k=0.2,
                // grip is 0 and the colour sits about 31% of the way from tail to head.
                Color col = Color.Lerp(new Color(TailR, TailG, TailB), new Color(HeadR, HeadG, HeadB),
                    Mathf.Max(grip, Mathf.Pow(Mathf.Clamp01(1f - k * 2.2f), 2f)));
                col.a = Alpha * Mathf.Pow(1f - k, 1.4f) * global * (0.75f + 0.25f * grip);
                v.Add(go.transform.InverseTransformPoint(mid));
                v.Add(go.transform.InverseTransformPoint(s.b));
                // The inner vertex is always tail colour with zero alpha, so each sample fades
                // across its width from the outer edge inward.
                c.Add(new Color(TailR, TailG, TailB, 0f));
                c.Add(col);
                uv.Add(new Vector2(k, 0f));
                uv.Add(new Vector2(k, 1f));
                if (i > 0)
                {
                    // Vertices come in pairs (inner, outer) per sample. Each consecutive pair
                    // forms a quad of two triangles.
                    int vi = (i - 1) * 2;
                    tri.Add(vi); tri.Add(vi + 1); tri.Add(vi + 2);
                    tri.Add(vi + 1); tri.Add(vi + 3); tri.Add(vi + 2);
                }
            }
            // Clearing first keeps old triangle indices from pointing past a shorter new vertex
            // list.
            mesh.Clear();
            mesh.SetVertices(v);
            mesh.SetColors(c);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
        }

    }
}
