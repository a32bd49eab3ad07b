/*
 * Implements four skill states that run only while Sus.Active holds: a four-stage sword combo, a
 * staggered volley of thrown beads, a dash that shoves enemies and ends in a slam, and a timed
 * guard. Every state checks Sus.Active each fixed tick and returns to main when it fails. The
 * authority picks stages, moves the body and chooses the next state, while damage is applied only
 * where NetworkServer is active. Each state starts ActionPlay or Gesture clips on SusanooVisual
 * and CharVisual in OnEnter and ends them in OnExit. Sword swings chain through static fields
 * shared by every instance, and the stage is synced to other peers through serialization.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using HG;
using Rewired;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;

namespace MadaraMod;

/// <summary>
/// One swing of the combo. Warp maps elapsed time to a clip frame, and each server tick sweeps
/// blade capsules over the frames passed since the previous tick.
/// </summary>
public sealed class SusanooSword : BaseSkillState
{
    /// <summary>
    /// Static, so it is shared across all instances and bodies. Starting at -9 makes Time.time -
    /// lastEnd at least 9, so the first swing always opens at stage 0.
    /// </summary>
    private static float lastEnd = -9f;
    public int stage;
    private static int nextStage;

    /// <summary>
    /// a and b are the clip's start and end frames, dur is the base length in seconds, and w0 to w1
    /// is the frame range in which the blade deals damage.
    /// </summary>
    private struct Spec { public string clip; public float a, b, dur, w0, w1; }

    /// <summary>
    /// Indexed by stage. Index 3 is the finisher, with the longest duration and the latest hit
    /// window.
    /// </summary>
    private static readonly Spec[] Specs = new[]
    {
        new Spec { clip = "atk00", a = 2f,  b = 24f, dur = 0.62f, w0 = 6f,  w1 = 13f },
        new Spec { clip = "atk01", a = 8f,  b = 30f, dur = 0.62f, w0 = 12f, w1 = 17.5f },
        new Spec { clip = "atk03", a = 6f,  b = 30f, dur = 0.72f, w0 = 10f, w1 = 17.5f },
        new Spec { clip = "atk02", a = 14f, b = 46f, dur = 1.05f, w0 = 23f, w1 = 28f },
    };

    // hold time-fraction devoted to the power cut; remainder is a fast follow-through
    public static float CutShare = 0.62f;

    // time fraction -> anim frame.  The wind-up eases into the cut, a short crawl holds there,
    // the cut accelerates through the hit window and the tail settles the blade.
    private static float Warp(Spec s, float u, float dur)
    {
        // c sits 1.5 frames before the window opens, so the slow crawl finishes just before damage
        // can start.
        float a = s.a, b = s.b, c = s.w0 - 1.5f, d = s.w1;
        float fc = (c - a) / (b - a);
        float fd = (d - a) / (b - a);
        // The crawl takes (1 - CutShare) of the time between c and d, and the cut gets the rest.
        // Stage 0: fc = 2.5/22 ≈ 0.114, fd = 11/22 = 0.5, span ≈ 0.386 × 0.38 ≈ 0.147, fe ≈ 0.26.
        float span = (fd - fc) * (1f - CutShare);
        float fe = fc + span;
        if (u < fc)
        {
            float p = u / Mathf.Max(1e-4f, fc);
            // Quadratic ease-out from a to c, so the wind-up decelerates into the hold.
            return Mathf.Lerp(a, c, 1f - (1f - p) * (1f - p));
        }
        if (u < fe)
        {
            float q = (u - fc) / Mathf.Max(1e-4f, span);
            // Only 0.4 frames of movement across the whole crawl.
            return c + 0.4f * q;
        }
        if (u < fd)
        {
            float q = (u - fe) / Mathf.Max(1e-4f, fd - fe);
            // The rate rises from 0.6 to 1.4 as q goes from 0 to 1, so the cut speeds up while
            // still landing exactly on d. Stage 0 at u = 0.3: q ≈ 0.165, so the frame is 4.9 + 8.1
            // × 0.11 ≈ 5.8.
            return Mathf.Lerp(c + 0.4f, d, q * (0.6f + 0.4f * q));
        }
        float r = (u - fd) / Mathf.Max(1e-4f, 1f - fd);
        // Ease-out with exponent 2.4, reaching b exactly at u = 1.
        return Mathf.Lerp(d, b, 1f - Mathf.Pow(1f - r, 2.4f));
    }

    /// <summary>
    /// Stages 0 to 2 read their own coefficients, and any other stage falls through to SwordHit4.
    /// </summary>
    public static float Coef(int stage) => stage == 2 ? Tuning.SwordHit3.Value : stage == 1 ? Tuning.SwordHit2.Value : stage == 0 ? Tuning.SwordHit1.Value : Tuning.SwordHit4.Value;
    // post-cut freeze so the blade reads as a full stop at the finisher's target frame
    public static float HitStop = 0.05f;
    private SusanooSword.Spec spec;
    /// <summary>
    /// Health components already hit this swing, so each target takes damage at most once per
    /// swing.
    /// </summary>
    private readonly HashSet<HealthComponent> done = new HashSet<HealthComponent>();
    private readonly List<HurtBox> buf = new List<HurtBox>();
    private int fxCount;
    private float duration;
    /// <summary>
    /// Warped frame from the previous tick, used as the start of the next sweep.
    /// </summary>
    private float lastFrame;
    private ActionPlay act;
    private Gesture gest;
    private UnityEngine.Vector3 fwd;
    private bool queued;
    private bool swung;
    /// <summary>
    /// Rolled once in OnEnter, so every hit of a swing shares the same crit result.
    /// </summary>
    private bool crit;
    private bool stopped;

    public override void OnEnter()
    {
        base.OnEnter();
        // Only the authority picks the stage, and other peers get it through OnDeserialize. A
        // queued chain sets lastEnd just before creating the next state, so this yields the same
        // nextStage it was given.
        if (isAuthority) stage = (Time.time - lastEnd < 0.6f) ? nextStage : 0;
        // Clamped so a bad deserialized byte cannot index past Specs.
        spec = Specs[Mathf.Clamp(stage, 0, Specs.Length - 1)];
        lastFrame = spec.a;
        // At stage 0 with a tuning value of 1 and attack speed 2, duration is 0.62 / 2 = 0.31 s.
        // The attack speed floor of 0.1 keeps the division bounded.
        duration = spec.dur * Tuning.SwordDuration.Value / Mathf.Max(0.1f, attackSpeedStat);
        // Facing is captured once, and the whole swing, including its hit capsules, stays locked
        // to it.
        fwd = Aim.Flat(GetAimRay().direction);
        if (characterDirection) characterDirection.forward = fwd;
        characterBody.SetAimTimer(duration + 0.5f);
        StartAimMode(duration + 0.3f);

        // blade books exactly `duration` seconds; the warp stretches the clip to fit that window
        Spec sp = spec; float du = duration;
        var sv = SusanooVisual.Find(characterBody);
        if (sv) { act = new ActionPlay { clip = spec.clip, startF = spec.a, endF = spec.b, duration = duration, warp = u => Warp(sp, u, du) }; sv.PlayAction(act); }
        var cv = CharVisual.Find(characterBody);
        if (cv)
        {
            gest = new Gesture { clip = "cmr00", startF = 0f, endF = 9f, duration = duration, playSeconds = 0.22f };
            cv.PlayGesture(gest);
        }

        crit = characterBody.RollCrit();
        Combat.Trace?.Invoke("SWORD_STAGE " + (stage + 1) + " dur=" + duration.ToString("0.00"));
        PrimaryVoice.Swing(characterBody, stage, 3, stage == 3 ? "S_AtkHeavy" : "S_Atk", stage == 3 ? 1.4f : 0.7f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!Sus.Active(this))
        {
            if (isAuthority) outer.SetNextStateToMain();
            return;
        }
        // u is left unclamped for chain timing, and only the frame lookup clamps it.
        float u = fixedAge / duration;
        float f = Warp(spec, Mathf.Clamp01(u), duration);

        if (characterDirection) characterDirection.forward = fwd;
        if (characterMotor) characterMotor.moveDirection *= 0.45f;

        // Fires once, 1.4 frames before the hit window opens.
        if (!swung && f >= spec.w0 - 1.4f)
        {
            swung = true;
            Snd.Sfx(stage == 3 ? "Sus_SwingHeavy" : "Sus_Swing", gameObject);
            if (characterBody.hasEffectiveAuthority)
            {
                Vector3 o = characterBody.corePosition;
                var wv = new Wave { amplitude = stage == 3 ? 1.1f : 0.55f, frequency = 28f };
                ShakeEmitter.CreateSimpleShakeEmitter(o, wv, stage == 3 ? 0.16f : 0.1f, 8f, true);
            }
            // eyes flare on every swing, brighter on the finisher
            var svFlash = SusanooVisual.Find(characterBody);
            if (svFlash) svFlash.EyeFlare(stage == 3 ? 1.4f : 1f);
        }

        // the only time-stop: the finisher pauses at the end of its hit window
        if (stage == 3 && !stopped && f >= spec.w1 - 0.5f)
        {
            stopped = true;
            var sv = SusanooVisual.Find(characterBody);
            // Pauses only if the visual is still playing this swing's action.
            if (sv && sv.Action == act && act != null) act.Pause(HitStop);
        }

        // Damage runs only on the server, but lastFrame advances on every peer.
        if (NetworkServer.active) Sweep(lastFrame, f);
        lastFrame = f;

        // a queued follow-up chains at 80% of the swing; otherwise the swing runs out and returns to main
        if (isAuthority)
        {
            // The flag stays set once raised, and presses before 40% of the swing are ignored.
            if (inputBank.skill1.down && u > 0.4f) queued = true;   // captured off the true progress, not the warped hold time
            if (u >= (queued ? 0.8f : 1f))
            {
                // lastEnd is recorded on both branches, so a fresh press within 0.6 s still
                // continues the combo even without queuing. nextStage wraps from 3 back to 0.
                lastEnd = Time.time;
                nextStage = (stage + 1) % 4;
                if (queued) outer.SetNextState(new SusanooSword { stage = nextStage });
                else outer.SetNextStateToMain();
            }
        }
    }

    // every sample over the swept clip range, half a frame apart, so fast risers still hit
    private void Sweep(float f0, float f1)
    {
        float a = Mathf.Max(f0, spec.w0), b = Mathf.Min(f1, spec.w1);   // clamp to the hit window
        // Returns when the range between this tick's frames lies entirely outside the hit window.
        if (b < a) return;
        var body = characterBody;
        float s = Sus.Scale(body);
        float rad = Tuning.SwordRadius.Value * s;
        // For a = 6 and b = 9 this gives ceil(6) + 1 = 7 samples spaced 0.5 frames apart. When a
        // equals b, two samples land on the same frame.
        int n = Mathf.Max(2, Mathf.CeilToInt((b - a) / 0.5f) + 1);
        Combat.Source = "Sword." + (stage + 1);
        float coef = Coef(stage);
        for (int i = 0; i < n; i++)
        {
            // Samples the hilt (h) and tip (t) of the clip at that frame, and ToWorld places them
            // using the locked facing.
            SusanooBlade.Sample(spec.clip, Mathf.Lerp(a, b, i / (n - 1f)), out var h, out var t);
            Vector3 p0 = Sus.ToWorld(body, fwd, h);
            Vector3 p1 = Sus.ToWorld(body, fwd, t);
            p1 += (p1 - p0).normalized * 1.5f * s;          // reach a little past the blade tip
            buf.Clear();
            Combat.Capsule(body, p0, p1, rad, buf, done);
            foreach (HurtBox hb in buf)
            {
                // Add fails for targets already hit, which also covers several hurtboxes that
                // share one health component.
                if (!done.Add(hb.healthComponent)) continue;
                Vector3 hp = Combat.Point(hb, (p0 + p1) * 0.5f);
                // Pushes horizontally away from the feet with some lift. The finisher pushes
                // flatter and harder, at 1800 instead of 650.
                Vector3 kb = (Aim.Flat(hp - body.footPosition) + Vector3.up * (stage == 3 ? 0.15f : 0.3f)).normalized * (stage == 3 ? 1800f : 650f);
                // The impact effect and trace run only when Deal reports a hit.
                if (Combat.Deal(body, hb, hp, coef, Tuning.SwordProc.Value, crit, kb, stage == 3 ? DamageType.Stun1s : DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary))
                {
                    // at most four impact effects per swing
                    if (fxCount++ < 4) Fx.Emit(SusanooFx.SwordImpact, hp, stage == 3 ? 2.2f : 1.4f, p0);
                    Combat.Trace?.Invoke("SWORD_HIT stage=" + (stage + 1) + " frame=" + Mathf.Lerp(a, b, i / (n - 1f)).ToString("0.0") + " tip=" + p1.ToString("F1") + " victim=" + (hb.healthComponent.body ? hb.healthComponent.body.name : hb.healthComponent.name));
                }
            }
        }

        // The finisher's slam effect fires once, on the tick whose frame range crosses w1. The
        // ground probe starts 2 units above the tip and reaches 12.
        if (stage == 3 && f1 >= spec.w1 && f0 < spec.w1)
        {
            SusanooBlade.Sample(spec.clip, spec.w1, out _, out Vector3 t);
            Vector3 gp = Combat.Ground(Sus.ToWorld(body, fwd, t) + Vector3.up * 2f, 12f);
            Fx.Emit(SusanooFx.Slam, gp, 6f * s, gp + fwd, SusanooFx.WFinisherSlam);
        }
    }

    public override void OnExit()
    {
        var sv = SusanooVisual.Find(characterBody);
        // The blade action is left running when the next state is another swing, whose OnEnter
        // plays its own action.
        if (sv && act != null && !(outer.nextState is SusanooSword)) sv.EndAction(act);
        var cv = CharVisual.Find(characterBody);
        if (cv && gest != null) cv.EndGesture(gest);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
        fixedAge < duration * 0.5f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;

    /// <summary>
    /// The stage is sent as a byte and read back in OnDeserialize below.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)stage); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); stage = reader.ReadByte(); }
}

/// <summary>
/// Throws count beads one after another, starting at the release time, all aimed around a single
/// point fixed at the first launch.
/// </summary>
public sealed class YasakaMagatama : BaseSkillState
{
    private const float Dur = 0.82f;
    private float release;
    private int thrown;
    private int count;
    private bool air;
    private ActionPlay act;
    private Gesture gest;
    private MagatamaOrbit orbit;
    private UnityEngine.Vector3 aimPoint;
    private bool aimed;

    public override void OnEnter()
    {
        base.OnEnter();
        // The configured count is clamped to 1 to 6.
        count = Mathf.Clamp(Tuning.MagatamaCount.Value, 1, 6);
        air = characterMotor && !characterMotor.isGrounded;
        string clip = air ? "itma0" : "itmg0";
        // release lands at frame 8 (air) / 10 (grounded) of the throw clip.
        float f = air ? 8 : 10, a = 0, b = 24;
        // Grounded at attack speed 1: 10/24 × 0.82 ≈ 0.34 s. At attack speed 4 the divisor is 2,
        // giving ≈ 0.17 s. The 0.5 floor stops low attack speed from stretching it past twice the
        // base.
        release = (f - a) / (b - a) * Dur / Mathf.Max(0.5f, Mathf.Sqrt(attackSpeedStat));

        Vector3 d = GetAimRay().direction;
        if (characterDirection) characterDirection.forward = Aim.Flat(d);
        characterBody.SetAimTimer(2f);
        StartAimMode(1.5f);

        var sv = SusanooVisual.Find(characterBody);
        // The clip is stretched so frame f lands exactly at release. The full clip then lasts
        // release × 24 / f, which equals Dur / max(0.5, √attack speed).
        if (sv) { act = new ActionPlay { clip = clip, startF = a, endF = b, duration = release * (b - a) / (f - a) }; sv.PlayAction(act); }
        var cv = CharVisual.Find(characterBody);
        if (cv)
        {
            gest = new Gesture { clip = "awa0", startF = 0f, endF = 14f, duration = Dur, playSeconds = 0.30f };
            cv.PlayGesture(gest);
            if (cv.Eyes) cv.Eyes.Flash(0.6f, 1.2f);
        }
        orbit = MagatamaOrbit.Spawn(characterBody, count, release);
        if (sv) sv.EyeFlare(1f);
        Snd.Voice(characterBody, "S_Magatama", 1.6f, false);
        Snd.Sfx("Magatama_Spin", gameObject);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!Sus.Active(this))   // unsummon mid-cast ends the throw
        {
            if (isAuthority) outer.SetNextStateToMain();
            return;
        }
        if (characterDirection) characterDirection.forward = Aim.Flat(GetAimRay().direction);
        if (characterMotor) characterMotor.moveDirection *= 0.6f;

        // Beads leave 0.075 s apart. The while loop launches several beads in one tick if more
        // than one slot has passed.
        while (thrown < count && fixedAge >= release + thrown * 0.075f)
            Launch(thrown++);

        // Six beads released at 0.34 s end at max(0.82, 0.34 + 0.45 + 0.15) = 0.94 s.
        if (isAuthority && fixedAge >= Mathf.Max(Dur, release + count * 0.075f + 0.15f)) outer.SetNextStateToMain();
    }

    private void Launch(int i)
    {
        var body = characterBody;
        // launch from the right hand, no higher than face height, spread across
        // at the live scale.
        Vector3 origin = Sus.Hand(body, "r hand");
        float faceY = body.corePosition.y + 1.6f * Sus.Scale(body);
        // The origin is capped at 1.6 scaled units above the core.
        if (origin.y > faceY) origin.y = faceY;
        if (!aimed)   // one target for the whole volley
        {
            aimed = true;
            Ray r = GetAimRay();
            // Falls back to a point 160 along the ray when nothing is hit within 260.
            aimPoint = Combat.AimHit(r, body, 260f, out var hit, true) ? hit.point : r.GetPoint(160f);
        }
        // Offsets are centred on zero: with three beads, i - 1 gives -1, 0 and 1, each times 1.3 ×
        // scale.
        float spread = (i - (count - 1) * 0.5f) * 1.3f * Sus.Scale(body);
        origin += Vector3.Cross(Vector3.up, Aim.Flat(aimPoint - origin)) * spread;

        // each bead flies straight at its own point, spread sideways around the aim spot.
        Vector3 perp = Vector3.Cross(Vector3.up, Aim.Flat(aimPoint - Sus.Hand(body, "r hand")));
        // Target offsets are twice the origin offsets (2.6 versus 1.3), so the beads fan outward
        // as they fly.
        Vector3 point = aimPoint + perp * (i - (count - 1) * 0.5f) * 2.6f * Sus.Scale(body);
        Vector3 dir = (point - origin).normalized;
        MagatamaShot.Fire(body, origin, dir, i);
        if (orbit) orbit.Release(i);
        Snd.Sfx("Magatama_Throw", gameObject);
    }

    public override void OnExit()
    {
        var sv = SusanooVisual.Find(characterBody);
        if (sv && act != null) sv.EndAction(act);
        var cv = CharVisual.Find(characterBody);
        if (cv && gest != null) cv.EndGesture(gest);
        // The orbit is destroyed on exit even if some beads were never thrown.
        if (orbit) UnityEngine.Object.Destroy(orbit.gameObject);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
        thrown >= count ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
}

/// <summary>
/// A fixed-length dash driven by root motion. Enemies along the path are shoved aside once each,
/// and a stunning blast follows at the end.
/// </summary>
public sealed class SusanooStride : BaseState
{
    private const float Dur = 0.5f;
    private UnityEngine.Vector3 dir;
    private float dist;
    private bool slammed;
    private readonly HashSet<HealthComponent> shoved = new HashSet<HealthComponent>();
    private ActionPlay act;
    private ActionPlay mact;

    public override void OnEnter()
    {
        base.OnEnter();
        // At a move speed of 14, distance is doubled. Below 5.6 the 0.8 floor applies.
        dist = Tuning.StrideDistance.Value * Mathf.Max(0.8f, moveSpeedStat / 7f);
        Vector3 axis = inputBank ? inputBank.moveVector : Vector3.zero;
        // Uses move input when it is not negligible, and otherwise the current facing.
        dir = axis.sqrMagnitude > 0.05f ? Aim.Flat(axis) : Aim.Flat(characterDirection ? characterDirection.forward : transform.forward);
        if (characterDirection) characterDirection.forward = dir;

        // cancel a running sword swing or guard on the weapon machine
        EntityStateMachine w = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        // Cancels a running sword swing or guard on the weapon machine.
        if (w && (w.state is SusanooSword || w.state is SusanooGuard)) w.SetNextStateToMain();

        var sv = SusanooVisual.Find(characterBody);
        if (sv) { act = new ActionPlay { clip = "dsf0", startF = 2f, endF = 30f, duration = 0.75f }; sv.PlayAction(act); sv.EyeFlare(1f); }
        var cv = CharVisual.Find(characterBody);
        if (cv) { mact = new ActionPlay { clip = "dsh0s", startF = 0f, endF = 11f, duration = 0.5f }; cv.PlayAction(mact); }
        Snd.Sfx("Stride", gameObject);
        Snd.Voice(characterBody, "S_Stride", 1.2f, true);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!Sus.Active(this))   // unsummoning ends the dash without the slam
        {
            if (isAuthority) outer.SetNextStateToMain();
            return;
        }
        float u = Mathf.Clamp01(fixedAge / Dur);

        if (isAuthority && characterMotor)
        {
            // Speed falls linearly from 2 × dist / Dur to 0, so across Dur the covered distance
            // totals dist.
            float v = 2f * dist / Dur * (1f - u);
            characterMotor.rootMotion += dir * v * Time.fixedDeltaTime;
            // Horizontal velocity is cleared so root motion alone moves the body, and upward speed
            // is capped at 2.
            characterMotor.velocity = new Vector3(0f, Mathf.Min(characterMotor.velocity.y, 2f), 0f);
        }
        if (characterDirection) characterDirection.forward = dir;

        // Shoves stop for the last 5% of the dash.
        if (NetworkServer.active && u < 0.95f)
        {
            Combat.Source = "Stride.path";
            float s = Sus.Scale(characterBody);
            foreach (var hb in Combat.Around(characterBody, characterBody.corePosition + dir * 2.5f * s + Vector3.up * s, 4.5f * s))
            {
                if (!shoved.Add(hb.healthComponent)) continue;
                Vector3 p = Combat.Point(hb, characterBody.corePosition);
                Vector3 out_ = Vector3.Cross(Vector3.up, dir);
                // Picks the side the target is already on, so it is pushed away from the path.
                if (Vector3.Dot(p - characterBody.corePosition, out_) < 0f) out_ = -out_;
                Vector3 k = (out_ + dir * 0.6f + Vector3.up * 0.4f).normalized * 1300f;
                Combat.Deal(characterBody, hb, p, Tuning.StridePathDamage.Value, 0.5f, characterBody.RollCrit(), k, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Utility);
            }
        }

        // Runs once on every peer, so the slam sound plays everywhere. Slam itself skips damage
        // off the server.
        if (!slammed && fixedAge >= Dur) { slammed = true; Slam(); }
        if (isAuthority && fixedAge >= Dur + 0.08f) outer.SetNextStateToMain();
    }

    private void Slam()
    {
        var body = characterBody;
        float s = Sus.Scale(body);
        // A body with no motor counts as grounded.
        bool grounded = !characterMotor || characterMotor.isGrounded;
        Vector3 at = grounded ? body.footPosition : Combat.Ground(body.footPosition, 6f);   // airborne: land the shockwave on the floor below
        Snd.Sfx("Stride_Slam", gameObject);
        if (!NetworkServer.active) return;
        Combat.Source = "Stride.slam";
        // A fresh set means the blast can hit targets that were already shoved. The returned count
        // is only traced.
        int n = Combat.Blast(body, at + Vector3.up * 1.2f, Tuning.StrideRadius.Value * s,
                             Tuning.StrideDamage.Value, 1f, 1900f, DamageType.Stun1s,
                             new HashSet<HealthComponent>(), null, 0.6f, DamageSource.Utility);
        Fx.Emit(SusanooFx.Slam, at, Tuning.StrideRadius.Value * s, at + dir, SusanooFx.WStride);
        Combat.Trace?.Invoke("STRIDE_SLAM at=" + at.ToString("F1") + " hits=" + n + " grounded=" + grounded);
    }

    public override void OnExit()
    {
        var sv = SusanooVisual.Find(characterBody);
        if (sv && act != null) sv.EndAction(act);
        var cv = CharVisual.Find(characterBody);
        if (cv && mact != null) cv.EndAction(mact);
        // Leaves half of move speed along the dash direction and keeps the vertical speed.
        if (characterMotor && isAuthority) characterMotor.velocity = dir * moveSpeedStat * 0.5f + Vector3.up * characterMotor.velocity.y;
        base.OnExit();
    }

    /// <summary>
    /// Only interrupts at Death priority can cut the dash short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}

/// <summary>
/// Raises a guard on the controller for a configured time and plays an impact reaction whenever the
/// controller's blocked-hit counter changes.
/// </summary>
public sealed class SusanooGuard : BaseSkillState
{
    private ActionPlay hold;
    private ActionPlay impact;
    private ActionPlay mhold;
    private MadaraController c;
    private int seenHits;
    private float duration;
    private float impactAt = -9f;

    public override void OnEnter()
    {
        base.OnEnter();
        duration = Tuning.GuardDuration.Value;
        c = GetComponent<MadaraController>();
        // Records the counter at the start, so hits blocked before this guard do not trigger a
        // reaction.
        if (c) { c.BeginGuard(duration); seenHits = c.GuardHits; }

        var sv = SusanooVisual.Find(characterBody);
        if (sv) { hold = new ActionPlay { clip = "grd0", startF = 0f, endF = 30f, duration = 1.2f, holdEnd = true }; sv.PlayAction(hold); sv.HitFlash(); }
        var cv = CharVisual.Find(characterBody);
        if (cv) { mhold = new ActionPlay { clip = "grd0", startF = 0f, endF = 20f, duration = 0.5f, holdEnd = true }; cv.PlayAction(mhold); }
        Snd.Sfx("Guard_Up", gameObject);
        Snd.Voice(characterBody, "S_Guard", 1.4f, false);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!Sus.Active(this))   // summoning out drops the guard instead of squatting in it
        {
            if (isAuthority) outer.SetNextStateToMain();
            return;
        }
        if (characterMotor) characterMotor.moveDirection *= 0.4f;

        var sv = SusanooVisual.Find(characterBody);
        // Several hits between ticks produce a single reaction.
        if (c && c.GuardHits != seenHits)   // a blocked hit plays the impact reaction
        {
            seenHits = c.GuardHits;
            impactAt = fixedAge;
            if (sv) { impact = new ActionPlay { clip = "gdi00", startF = 10f, endF = 22f, duration = 0.32f }; sv.PlayAction(impact); }
        }
        // 0.32 s after an impact, playback returns to the held tail of the guard clip, frames 20
        // to 30.
        if (sv && impact != null && fixedAge - impactAt > 0.32f)
        {
            // Replacing hold means OnExit ends whichever hold is current.
            hold = new ActionPlay { clip = "grd0", startF = 20f, endF = 30f, duration = 0.2f, holdEnd = true };
            sv.PlayAction(hold);
            impact = null;
        }
        if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        // Ends the guard on the controller whenever the state exits, including early exits when
        // Sus.Active fails.
        if (c) c.EndGuard();
        var sv = SusanooVisual.Find(characterBody);
        if (sv) { if (hold != null) sv.EndAction(hold); if (impact != null) sv.EndAction(impact); }
        var cv = CharVisual.Find(characterBody);
        if (cv && mhold != null) cv.EndAction(mhold);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
        fixedAge < 0.35f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
}
