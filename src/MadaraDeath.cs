/*
 * The body's death state: the game's character death, which also tells MadaraController so the
 * Susanoo form, the counter window and the cleaver camera end with him.
 */
using EntityStates;

namespace MadaraMod
{
    public sealed class MadaraDeath : GenericCharacterDeath
    {
        /// <summary>
        /// The controller is told before anything else of the death runs, so no form override
        /// outlives the body's skills.
        /// </summary>
        public override void OnEnter()
        {
            var c = GetComponent<MadaraController>();
            if (c) c.OnDeath();
            base.OnEnter();
        }
    }
}
