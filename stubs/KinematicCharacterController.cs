/*
 * Stand-in for the KinematicCharacterController library; it holds only what the mod calls. The
 * moving itself is done by the game's CharacterMotor stand-in; this motor places the body and
 * holds off ground snapping after ForceUnground.
 */
using RoR2;
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>Until this fixed time the body does not snap to the ground.</summary>
        internal float ungroundUntil = -1f;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }

        public void ForceUnground(float time = 0.1f)
        {
            ungroundUntil = Time.fixedTime + time;
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.isGrounded = false;
        }
    }
}
