/*
 * Builds three character effects: a kama prop, a pair of red eye billboards, and one-shot
 * afterimages. The kama's mesh, texture and material are generated in code once and shared by
 * every instance. The eye billboards appear only while a timed flash runs. KamaProp.Show places
 * the prop at the left hand on each call and keeps it visible briefly after on turns false.
 * EyeGlow.Flash only stores timing, which LateUpdate turns into fading quads. Afterimage.Spawn
 * bakes the current pose into a new object whose AfterimageFade drifts it, fades it and finally
 * destroys it.
 */
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;

namespace MadaraMod;

/// <summary>The kama held in Madara's left hand: a small procedural mesh textured
/// from a four-texel palette (handle, pommel, blade, tip).</summary>
public sealed class KamaProp : MonoBehaviour
{
    private MeshRenderer mr;
    private float shown;
    private static Mesh mesh;
    private static Material mat;

    private void Awake()
    {
        // The static mesh and material are built on first use and shared; the renderer stays
        // hidden until Show enables it.
        gameObject.AddComponent<MeshFilter>().sharedMesh = KamaMesh();
        mr = gameObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Mat();
        mr.enabled = false;
    }
    private static Material Mat()
    {
        if (mat) return mat;
        mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
        mat.color = Color.white;
        mat.mainTexture = KamaTex();
        if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.35f);
        // Culling is switched off (0) when the shader has the property, so the thin blade shows
        // from both sides.
        if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0);
        return mat;
    }
    private static Texture2D KamaTex()
    {
        // Point filtering and clamping keep each texel a solid band, so the sampled colours never
        // blend.
        var t = new Texture2D(4, 1, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels(new[]
        {
            new Color(0.22f, 0.13f, 0.08f), // handle
            new Color(0.08f, 0.07f, 0.09f), // pommel
            new Color(0.45f, 0.47f, 0.5f),  // blade
            new Color(0.85f, 0.87f, 0.9f),  // tip
        });
        t.Apply();
        return t;
    }
    /// <summary>
    /// Appends a bar from a to b, w wide and d deep. The width axis is perpendicular to the bar and
    /// to world forward, falling back to world right when the bar runs along forward. Each face
    /// gets its own four vertices so recalculated normals stay flat. Every vertex samples the
    /// centre of texel u: u = 2 gives 2.5 / 4 = 0.625, the blade colour.
    /// </summary>
    private static void Box(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<Vector2> uv,
        System.Collections.Generic.List<int> tri, Vector3 a, Vector3 b, float w, float d, float u)
    {
        var f = (b - a).normalized;
        var right = Vector3.Cross(f, Vector3.forward).normalized * w * 0.5f;
        if (right.sqrMagnitude < 1e-6f) right = Vector3.right * w * 0.5f;
        var up = Vector3.Cross(right.normalized, f).normalized * d * 0.5f;
        var p = new[] { a - right - up, a + right - up, a + right + up, a - right + up,
            b - right - up, b + right - up, b + right + up, b - right + up };
        int[][] faces = { new[]{0,1,5,4}, new[]{1,2,6,5}, new[]{2,3,7,6}, new[]{3,0,4,7}, new[]{4,5,6,7}, new[]{3,2,1,0} };
        foreach (var q in faces)
        {
            int s = v.Count;
            foreach (var i in q) { v.Add(p[i]); uv.Add(new Vector2((u + 0.5f) / 4f, 0.5f)); }
            tri.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
        }
    }
    /// <summary>Handle and pommel boxes, then a curved blade of eight tapering
    /// segments sweeping out from the top of the handle.</summary>
    private static Mesh KamaMesh()
    {
        if (mesh) return mesh;
        var v = new System.Collections.Generic.List<Vector3>(); var uv = new System.Collections.Generic.List<Vector2>(); var tr = new System.Collections.Generic.List<int>();
        Box(v, uv, tr, new Vector3(0f, -0.18f, 0), new Vector3(0f, 0.45f, 0), 0.045f, 0.045f, 0f);        // handle
        Box(v, uv, tr, new Vector3(0f, -0.12f, 0), new Vector3(0f, 0.1f, 0), 0.055f, 0.055f, 1f);          // pommel
        var prev = new Vector3(0f, 0.43f, 0f);
        for (int i = 1; i <= 8; i++)
        {
            float t = i / 8f;
            // The angle sweeps from 10° to 120°. At i = 8 the point sits about (0.28, -0.25) from
            // the handle top, so the blade arcs outward and down. Its width tapers from 0.07 to
            // 0.02, and the last two segments use the tip colour.
            float ang = Mathf.Lerp(10f, 120f, t) * Mathf.Deg2Rad;
            var next = new Vector3(0f, 0.43f, 0f) + new Vector3(Mathf.Sin(ang) * 0.32f,
                (Mathf.Cos(ang) - Mathf.Cos(10f * Mathf.Deg2Rad)) * 0.18f + 0.02f, 0f);
            Box(v, uv, tr, prev, next, Mathf.Lerp(0.07f, 0.02f, t), 0.012f, i < 7 ? 2 : 3);
            prev = next;
        }
        mesh = new Mesh { name = "MadaraKama" };
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(tr, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>Shows the kama in the left hand while on, and briefly after.</summary>
    public void Show(CharVisual v, bool on)
    {
        if (!mr) return;
        // Calls with on refresh the timestamp, so the kama stays up for 0.05 s after on turns
        // false.
        if (on) shown = Time.time;
        bool show = on || Time.time - shown < 0.05f;
        mr.enabled = show;
        if (!show) return;
        var hand = v.Bone("l hand");
        if (!hand) { mr.enabled = false; return; }
        Vector3 holdForward = v.Presentation.forward;
        // The prop sits 0.05 along the hand's local right and faces the body's forward, with up
        // taken from forearm to hand. The -90° turn about X then reorients the mesh's upright
        // handle within that frame.
        transform.position = hand.position + hand.TransformDirection(Vector3.right) * 0.05f;
        transform.rotation = Quaternion.LookRotation(holdForward, hand.position - v.Bone("l forearm").position)
            * Quaternion.Euler(-90f, 0f, 0f);
    }
}

/// <summary>Red eye glow: a pair of additive billboards at the eye bones,
/// flashed on demand.</summary>
public sealed class EyeGlow : MonoBehaviour
{
    public CharVisual visual;
    public static Color Red = new Color(1f, 0.12f, 0.08f);
    private GameObject[] q; private Material m; private float until; private float start; private float strength;

    public void Flash(float seconds, float power = 1f) { until = Time.time + seconds; start = Time.time; strength = power; }
    private void LateUpdate()
    {
        if (!visual || visual.Dying)
        {
            if (q != null) foreach (var g in q) if (g) g.SetActive(false);
            return;
        }
        float left = until - Time.time;
        if (left <= 0f)
        {
            if (q != null) foreach (var g in q) if (g && g.activeSelf) g.SetActive(false);
            return;
        }
        // The quads and their shared material are created on the first visible frame; between
        // flashes they are hidden, not destroyed.
        if (q == null)
        {
            m = Fx.Additive(Fx.Soft);
            q = new GameObject[2];
            for (int i = 0; i < 2; i++) q[i] = Fx.Quad(null, m, "MadaraEyeGlow");
        }
        var cam = Fx.Cam();
        float age = Time.time - start;
        // Fades in over 0.06 s and out over the last 0.2 s: Flash(0.5) gives a = 0.5 at age 0.03
        // and again with 0.1 s left.
        float a = Mathf.Clamp01(age / 0.06f) * Mathf.Clamp01(left / 0.2f);
        for (int i = 0; i < 2; i++)
        {
            var t = visual.Bone(i == 0 ? "eye_l" : "eye_r");
            var g = q[i];
            if (!t) { g.SetActive(false); continue; }
            g.SetActive(true);
            g.transform.position = t.position + visual.Presentation.forward * 0.03f;
            if (cam) g.transform.rotation = cam.transform.rotation;
            // Size is 0.16 + 0.1·strength, pulsing ±25 % at 30 rad/s.
            g.transform.localScale = Vector3.one * (0.16f + 0.1f * strength) * (1f + 0.25f * Mathf.Sin(age * 30f));
        }
        // One tint call sets both quads; strength above 1 enlarges them but cannot raise alpha
        // beyond a.
        m.SetColor("_TintColor", new Color(Red.r, Red.g, Red.b, a * Mathf.Clamp01(strength)));
    }
    private void OnDestroy()
    {
        if (q != null) foreach (var g in q) if (g) Object.Destroy(g);
    }
}

/// <summary>Afterimage: bake the skinned meshes into additive ghosts that drift
/// and fade out.</summary>
public static class Afterimage
{
    private static Material mat;
    public static GameObject Spawn(CharVisual v, float life, Color tint, Vector3 drift)
    {
        // The root stays at the world origin while each part copies its renderer's world pose, so
        // drifting the root moves them all together.
        if (!v || !v.Rig) return null;
        if (!mat) mat = Fx.AlphaTex(Fx.Soft);
        var root = new GameObject("MadaraAfterimage");
        var fade = root.AddComponent<AfterimageFade>();
        fade.life = life; fade.tint = tint; fade.drift = drift;
        foreach (var sk in v.Rig.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (!sk.enabled || !sk.gameObject.activeInHierarchy) continue;
            var m = new Mesh();
            sk.BakeMesh(m);
            var go = new GameObject("ghost");
            go.transform.SetParent(root.transform, false);
            go.transform.position = sk.transform.position;
            go.transform.rotation = sk.transform.rotation;
            go.transform.localScale = Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            // Each part gets a fresh baked mesh and material, registered with the fade, which
            // destroys them along with the root.
            var rm = Fx.Additive(sk.sharedMaterial ? sk.sharedMaterial.mainTexture : null);
            r.sharedMaterial = rm;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fade.Add(m, rm);
        }
        return root;
    }
}
