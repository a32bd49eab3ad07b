/*
 * Leaves a trail of red, fading body copies behind a dashing character, and adds dark outline
 * shells to its meshes. Dash, Perfect and Whip open a time window on the body's DashTrail
 * component. During that window, its LateUpdate snaps a ghost every interval: it takes a finished
 * ghost from a static pool shared by all bodies, or creates one, and bakes the current skinned
 * meshes into it. DashGhostFade then fades the ghost and deactivates it once its life ends. Warm
 * can prefill the pool, and snapping skips the "_outline" renderers that HullOutline.Add creates.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace MadaraMod;

/// <summary>Ghost trail that follows Madara while dashing.
///
/// Each tick bakes the skinned meshes into a red ghost that fades out in place;
/// consecutive ghosts leave a trail behind a moving body. Ghosts come from a
/// fixed pool and are reused once faded, so their meshes and renderers are
/// overwritten in place instead of allocated per tick.</summary>
[DefaultExecutionOrder(1100)]
public sealed class DashTrail : MonoBehaviour
{
    /// <summary>
    /// Interval 0.05 s with Life 0.42 s keeps about nine ghosts alive at once, well under the
    /// 40-ghost cap; WhipInterval 0.042 s is about 24 snaps per second.
    /// </summary>
    public static float Interval = 0.05f;
    public static float WhipInterval = 0.042f;
    public static float Life = 0.42f;
    public static float Alpha = 0.7f;
    public static Color Deep = new Color(0.45f, 0f, 0.02f);
    public static Color Bright = new Color(1f, 0.04f, 0.03f);
    public static int Snaps;
    public static int Ghosts => pool.Count;

    private sealed class Ghost
    {
        public GameObject root;
        public DashGhostFade fade;
        public Material mat;
        public readonly List<MeshFilter> parts = new List<MeshFilter>();
        public readonly List<Material> mats = new List<Material>();
        public readonly List<Renderer> rends = new List<Renderer>();
        /// <summary>
        /// born -9 makes a fresh ghost count as long finished, so it is free for reuse.
        /// </summary>
        public float born = -9f;
        public float life = 0.4f;
        public float strength = 1f;
    }

    /// <summary>
    /// Shared by every DashTrail, so the 40-ghost cap holds across all bodies.
    /// </summary>
    private static readonly List<Ghost> pool = new List<Ghost>();
    private static bool warned;
    private static bool warming;
    /// <summary>
    /// Parent of all ghosts, kept across scene loads; ghosts stay where they were baked rather than
    /// following the body.
    /// </summary>
    private static Transform holder;

    private CharVisual v;
    private float until;
    private float next;
    private float strength = 1f;
    private float interval = -1f;

    public static DashTrail For(CharVisual v)
    {
        if (!v) return null;
        var trail = v.GetComponent<DashTrail>();
        if (!trail)
        {
            trail = v.gameObject.AddComponent<DashTrail>();
            trail.v = v;
        }
        return trail;
    }
    public static void Dash(CharVisual v, float seconds)
    {
        var trail = For(v);
        if (!trail) return;
        // Resetting next makes the first ghost appear on the next LateUpdate.
        trail.until = Time.time + seconds;
        trail.next = 0f;
        trail.strength = 1f;
        trail.interval = -1f;
    }
    public static void Perfect(CharVisual v)
    {
        var trail = For(v);
        if (!trail) return;
        // Extends the window to at least 0.22 s without cutting a longer dash short. It leaves
        // interval alone, so a running whip keeps its cadence.
        trail.until = Mathf.Max(trail.until, Time.time + 0.22f);
        trail.strength = 1.7f;
        trail.next = 0f;
    }
    public static void Whip(CharVisual v, float seconds)
    {
        var trail = For(v);
        if (!trail) return;
        trail.until = Time.time + seconds;
        trail.next = 0f;
        trail.strength = 1.7f;
        trail.interval = WhipInterval;
    }
    /// <summary>
    /// Order 1100 makes this LateUpdate run after lower-ordered components, so it bakes the pose
    /// they leave.
    /// </summary>
    private void LateUpdate()
    {
        // Once the window has closed, the whip cadence is dropped so that a later Perfect, which
        // keeps interval, snaps at the default rate.
        if (Time.time >= until) interval = -1f;
        if (Time.time >= until || !v || v.Dying) return;
        if (Time.time >= next)
        {
            next = Time.time + (interval > 0f ? interval : Interval);
            Snap(v, strength);
        }
    }
    private static void Snap(CharVisual v, float strength)
    {
        // Bake failures are caught so they never escape LateUpdate; only the first is logged.
        try { SnapInner(v, strength); }
        catch (Exception e)
        {
            if (warned) return;
            warned = true;
            Plugin.Log.LogWarning("MADARA_DASHTRAIL " + e);
        }
    }
    private static void SnapInner(CharVisual v, float strength)
    {
        // Drops entries whose objects were destroyed, so they are neither reused nor counted
        // against the cap.
        pool.RemoveAll(x => x == null || !x.root || !x.fade || !x.mat);
        if (!v || !v.Rig) return;
        Ghost ghost = null;
        if (!warming)
        {
            // A ghost is reusable once its age passes life plus 0.02 s, by which time
            // DashGhostFade has deactivated it. Warming skips this so that each Warm step appends
            // a new ghost.
            foreach (var g in pool)
                if (Time.time - g.born > g.life + 0.02f) { ghost = g; break; }
        }
        if (ghost == null)
        {
            if (pool.Count >= 40) return;
            if (!holder)
            {
                var h = new GameObject("MadaraDashGhosts");
                DontDestroyOnLoad(h);
                holder = h.transform;
            }
            ghost = new Ghost();
            ghost.root = new GameObject("ghost");
            ghost.root.transform.SetParent(holder, false);
            ghost.mat = GhostMat();
            ghost.fade = ghost.root.AddComponent<DashGhostFade>();
            pool.Add(ghost);
        }
        int count = 0;
        foreach (var sk in v.Rig.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Skips meshes under 300 vertices and the outline shells made by HullOutline.
            if (!sk || !sk.enabled || !sk.gameObject.activeInHierarchy || !sk.sharedMesh
                || sk.sharedMesh.vertexCount < 300 || sk.name.EndsWith("_outline")) continue;
            // Parts grow on demand and are reused by index, each keeping its mesh for BakeMesh to
            // overwrite; any parts beyond this bake are hidden below.
            if (count >= ghost.parts.Count)
            {
                var p = new GameObject("part");
                p.transform.SetParent(ghost.root.transform, false);
                var mf = p.AddComponent<MeshFilter>();
                mf.sharedMesh = new Mesh();
                var r = p.AddComponent<MeshRenderer>();
                ghost.rends.Add(r);
                r.sharedMaterial = ghost.mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                ghost.parts.Add(mf);
            }
            var part = ghost.parts[count++];
            part.gameObject.SetActive(true);
            sk.BakeMesh(part.sharedMesh);
            part.transform.SetPositionAndRotation(sk.transform.position, sk.transform.rotation);
            part.transform.localScale = Vector3.one;
        }
        for (int i = count; i < ghost.parts.Count; i++) ghost.parts[i].gameObject.SetActive(false);
        ghost.born = Time.time;
        // Stronger snaps live 25% longer: 0.42 s becomes 0.525 s.
        ghost.life = Life * (strength > 1f ? 1.25f : 1f);
        ghost.strength = strength;
        // Reactivation is needed because DashGhostFade turns the root off when its fade ends.
        ghost.root.SetActive(true);
        ghost.fade.Set(ghost.rends, ghost.mat, ghost.born, ghost.life, strength);
        Snaps++;
        if (Snaps <= 3)
            Combat.Trace?.Invoke($"DASHTRAIL snap parts={count} pool={pool.Count} shader={(ghost.mat ? ghost.mat.shader.name : "-")}");
    }
    /// <summary>
    /// Every ghost gets its own material because DashGhostFade rewrites its emission by that
    /// ghost's age; with a shared material, all ghosts would change colour together.
    /// </summary>
    public static Material GhostMat()
    {
        var m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
        m.color = Deep * 0.35f;
        if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0f);
        if (m.HasProperty("_EmColor"))
        {
            m.SetColor("_EmColor", Bright);
            m.SetFloat("_EmPower", 2f);
        }
        return m;
    }
    /// <summary>Fills the pool ahead of the first dash with hidden, already faded ghosts.</summary>
    public static void Warm(CharVisual v)
    {
        try
        {
            // Stops once eight ghosts exist; warming is cleared in finally even after a failure,
            // so later snaps can reuse ghosts again.
            if (!v || !v.Rig || pool.Count >= 8) return;
            warming = true;
            for (int i = pool.Count; i < 8; i++)
            {
                SnapInner(v, 1f);
                // The new ghost is the last entry because warming disables reuse; born -9 marks it
                // finished, and it is hidden at once.
                var g = pool[pool.Count - 1];
                g.born = -9f;
                g.root.SetActive(false);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("MADARA_DASHTRAIL warm " + e.Message); }
        finally { warming = false; }
    }
}

/// <summary>The dark body outline: a copy of each matching skinned mesh pushed
/// out along vertex normals, with front faces culled so only the rim around the
/// body shows. The copy is skinned to the same bones as the source renderer;
/// the source mesh stays untouched.</summary>
public static class HullOutline
{
    public static float FaceWidth = 0.0045f;
    public static float BodyWidth = 0.006f;
    public static Color Ink = new Color(0.05f, 0.02f, 0.025f);
    public static bool Body;

    private static Material mat;
    /// <summary>
    /// Cull 1 culls front faces, so only the back-facing shell outside the body shows. Depth writes
    /// stay on. Queue 2460 draws the shell after opaque geometry (2000) and before the transparent
    /// queue (3000). The tint is Ink halved, at full alpha.
    /// </summary>
    public static Material Mat
    {
        get
        {
            if (!mat)
            {
                mat = Fx.Transparent(false);
                mat.mainTexture = Texture2D.whiteTexture;
                mat.SetInt("_Cull", 1);
                mat.SetInt("_ZWrite", 1);
                mat.renderQueue = 2460;
                mat.SetColor("_TintColor", new Color(Ink.r * 0.5f, Ink.g * 0.5f, Ink.b * 0.5f, 1f));
            }
            return mat;
        }
    }
    public static void Add(GameObject rig, string meshSuffix, float width)
    {
        try
        {
            // Includes inactive renderers. Any exception ends the whole pass, leaving the outlines
            // already made in place.
            foreach (var baseRenderer in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!baseRenderer.sharedMesh || !baseRenderer.name.EndsWith(meshSuffix)) continue;
                var src = baseRenderer.sharedMesh;
                var v = src.vertices; var n = src.normals;
                if (n == null || n.Length != v.Length) continue;
                // With width 0.006, each vertex moves 0.006 along its normal, inflating the mesh;
                // meshes without one normal per vertex were skipped above.
                for (int i = 0; i < v.Length; i++) v[i] += n[i] * width;
                var m = new Mesh { name = src.name + "_outline" };
                // src.triangles merges all submeshes into one, drawn with the single outline
                // material. Bone weights and bind poses are copied so the shell deforms with the
                // body.
                m.vertices = v; m.normals = n; m.triangles = src.triangles;
                m.boneWeights = src.boneWeights; m.bindposes = src.bindposes;
                m.bounds = src.bounds;
                var go = new GameObject(baseRenderer.name + "_outline");
                // The shell takes the same parent, local transform and bones array as the source,
                // so it follows the source's animation.
                go.transform.SetParent(baseRenderer.transform.parent, false);
                go.transform.localPosition = baseRenderer.transform.localPosition;
                go.transform.localRotation = baseRenderer.transform.localRotation;
                go.transform.localScale = baseRenderer.transform.localScale;
                var os = go.AddComponent<SkinnedMeshRenderer>();
                os.sharedMesh = m; os.bones = baseRenderer.bones; os.rootBone = baseRenderer.rootBone;
                os.sharedMaterial = Mat;
                os.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                os.receiveShadows = false;
                os.updateWhenOffscreen = baseRenderer.updateWhenOffscreen;
                os.localBounds = baseRenderer.localBounds;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("MADARA_OUTLINE " + e.Message); }
    }
}

/// <summary>Fades a pooled dash ghost out in place, dimmer close to the camera.</summary>
public sealed class DashGhostFade : MonoBehaviour
{
    private List<Renderer> rs; private Material m; private float born, life, strength;
    private static readonly int FadeId = Shader.PropertyToID("_Fade");
    private static MaterialPropertyBlock mpb;
    public void Set(List<Renderer> rends, Material mat, float b, float l, float s)
    {
        // rends is the ghost's own list, so parts added later are faded too; the immediate Update
        // applies the fade before the ghost first renders.
        rs = rends; m = mat; born = b; life = l; strength = s;
        Update();
    }
    private void Update()
    {
        if (rs == null || !m) return;
        float t = (Time.time - born) / life;
        // Turns off the ghost root, which SnapInner reactivates when it reuses the ghost.
        if (t >= 1f) { gameObject.SetActive(false); return; }
        // Quadratic fade scaled by strength capped at 1.4: t = 0.5 with strength 1.7 gives k =
        // 0.25 × 1.4 = 0.35. Emission shifts from Bright to Deep, fully Deep from t ≈ 0.45.
        float k = (1f - t) * (1f - t) * Mathf.Min(1.4f, strength);
        var col = Color.Lerp(DashTrail.Bright, DashTrail.Deep, Mathf.Clamp01(t * 2.2f));
        if (m.HasProperty("_EmColor"))
        {
            m.SetColor("_EmColor", col);
            m.SetFloat("_EmPower", Mathf.Lerp(0.35f, 1.1f, Mathf.Clamp01(k)));
        }
        var cam = Fx.Cam();
        // Distance is measured to the first part because the root sits under the holder, not at
        // the body. Ghosts within 2.5 units of the camera are hidden, and they reach full strength
        // at 6 units.
        float prox = cam ? Mathf.Clamp01((Vector3.Distance(cam.transform.position, transform.childCount > 0 ? transform.GetChild(0).position : transform.position) - 2.5f) / 3.5f) : 1f;
        mpb ??= new MaterialPropertyBlock();
        // Alpha 0.7 with k = 0.35 gives 0.392 before proximity, while k = 1 gives 1.12, clamped to
        // 1.
        mpb.SetFloat(FadeId, Mathf.Clamp01(DashTrail.Alpha * k * 1.6f) * prox);
        foreach (var r in rs) if (r) r.SetPropertyBlock(mpb);
    }
}

/// <summary>
/// Drifts an afterimage root and fades every part's tint alpha over life seconds. It then destroys
/// the root and the meshes and materials registered through Add.
/// </summary>
public sealed class AfterimageFade : MonoBehaviour
{
    public float life = 0.5f;
    public Color tint;
    public Vector3 drift; // world units per second, fed into the root transform
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> mats = new List<Material>();
    private float born;

    public void Add(Mesh m, Material mt) { meshes.Add(m); mats.Add(mt); }
    private void Start() { born = Time.time; }
    private void Update()
    {
        float t = (Time.time - born) / life;
        if (t >= 1f) { Destroy(gameObject); return; }
        transform.position += drift * Time.deltaTime;
        // Quadratic fade: at half life k = 0.25, so the ghost dims quickly and then lingers faint.
        float k = (1f - t) * (1f - t);
        foreach (var m in mats) m.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, tint.a * k));
    }
    private void OnDestroy()
    {
        foreach (var m in meshes) if (m) Destroy(m);
        foreach (var m in mats) if (m) Destroy(m);
    }
}
