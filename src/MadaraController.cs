/*
 * Turns the character into a large guardian form and runs its defensive timing mechanics, with the
 * server deciding outcomes and every peer replaying them. Server-only methods change synced fields
 * and mark them dirty. OnSerialize sends the whole state each time, and OnDeserialize and
 * FixedUpdate turn the received values into skill overrides, camera overrides and effects.
 * ApplyForm is the single place that reconciles the synced form with the form applied to the skill
 * slots, so it is called from FixedUpdate, deserialization, death and disable. One-shot events
 * such as perfect dodges, absorbs, guard blocks and whips travel as counters that go up by one.
 * Each peer compares them with its own last-seen copy, so each event's effects play once per peer.
 */
using System.Collections.Generic;
using EntityStates;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    public sealed class MadaraController : NetworkBehaviour
    {
        public enum Form : byte { Normal, Susanoo }
        /// <summary>
        /// Replacement skill defs indexed by slot number as Slot maps it, 0 primary through 5 the
        /// second extra slot; a null entry leaves that slot untouched.
        /// </summary>
        public static readonly SkillDef[] SusanooDefs = new SkillDef[6];
        public const GenericSkill.SkillOverridePriority OverridePriority = GenericSkill.SkillOverridePriority.Contextual;
        /// <summary>
        /// A separate priority level for the consumed-skill def, so its override on the special
        /// slot is added and removed apart from the form's own override on that slot.
        /// </summary>
        static readonly GenericSkill.SkillOverridePriority ConsumedPriority = GenericSkill.SkillOverridePriority.Network;

        CharacterBody body;
        /// <summary>
        /// Snapshot of the first five slots' charge state, taken on entering the form, which
        /// ApplyForm uses to work out what each slot earned while it was overridden.
        /// </summary>
        private readonly int[] savedStock = new int[5];
        private readonly int[] savedMax = new int[5];
        private readonly float[] savedWatch = new float[5];
        private readonly float[] savedInterval = new float[5];
        /// <summary>
        /// Time.fixedTime of the snapshot; -1 means none is pending, so a Normal apply without an
        /// earlier Susanoo apply restores nothing.
        /// </summary>
        float savedAt = -1f;
        ExtraSkillSlots.ExtraSkillLocator extra;

        /// <summary>
        /// syncForm is the networked form value; applied is what this peer last pushed into the
        /// skill slots, and ApplyForm closes the gap between them.
        /// </summary>
        byte syncForm;
        Form applied;
        public float EndAt = -1f;                // server time when the susanoo expires
        float activatedAt = -1f;                 // synced, client uses it for the cooldown display
        public float ConstructScale = 1f;        // 1 until the body hits the ceiling
        /// <summary>
        /// Set when the form's time runs out mid-swing, so SusanooTick postpones the end until the
        /// swing finishes; it also picks the end reason string.
        /// </summary>
        bool CleaverDeferred;
        const int ConsumedSlot = 3;              // RoR2 skill slot order: primary, secondary, utility, special, bonus1, bonus2
        bool consumedOn;
        public float CleaverUntil = -1f;
        public Vector3 CleaverCamFwd = Vector3.forward;
        public Vector3 CleaverCamGround;
        public bool CleaverUsed;                 // one-shot per susanoo, re-armed on re-activation
        public static float CleaverCamBack = 120f;
        public static float CleaverCamLocalY = 4f;
        public static float CleaverCamPriority = 10f;
        public static float CleaverCamYaw = 35f;
        public static float CleaverCamPitch = 18f;
        public static float CleaverLookIn = 0.35f;
        public static float CleaverLookOut = 1.1f;
        /// <summary>
        /// Extra pivot heights CleaverVantage tries in order; the last entry is also its fallback
        /// height.
        /// </summary>
        public static float[] CleaverCamPivots = { 20f, 30f, 40f };
        CameraTargetParams.CameraParamsOverrideHandle cleaverHandle;
        bool cleaverCamOn, susCamSuspended;
        bool cleaverRaySaved;
        /// <summary>
        /// lookStart below zero means no look blend is running; camOffAt below zero means no
        /// delayed camera release is queued.
        /// </summary>
        float lookStart = -1f, camOffAt = -1f, camOffBlend = 1f;
        CameraRigController lookRig;
        Vector3 lookFrom, lookTo, lookRestore;
        float lookLen;
        bool lookHold;

        public int GuardHits;
        public Vector3 LastGuardPoint;

        /// <summary>
        /// Kept in local fixed time and not serialized, so each peer holds its own guard window.
        /// </summary>
        float guardUntil = -99f;                // end of the current guard window
        public bool LastGuardHeavy;

        public static float HeavyFraction = 0.25f;
        /// <summary>
        /// SusanooTick reads this to hold off expiry while a swing is still running.
        /// </summary>
        public bool CleaverRunning => Time.fixedTime < CleaverUntil;

        public Form CurrentForm
        {
            get { return (Form)syncForm; }
        }

        /// <summary>
        /// Timestamps start far in the past so every window reads as closed until first set.
        /// </summary>
        public float DashStart = -99f, InvulnUntil = -99f;
        public float CounterStart = -99f;
        float counterUntil = -99f;
        public bool PerfectThisDash;
        public float Absorbed;
        public int AbsorbHits;
        public bool Released;
        public Vector3 DashStartPos;
        public GameObject ReturnAttacker;

        public int PerfectCount;
        public int CounterCount;
        /// <summary>
        /// Last counter values this peer reacted to; a difference from the synced count triggers
        /// the matching effect once.
        /// </summary>
        int seenPerfect, seenCounter;
        public Vector3 LastCounterPoint;

        float whipReadyAt = -99f, strikeAt = -1f;
        public NetworkInstanceId DodgeVictim;
        public int WhipCount;
        int seenWhip;
        public NetworkInstanceId WhipTarget;
        public Vector3 WhipEnd, WhipCenter;
        public float WhipA0, WhipSweep, WhipR;
        CharacterBody whipFoe;
        ActionPlay whipAct;
        float whipVisAt = -9f;
        /// <summary>
        /// Starts true so Update does nothing until OnWhip arms the delayed strike visuals.
        /// </summary>
        bool whipStruck = true;

        /// <summary>
        /// Runs on every peer when the synced WhipCount changes. The target is looked up by network
        /// id in the server's or the client's object table, depending on where this runs, and is
        /// null if the id is invalid or not spawned here. Only the peer with authority over the
        /// body pushes the WhipCounter state with the planned path. All peers play the dash visuals
        /// and clear whipStruck so that Update plays the hit later.
        /// </summary>
        void OnWhip()
        {
            GameObject f = WhipTarget != NetworkInstanceId.Invalid
                ? (NetworkServer.active ? NetworkServer.FindLocalObject(WhipTarget) : ClientScene.FindLocalObject(WhipTarget))
                : null;
            if (Util.HasEffectiveAuthority(gameObject))
            {
                var sm = EntityStateMachine.FindByCustomName(gameObject, "Body");
                if (sm)
                    sm.SetNextState(new WhipCounter { target = f, endFoot = WhipEnd, center0 = WhipCenter,
                        a0 = WhipA0, sweep = WhipSweep, R = WhipR });
                var wm = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                // Interrupts any weapon state that isn't main or idle, so an attack in progress
                // doesn't run alongside the counter movement.
                if (wm && !(wm.state is GenericCharacterMain) && !(wm.state is EntityStates.Idle))
                    wm.SetNextStateToMain();
            }
            CharVisual vis = CharVisual.Find(body);
            whipVisAt = Time.time;
            whipStruck = false;
            if (vis)
            {
                DashTrail.Whip(vis, Whip.Time_);
                whipAct = new ActionPlay { clip = "dsh0s", startF = 0f, endF = 11f, duration = Whip.Time_,
                    yaw = WhipSweep >= 0f ? -90f : 90f };
                vis.PlayAction(whipAct);
                if (vis.Eyes) vis.Eyes.Flash(0.5f, 1.6f);
            }
            Snd.Sfx("Dash", gameObject);
        }

        /// <summary>
        /// One-shot follow-up to OnWhip. Once Whip.Time_ seconds have passed since whipVisAt, it
        /// ends the dash action, plays the strike clip and emits impact effects, then sets
        /// whipStruck so it stays idle until the next whip. This is visual only; damage comes from
        /// ServerWhipStrike on the server's fixed-time schedule.
        /// </summary>
        void Update()
        {
            if (whipStruck || Time.time < whipVisAt + Whip.Time_) return;
            whipStruck = true;
            CharVisual vis = CharVisual.Find(body);
            if (vis)
            {
                if (whipAct != null) vis.EndAction(whipAct);
                whipAct = new ActionPlay { clip = "cmb10", startF = 26f, endF = 44f, duration = 0.38f, fan = true };
                vis.PlayAction(whipAct);
            }
            GameObject f = WhipTarget != NetworkInstanceId.Invalid
                ? (NetworkServer.active ? NetworkServer.FindLocalObject(WhipTarget) : ClientScene.FindLocalObject(WhipTarget))
                : null;
            CharacterBody victim = f ? f.GetComponent<CharacterBody>() : null;
            // Falls back to the foe's position recorded at planning time when the target can't be
            // found on this peer.
            Vector3 hit = victim ? victim.corePosition : WhipCenter;
            Fx.Emit(Fx.Hit, hit, 1f, body ? body.corePosition : hit);
            MadaraFx.WhipFlash(body, hit);
        }

        // Explicit form resolution: SkillOverridePriority is baked per slot and a higher number wins,
        // so we swap through these per-form defs rather than relying on last-writer order.
        void ApplyForm()
        {
            // Returns at once when the synced and applied forms match, so the calls every fixed
            // step cost little and repeat calls change nothing.
            var f = CurrentForm;
            if (f == applied) return;
            if (f == Form.Susanoo)
            {
                // Entering the form snapshots the first five slots before the overrides are set,
                // so their state from before the form is kept.
                savedAt = Time.fixedTime;
                for (int i = 0; i < 5; i++)
                {
                    var gs = Slot(i);
                    if (gs) { savedStock[i] = gs.stock; savedWatch[i] = gs.rechargeStopwatch;
                        savedInterval[i] = gs.finalRechargeInterval; savedMax[i] = gs.maxStock; }
                }
            }
            for (int i = 0; i < SusanooDefs.Length; i++)
            {
                var def = SusanooDefs[i];
                var gs = Slot(i);
                if (!def || !gs) continue;
                if (f == Form.Susanoo)
                {
                    gs.SetSkillOverride(this, def, OverridePriority);
                    // Overridden slots start full with a fresh recharge timer. Index 5, the
                    // activating slot, is left out; SusanooTick holds it at zero instead.
                    if (i < 5) { gs.stock = gs.maxStock; gs.rechargeStopwatch = 0f; }
                }
                else gs.UnsetSkillOverride(this, def, OverridePriority);
            }
            // Recharge keeps ticking while Susanoo runs (it only disables inputs), so on exit we hand back
            // whatever accrued during the window instead of resetting every slot to full.
            if (f == Form.Normal && savedAt > -1f)
            {
                // Example: a slot with 0 stock, 2 s on its stopwatch and an 8 s interval, after a
                // 15 s form, has acc 17 and gains floor(17/8) = 2 charges. With maxStock 3 it
                // returns with 2 stock and 1 s on the stopwatch. With maxStock 1 it is capped at 1
                // and the stopwatch resets to 0. A recorded interval of zero or less grants a full
                // refill.
                float elapsed = Mathf.Max(0f, Time.fixedTime - savedAt);
                for (int i = 0; i < 5; i++)
                {
                    var gs = Slot(i);
                    // Slots that are missing now or whose recorded maximum is zero are skipped.
                    if (!gs || savedMax[i] <= 0) continue;
                    float rate = Mathf.Max(0.01f, savedInterval[i]);
                    float acc = savedWatch[i] + elapsed;
                    int gained = savedInterval[i] > 0f ? Mathf.FloorToInt(acc / rate) : savedMax[i];
                    gs.stock = Mathf.Min(gs.maxStock, savedStock[i] + gained);
                    gs.rechargeStopwatch = gs.stock >= gs.maxStock ? 0f : acc - gained * rate;
                }
                savedAt = -1f;
            }
            applied = f;
            Plugin.Log.LogInfo("MADARA_FORM " + f + " remaining=" + Remaining.ToString("0.0"));
            // The activating slot came back full from the override swap; restore the cooldown it had when we ducked in.
            GenericSkill susSlot = Slot(5);
            // Example: with a 30 s interval and activation 12 s ago, the slot returns empty with
            // 12 s on its stopwatch and 18 s to go. The clamp keeps the stopwatch 0.05 s short of
            // the interval, so the slot doesn't refill at once when the form outlasted the
            // interval.
            if (f == Form.Normal && susSlot && activatedAt > -1f)
            {
                susSlot.stock = 0;
                susSlot.rechargeStopwatch = Mathf.Clamp(ServerNow - activatedAt, 0f,
                    Mathf.Max(0f, susSlot.finalRechargeInterval - 0.05f));
            }
            // The camera and the consumed-skill icon follow the newly applied form, and the guard
            // window is dropped on leaving the form.
            Camera(f == Form.Susanoo);
            if (f == Form.Normal) guardUntil = -99f;
            ConsumedIcon();
        }

        /// <summary>
        /// Server entry point for form changes. Bit 1 marks the form dirty for sync, and ApplyForm
        /// runs right away on the host instead of waiting for the next FixedUpdate.
        /// </summary>
        [Server]
        public void ServerSetForm(Form f)
        {
            if (syncForm == (byte)f) return;
            syncForm = (byte)f;
            SetDirtyBit(1u);
            ApplyForm();
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            extra = GetComponent<ExtraSkillLocator>();
        }

        void Start()
        {
            if (GazeFlash.Tex == null) return;
        }

        /// <summary>
        /// Maps 0 to 3 to the standard skill locator slots and 4 to the first extra slot. Any other
        /// index, including 5, returns the second extra slot. Returns null when the body, its
        /// locator or the extra locator is missing, and callers skip such slots.
        /// </summary>
        GenericSkill Slot(int i)
        {
            var sl = body ? body.skillLocator : null;
            if (!sl) return null;
            switch (i)
            {
                case 0: return sl.primary;
                case 1: return sl.secondary;
                case 2: return sl.utility;
                case 3: return sl.special;
                case 4: return extra ? extra.extraFirst : null;
                default: return extra ? extra.extraSecond : null;
            }
        }

        /// <summary>
        /// The server ends the form, which also syncs it, and every peer applies the result at once
        /// so the overrides are gone right away. The counter window and the swing are cleared, and
        /// the swing camera blends out over 0.3 s.
        /// </summary>
        public void OnDeath()
        {
            if (NetworkServer.active) ServerEndSusanoo("death");
            ApplyForm();
            counterUntil = -99f;
            CleaverUntil = -1f;
            CleaverCamera(false, 0.3f);
        }

        void OnDisable()
        {
            // The server's synced value is forced to Normal outright. On clients the swap below is
            // only temporary: the overrides are stripped and the received value is put back.
            if (NetworkServer.active && syncForm != (byte)Form.Normal) syncForm = (byte)Form.Normal;
            if (applied != Form.Normal)
            {
                var f = syncForm;
                syncForm = (byte)Form.Normal;
                ApplyForm();   // remove overrides while body still alive
                syncForm = f;
            }
            Camera(false);
            CleaverCamera(false, 0f);
            CleaverUntil = -1f;
            if (consumedOn)
            {
                var gs = Slot(ConsumedSlot);
                if (gs && SkillSetup.Consumed) gs.UnsetSkillOverride(this, SkillSetup.Consumed, ConsumedPriority);
                consumedOn = false;
            }
        }

        /// <summary>
        /// Server-clock time from the networked manager when one exists, else local fixed time.
        /// EndAt and activatedAt are stored on this clock, so host and clients compare against the
        /// same timeline.
        /// </summary>
        public static float ServerNow
        {
            get
            {
                var nm = NetworkManager.singleton as NetworkManagerSystem;
                return nm != null ? nm.serverFixedTime : Time.fixedTime;
            }
        }
        /// <summary>
        /// Example: EndAt 100 and ServerNow 93.5 gives 6.5; outside the form, or past EndAt, it is
        /// 0.
        /// </summary>
        public float Remaining => CurrentForm == Form.Susanoo ? Mathf.Max(0f, EndAt - ServerNow) : 0f;

        [Server]
        public void ServerBeginSusanoo()
        {
            // Ignores repeat calls while already in the form, and refuses a body that is dead or
            // lacks a health component.
            if (CurrentForm == Form.Susanoo || !body || !body.healthComponent || !body.healthComponent.alive) return;
            float dur = Tuning.SusanooDuration.Value;
            activatedAt = ServerNow;
            EndAt = activatedAt + dur;
            CleaverUsed = false;
            CleaverDeferred = false;
            // Bit 4 covers the timer, the cleaver flag and the guard state; ServerSetForm marks
            // the form itself with bit 1.
            SetDirtyBit(4u);
            ServerSetForm(Form.Susanoo);
            if (!body.HasBuff(Plugin.SusanooArmor)) body.AddBuff(Plugin.SusanooArmor);
            body.RecalculateStats();
            Combat.Trace?.Invoke("SUSANOO_BEGIN duration=" + dur + " endAt=" + EndAt.ToString("0.00"));
        }

        [Server]
        public void ServerEndSusanoo(string reason)
        {
            // Only acts while in the form, so callers such as death and expiry can call it freely.
            if (CurrentForm != Form.Susanoo) return;
            ServerSetForm(Form.Normal);
            guardUntil = -99f;
            SetDirtyBit(4u);
            // Strips every plain stack of the armor buff with the loop and any timed stacks with
            // ClearTimedBuffs before recalculating stats.
            if (body)
            {
                while (body.HasBuff(Plugin.SusanooArmor)) body.RemoveBuff(Plugin.SusanooArmor);
                body.ClearTimedBuffs(Plugin.SusanooArmor);
                body.RecalculateStats();
            }
            Combat.Trace?.Invoke("SUSANOO_END reason=" + reason + " t=" + ServerNow.ToString("0.00"));
            Plugin.Log.LogInfo("MADARA_SUSANOO_END reason=" + reason);
        }

        [Server]
        public void ServerUseCleaver()
        {
            // Marks this activation's single swing as spent, which ConsumedIcon turns into the
            // consumed-skill override on every peer once synced. It also clears any pending expiry
            // deferral.
            CleaverUsed = true;
            CleaverDeferred = false;
            SetDirtyBit(4u);
            Combat.Trace?.Invoke("CLEAVER_USED t=" + ServerNow.ToString("0.00") + " left=" + Remaining.ToString("0.0"));
        }

        void ConsumedIcon()
        {
            // The icon is wanted only while the form is both synced and applied, the swing is
            // spent and the consumed def exists. Comparing with consumedOn keeps the override from
            // being set or unset twice.
            bool want = applied == Form.Susanoo && CurrentForm == Form.Susanoo && CleaverUsed && SkillSetup.Consumed;
            if (want == consumedOn) return;
            var gs = Slot(ConsumedSlot);
            if (!gs) return;
            if (want) gs.SetSkillOverride(this, SkillSetup.Consumed, ConsumedPriority);
            else gs.UnsetSkillOverride(this, SkillSetup.Consumed, ConsumedPriority);
            consumedOn = want;
        }

        void LateUpdate()
        {
            // Carries out the delayed release queued by CleaverCameraOffLater.
            if (camOffAt > 0f && Time.time >= camOffAt) { camOffAt = -1f; CleaverCamera(false, camOffBlend); }
            if (lookStart < 0f || !lookRig) return;
            // s is eased with smoothstep, 3s² - 2s³: a quarter of the way through it is 0.156,
            // halfway 0.5. The rig's pitch and yaw are rewritten each frame from the slerped
            // direction. If the rig isn't in the basic player mode, the blend is dropped. With
            // lookHold set, the look stays pinned on the target after the blend ends, until the
            // swing camera turns off.
            float s = Mathf.Clamp01((Time.time - lookStart) / lookLen);
            s = s * s * (3f - 2f * s);
            if (lookRig.cameraMode != null
                && lookRig.cameraMode.DebugGetInstanceData(lookRig) is RoR2.CameraModes.CameraModePlayerBasic.InstanceData cd)
                cd.SetPitchYawFromLookVector(Vector3.Slerp(lookFrom, lookTo, s));
            else lookStart = -1f;
            if (s >= 1f && !lookHold) lookStart = -1f;
        }

        public bool CleaverCameraOn => cleaverCamOn;

        // Back distance and pivot bump that leave a vantage point clear of geometry. Falls back to the first
        // spot that at least sees the lead-in, otherwise to half the distance at the highest pivot.
        float CleaverVantage(float basePivot, out float pivotUp, out Vector3 lookOut)
        {
            // Searches for a camera spot behind the swing. Candidates run through four distance
            // factors, then each pivot height, then both yaw sides, 24 in all, longest distance
            // first. A spot is rejected when a 2-unit sphere there touches world geometry or the
            // line back to the pivot is blocked. A spot is accepted when it sees both a point 6
            // units behind the ground mark and 25 up, and a point 60 ahead and 3 up. Example: with
            // CleaverCamBack 120, a hit at k 0.85 returns 102.
            int world = RoR2.LayerIndex.world.mask;
            Vector3 flatFwd = CleaverCamFwd; flatFwd.y = 0f;
            flatFwd = flatFwd.sqrMagnitude > 1e-4f ? flatFwd.normalized : Vector3.forward;
            Vector3 lead = CleaverCamGround - flatFwd * 6f + Vector3.up * 25f;
            Vector3 pastEnd = CleaverCamGround + flatFwd * 60f + Vector3.up * 3f;

            // Try with the swing look this slide would use, plus the other side.
            Vector3 Look(float side)
            {
                // Turns the flat swing direction by CleaverCamYaw toward the given side, then
                // pitches it down by CleaverCamPitch about its horizontal perpendicular. The
                // camera is placed opposite this direction, so it ends up behind and above.
                Vector3 d = Quaternion.AngleAxis(side * CleaverCamYaw, Vector3.up) * flatFwd;
                return Quaternion.AngleAxis(CleaverCamPitch, Vector3.Cross(Vector3.up, d)) * d;
            }
            float[] ks = { 1f, 0.85f, 0.7f, 0.5f };
            float[] sides = { 1f, -1f };
            // Fallback defaults are half of CleaverCamBack, 60 at the default 120, at the highest
            // pivot. The first candidate that sees the lead-in point replaces them.
            float fb = CleaverCamBack * 0.5f, fbUp = CleaverCamPivots[CleaverCamPivots.Length - 1];
            bool haveFb = false;
            // Seed the out with the default swing look so a failed search still aims somewhere sensible.
            lookOut = Look(1f);
            foreach (float k in ks)
                foreach (float up in CleaverCamPivots)
                    foreach (float side in sides)
                    {
                        Vector3 pos = CleaverCamGround + Vector3.up * (1.6f + basePivot + up);
                        Vector3 look = Look(side);
                        Vector3 cam = pos - look * CleaverCamBack * k + Vector3.up * CleaverCamLocalY;
                        if (Physics.CheckSphere(cam, 2f, world, QueryTriggerInteraction.Ignore)) continue;
                        if (Physics.Linecast(pos, cam, world, QueryTriggerInteraction.Ignore)) continue;
                        bool here = !Physics.Linecast(cam, lead, world, QueryTriggerInteraction.Ignore);
                        bool there = !Physics.Linecast(cam, pastEnd, world, QueryTriggerInteraction.Ignore);
                        if (here && there)
                        {
                            Combat.Trace?.Invoke("CLEAVER_VANTAGE k=" + k + " up=" + up + " side=" + side);
                            pivotUp = up;
                            lookOut = look;
                            return CleaverCamBack * k;
                        }

                        if (here && !haveFb) { fb = CleaverCamBack * k; fbUp = up; lookOut = look; haveFb = true; }
                    }
            Combat.Trace?.Invoke("CLEAVER_VANTAGE fallback=" + haveFb);
            pivotUp = fbUp;
            return fb;
        }

        // basePivot is the body's authored pivotVerticalOffset, the line the rig follow-spring settles on for a walking camera.
        public void CleaverCamera(bool on, float blend)
        {
            // Calls that match the current state are ignored, so turning on and turning off each
            // run once per change.
            if (on == cleaverCamOn) return;
            CameraTargetParams ct = GetComponent<CameraTargetParams>();
            if (!ct) return;
            if (on)
            {
                // Only the peer controlling the body changes its camera, and a CleaverCamera
                // tuning value of zero or below turns the feature off.
                if (!Util.HasEffectiveAuthority(gameObject) || !ct.cameraParams || Tuning.CleaverCamera.Value <= 0f) return;
                // Susanoo's pull-back is suspended for the swing and restored afterwards.
                if (camOn) { ct.RemoveParamsOverride(camHandle, blend); camOn = false; susCamSuspended = true; }
                float basePivot = ct.cameraParams.data.pivotVerticalOffset.value;
                float back = CleaverVantage(basePivot, out float pivotUp, out Vector3 look);
                // The override copies the body's own camera data and changes only distance and
                // pivot height, with alpha 1 so those values are used in full once blended.
                var d = ct.cameraParams.data;
                d.idealLocalCameraPos.value = new Vector3(0f, CleaverCamLocalY, -back);
                d.idealLocalCameraPos.alpha = 1f;
                d.pivotVerticalOffset.value = basePivot + pivotUp;
                d.pivotVerticalOffset.alpha = 1f;
                cleaverHandle = ct.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                { cameraParamsData = d, priority = CleaverCamPriority }, blend);
                cleaverCamOn = true;
                // Skip the pivot raycast so geometry doesn't pull the long camera back in.
                cleaverRaySaved = ct.dontRaycastToPivot;
                ct.dontRaycastToPivot = true;
                // Slerp the rig's look quaternion toward ours: deterministic over the blend, unlike
                // VerticalPan/HorizontalPan whose rates are owned by account settings.
                lookRig = null;
                // Finds the rig following this body and records its current forward, so the look
                // can return there when the swing ends.
                foreach (var crig in CameraRigController.readOnlyInstancesList)
                    if (crig && crig.target == gameObject) { lookRig = crig; break; }
                if (lookRig && lookRig.sceneCam)
                {
                    lookRestore = lookRig.sceneCam.transform.forward;
                    lookFrom = lookRestore;
                    lookTo = look;
                    lookStart = Time.time;
                    lookLen = CleaverLookIn;
                    lookHold = true;
                }
                Combat.Trace?.Invoke("CLEAVER_CAMERA on back=" + back.ToString("0") + " pivotUp=" + pivotUp.ToString("0")
                    + " look=" + look.ToString("F2"));
                return;
            }
            // Turning off cancels any pending delayed release, removes the override and restores
            // the pivot raycast flag saved at turn-on.
            camOffAt = -1f;
            ct.RemoveParamsOverride(cleaverHandle, blend);
            cleaverCamOn = false;
            ct.dontRaycastToPivot = cleaverRaySaved;
            Combat.Trace?.Invoke("CLEAVER_CAMERA off blend=" + blend.ToString("0.0"));
            // Blends the look back to the direction saved at turn-on over the blend time, at least
            // 0.05 s. lookHold is cleared so LateUpdate stops once the look arrives.
            if (lookRig && lookRig.sceneCam && lookStart >= 0f)
            {
                lookFrom = lookRig.sceneCam.transform.forward;
                lookTo = lookRestore;
                lookStart = Time.time;
                lookLen = Mathf.Max(0.05f, blend);
                lookHold = false;
            }
            // Restores the form's pull-back camera only if the form is still active and this
            // component is enabled, so a swing ending after expiry or on disable doesn't bring it
            // back.
            if (susCamSuspended)
            {
                susCamSuspended = false;
                if (CurrentForm == Form.Susanoo && isActiveAndEnabled) Camera(true);
            }
        }

        // Server publishes the timer after the hitbox pulse; every client holds the camera until then.
        public void CleaverCameraOffLater(float delay, float blend)
        {
            // Does nothing if the swing camera is already off; a later call replaces the time and
            // blend of an earlier pending one.
            if (!cleaverCamOn) return;
            camOffAt = Time.time + delay;
            camOffBlend = blend;
        }

        /// <summary>
        /// A guard counts only in the form. BeginGuard and EndGuard just move the end time, and
        /// ApplyForm resets it on leaving the form.
        /// </summary>
        public bool Guarding => CurrentForm == Form.Susanoo && Now <= guardUntil;

        public void BeginGuard(float seconds)
        {
            guardUntil = Now + seconds;
        }

        public void EndGuard()
        {
            guardUntil = -99f;
        }

        [Server]
        public void ServerGuardHit(float blocked, Vector3 at, bool heavy = false)
        {
            // Each block raises the synced counter; SusanooTick on every peer sees the change and
            // plays the flash or spark at LastGuardPoint.
            GuardHits++;
            LastGuardPoint = at;
            LastGuardHeavy = heavy;
            SetDirtyBit(4u);
            Combat.Trace?.Invoke("GUARD_BLOCK blocked=" + blocked.ToString("0.0") + " hits=" + GuardHits);
        }

        bool camOn;
        CameraTargetParams.CameraParamsOverrideHandle camHandle;

        /// <summary>
        /// Adds or removes the form's pull-back override. Only the authoritative peer with camera
        /// params adds it; elsewhere camOn stays false and turning off does nothing. The override
        /// blends in over 0.9 s and out over 0.7 s.
        /// </summary>
        void Camera(bool on)
        {
            if (on == camOn) return;
            CameraTargetParams ct = GetComponent<CameraTargetParams>();
            if (!ct) return;
            if (on && Util.HasEffectiveAuthority(gameObject) && ct.cameraParams)
            {
                var d = ct.cameraParams.data;
                // Pulled well back+up so the construct stays on screen.
                d.idealLocalCameraPos.value = new Vector3(0f, 1.2f, -Tuning.SusanooCameraBack.Value);
                d.idealLocalCameraPos.alpha = 1f;
                // The pivot rises SusanooCameraUp above the body's authored offset.
                d.pivotVerticalOffset.value = ct.cameraParams.data.pivotVerticalOffset.value + Tuning.SusanooCameraUp.Value;
                d.pivotVerticalOffset.alpha = 1f;
                // Below the cleaver camera's priority so the swing view wins while it runs.
                camHandle = ct.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                { cameraParamsData = d, priority = 0.5f }, 0.9f);
                camOn = true;
            }
            else if (!on && camOn)
            {
                ct.RemoveParamsOverride(camHandle, 0.7f);
                camOn = false;
            }
        }

        [Server]
        void ServerWhip(CharacterBody foe)
        {
            // Plans the counter path and schedules from it. The next whip is allowed after
            // Whip.Gap, and the strike lands after Whip.Time_. Invulnerability covers the travel
            // plus Whip.StrikeHold and 0.05 s, without cutting short a longer window already
            // running.
            bool ok = Whip.Plan(body, foe, out Vector3 endFoot, out float a0, out float sweep, out float R);
            whipReadyAt = Now + Whip.Gap;
            strikeAt = Now + Whip.Time_;
            whipFoe = foe;
            InvulnUntil = Mathf.Max(InvulnUntil, Now + Whip.Time_ + Whip.StrikeHold + 0.05f);
            var net = foe.GetComponent<NetworkIdentity>();
            // The foe is sent as a network id plus its position at planning time. WhipCount with
            // dirty bit 2 tells every peer to run OnWhip.
            WhipTarget = net ? net.netId : NetworkInstanceId.Invalid;
            WhipEnd = endFoot;
            WhipCenter = foe.corePosition;
            WhipA0 = a0;
            WhipSweep = sweep;
            WhipR = R;
            WhipCount++;
            SetDirtyBit(2u);
            Combat.Trace?.Invoke("WHIP_PLAN foe=" + foe.name + " valid=" + ok + " a0=" + a0.ToString("0")
                + " sweep=" + sweep.ToString("0") + " R=" + R.ToString("0.00")
                + " end=" + endFoot.ToString("F1") + " foeRadius=" + foe.radius.ToString("0.0")
                + " flyer=" + (!foe.characterMotor || !foe.characterMotor.isGrounded));
        }

        void SusanooTick()
        {
            // Runs every fixed step after ApplyForm. The server ends the form on death, or on
            // expiry once no swing is running. If a swing is running at expiry, the end is
            // deferred and flagged, so the first tick after CleaverUntil passes ends it with the
            // after-cleaver reason.
            bool dead = !body.healthComponent || !body.healthComponent.alive;
            if (NetworkServer.active && CurrentForm == Form.Susanoo)
            {
                if (dead || (ServerNow >= EndAt && !CleaverRunning))
                    ServerEndSusanoo(dead ? "dead" : CleaverDeferred ? "expired_after_cleaver" : "expired");
            }
            if (NetworkServer.active && CurrentForm == Form.Susanoo && ServerNow >= EndAt && CleaverRunning && !CleaverDeferred)
            {
                CleaverDeferred = true;
                Combat.Trace?.Invoke("SUSANOO_EXPIRY_DEFERRED cleaver running t=" + ServerNow.ToString("0.00"));
            }
            // Re-adds the armor buff if anything removed it while the form runs.
            if (NetworkServer.active && CurrentForm == Form.Susanoo && !body.HasBuff(Plugin.SusanooArmor))
            {
                body.AddBuff(Plugin.SusanooArmor);
                body.RecalculateStats();
            }
            if (CurrentForm == Form.Susanoo)
            {
                // The activating skill stays spent while Susanoo is out and comes back as it ends.
                GenericSkill susSlot = Slot(5);
                // Holds the activating slot empty, with its stopwatch set so the time left to
                // recharge equals Remaining. With a 30 s interval and 10 s left, the stopwatch is
                // 20. When Remaining exceeds the interval, the stopwatch stays at 0.
                if (susSlot) { susSlot.stock = 0; susSlot.rechargeStopwatch = Mathf.Max(0f, susSlot.finalRechargeInterval - Remaining); }

                // Scale to the space above us. Ray samples are taken every 0.2s, and the collapse is
                // snapped-down/eased-up, so close quarters settle over a few samples.
                if (Time.fixedTime >= ceilingAt)
                {
                    // Samples every 0.2 s with a ray that starts 1 unit above the feet and looks
                    // up to 7 units for world geometry. A hit at distance d gives (d + 0.8) / 6.2,
                    // clamped to 0.55..1: d 3.9 gives 0.76, while d 5.4 or more, or no hit, gives
                    // 1. Shrinking drops at most 0.35 per sample, so 1 to 0.55 takes two samples.
                    // Growing moves 0.08 per sample, so 0.55 back to 1 takes six, about 1.2 s.
                    ceilingAt = Time.fixedTime + 0.2f;
                    float target = 1f;
                    if (Physics.Raycast(body.footPosition + Vector3.up * 1f, Vector3.up, out RaycastHit hit,
                                        7f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        target = Mathf.Clamp((hit.distance + 1f - 0.2f) / 6.2f, 0.55f, 1f);
                    ConstructScale = target < ConstructScale
                        ? Mathf.Max(target, ConstructScale - 0.35f)
                        : Mathf.MoveTowards(ConstructScale, target, 0.08f);
                }
            }
            else ConstructScale = 1f;

            // Guard effects play once per block on each peer by comparing the synced count with
            // seenGuard. The spark is used when the construct visual isn't shown.
            if (GuardHits != seenGuard)
            {
                seenGuard = GuardHits;
                var visual = SusanooVisual.Find(body);
                if (visual && visual.Visible)
                {
                    visual.HitFlash();
                    visual.GuardImpact(LastGuardPoint, LastGuardHeavy);
                }
                else SusanooFx.GuardSpark(LastGuardPoint);
                Snd.Sfx("Guard_Hit", gameObject);
            }
        }

        private float ceilingAt;

        int seenGuard;

        public float CounterUntil { get { return counterUntil; } }

        public float Now { get { return Time.fixedTime; } }

        /// <summary>
        /// Opens the perfect-dodge window from DashStart and extends invulnerability without ever
        /// shortening it. The start position is what the look-ahead check tests from.
        /// </summary>
        public void BeginDash(float iframes)
        {
            DashStart = Now;
            InvulnUntil = Mathf.Max(InvulnUntil, Now + iframes);
            PerfectThisDash = false;
            DashStartPos = body ? body.corePosition : transform.position;
        }

        /// <summary>
        /// Open for Tuning.PerfectWindow seconds after the dash starts, and closed once a perfect
        /// dodge has already counted for this dash.
        /// </summary>
        public bool InPerfectWindow => Now - DashStart <= Tuning.PerfectWindow.Value && !PerfectThisDash;

        /// <summary>
        /// Opens the absorb window and clears the previous window's total, hit count, release flag
        /// and return target.
        /// </summary>
        public void BeginCounter(float window)
        {
            CounterStart = Now;
            counterUntil = Now + window;
            Absorbed = 0f;
            AbsorbHits = 0;
            Released = false;
            ReturnAttacker = null;
        }

        public void EndCounter()
        {
            counterUntil = -99f;
        }

        public bool Countering => Now <= counterUntil;

        [Server]
        public void ServerPerfectDodge(Vector3 at, GameObject attacker = null, string type = "projectile", string via = "foresight")
        {
            // At most one perfect dodge counts per dash; the count and dirty bit 2 drive
            // OnPerfectFeedback on every peer.
            if (PerfectThisDash) return;
            PerfectThisDash = true;
            InvulnUntil = Mathf.Max(InvulnUntil, Now + Tuning.PerfectInvuln.Value);
            PerfectCount++;
            SetDirtyBit(2u);
            var ab = attacker ? attacker.GetComponent<CharacterBody>() : null;
            DodgeVictim = NetworkInstanceId.Invalid;
            // Only a living attacker other than the body is marked. It counts as hostile when the
            // teams differ or either side lacks a team component. DodgeVictim is reset first, so a
            // dodge without such an attacker doesn't point the feedback at an old target.
            if (ab && ab != body && ab.healthComponent && ab.healthComponent.alive
                && (!ab.teamComponent || !body.teamComponent || ab.teamComponent.teamIndex != body.teamComponent.teamIndex))
            {
                SovereignGaze.Ensnare(body, ab, "PERFECT_SHARINGAN");
                var net = ab.GetComponent<NetworkIdentity>();
                if (net) DodgeVictim = net.netId;
            }
            Combat.Trace?.Invoke("PERFECT_DODGE type=" + type + " source=" + (ab ? ab.name : attacker ? attacker.name : "none") + " via=" + via
                + " sinceDash=" + (Now - DashStart).ToString("0.000") + " at=" + at + " t=" + Now.ToString("0.00"));
            // A dodged melee attacker is answered with the whip once its cooldown is up.
            if (type == "melee" && ab && ab != body && ab.healthComponent && ab.healthComponent.alive && Now >= whipReadyAt)
                ServerWhip(ab);
        }

        [Server]
        void ServerWhipStrike()
        {
            // Takes the stored foe so a strike fires once; if the body or foe is gone or dead by
            // strike time, nothing is dealt.
            var foe = whipFoe;
            whipFoe = null;
            if (!body || !foe || !foe.healthComponent || !foe.healthComponent.alive)
            {
                Combat.Trace?.Invoke("WHIP_STRIKE foe gone");
                return;
            }
            Combat.Source = "Whip.strike";
            bool crit = body.RollCrit();
            // Knockback points horizontally away from the body with a slight upward lift, scaled
            // by 1800. The splash uses 900 and excludes the main target so it isn't hit twice.
            Vector3 awayFlat = Vector3.ProjectOnPlane(foe.corePosition - body.corePosition, Vector3.up).normalized;
            var hurt = foe.mainHurtBox;
            Vector3 impact = hurt ? Combat.Point(hurt, body.corePosition) : foe.corePosition;
            bool hit = hurt && Combat.Deal(body, hurt, impact, Whip.Coef, 1f, crit,
                (awayFlat + Vector3.up * 0.2f) * 1800f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Utility);
            var exclude = new HashSet<HealthComponent> { foe.healthComponent };
            Combat.Source = "Whip.splash";
            int splash = Combat.Blast(body, impact, Whip.Splash, Whip.Coef, 1f, 900f, DamageType.Generic, exclude, null, 0.35f, DamageSource.Utility);
            Combat.Trace?.Invoke("WHIP_STRIKE foe=" + foe.name + " hit=" + hit + " splash=" + splash
                + " dist=" + Vector3.Distance(body.corePosition, foe.corePosition).ToString("0.0")
                + " behind=" + Vector3.Dot((body.corePosition - foe.corePosition).normalized,
                    -(foe.characterDirection ? foe.characterDirection.forward : foe.transform.forward)).ToString("0.00"));
        }

        /// <summary>
        /// Writes every synced field on each call, ignoring the dirty bits and the initial flag,
        /// and always reports a change. OnDeserialize must read the same fields in the same order
        /// and types; changing one side alone misaligns every later read.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(syncForm);
            w.Write(DodgeVictim);
            w.Write(PerfectCount);
            w.Write(CounterCount);
            w.Write(LastCounterPoint);
            w.Write(EndAt);
            w.Write(activatedAt);
            w.Write(CleaverUsed);
            w.Write(GuardHits);
            w.Write(LastGuardPoint);
            w.Write(LastGuardHeavy);
            w.Write(WhipCount);
            w.Write(WhipTarget);
            w.Write(WhipEnd);
            w.Write(WhipCenter);
            w.Write(WhipA0);
            w.Write(WhipSweep);
            w.Write(WhipR);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            syncForm = r.ReadByte();
            DodgeVictim = r.ReadNetworkId();
            PerfectCount = r.ReadInt32();
            CounterCount = r.ReadInt32();
            LastCounterPoint = r.ReadVector3();
            EndAt = r.ReadSingle();
            activatedAt = r.ReadSingle();
            CleaverUsed = r.ReadBoolean();
            GuardHits = r.ReadInt32();
            LastGuardPoint = r.ReadVector3();
            LastGuardHeavy = r.ReadBoolean();
            WhipCount = r.ReadInt32();
            WhipTarget = r.ReadNetworkId();
            WhipEnd = r.ReadVector3();
            WhipCenter = r.ReadVector3();
            WhipA0 = r.ReadSingle();
            WhipSweep = r.ReadSingle();
            WhipR = r.ReadSingle();
            // On first sync the seen counters take the received values, so a joining client
            // doesn't replay effects for events that happened before it arrived.
            if (initial)
            {
                seenPerfect = PerfectCount;
                seenCounter = CounterCount;
                seenGuard = GuardHits;
                seenWhip = WhipCount;
            }
            // Applies a received form change at once instead of waiting for the next fixed step.
            ApplyForm();
        }

        void OnPerfectFeedback()
        {
            var visual = CharVisual.Find(body);
            if (visual && visual.Eyes) visual.Eyes.Flash(0.45f, 1.4f);
            if (visual) DashTrail.Perfect(visual);
            GameObject victim = DodgeVictim != NetworkInstanceId.Invalid
                ? (NetworkServer.active ? NetworkServer.FindLocalObject(DodgeVictim) : ClientScene.FindLocalObject(DodgeVictim))
                : null;
            var eb = victim ? victim.GetComponent<CharacterBody>() : null;
            if (eb) MadaraFx.Genjutsu(body, new List<CharacterBody> { eb }, true);
            SharinganSfx.Play(gameObject, "perfect_dodge");
            Snd.Voice(body, "Dodge", 1.6f, true);
            // Refund part of the utility cooldown on the successful timing.
            if (Util.HasEffectiveAuthority(gameObject) && body.skillLocator && body.skillLocator.utility)
            {
                var gs = body.skillLocator.utility;
                gs.RunRecharge(gs.finalRechargeInterval * Tuning.PerfectRefund.Value);
            }
        }

        // Absorbs every hostile projectile within reach in front of the body.
        void ScanProjectiles()
        {
            // Runs on the server while a counter window is open. The catch point sits 1.2 units
            // ahead along the flattened aim, or along the body's forward without an input bank.
            // Every projectile within 3.5 units of that point (3.5 squared is 12.25) that is off
            // the body's team and not owned by it is absorbed at its damage value and destroyed.
            // Matches are gathered into the shared list first and handled after the scan.
            if (!body || !body.teamComponent) return;
            Vector3 reach = body.corePosition + (body.inputBank
                ? Flat(body.inputBank.aimDirection) : body.transform.forward) * 1.2f;
            catchList.Clear();
            foreach (var projectile in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                if (!projectile || !projectile.teamFilter || projectile.teamFilter.teamIndex == body.teamComponent.teamIndex
                    || projectile.owner == gameObject) continue;
                if ((projectile.transform.position - reach).sqrMagnitude > 12.25f) continue;
                catchList.Add(projectile);
            }
            foreach (var projectile in catchList)
            {
                var damage = projectile.GetComponent<ProjectileDamage>();
                float value = damage ? damage.damage : 0f;
                Vector3 at = projectile.transform.position;
                ServerAbsorb(value, at, projectile.owner);
                Destroy(projectile.gameObject);
            }
        }

        static Vector3 Flat(Vector3 value)
        {
            value.y = 0f;
            // Drops the vertical part. A vertical or zero input falls back to world forward
            // instead of normalizing a tiny vector.
            return value.sqrMagnitude > 0.0001f ? value.normalized : Vector3.forward;
        }

        [Server]
        public void ServerAbsorb(float damage, Vector3 at, GameObject attacker = null)
        {
            // The first attacker in the window becomes the return target, and later ones don't
            // replace it. Every absorb adds to the total, but only the first raises CounterCount
            // and schedules the release 0.12 s later, so absorbs in between join the same release.
            if (attacker && attacker != gameObject && !ReturnAttacker) ReturnAttacker = attacker;
            Absorbed += damage;
            AbsorbHits++;
            LastCounterPoint = at;
            Combat.Trace?.Invoke("COUNTER_ABSORB damage=" + damage.ToString("0.0") + " total=" + Absorbed.ToString("0.0") + " hits=" + AbsorbHits);
            if (!Released)
            {
                Released = true;
                releaseAt = Now + 0.12f;
                CounterCount++;
                SetDirtyBit(2u);
            }
        }

        float releaseAt = -1f;

        void FixedUpdate()
        {
            // ApplyForm runs before SusanooTick so the tick sees the form the slots actually have.
            // ConsumedIcon runs after it to pick up a form end or swing change made by the tick.
            ApplyForm();
            SusanooTick();
            ConsumedIcon();

            // Absorb at timing, erupt afterwards so the reveal lands on the screen.
            if (NetworkServer.active && releaseAt > 0f && Now >= releaseAt)
            {
                releaseAt = -1f;
                UchihaReturn.ServerRelease(body, Absorbed, ReturnAttacker);
            }

            if (NetworkServer.active && Countering) ScanProjectiles();

            string pfType;
            GameObject pfAttacker;
            // Server-side look-ahead: while the window is open and no dodge has counted yet, a
            // threat found from the dash start position, looking 0.05 s past the window, is
            // credited as a perfect dodge.
            if(NetworkServer.active&&body&&Now-DashStart<=Tuning.PerfectWindow.Value&&!PerfectThisDash
               &&body.healthComponent&&body.healthComponent.alive&&PerfectLookAhead.Check(body,DashStartPos,Tuning.PerfectWindow.Value+0.05f,out pfType,out pfAttacker))
                ServerPerfectDodge(DashStartPos,pfAttacker,pfType,"lookahead");
            // The strike time is set by ServerWhip. The counter comparisons after it run on every
            // peer, the host included, and each triggers its effects once per change.
            if (NetworkServer.active && strikeAt > 0f && Now >= strikeAt) { strikeAt = -1f; ServerWhipStrike(); }
            if (WhipCount != seenWhip) { seenWhip = WhipCount; OnWhip(); }
            if (PerfectCount != seenPerfect) { seenPerfect = PerfectCount; OnPerfectFeedback(); }
            if (CounterCount != seenCounter) { seenCounter = CounterCount; MadaraFx.CounterImpact(body, LastCounterPoint); }
        }

        /// <summary>
        /// Shared by all instances and reused by ScanProjectiles to avoid allocating on each scan;
        /// it is cleared at the start of every scan.
        /// </summary>
        private static readonly List<ProjectileController> catchList = new List<ProjectileController>();
    }
}
