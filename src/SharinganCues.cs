/*
 * The sharingan's cues to the player. ScreenPulse keeps one red overlay quad in front of the game
 * camera, hidden until a pulse flashes it and fades it out. GazeFlash draws the gaze as a red
 * wedge from the caster's eyes along the cast direction that shoots out and fades. SharinganSfx
 * plays the cue sound for a moment of the kit through Snd.
 */
using System.Globalization;
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// A full-screen red overlay, made once and kept across scenes. Only the caster's own machine
    /// pulses it (MadaraFx.Genjutsu checks authority), so it flashes on the caster's screen.
    /// </summary>
    public sealed class ScreenPulse : MonoBehaviour
    {
        private static ScreenPulse inst;
        private GameObject q;
        private Material m;
        private float start, until;

        /// <summary>Builds the overlay if it does not exist yet; MadaraFx.Warm calls it early.</summary>
        public static void Ensure()
        {
            if (inst) return;
            var go = new GameObject("MadaraScreenPulse");
            Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<ScreenPulse>();
            inst.m = Fx.AlphaTex(Texture2D.whiteTexture);
            // The overlay queue draws it after everything else in the scene.
            inst.m.renderQueue = 4000;
            inst.q = Fx.Quad(go.transform, inst.m, "MadaraScreenPulseQuad");
            inst.q.SetActive(false);
        }

        /// <summary>Flashes the overlay for the given seconds, restarting any pulse still running.</summary>
        public static void Pulse(float seconds)
        {
            Ensure();
            inst.start = Time.time;
            inst.until = Time.time + Mathf.Max(0.05f, seconds);
        }

        /// <summary>
        /// Follows the camera after it has moved this frame. Half a metre ahead, a quad four metres
        /// across covers any view narrower than about 150 degrees.
        /// </summary>
        private void LateUpdate()
        {
            var cam = Fx.Cam();
            bool on = cam && Time.time < until;
            if (q.activeSelf != on) q.SetActive(on);
            if (!on) return;
            transform.position = cam.transform.position + cam.transform.forward * 0.5f;
            transform.rotation = cam.transform.rotation;
            transform.localScale = Vector3.one * 4f;
            // Up to 0.35 over the first tenth of the pulse, then down linearly to nothing.
            float t = (Time.time - start) / (until - start);
            m.SetColor("_TintColor", new Color(MadaraFx.Red.r, MadaraFx.Red.g, MadaraFx.Red.b, 0.35f * Mathf.Clamp01(t / 0.1f) * (1f - t)));
        }
    }

    /// <summary>
    /// The gaze's flash: a camera-facing red wedge as wide as the gaze cone, shooting out from the
    /// caster's eyes along the cast direction and fading within half a second.
    /// </summary>
    public sealed class GazeFlash : MonoBehaviour
    {
        private static Texture2D tex;
        private Vector3 dir;
        private float born, len, width;
        private GameObject q;
        private Material m;
        private const float Life = 0.45f;

        /// <summary>
        /// The wedge: v runs from the eyes (0) to the far end (1) and the lit width grows with v,
        /// so a quad as wide as the cone at its end shows the cone. Brightest near the eyes. Built
        /// once; MadaraController reads it at Start to build it before the first cast.
        /// </summary>
        public static Texture2D Tex
        {
            get
            {
                if (tex) return tex;
                tex = new Texture2D(32, 64, TextureFormat.RGBA32, true) { name = "MadaraGazeWedge", wrapMode = TextureWrapMode.Clamp };
                var px = new Color[32 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float u = Mathf.Abs(x / 31f * 2f - 1f), v = y / 63f;
                        // Inside the wedge (u below v) the edge is soft; along it the alpha rises
                        // over the first 8 percent and then falls as (1 - v) to the power 1.5.
                        float a = Mathf.Clamp01((Mathf.Max(v, 0.04f) - u) / (0.25f * Mathf.Max(v, 0.04f))) * Mathf.Clamp01(v / 0.08f) * Mathf.Pow(1f - v, 1.5f);
                        px[y * 32 + x] = new Color(1f, 1f, 1f, a);
                    }
                tex.SetPixels(px); tex.Apply(true);
                return tex;
            }
        }

        /// <summary>
        /// Starts the flash at the caster's eyes, the point SovereignGaze fires its cone from, over
        /// the gaze's range and angle.
        /// </summary>
        public static void Show(CharacterBody caster, Vector3 dir)
        {
            if (!caster) return;
            var f = new GameObject("MadaraGazeFlash").AddComponent<GazeFlash>();
            f.transform.position = caster.corePosition + Vector3.up * 0.55f;
            f.dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : caster.transform.forward;
            f.len = Tuning.GazeRange.Value;
            f.width = 2f * f.len * Mathf.Tan(Mathf.Clamp(Tuning.GazeAngle.Value, 1f, 80f) * Mathf.Deg2Rad);
            f.born = Time.time;
            f.m = Fx.Additive(Tex);
            f.q = Fx.Quad(f.transform, f.m, "MadaraGazeWedge");
        }

        /// <summary>
        /// Grows the wedge out to full length over the first third of its life while it fades as
        /// (1 - t) squared, turned about its axis to face the camera.
        /// </summary>
        private void LateUpdate()
        {
            float t = (Time.time - born) / Life;
            if (t >= 1f) { Destroy(m); Destroy(gameObject); return; }
            float k = Mathf.Sqrt(Mathf.Clamp01(t * 3f));
            Vector3 mid = transform.position + dir * (len * k * 0.5f);
            var cam = Fx.Cam();
            Vector3 view = cam ? cam.transform.position - mid : Vector3.up;
            // The quad faces the camera as far as it can while its length stays on dir.
            Vector3 n = view - dir * Vector3.Dot(view, dir);
            if (n.sqrMagnitude < 1e-4f) n = Vector3.Cross(dir, Vector3.right);
            q.transform.SetPositionAndRotation(mid, Quaternion.LookRotation(-n.normalized, dir));
            q.transform.localScale = new Vector3(width * k, len * k, 1f);
            m.SetColor("_TintColor", new Color(MadaraFx.Red.r, MadaraFx.Red.g, MadaraFx.Red.b, 0.6f * (1f - t) * (1f - t)));
        }
    }

    /// <summary>The sharingan's cue sounds, posted through Snd on the given object.</summary>
    public static class SharinganSfx
    {
        /// <summary>
        /// Plays Play_Madara_Sharingan_ plus the key in title case ("perfect_dodge" gives
        /// Sharingan_Perfect_Dodge). ignite first plays the eyes' ignition sting, for casts where
        /// they light up.
        /// </summary>
        public static void Play(GameObject at, string key, bool ignite = false)
        {
            if (ignite) Snd.Sfx("Sharingan_Ignite", at);
            Snd.Sfx("Sharingan_" + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.Replace('_', ' ')).Replace(' ', '_'), at);
        }
    }
}
