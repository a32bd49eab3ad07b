/*
 * Plans and plays a move that circles an enemy and lands behind it. Whip.Plan picks a clear
 * landing spot on a ring around the enemy, preferring straight behind, then chooses a signed sweep
 * for the arc. WhipCounter takes those results through public fields that are set before it is
 * entered. On the authority it moves the body along the arc each fixed step, following the enemy
 * if it moves. It then lands, holds briefly and turns the local camera toward the enemy.
 */
using UnityEngine;
using MadaraMod;
using RoR2;
using EntityStates;
using KinematicCharacterController;

namespace MadaraMod
{
    // ход за спину врага по дуге вокруг него; камера ведёт взгляд на врага.
    public static class Whip
    {
        public static bool CamFollowOn = true;   // камера ведёт взгляд во время хода

        public static float Time_ = 0.30f;    // длительность хода
        public static float Coef = 7f;
        public static float Splash = 3f;
        public static float Gap = 1.5f;
        public static float Extra = 1.5f;     // запас к радиусу дуги сверх радиусов тел
        public static float StrikeHold = 0.12f; // задержка после хода перед возвратом в Main

        // точка приземления за спиной врага и дуга до неё; false — свободного места нет.
        public static bool Plan(CharacterBody me, CharacterBody foe, out Vector3 endFoot, out float a0, out float sweep, out float R)
        {
            Vector3 c = foe.corePosition;
            // Arc radius: foe radius 2 and own radius 1 give 2 + 0.5 + 1.5 = 4.
            R = foe.radius + me.radius * 0.5f + Extra;
            Vector3 from = me.corePosition - c;
            from.y = 0f;
            a0 = Mathf.Atan2(from.z, from.x) * Mathf.Rad2Deg;
            if (from.sqrMagnitude < 0.01f) a0 = 0f;
            Vector3 fwd = foe.characterDirection ? foe.characterDirection.forward : foe.transform.forward;
            fwd.y = 0f;
            // With no flat forward on the enemy, behind becomes the side the player is already on.
            if (fwd.sqrMagnitude < 0.0001f) fwd = -from;
            // угол за спиной врага
            float back = Mathf.Atan2(-fwd.z, -fwd.x) * Mathf.Rad2Deg;
            bool airborne = !foe.characterMotor || !foe.characterMotor.isGrounded;
            float coreH = me.corePosition.y - me.footPosition.y;
            endFoot = me.footPosition;
            // Candidates are tried in order: straight behind, then ±35°, ±70° and ±110°; the first
            // clear one wins.
            float[] offsets = { 0f, 35f, -35f, 70f, -70f, 110f, -110f };
            bool found = false;
            float endAngle = a0;
            foreach (float o in offsets)
            {
                float an = (back + o) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                Vector3 spot = c + dir * R;
                if (!airborne)
                {
                    // на земле ищем пол под точкой
                    float fy = foe.footPosition.y;
                    // A grounded enemy needs floor within 5.5 m below a point 2.5 m above its
                    // feet; the spot is then raised to core height.
                    if (!Physics.Raycast(new Vector3(spot.x, fy + 2.5f, spot.z), Vector3.down, out RaycastHit hit, 5.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    spot = hit.point + Vector3.up * coreH;
                }
                // A spot is accepted only if no world geometry blocks the line from the enemy's
                // core and a 0.45 m sphere there overlaps nothing.
                if (!Physics.Linecast(c, spot, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && !Physics.CheckSphere(spot, 0.45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    endFoot = spot - Vector3.up * coreH;
                    endAngle = back + o;
                    found = true;
                    break;
                }
            }
            // plus is the counter-clockwise sweep in [0, 360), and minus is the same end reached
            // the other way; a0 90 with endAngle 0 gives plus 270 and minus -90.
            float plus = Mathf.Repeat(endAngle - a0, 360f);
            float minus = plus - 360f;
            if (!found)
            {
                sweep = 300f;
                return false;
            }
            bool plusOk = plus >= 180f && plus <= 300f;
            bool minusOk = -minus >= 180f && -minus <= 300f;
            // A direction whose sweep lies between 180° and 300° is preferred, positive first, and
            // otherwise the one nearer 240°; the example picks plus 270.
            sweep = plusOk ? plus : minusOk ? minus : Mathf.Abs(plus - 240f) < Mathf.Abs(-minus - 240f) ? plus : minus;
            // слишком короткая дуга удлиняется на полный круг
            if (Mathf.Abs(sweep) < 120f) sweep += sweep >= 0f ? 360f : -360f;
            return true;
        }
    }
    // Ход вокруг врага по дуге с приземлением в точке endFoot, камера поворачивается на врага.
    // Урона нет.
    public sealed class WhipCounter : BaseState
    {
        public GameObject target;
        public Vector3 endFoot;   // точка приземления (ноги)
        public Vector3 center0;   // центр врага на старте
        public float a0;          // начальный угол дуги
        public float sweep;       // угол обхода от a0
        public float R;           // радиус дуги
        private Vector3 startFoot;
        private float y0;
        private float y1;
        private bool done;
        private CameraRigController rig;
        private Vector3 look0;    // взгляд камеры на старте
        private Vector3 look1;    // взгляд на врага из точки приземления
        private bool camInit;

        public override void OnEnter()
        {
            base.OnEnter();
            startFoot = base.characterBody.footPosition;
            y0 = startFoot.y;
            y1 = this.endFoot.y;
            // снимаем опору и обнуляем скорость перед дугой.
            if (base.characterMotor)
            {
                base.characterMotor.Motor.ForceUnground(0.1f);
                base.characterMotor.velocity = Vector3.zero;
            }
        }
        private Vector3 Center()
        {
            CharacterBody tb = this.target ? this.target.GetComponent<CharacterBody>() : null;
            // Falls back to the start centre when the target is gone or has no body.
            return tb ? tb.corePosition : this.center0;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!base.isAuthority || !base.characterMotor) return;

            // f follows time linearly up to 0.85, then eases out over the last 15%; t 0.925
            // gives 0.85 + 0.75 × 0.15 = 0.9625.
            float t = Mathf.Clamp01(base.fixedAge / Whip.Time_);
            // прогресс дуги с замедлением в конце
            float f = t < 0.85f ? t : (0.85f + (1f - Mathf.Pow(1f - (t - 0.85f) / 0.15f, 2f)) * 0.15f);
            CamFollow(f);   // камера ведёт взгляд на всём ходу
            Vector3 c = Center();
            Vector3 d = c - this.center0; // сдвиг врага с начала хода
            if (!done)
            {
                float an = (this.a0 + this.sweep * f) * Mathf.Deg2Rad;
                // The arc is centred on the enemy's current position, so it tracks a moving
                // target. Height blends from the start foot level to the landing foot level, plus
                // the enemy's vertical drift scaled by f.
                Vector3 pos = new Vector3(c.x + Mathf.Cos(an) * R, Mathf.Lerp(y0, y1, f) + d.y * f, c.z + Mathf.Sin(an) * R);
                // Root motion moves the body by the gap to the planned point, and velocity is
                // zeroed so the motor adds nothing of its own.
                base.characterMotor.rootMotion += pos - base.characterBody.footPosition;
                base.characterMotor.velocity = Vector3.zero;
                // лицом к врагу
                if (base.characterDirection)
                {
                    Vector3 look = c - pos; look.y = 0f;
                    if (look.sqrMagnitude > 0.01f) base.characterDirection.forward = look.normalized;
                }
                if (f >= 1f)
                {
                    done = true;
                    // ставим тело точно в точку приземления
                    Vector3 landing = endFoot + new Vector3(d.x, 0f, d.z);
                    // The landing spot shifts by the enemy's flat drift, and the pivot is placed
                    // by adding the current offset from the feet to the transform.
                    base.characterMotor.Motor.SetPosition(landing + (base.transform.position - base.characterBody.footPosition));
                    base.characterMotor.velocity = Vector3.zero;
                    if (base.characterDirection)
                    {
                        Vector3 look = c - landing; look.y = 0f;
                        if (look.sqrMagnitude > 0.01f) base.characterDirection.forward = look.normalized;
                    }
                }
            }
            else
            {
                // гасим горизонтальную скорость, падение не быстрее 1
                float vy = Mathf.Max(base.characterMotor.velocity.y, -1f);
                base.characterMotor.velocity = new Vector3(0f, vy, 0f);
            }
            // Hands back to Main after Time_ plus StrikeHold, which is 0.30 + 0.12 = 0.42 s at the
            // defaults.
            if (base.fixedAge >= Whip.Time_ + Whip.StrikeHold) this.outer.SetNextStateToMain();
        }

        // камера: взгляд плавно от look0 к look1
        private void CamFollow(float f)
        {
            if (!this.camInit)
            {
                this.camInit = true;
                foreach (CameraRigController r in CameraRigController.readOnlyInstancesList)
                    if (r && r.target == base.gameObject && r.localUserViewer != null) { this.rig = r; break; }
                if (this.rig && this.rig.sceneCam)
                {
                    this.look0 = this.rig.sceneCam.transform.forward;
                    // look1 points horizontally from the landing foot to the enemy's core, tilted
                    // down; when the two coincide, the start view is kept.
                    Vector3 d = Center() - this.endFoot; d.y = 0f;
                    this.look1 = d.sqrMagnitude > 0.01f ? (d.normalized + Vector3.down * 0.25f).normalized : this.look0; // наклон ~-14°
                }
            }
            if (!this.rig || !Whip.CamFollowOn) return;
            try
            {
                // Pitch and yaw are set only for player-basic camera modes, slerping from the
                // start view to the target by smoothstep of f. Any exception drops the rig, so
                // later steps skip the camera.
                if (this.rig.cameraMode != null)
                    if (this.rig.cameraMode.DebugGetInstanceData(this.rig) is RoR2.CameraModes.CameraModePlayerBasic.InstanceData cd)
                        cd.SetPitchYawFromLookVector(Vector3.Slerp(this.look0, this.look1, Mathf.SmoothStep(0f, 1f, f)));
            }
            catch { this.rig = null; }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts at Death priority can cut the move short.
            return InterruptPriority.Death;
        }
    }
}
