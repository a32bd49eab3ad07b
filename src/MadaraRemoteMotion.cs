/*
 * The body's motion as every peer sees it: velocity measured from how far the body moved each
 * fixed step, and whether there is world ground just under its feet. The visuals read it instead
 * of the motor, whose values only the authority keeps.
 */
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    public sealed class MadaraRemoteMotion : MonoBehaviour
    {
        /// <summary>Metres per second, from the last fixed step's displacement.</summary>
        public Vector3 Velocity { get; private set; }
        /// <summary>True while world ground lies within a short reach under the feet.</summary>
        public bool Grounded { get; private set; }

        CharacterBody body;
        Vector3 last;
        bool known;

        /// <summary>The body's motion component, or null for a body without one (the lobby display).</summary>
        public static MadaraRemoteMotion For(CharacterBody body)
        {
            return body ? body.GetComponent<MadaraRemoteMotion>() : null;
        }

        void Awake() { body = GetComponent<CharacterBody>(); }

        void FixedUpdate()
        {
            Vector3 p = transform.position;
            if (known && Time.fixedDeltaTime > 0f) Velocity = (p - last) / Time.fixedDeltaTime;
            last = p; known = true;
            Vector3 feet = body ? body.footPosition : p;
            Grounded = Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, 0.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
