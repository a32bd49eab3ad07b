/*
 * Runs a timed finisher: CleaverTimeline maps the state's age to an animation clip, a frame and
 * blade geometry, and MountainCleaver plays it as a body entity state. On entry the state records
 * the cast, parks the weapon state machine in CleaverWeaponLock, starts the giant and a held
 * caster pose, and aims the camera. Each fixed tick the server tests the age slice since the
 * previous tick, queues every new victim, and deals at most DealsPerStep of them. The set of
 * health components already hit keeps every victim to one hit per cast, whichever part of the move
 * finds it. OnExit deals whatever is still queued, then releases the camera, the giant and the
 * pose.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    // Finisher timeline (seconds, default values):
    //   0.00-0.80  MANIFEST  the giant rises at ground zero; the caster holds the awa0 pose.
    //   0.80-1.25  RAISE     the sword rises to frame 9.
    //   1.25-1.70  HOLD      held overhead (frame 9 to 9.6).
    //   1.70-1.95  COIL      eases into the cut start (frame 22); the caster switches to cmr00.
    //   1.95-2.10  CUT       swing over frames 22..26.5, impact at frame 26.
    //   2.10-2.85  AFTER     the sword settles to frame 40 while the shockwave travels forward.
    //   2.85-3.55  DISSOLVE  frames 40..52.
    // Damage is server-side; each hit is tagged with the part of the move that landed it
    // (blade, impact or wave) and traced with its timeline context.
    public static class CleaverTimeline
    {
        /// <summary>
        /// Phase lengths are mutable statics, so every boundary below is recomputed from them on
        /// each read.
        /// </summary>
        public static float Manifest = 0.8f, Raise = 0.45f, Hold = 0.45f, Coil = 0.25f;
        public static float Cut = 0.15f, After = 0.75f, Dissolve = 0.7f;
        public const float TopF = 9f, HoldF = 9.6f, CutStartF = 22f, CutEndF = 26.5f;
        public const float ImpactF = 26f, AfterF = 40f, EndF = 52f;

        /// <summary>
        /// Phase starts are running sums; with the defaults TTop=1.25, TCoil=1.70, TCut=1.95,
        /// TAfter=2.10, TDissolve=2.85 and Total=3.55.
        /// </summary>
        public static float TTop => Manifest + Raise;
        public static float TCoil => TTop + Hold;
        public static float TCut => TCoil + Coil;
        public static float TAfter => TCut + Cut;
        public static float TDissolve => TAfter + After;
        public static float Total => TDissolve + Dissolve;
        /// <summary>
        /// The cut spans 4.5 frames (22 to 26.5), and frame 26 is 4 of them in, so with the
        /// defaults this is 1.95 + 0.15·4/4.5 ≈ 2.083 s.
        /// </summary>
        public static float ImpactTime => TCut + Cut * 4f / 4.5f;  // frame 26 of the cut

        /// <summary>
        /// Smoothstep 3k²−2k³ on a clamped input: it starts and ends with zero slope.
        /// </summary>
        static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k * (3f - 2f * k);
        }

        // Clip and frame for the state's age.
        public static void Pose(float t, out string clip, out float f)
        {
            clip = "atk02";
            // Ease-out over ent0 frames 0 to 18; for example t=0.4 gives k=0.5 and
            // f=18·(1−0.25)=13.5. Every later branch keeps the atk02 clip set above.
            if (t < Manifest) { clip = "ent0"; f = 18f * (1f - Mathf.Pow(1f - Mathf.Clamp01(t / Manifest), 2f)); return; }
            if (t < TTop)     { f = Mathf.Lerp(0f, TopF, Smooth((t - Manifest) / Raise)); return; }
            if (t < TCoil)    { f = Mathf.Lerp(TopF, HoldF, (t - TTop) / Hold); return; }
            // The k² ease-in starts slowly and speeds up into the cut's first frame.
            if (t < TCut)     { float k = Mathf.Clamp01((t - TCoil) / Coil); f = Mathf.Lerp(HoldF, CutStartF, k * k); return; }
            if (t < TAfter)   { f = Mathf.Lerp(CutStartF, CutEndF, (t - TCut) / Cut); return; }
            if (t < TDissolve){ f = Mathf.Lerp(CutEndF, AfterF, Smooth((t - TAfter) / After)); return; }
            // Clamped, so ages past Total stay on frame 52.
            f = Mathf.Lerp(AfterF, EndF, Mathf.Clamp01((t - TDissolve) / Dissolve));
        }

        // Hilt + tip in model-local points, interpolated between sampled frames.
        public static void Blade(float f, out Vector3 hilt, out Vector3 tip)
        {
            // Samples whole frames a and a+1 and blends them by the fraction r. The direction is
            // slerped and the length lerped on their own, so the blade keeps its length while it
            // turns; at f=26 r is 0 and the result is exactly frame 26.
            int a = Mathf.FloorToInt(f); float r = f - a;
            SusanooBlade.Sample("atk02", a, out var h0, out var t0);
            SusanooBlade.Sample("atk02", a + 1, out var h1, out var t1);
            var b0 = t0 - h0; var b1 = t1 - h1;
            hilt = Vector3.Lerp(h0, h1, r);
            tip = hilt + Vector3.Slerp(b0.normalized, b1.normalized, r) * Mathf.Lerp(b0.magnitude, b1.magnitude, r);
        }
    }

    // Holds the weapon state machine while the cleaver runs; falls back to main once the body
    // state is no longer the cleaver, or after 6 seconds as a safety net.
    public sealed class CleaverWeaponLock : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority decides when to leave. The 6 s limit is well past the default
            // 3.55 s Total.
            if (!isAuthority) return;
            var body = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (fixedAge > 6f || body == null || !(body.state is MountainCleaver))
                outer.SetNextStateToMain();
        }
        /// <summary>
        /// Only Death-level interrupts can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The Susanoo finisher (see CleaverTimeline for the timeline).
    public sealed class MountainCleaver : BaseState
    {
        /// <summary>
        /// Counters shared by every cast in the process; hitsThisCast and its siblings hold the
        /// figures for one cast.
        /// </summary>
        public static int Casts, Hits;
        public static float WaveSpeed = 150f;   // shockwave speed after the impact
        /// <summary>
        /// Applied in the scaled forward/up plane, both as distance from the blade segment and as
        /// extra reach past the impact tip.
        /// </summary>
        public static float Margin = 4f;        // tolerance for blade/impact damage
        public static float EdgeExtend = 0.1f;  // extends the tip by a tenth of the blade length
        public static int DealsPerStep = 4;     // paced drain: at most this many hits dealt per fixed tick
        public static string LastSummary = "";  // this cast's breakdown
        /// <summary>
        /// 2.95 s with the defaults, before Total, so the giant's dissolve outlives the state;
        /// OnExit then leaves the giant to finish, since the age is past TDissolve.
        /// </summary>
        public static float StateEnd => CleaverTimeline.TDissolve + 0.1f;  // shortly after the dissolve begins

        struct Pending { public HurtBox h; public string kind; public float frame, age; }  // queued hit + its timeline context

        /// <summary>
        /// fwd is the flattened aim direction, ground the cast origin and rot their frame; these
        /// are fixed for the whole cast.
        /// </summary>
        Vector3 fwd, ground;
        Quaternion rot;
        /// <summary>
        /// S is the giant's scale (at least 1). lastAge is the age reached by the previous tick's
        /// test, so each Damage call covers the slice (lastAge, fixedAge] with no gap. impactZ is
        /// the forward reach of the impact tip.
        /// </summary>
        float S, lastAge, impactZ;
        MadaraController c;
        bool valid = true;         // false when the server sees a repeat cast from a non-authority
        PerfectSusanoo giant;
        /// <summary>
        /// Entries are added when a hit is decided, not when it is dealt. cand is a reused buffer
        /// that Combat.Box fills.
        /// </summary>
        readonly HashSet<HealthComponent> done = new HashSet<HealthComponent>();
        readonly Dictionary<HealthComponent, HurtBox> cand = new Dictionary<HealthComponent, HurtBox>();
        readonly List<Pending> pending = new List<Pending>();   // every hit decided in FixedUpdate, dealt through DealPending
        ActionPlay act;            // the held pose: awa0 during manifest, cmr00 from the coil
        bool thrust, camOff;
        bool crit;                 // one roll per cast so the whole cleave crits or not
        int hitsThisCast, blade, impact, wave;

        public override void OnEnter()
        {
            base.OnEnter();
            c = GetComponent<MadaraController>();
            Casts++;
            // The facing taken here is reapplied every tick in FixedUpdate.
            fwd = Aim.Flat(GetAimRay().direction); if (characterDirection) characterDirection.forward = fwd;
            rot = Quaternion.LookRotation(fwd, Vector3.up);
            ground = Combat.Ground(characterBody.footPosition + Vector3.up * 0.5f, 80f);
            S = Mathf.Max(1f, Tuning.CleaverScale.Value);
            // Only the impact tip's forward component is kept, scaled by S.
            CleaverTimeline.Blade(CleaverTimeline.ImpactF, out _, out var impactTip);
            // The impact plane: the impact frame's tip distance along the aim line.
            impactZ = impactTip.z * S;
            // Cleaver use is recorded on the server; the camera follows the cast.
            if (c)
            {
                if (NetworkServer.active)
                {
                    // A non-authority instance seeing an earlier use still plays out, but Damage
                    // never runs for it.
                    if (c.CleaverUsed && !isAuthority) valid = false;
                    c.ServerUseCleaver();
                }
                else c.CleaverUsed = true;
                // Keeps the camera held for Total + 0.5 s; OnExit resets it to -1.
                c.CleaverUntil = Time.fixedTime + CleaverTimeline.Total + 0.5f;
                c.CleaverCamGround = ground; c.CleaverCamFwd = fwd;
                c.CleaverCamera(true, 0.35f);
            }
            // Lock the weapon state machine for the duration of the cast.
            if (isAuthority)
            {
                var wsm = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                // The lock releases itself once this body state ends.
                if (wsm != null) wsm.SetNextState(new CleaverWeaponLock());
            }
            // The giant rises from ground zero while the caster holds a pose.
            giant = PerfectSusanoo.Find(characterBody);
            if (giant) giant.Play(ground, fwd, S);
            var v = CharVisual.Find(characterBody);
            if (v)
            {
                // 17 frames over 0.8 s, matching the default Manifest length, then held until the
                // coil replaces it.
                act = new ActionPlay { clip = "awa0", startF = 0, endF = 17f, duration = 0.8f, holdEnd = true };
                v.PlayAction(act);
                if (v.Eyes) v.Eyes.Flash(1.6f, 2.6f);   // the cleave's tell
            }
            crit = characterBody.RollCrit();
            characterBody.SetAimTimer(CleaverTimeline.Total);
            // impactFromMadara is the impact reach measured from the ground point instead of the
            // model origin, which sits Back behind it.
            Combat.Trace?.Invoke("CLEAVER_BEGIN valid=" + valid + " ground=" + ground.ToString("F1") +
                " fwd=" + fwd.ToString("F2") + " S=" + S + " impactFromMadara=" + (impactZ - PerfectSusanoo.Back).ToString("0.0") +
                " tImpact=" + CleaverTimeline.ImpactTime.ToString("0.000") +
                " left=" + (c ? c.Remaining.ToString("0.0") : "?"));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Leave once Susanoo is no longer active.
            if (!Sus.Active(this))
            {
                // Returning here skips movement locking, damage and dealing for this tick.
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }

            // Lock the caster in place and pinned to the cast direction.
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero;
                // Only horizontal velocity is cleared, so vertical motion such as falling
                // continues.
                if (characterMotor.isGrounded) characterMotor.velocity = new Vector3(0, characterMotor.velocity.y, 0); }
            if (characterDirection) characterDirection.forward = fwd;

            // The thrust flag makes the pose switch happen once, on the first tick at or past
            // TCoil.
            if (!thrust && fixedAge >= CleaverTimeline.TCoil)
            {
                thrust = true;
                var v = CharVisual.Find(characterBody);
                if (v) { if (act != null) v.EndAction(act); act = new ActionPlay { clip = "cmr00", startF = 0, endF = 9f, duration = 0.3f, holdEnd = true }; v.PlayAction(act); }
            }

            if (NetworkServer.active && valid)
                Damage(lastAge, fixedAge);
            lastAge = fixedAge;
            // Runs every tick; DealPending itself returns when not on the server.
            DealPending(DealsPerStep);

            if (isAuthority && fixedAge >= StateEnd)
                outer.SetNextStateToMain();
        }

        // Which part of the move a victim meets (the killfeed names it):
        //   blade   during the cut, swept between sub-frame poses
        //   impact  the step that crosses the impact time, up to the impact tip's reach
        //   wave    afterwards, a front moving forward at WaveSpeed from the impact tip
        void Damage(float a0, float a1)
        {
            float tCut = CleaverTimeline.TCut, tAfter = CleaverTimeline.TAfter, tImpact = CleaverTimeline.ImpactTime;
            float L = Tuning.CleaverLength.Value, W = Tuning.CleaverWidth.Value, H = Tuning.CleaverHeight.Value;
            float back = PerfectSusanoo.Back;
            // Each flag tests the slice (a0, a1] against the timeline; a slice from 2.07 to 2.09
            // with the defaults overlaps the cut, crosses the impact and ends after it, so all
            // three are true.
            bool inCut = a1 > tCut && a0 < tAfter, hitImpact = a0 < tImpact && a1 >= tImpact, afterImpact = a1 > tImpact;
            if (!inCut && !hitImpact && !afterImpact) return;
            // The wave front's distance ahead of the ground point: the impact reach, then
            // WaveSpeed more per second, so 0.5 s after impact it has moved 75 further.
            float waveZ = impactZ - back + Mathf.Max(0, a1 - tImpact) * WaveSpeed;
            // The front's position at a0 is already past L + 5, beyond any distance the wave test
            // can accept, so later ticks skip the query.
            if (afterImpact && !hitImpact && waveZ - (a1 - a0) * WaveSpeed > (L + 5f)) return;
            var body = characterBody;
            // The model origin, Back behind the ground point; victims are measured from it in
            // rot's frame.
            var origin = ground - fwd * back;
            // The query box spans W across, from 40 below the ground point up to H, and from 8
            // behind it to L ahead.
            Combat.Box(body, ground + fwd * (L * 0.5f - 4f) + Vector3.up * (H - 40f) * 0.5f,
                new Vector3(W * 0.5f, (H + 40f) * 0.5f, L * 0.5f + 4f), rot, cand);
            if (cand.Count == 0) return;
            var inv = Quaternion.Inverse(rot);
            float or0 = 0, or1 = 0; int steps = 0;   // blade window in model frames (quarter-frame steps)
            if (inCut)
            {
                // The start is clamped to TCut and the end to just under TAfter, so both reads
                // stay in Pose's cut branch.
                CleaverTimeline.Pose(Mathf.Max(a0, tCut), out _, out or0);
                CleaverTimeline.Pose(Mathf.Min(a1, tAfter - 0.0001f), out _, out or1);
                // Quarter-frame sub-steps; a window from frame 22.0 to 23.1 gives ceil(4.4)=5
                // steps.
                steps = Mathf.Max(1, Mathf.CeilToInt((or1 - or0) / 0.25f));
            }
            foreach (var kv in cand)
            {
                var hc = kv.Key; var hb = kv.Value;
                if (done.Contains(hc)) continue;
                var pw = hb.collider ? hb.collider.bounds.center : hb.transform.position;
                var lp = inv * (pw - origin);
                // Rejects victims outside the half width, or more than 2 units behind the model
                // origin.
                if (Mathf.Abs(lp.x) > W * 0.5f || lp.z < -2f) continue;
                string kind = null; float fr = 0;
                if (inCut && or1 > or0)                                               // sweep the blade quad between consecutive sub-frame poses
                {
                    // The blade test works in the forward/up plane only; sideways position was
                    // settled by the width check.
                    var yz = new Vector2(lp.z, lp.y);
                    BladeYZ(or0, out var w1, out var t1);
                    for (int s = 1; s <= steps && kind == null; s++)
                    {
                        float f = Mathf.Lerp(or0, or1, (float)s / steps);
                        BladeYZ(f, out var w0, out var t0);
                        // Hits when the victim lies in the quad swept from the previous pose to
                        // this one, or within Margin of this pose's blade segment.
                        if (InQuad(yz, w1, t1, t0, w0) || SegDist(yz, w0, t0) < Margin)
                        { kind = "blade"; fr = f; }
                        w1 = w0; t1 = t0;
                    }
                }
                // Only the tick that crosses ImpactTime, for anything in the box up to the impact
                // reach plus Margin.
                if (kind == null && hitImpact && lp.z <= impactZ + Margin) { kind = "impact"; fr = CleaverTimeline.ImpactF; }
                // Later ticks take any victim not yet hit whose distance ahead of the ground point
                // is within the front, capped at L.
                if (kind == null && afterImpact && !hitImpact && lp.z - back <= Mathf.Min(L, waveZ)) { kind = "wave"; fr = CleaverTimeline.ImpactF; }
                if (kind == null) continue;
                // Marked done before dealing, so later ticks skip the victim although its damage
                // is still queued.
                done.Add(hc);
                pending.Add(new Pending { h = hb, kind = kind, frame = fr, age = a1 });
                // Traced only: the victim's angle in the forward/up plane, seen from 3.4·S above
                // the model origin.
                float phi = Mathf.Atan2(lp.z, lp.y - 3.4f * S) * Mathf.Rad2Deg;
                Combat.Trace?.Invoke("CLEAVER_HIT kind=" + kind +
                    " victim=" + (hc.body ? hc.body.name : hc.name) + " age=" + a1.ToString("0.000") + " frame=" + fr.ToString("0.00") +
                    " fwd=" + (lp.z - back).ToString("0.0") + " side=" + lp.x.ToString("0.0") + " up=" + (pw.y - ground.y).ToString("0.0") +
                    " phi=" + phi.ToString("0"));
            }
        }

        // Blade hilt and tip as forward/up coordinates, scaled to the giant.
        void BladeYZ(float f, out Vector2 hiltYZ, out Vector2 tipYZ)
        {
            CleaverTimeline.Blade(f, out var h, out var t);
            // Pushes the tip out by EdgeExtend of the hilt-to-tip length.
            t += (t - h) * EdgeExtend;
            hiltYZ = new Vector2(h.z, h.y) * S; tipYZ = new Vector2(t.z, t.y) * S;
        }
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, p - a), d2 = Cross(c - b, p - b), d3 = Cross(a - c, p - c);
            // True when the cross products don't have mixed signs, so points on an edge count and
            // either winding works.
            return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
        }
        /// <summary>
        /// Testing the triangles on both diagonals still covers the swept area when the hilt and
        /// tip paths cross and the quad folds.
        /// </summary>
        static bool InQuad(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d) => InTri(p, a, b, c) || InTri(p, a, c, d) || InTri(p, a, b, d) || InTri(p, b, c, d);
        /// <summary>
        /// Distance to the nearest point on the segment; the 1e-4 floor guards a zero-length
        /// segment.
        /// </summary>
        static float SegDist(Vector2 p, Vector2 a, Vector2 b) { var ab = b - a; float k = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude)); return (a + ab * k - p).magnitude; }

        void DealPending(int max)
        {
            if (pending.Count == 0 || !NetworkServer.active) return;
            var body = characterBody;
            int n = 0;
            float dmg = Tuning.CleaverDamage.Value, proc = Tuning.CleaverProc.Value;
            while (pending.Count > 0 && n < max)
            {
                // First in, first out; entries are removed before the check, so dead hurtboxes are
                // dropped without counting toward max.
                var p = pending[0]; pending.RemoveAt(0);
                if (!p.h || !p.h.healthComponent) continue;
                n++;
                var pw = p.h.collider ? p.h.collider.bounds.center : p.h.transform.position;
                // Tags the damage with the part of the move before the deal.
                Combat.Source = "Cleaver." + p.kind;
                // A push forward and mostly upward, normalised and scaled to 3500.
                var push = (fwd * 0.55f + Vector3.up * 0.8f).normalized * 3500f;
                // Counters rise only when Combat.Deal reports a hit; the impact effect plays for
                // the first three of them per cast.
                if (Combat.Deal(body, p.h, pw, dmg, proc, crit, push, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special))
                {
                    hitsThisCast++; Hits++;
                    if (p.kind == "blade") blade++; else if (p.kind == "impact") impact++; else wave++;
                    if (hitsThisCast <= 3) Fx.Emit(SusanooFx.SwordImpact, pw, 3f, pw - fwd, 0f, null);
                }
                Combat.Trace?.Invoke("CLEAVER_DEAL kind=" + p.kind +
                    " decidedAge=" + p.age.ToString("0.000") + " dealtAge=" + fixedAge.ToString("0.000") +
                    " frame=" + p.frame.ToString("0.00"));
            }
        }

        public override void OnExit()
        {
            // interrupted mid-strike: deal the hits already decided
            if (NetworkServer.active && valid && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
                DealPending(999);
            LastSummary = "hits=" + hitsThisCast + " blade=" + blade + " impact=" + impact + " wave=" + wave + " age=" + fixedAge.ToString("0.00");
            Combat.Trace?.Invoke("CLEAVER_END " + LastSummary + " form=" + (c ? c.CurrentForm.ToString() : "?") + " left=" + (c ? c.Remaining.ToString("0.0") : "?"));
            // Release the cleaver camera: eased out after a full cast, at once otherwise.
            if (c) { c.CleaverUntil = -1f; if (fixedAge >= StateEnd - 0.05f && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive) c.CleaverCameraOffLater(0.6f, 1.1f); else c.CleaverCamera(false, 0.5f); }
            // Exiting before 2.80 s with the defaults aborts the giant; later exits let the
            // dissolve run.
            if (giant && fixedAge < CleaverTimeline.TDissolve - 0.05f) giant.Abort();   // interrupted before the dissolve: it folds away
            var v = CharVisual.Find(characterBody);
            if (v && act != null) v.EndAction(act);
            base.OnExit();
        }

        /// <summary>
        /// As with the weapon lock, only Death-level interrupts end the finisher early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
