/*
 * Runs a one-shot giant attack alongside a SusanooVisual. Start builds a second, giant
 * SusanooVisual and an effects root, then parks them hidden while a few warm-up frames pass. Play
 * resets the per-run state and starts the clock. Each frame, Update samples CleaverTimeline into
 * frozen animation frames and calls Place, which computes the giant's scale, position, fade,
 * thinning and blade glow. LateUpdate then fires the one-shot cut and impact events and feeds the
 * slash ribbon. Abort starts a 0.35 s shrink back into the user, and Stop ends the run while
 * letting impact effects finish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// Update and LateUpdate run after components with a lower execution order in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1002)]
    public sealed class PerfectSusanoo : MonoBehaviour
    {
        public static float SlashInner = 0.62f;
        public static float Back = 6.0f;
        public static float WaveHeight = 30f;
        /// <summary>
        /// ThinTo is the width the giant narrows to after TAfter. BladeCharge scales the charge
        /// curve, so a peak charge of 1.4 gives BladeBoost 1 + 2.2 * 1.4 = 4.08. With the camera
        /// fully inside, camFade heads toward 1 - 0.7 = 0.3.
        /// </summary>
        public static float ManifestDelay = 0.200f, ThinTo = 0.6f, BladeCharge = 2.2f, CamInsideThin = 0.7f;
        /// <summary>
        /// abortAt below zero means no abort is running. sCut, sImpact and sDissolve are one-shot
        /// flags cleared by Play. fxLive keeps impact effects ticking after Stop. impactD is the
        /// impact distance from ground along fwd.
        /// </summary>
        float abortAt = -1f, abortScale; bool sCut, sImpact, sDissolve, fxLive; float impactD;
        /// <summary>
        /// S is the giant's scale, set by Play. lastF is the last blade frame pushed to the ribbon,
        /// or -1 when there is none yet.
        /// </summary>
        float S = 8f, lastF = -1f;
        public static float CamInside;                          // [0..1] how far the camera is inside the giant
        readonly CleaverFx fx = new CleaverFx();
        public bool Playing { get; private set; }

        /// <summary>
        /// Returns null when the body has no CharVisual or that object has no PerfectSusanoo.
        /// </summary>
        public static PerfectSusanoo Find(RoR2.CharacterBody b)
        {
            var v = CharVisual.Find(b);
            return v ? v.GetComponent<PerfectSusanoo>() : null;
        }

        public SusanooVisual sv;
        RoR2.CharacterBody body;
        SusanooVisual giant;
        Transform holder, fxRoot, hiltBone;
        /// <summary>
        /// curAge and curFade are stored by Place so the GiantWeight lambda, which Start sets on
        /// the giant, reads the current values.
        /// </summary>
        float start, curAge, curFade, camFade = 1f;
        Vector3 anchor, ground, fwd, abortPos;
        Quaternion rot;
        string curClip;
        /// <summary>
        /// Counts frames before the giant is hidden. Start sets it to 4, LateUpdate counts it down
        /// only once the giant has an Animation, and Play clears it.
        /// </summary>
        int warm;

        public SusanooVisual Giant { get { return giant; } }
        /// <summary>
        /// Lazily yields the skinned renderers under the giant's rig, inactive ones included. It
        /// yields nothing if the giant or rig is missing.
        /// </summary>
        public IEnumerable<Renderer> Renderers()
        {
            if (giant && giant.Rig)
            {
                var skins = giant.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (var s in skins) yield return s;
            }
        }

        void Start()
        {
            if (!sv) sv = GetComponent<SusanooVisual>();
            body = sv && sv.madara ? sv.madara.body : null;
            // Disabling here means Update and LateUpdate never run for a body-less visual.
            if (!body) { enabled = false; return; }
            try
            {
            holder = new GameObject("Madara Perfect Susanoo").transform;
            giant = holder.gameObject.AddComponent<SusanooVisual>();
            giant.Giant = true;
            giant.madara = sv.madara;
            // per-region stagger of the giant's appearance, scaled by the overall fade
            giant.GiantWeight = r => Stagger(r, curAge) * curFade;

            // anchor offset along forward is applied on Play (per-call forward/scale)
            fxRoot = new GameObject("Madara Mountain Cleaver FX").transform;
            fx.BuildObjects(fxRoot);
            // With curAge at 10, Stagger returns 1 for every region, so during warm-up only the
            // tiny fade keeps the giant faint. It is also held 30 units below the user.
            warm = 4; curAge = 10f; curFade = 0.004f;
            giant.GiantFade = 0.004f; giant.GiantScale = 8f;
            giant.GiantRot = Quaternion.identity; giant.GiantPos = transform.position + Vector3.down * 30f;
            }
            catch (Exception e) { Plugin.Log.LogWarning("MADARA_CLEAVER build " + e); enabled = false; }
        }

        void OnDestroy()
        {
            if (holder) Destroy(holder.gameObject);
            if (fxRoot) Destroy(fxRoot.gameObject);
            // Leaves the user's own visual fully restored even if the object is destroyed
            // mid-attack.
            if (sv) sv.CleaverFade = 1f;
        }

        public void Play(Vector3 groundAt, Vector3 forward, float scale)
        {
            if (!giant) return;
            warm = 0; ground = groundAt; fwd = forward;
            rot = Quaternion.LookRotation(fwd, Vector3.up);
            S = scale;
            // anchor sits Back units behind the target along forward. The giant grows toward it.
            anchor = ground - fwd * Back;
            start = Time.time; abortAt = -1f; Playing = true; fxLive = false;
            curClip = null; sCut = sImpact = sDissolve = false; lastF = -1f;
            {
                // impactD is the frame-26 blade tip's forward distance from ground. For example,
                // t0.z = 5 with S = 8 gives 5 * 8 - 6 = 34.
                CleaverTimeline.Blade(CleaverTimeline.ImpactF, out _, out var t0); impactD = t0.z * S - Back;
            }
            fxRoot.gameObject.SetActive(true); fx.Reset();
            if (giant.Slash != null) giant.Slash.Clear();
            var anim = giant.Anim;
            // Disables every state so a previous run's clips don't blend in. Because curClip is
            // null, the next Update starts with Play rather than CrossFade.
            if (anim) foreach (AnimationState s in anim) s.enabled = false;
            giant.BladeBoost = 1f; giant.GiantThin = 1f; camFade = 1f;
            // Positions the giant at the user's size and place before the first Update.
            Place(0f);
            // manifest effect at the user
            fx.Manifest(sv && sv.madara ? sv.madara.Presentation.position : ground, S);
            Snd.Sfx("Cleaver_Manifest", body.gameObject);
            Snd.Voice(body, "Cleaver", 2.4f, false);
        }
        /// <summary>
        /// Only the first call per run counts. It records the current scale and position as the
        /// start of the shrink.
        /// </summary>
        public void Abort() { if (Playing && abortAt < 0f) { abortAt = Time.time; abortScale = giant ? giant.GiantScale : S; abortPos = giant ? giant.GiantPos : anchor; } }
        void Stop()
        {
            Playing = false;
            if (giant) { giant.GiantFade = 0f; giant.BladeBoost = 1f; }

            // An aborted run always hides effects. A run that reached impact keeps them alive
            // until TickFx reports they are done.
            fxLive = sImpact && abortAt < 0f;                   // impact effects may still be running
            if (fxRoot && !fxLive) fxRoot.gameObject.SetActive(false);
            if (sv) sv.CleaverFade = 1f;
        }

        void TickFx()
        {
            // Effect time is measured from the impact moment, so it is negative before impact.
            bool alive = fx.Tick(Time.time - start - CleaverTimeline.ImpactTime, impactD, MountainCleaver.WaveSpeed, Tuning.CleaverLength.Value, Tuning.CleaverWidth.Value, ground, fwd);
            if (!alive && !Playing) { fxLive = false; if (fxRoot) fxRoot.gameObject.SetActive(false); }
        }

        void Update()
        {
            if (!giant) return;
            var anim = giant.Anim;
            // Nothing is posed until warm-up ends and Play has been called.
            if (warm > 0 || !Playing || !anim) return;
            float age = Time.time - start;
            CleaverTimeline.Pose(age, out var clip, out var t);
            var st = anim[clip];
            if (st)
            {
                if (clip != curClip)
                {
                    // ClampForever with speed 0 stops Unity from advancing the clip. Time is in
                    // seconds, so frame 45 becomes 1.5 s.
                    st.wrapMode = WrapMode.ClampForever; st.speed = 0f; st.time = t / 30f;
                    // The first clip plays directly. Later clips crossfade over 0.16 s, with the
                    // outgoing clip frozen.
                    if (curClip == null) anim.Play(clip);
                    else { var prev = anim[curClip]; if (prev) prev.speed = 0f; anim.CrossFade(clip, 0.16f); }
                    curClip = clip;
                }
                st.speed = 0f; st.time = t / 30f;              // manual playback: frames at 30 fps
            }
            Place(age);
        }

        void Place(float age)
        {
            Vector3 uc = sv && sv.madara ? sv.madara.Presentation.position : ground;
            var mc = body ? body.GetComponent<MadaraController>() : null;
            float userScale = mc ? mc.ConstructScale : 1f;
            float scale; Vector3 gpos; float fade; Quaternion grot = rot;
            if (abortAt >= 0f)
            {
                // The abort shrink lasts 0.35 s. When u reaches 1, Stop ends the run before the
                // remaining settings are written.
                float u = Mathf.Clamp01((Time.time - abortAt) / 0.35f);
                scale = Mathf.Lerp(abortScale, userScale, u); gpos = Vector3.Lerp(abortPos, uc, u); fade = 1f - u;
                if (sv) sv.CleaverFade = u;                     // user jacket returns as the giant recedes
                if (u >= 1f) { Stop(); return; }
            }
            else if (age < CleaverTimeline.Manifest)
            {
                // grow from the user's size and position to the giant's
                float u = Mathf.Clamp01((age - ManifestDelay) / (CleaverTimeline.Manifest - ManifestDelay));
                // Smoothstep easing: u = 0.25 gives w = 0.156, and u = 0.5 gives w = 0.5.
                float w = u * u * (3f - 2f * u);
                scale = Mathf.Lerp(userScale, S, w);
                gpos = Vector3.Lerp(uc, anchor, w);
                fade = 1f;
                // The user's jacket fades out over 0.30 s, starting after ManifestDelay.
                if (sv) sv.CleaverFade = 1f - Mathf.Clamp01((age - ManifestDelay) / 0.30f);
            }
            else if (age < CleaverTimeline.TDissolve)
            { scale = S; gpos = anchor; fade = 1f; if (sv) sv.CleaverFade = 0f; }
            else
            {
                float u = Mathf.Clamp01((age - CleaverTimeline.TDissolve) / CleaverTimeline.Dissolve);
                float w = u * u * (3f - 2f * u);
                scale = Mathf.Lerp(S, userScale, w); gpos = Vector3.Lerp(anchor, uc, w);
                fade = 1f - w;
                // CleaverFade stays 0 until u = 0.30, then rises linearly to 1. For example, u =
                // 0.65 gives 0.5.
                if (sv) sv.CleaverFade = Mathf.Clamp01((u - 0.30f) / 0.70f);
                // dissolve wisps and end sound, once
                if (!sDissolve) { sDissolve = true; fx.Wisps(anchor, rot, S); Snd.Sfx("Susanoo_End", body.gameObject); }
                if (u >= 1f) { Stop(); return; }
            }
            // Charge is 0 before TTop, ramps from 0 to 1 by TCut, holds 1.4 until 0.2 s after
            // TAfter, then drops 2 per second, reaching 0 after another 0.7 s.
            float charge = age < CleaverTimeline.TTop ? 0f : age < CleaverTimeline.TCut ? Mathf.Clamp01((age - CleaverTimeline.TTop) / (CleaverTimeline.TCut - CleaverTimeline.TTop))
                         : age < CleaverTimeline.TAfter + 0.20f ? 1.4f : Mathf.Max(0f, 1.4f - (age - CleaverTimeline.TAfter - 0.2f) * 2f);
            // After TAfter, width eases from 1 to ThinTo over 0.25 s.
            float thin = age > CleaverTimeline.TAfter ? Mathf.Lerp(1f, ThinTo, Mathf.Clamp01((age - CleaverTimeline.TAfter) / 0.25f)) : 1f;

            // thin the giant while the camera is inside its bounds
            var cam = Fx.Cam(); float inside = 0f;
            if (cam)
            {
                // Puts the camera in the giant's local, unscaled space. The scale is floored at
                // 0.5 to avoid dividing by tiny values.
                Vector3 t = Quaternion.Inverse(rot) * (cam.transform.position - gpos) / Mathf.Max(0.5f, scale);
                // Takes the minimum of soft margins on a local box: |x| up to 2.4 fading over 0.8,
                // z centred at -0.2 with half-size 1.8 fading over 0.6, and y from -0.5 to 6.8. A
                // camera at local (0, 3, -0.2) scores 1.
                inside = Mathf.Clamp01(Mathf.Min(Mathf.Min(((2.4f - Mathf.Abs(t.x)) / 0.8f), ((1.8f - Mathf.Abs(t.z + 0.2f)) / 0.6f)),
                                                   Mathf.Min((6.8f - t.y) / 1f, (t.y + 0.5f) / 0.5f)));
            }
            // Changes at 4 per second, so the full 0.7 swing takes about 0.175 s and avoids
            // popping.
            camFade = Mathf.MoveTowards(camFade, 1f - CamInsideThin * inside, Time.deltaTime * 4f);
            thin *= camFade;
            CamInside = inside;
            curAge = age; curFade = fade;
            giant.GiantFade = fade; giant.GiantScale = scale; giant.GiantPos = gpos; giant.GiantRot = grot;
            giant.GiantThin = thin;
            giant.BladeBoost = 1f + BladeCharge * charge;
            // In OnlySplit mode the giant is hidden from the impact onward.
            if (CleaverFx.OnlySplit && sImpact) giant.GiantFade = 0f;
        }

        void LateUpdate()
        {
            if (!giant) return;
            if (warm > 0)
            {
                // Counts down only once the giant has an Animation. After that, a giant that isn't
                // playing is hidden along with its effects.
                if (giant.Anim && --warm == 0 && !Playing) { giant.GiantFade = 0f; fxRoot.gameObject.SetActive(false); }
                return;
            }
            if (!Playing) { if (fxLive) TickFx(); return; }
            float age = Time.time - start;
            // Cut and impact events happen only during atk02 and never during an abort.
            if (curClip == "atk02" && abortAt < 0f)
            {
                CleaverTimeline.Pose(age, out _, out var frame);
                // The cut window is widened by 0.02 s before TCut and 0.03 s after TAfter.
                bool inCut = age >= CleaverTimeline.TCut - 0.02f && age <= CleaverTimeline.TAfter + 0.03f;
                if (inCut && !sCut)
                {
                    sCut = true; lastF = -1f;
                    Snd.Sfx("Cleaver_Swing", body.gameObject);
                    Snd.Voice(body, "CleaverCut", 1.2f, false);
                    giant.EyeFlare(1.2f);
                }
                var ribbon = giant.Slash;
                Vector3 ht = Vector3.zero, tip = Vector3.zero;
                if (inCut)
                {
                    // Splits the frame gap into steps of at most 0.25 frames, from 1 to 24 steps.
                    // For example, from 20.0 to 21.1 gives ceil(4.4) = 5 steps. On the first
                    // sample or a backward frame there is a single step.
                    float prev = lastF >= 0f && frame > lastF ? lastF : frame; int cnt = Mathf.Clamp(Mathf.CeilToInt((frame - prev) / 0.25f), 1, 24);
                    for (int i = 1; i <= cnt; i++)
                    {
                        float f = Mathf.Lerp(prev, frame, i / (float)cnt);
                        // The ribbon's inner edge sits 80% of the way from hilt to tip. The last
                        // sample isn't pushed; it goes to ribbon.Update below.
                        BladeWorld(f, out var h, out var tp); ht = Vector3.Lerp(h, tp, 0.8f); tip = tp;
                        if (i < cnt && ribbon != null) ribbon.Push(ht, tip, Time.time);
                    }
                    lastF = frame;
                    // A diagnostic trace that compares the sword01 bone with the timeline's hilt
                    // position and reports the tip's height and reach.
                    if (Combat.Trace != null) { if (!hiltBone && giant.Rig) hiltBone = giant.Bone("sword01"); CleaverTimeline.Blade(frame, out var lh, out _); Vector3 p = anchor + rot * (lh * S); Combat.Trace("CLEAVER_VIS age=" + age.ToString("0.000") + " frame=" + frame.ToString("0.00") + " hiltErr=" + (hiltBone ? (hiltBone.position - p).magnitude.ToString("0.00") : "-") + " tipUp=" + (tip.y - ground.y).ToString("0.0") + " tipFwd=" + Vector3.Dot(tip - ground, fwd).ToString("0.0")); }
                }
                if (ribbon != null) ribbon.Update(inCut, ht, tip, giant.Flames, S);
                if (!sImpact && age >= CleaverTimeline.ImpactTime)
                {
                    sImpact = true;
                    var slice = new List<Vector3[]>();
                    // slice outline from the blade sweep over frames 24.2-26
                    for (int i = 0; i <= 28; i++)
                    {
                        // Takes 29 samples over frames 24.2 to 26. Each tip is extended by
                        // EdgeExtend, and the inner point lies SlashInner (62%) of the way from
                        // hilt to tip.
                        CleaverTimeline.Blade(Mathf.Lerp(24.2f, 26.0f, i / 28f), out var a, out var b); b += (b - a) * MountainCleaver.EdgeExtend; Vector3 inner = Vector3.Lerp(a, b, SlashInner);
                        slice.Add(new[] { anchor + rot * (inner * S), anchor + rot * (b * S) });
                    }
                    // The point passed to Combat.Ground is impactD along forward from ground,
                    // raised 20 units, together with 60.
                    Vector3 gimpact = Combat.Ground(ground + fwd * impactD + Vector3.up * 20f, 60f);
                    fx.Impact(gimpact, slice, ground, fwd, S);
                    Snd.Sfx("Cleaver_Impact", body.gameObject);
                    giant.AttackPulse(1f);
                }
            }
            else if (giant.Slash != null) giant.Slash.Update(false, Vector3.zero, Vector3.zero, null, S);
            // Impact effects keep ticking every frame after impact, whether or not the cut window
            // is still open.
            if (sImpact) TickFx();
        }

        void BladeWorld(float f, out Vector3 hw, out Vector3 tw)
        {
            CleaverTimeline.Blade(f, out var h, out var t); t += (t - h) * MountainCleaver.EdgeExtend;
            hw = anchor + rot * (h * S); tw = anchor + rot * (t * S);
            // Turns a timeline frame into world hilt and tip positions, using the same anchor, rot
            // and S as the giant.
            tw = tw + (tw - hw).normalized * 1.2f * S;   // trail the ribbon a touch past the recorded tip
        }

        // per-region delay: legs first, then torso, cape, arms, head, wings, everything else last
        static float Stagger(string region, float age)
        {
            float d;
            switch (region)
            {
                case "legs": d = 0.00f; break;
                case "torso": d = 0.05f; break;
                case "cape": d = 0.10f; break;
                case "arms": d = 0.12f; break;
                case "head": d = 0.18f; break;
                case "wings": d = 0.24f; break;
                default: d = 0.30f; break;
            }
            // Each region ramps from 0 to 1 over 0.30 s after its delay. For example, the head at
            // age 0.33 gives (0.33 - 0.18) / 0.3 = 0.5, and every region is full by 0.6 s.
            return Mathf.Clamp01((age - d) / 0.30f);
        }

    }
}
