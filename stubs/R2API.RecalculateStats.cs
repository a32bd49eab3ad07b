/*
 * Stand-in for R2API's RecalculateStats module; it holds only what the mod calls. Each
 * CharacterBody.RecalculateStats asks the GetStatCoefficients subscribers for their additions
 * and applies them.
 */
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        /// <summary>What the subscribers add; the body applies armorAdd to its armor and divides its speed by 1 + moveSpeedReductionMultAdd.</summary>
        public class StatHookEventArgs
        {
            public float armorAdd, moveSpeedReductionMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
