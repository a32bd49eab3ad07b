/*
 * The wall run, his own movement. Airborne beside a near-vertical world wall while the move input
 * carries him along it, he runs along the wall at Tuning.WallSpeed (scaled by his movement speed
 * over the base), his travel tilted by the aim's pitch; he stays on while that travel is no more
 * downward than Tuning.WallMinimumAngle, the wall goes on and the input holds. While he is on it
 * the jump is his (OwnsJump, which MadaraMain honours): a jump kicks him off the wall. The View*
 * members give the visuals the run as it stands.
 */
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    [DefaultExecutionOrder(200)]
    public sealed class WallRun : MonoBehaviour
    {
        /// <summary>How far from the body's surface a wall still counts as beside him.</summary>
        const float Reach = 0.9f;
        /// <summary>The layers a wall must be on, set once by Install.</summary>
        static int wallMask;

        /// <summary>True while he runs on a wall.</summary>
        public bool ViewRunning { get; private set; }
        /// <summary>True while he is on the wall but hardly moving along it.</summary>
        public bool ViewStanding { get; private set; }
        /// <summary>The direction he travels along the wall.</summary>
        public Vector3 ViewTravel { get; private set; } = Vector3.forward;
        /// <summary>The wall's normal, pointing away from the wall towards him.</summary>
        public Vector3 ViewNormal { get; private set; } = Vector3.up;
        /// <summary>The point of the wall he touches.</summary>
        public Vector3 ViewContact { get; private set; }

        CharacterBody body;
        /// <summary>The normal of the wall he last kicked off; that wall cannot take him back before he lands.</summary>
        Vector3 leftNormal;
        bool jumpHeld;
        Vector3 lastPos;

        /// <summary>
        /// Reads the world layer once, before any body is built, so every wall probe tests the
        /// same layers.
        /// </summary>
        public static void Install()
        {
            wallMask = LayerIndex.world.mask;
        }

        /// <summary>True while the wall run has the jump, so the normal jump must not run.</summary>
        public bool OwnsJump() { return ViewRunning; }

        void Awake() { body = GetComponent<CharacterBody>(); }

        void FixedUpdate()
        {
            var motor = body ? body.characterMotor : null;
            var input = body ? body.inputBank : null;
            if (!motor || !input || !body.hasEffectiveAuthority) { ViewRunning = false; return; }
            bool jump = input.jump.down, pressed = jump && !jumpHeld;
            jumpHeld = jump;
            Vector3 move = new Vector3(input.moveVector.x, 0f, input.moveVector.z);

            if (ViewRunning && pressed) { KickOff(motor); return; }
            if (motor.isGrounded) leftNormal = Vector3.zero;
            if (motor.isGrounded || move.sqrMagnitude < 0.01f || !FindWall(move, out var hit))
            {
                ViewRunning = false;
                return;
            }
            // The travel follows the input along the wall plane, tilted by the aim's pitch.
            Vector3 along = Vector3.ProjectOnPlane(move, hit.normal);
            along.y = 0f;
            if (along.sqrMagnitude < 0.04f) { ViewRunning = false; return; }
            along.Normalize();
            float pitch = Mathf.Asin(Mathf.Clamp(input.aimDirection.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            if (pitch < Tuning.WallMinimumAngle.Value) { ViewRunning = false; return; }
            Vector3 travel = (along * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad)).normalized;

            float speed = Tuning.WallSpeed.Value * (body.baseMoveSpeed > 0f ? body.moveSpeed / body.baseMoveSpeed : 1f);
            motor.velocity = travel * speed;
            ViewStanding = ViewRunning && (transform.position - lastPos).magnitude < 0.02f;
            lastPos = transform.position;
            ViewRunning = true;
            ViewTravel = travel;
            ViewNormal = hit.normal;
            ViewContact = hit.point;
        }

        /// <summary>
        /// Looks for a near-vertical world wall within reach, first towards the side the input
        /// leans to, then straight along the input.
        /// </summary>
        bool FindWall(Vector3 move, out RaycastHit hit)
        {
            Vector3 from = body.corePosition;
            float reach = body.radius + Reach;
            Vector3 side = Vector3.Cross(Vector3.up, ViewRunning ? ViewTravel : move).normalized;
            Vector3[] probes = ViewRunning ? new[] { -ViewNormal, side, -side } : new[] { side, -side, move.normalized };
            foreach (var d in probes)
                if (Physics.Raycast(from, d, out hit, reach, wallMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.normal.y) < 0.3f && Vector3.Dot(hit.normal, leftNormal) < 0.9f)
                    return true;
            hit = default;
            return false;
        }

        /// <summary>Pushes him off the wall and up; that wall does not take him back before he lands.</summary>
        void KickOff(CharacterMotor motor)
        {
            ViewRunning = false;
            leftNormal = ViewNormal;
            motor.velocity = ViewNormal * (body.moveSpeed * 1.2f) + Vector3.up * body.jumpPower + ViewTravel * motor.velocity.magnitude * 0.5f;
            motor.Motor.ForceUnground();
        }
    }
}
