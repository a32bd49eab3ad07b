/*
 * Runs the primary as a four-step melee chain. Each step takes its Spec, scales its length by
 * attack speed and moves the body forward with root motion. At the spec's hit fractions it gathers
 * targets into a queue, and the server drains that queue one batch per fixed tick. Holding the
 * button past 45% of a step queues the next step, which starts at 82%. Step index and last end
 * time are static, so a new activation within 0.6s continues the chain. The step index reaches
 * other peers through OnSerialize.
 */
using System.Collections.Generic; using EntityStates; using UnityEngine.Networking; using RoR2;
using UnityEngine; namespace MadaraMod { static class Aim { public static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward; } }
/// <summary>M1 four-step combo.</summary>
public sealed class GunbaiCombo : BaseSkillState { static int nextStage;
  /// <summary>
  /// The starting value of lastEnd makes the first press start at step 0. nextStage and lastEnd are
  /// static, so every GunbaiCombo instance in the process shares them.
  /// </summary>
  public int stage; static float lastEnd = -9;
  /// <summary>The animation carries the blade/fan/kick; combat resolves at these fractions of
  /// each step, and a press inside the tail queues the next strike.</summary>
  static readonly Spec[] Specs = { new Spec { clip = "cmb00", a = 0, b = 22, dur = 0.52f, hits = new[] { 0.20f }, advance = 1.4f, advanceT = 0.18f },
      new Spec { clip = "cmb06n", a = 6, b = 26, dur = 0.56f, hits = new[] { 0.42f }, advance = 1.2f, advanceT = 0.25f },
      new Spec { clip = "cmb01", a = 2, b = 30, dur = 0.66f, hits = new[] { 0.30f, 0.62f }, advance = 1f, advanceT = 0.3f, kama = true },
      new Spec { clip = "cmb10", a = 4, b = 44, dur = 0.95f, hits = new[] { 0.66f }, advance = 2.6f, advanceT = 0.6f } };
  /// <summary>
  /// a and b are the start and end frames passed to ActionPlay, and dur is the step length in
  /// seconds before scaling. hits lists the fractions of the duration at which a strike resolves.
  /// advance is the metres of forward root motion, spread over the first advanceT fraction.
  /// </summary>
  struct Spec { public string clip; public float a, b, dur, hit2; public float[] hits; public float advance, advanceT; public bool kama; }
  /// <summary>
  /// Each fixed tick damages at most DealsPerStep queued targets, and the final smash doubles this
  /// to 12. MaxImpactFx limits the hit effects shown for each strike.
  /// </summary>
  public static int DealsPerStep = 6, MaxImpactFx = 4;
  public static float FlyerPush = 140f, FollowEndF = 62f, Hit4FanReturnF = 47f, Hit1FanReturnF = 15f;
  Spec spec; float duration; int fired; ActionPlay act; Vector3 fwd; bool queued; string pendingSource;
  bool pendingCrit; float pendingCoef; int fxLeft;
  readonly List<HurtBox> pending = new List<HurtBox>();
  public override void OnEnter() { base.OnEnter();
    // Example: a step ending at 10.0s sets nextStage to 2. A press at 10.4s then enters step 2,
    // while a press at 10.7s starts over at step 0.
    if (isAuthority) stage = Time.time - lastEnd < 0.6f ? nextStage : 0;
    spec = Specs[Mathf.Clamp(stage, 0, 3)];
    // Example: step 0 lasts 0.52s, and with a multiplier of 1 and attack speed 1.3 it becomes
    // 0.4s. The 0.1 floor stops a very low attack speed from dividing toward zero.
    duration = spec.dur * Tuning.M1Duration.Value / Mathf.Max(0.1f, attackSpeedStat);
    fwd = Aim.Flat(GetAimRay().direction);
    if (characterDirection) characterDirection.forward = fwd;
    characterBody.SetAimTimer(duration + 0.5f); StartAimMode(duration + 0.3f);
    CharVisual v = CharVisual.Find(characterBody);
    // SmashExitAt is set in OnExit when a smash is cut short. A step 0 that starts within 0.15s of
    // that keeps the fan until frame Hit1FanReturnF, blended over FanReturn divided by attack
    // speed, and never longer than FanReturn.
    if (v) { bool comeFromSmash = stage == 0 && Time.time - v.SmashExitAt < 0.15f;
      act = new ActionPlay { clip = spec.clip, startF = spec.a, endF = spec.b, duration = duration, kama = spec.kama, fan = stage == 1 || stage == 3,
        fanTwist = stage == 1 ? 90f : 0f, followEndF = stage == 3 ? FollowEndF : 0f };
      if (comeFromSmash) act.fanUntilF = Hit1FanReturnF;
      if (act.fanUntilF > 0f) act.fanBlend = Mathf.Min(CharVisual.FanReturn, CharVisual.FanReturn / Mathf.Max(0.1f, attackSpeedStat));
      v.PlayAction(act);
      if (stage >= 1) WindFx.SwingSmear(v, stage, duration); }
    Snd.Sfx(stage == 3 ? "Swing_Heavy" : "Swing", gameObject);
    PrimaryVoice.Swing(characterBody, stage, 3, stage == 3 ? "Atk_Heavy" : "Atk", stage == 3 ? 1.2f : 0.6f); }
  public override void FixedUpdate() { base.FixedUpdate(); float t = fixedAge / duration;
    // Speed is advance divided by the advance window, so the total push is about advance metres.
    // Example: step 3 at 0.95s has a 0.57s window and moves about 4.56 m/s, which totals 2.6m.
    if (characterMotor && t < spec.advanceT && isAuthority) characterMotor.rootMotion += fwd * (spec.advance / (spec.advanceT * duration)) * Time.fixedDeltaTime;
    if (characterDirection) characterDirection.forward = fwd;
    // The loop fires every hit fraction already passed, so a long tick can resolve two strikes;
    // step 2 has strikes at 0.30 and 0.62.
    int before = fired; while (fired < spec.hits.Length && t >= spec.hits[fired]) { Hit(fired); fired++; }
    if (fired == before) DealPending(stage == 3 ? DealsPerStep * 2 : DealsPerStep);
    if (isAuthority && inputBank.skill1.down && t > 0.45f) queued = true;
    // With a queued press the next step starts at 82% of this one. Otherwise the state returns to
    // main at 100%. nextStage wraps from 3 back to 0.
    if (isAuthority && t >= (queued ? 0.82f : 1f)) { lastEnd = Time.time; nextStage = (stage + 1) % 4;
      if (queued) outer.SetNextState(new GunbaiCombo { stage = nextStage }); else outer.SetNextStateToMain(); } }
  /// <summary>
  /// Picks the damage coefficient and hit shape for the current step. Targets are gathered on every
  /// peer so the hit sound can play, but queueing and damage happen only on the server.
  /// </summary>
  void Hit(int k) { var b = characterBody; Vector3 core = b.corePosition; float coef; List<HurtBox> hits;
    switch (stage) {
      case 0:
        coef = Tuning.M1Hit1.Value;
        hits = Combat.Front(b, core - fwd * 0.5f, fwd, 5.8f, 50, -2.5f, 5.5f); break;
      case 1:
        coef = Tuning.M1Hit2.Value;
        hits = Combat.Front(b, core - fwd * 0.5f, fwd, 7.2f, 85, -2.5f, 6f); break;
      case 2: // kama + gunbai combination: all around
        coef = Tuning.M1Hit3.Value;
        hits = Combat.Around(b, core + Vector3.up * 1.4f, 6.6f, false); break;
      default: // final smash
        coef = Tuning.M1Hit4.Value;
        hits = Combat.Front(b, core - fwd * 0.5f, fwd, 7.8f, 60, -2.5f, 7); break; }
    if (NetworkServer.active) { pendingSource = "M1." + (stage + 1) + "." + (k + 1);
      pendingCrit = b.RollCrit(); pendingCoef = coef;
      // A target with several hurtboxes is queued once, through its HealthComponent. The crit is
      // rolled once per strike, so every target shares it.
      var seen = new HashSet<HealthComponent>(); foreach (var h in hits) if (seen.Add(h.healthComponent)) pending.Add(h);
      fxLeft = MaxImpactFx; DealPending(stage == 3 ? DealsPerStep * 2 : DealsPerStep);
      // The smash shockwave is centred on ground found 2.6m ahead. It is given a copy of the set
      // of targets the smash already struck.
      if (stage == 3) { Vector3 sp = Combat.Ground(b.footPosition + fwd * 2.6f + Vector3.up, 6f);
        Combat.Source = "M1.4.shockwave";
        Combat.Blast(b, sp + Vector3.up, Tuning.M1Shockwave.Value, Tuning.M1Hit4.Value * 0.3f, 0.5f, 2600f, DamageType.Generic,
          new HashSet<HealthComponent>(seen), null, 0.55f, DamageSource.Primary);
        Fx.Emit(MadaraFx.WindShock, sp, Tuning.M1Shockwave.Value, sp + fwd); } }
    if (stage == 3) Snd.Sfx("Impact_Heavy", gameObject); else if (hits.Count > 0) Snd.Sfx("Hit", gameObject);
    if (stage == 1 || stage == 2) MadaraFx.Arc(characterBody, fwd, stage == 2);
  }
  /// <summary>
  /// Takes targets from the front of the queue until max live ones have been handled. Dead or
  /// destroyed entries are dropped without counting toward max.
  /// </summary>
  void DealPending(int max) {
    if (pending.Count == 0 || !NetworkServer.active) return;
    var b = characterBody; Vector3 core = b.corePosition; int dealt = 0;
    while (pending.Count > 0 && dealt < max) {
      var hb = pending[0]; pending.RemoveAt(0);
      if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
      dealt++; Vector3 point = Combat.Point(hb, core); Combat.Source = pendingSource;
      var victim = hb.healthComponent.body;
      // A target counts as a flyer if it is flying, has no motor or is off the ground. A flyer
      // takes a 140 push with little lift, a grounded target 500, and the smash hits everything
      // with 2400 and stuns.
      bool flyer = victim && (victim.isFlying ||
        !victim.characterMotor || !victim.characterMotor.isGrounded);
      float shove = stage == 3 ? 2400f : flyer ? FlyerPush : 500f;
      var force = (Aim.Flat(point - core) * (stage == 3 ? 1f : 0.6f) + Vector3.up * (flyer && stage < 3 ? 0.05f : 0.25f)).normalized * shove;
      // An impact effect is shown only when Deal reports a hit and the strike's effect budget
      // remains.
      if (Combat.Deal(b, hb, point, pendingCoef, Tuning.M1Proc.Value, pendingCrit, force, stage == 3 ? DamageType.Stun1s : DamageType.Generic,
          null, DamageColorIndex.Default, DamageSource.Primary)
        && fxLeft > 0) { fxLeft--; Fx.Emit(Fx.Hit, point, stage == 3 ? 1.6f : 1f, core); } } }
  /// <summary>
  /// Flushes the whole queue when leaving, so an interrupted step still damages every target it
  /// already gathered.
  /// </summary>
  public override void OnExit() { if (NetworkServer.active && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive) DealPending(999);
    CharVisual v = CharVisual.Find(characterBody);
    // A smash that reached 95% counts as finished. Only a smash cut short records SmashExitAt for
    // the next step 0 to read.
    bool into = stage == 3 && fixedAge >= duration * 0.95f;
    if (v && stage == 3 && !into) v.SmashExitAt = Time.time;
    // The animation is not ended when chaining into another step, so the next step takes over the
    // visual.
    if (v && act != null && !(outer.nextState is GunbaiCombo) && !into) v.EndAction(act); base.OnExit(); }
  /// <summary>
  /// During the first half of a step only PrioritySkill or higher can interrupt it. After that,
  /// Skill is enough.
  /// </summary>
  public override InterruptPriority GetMinimumInterruptPriority() { return fixedAge < duration * 0.5f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill; }
  /// <summary>
  /// The step index always lies between 0 and 3, so a single byte carries it.
  /// </summary>
  public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)stage); }
  public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); stage = r.ReadByte(); } }
}
