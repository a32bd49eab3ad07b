/*
 * Stand-in for the MMHOOK hook assembly's On.RoR2.LocalUser; it holds only the hook point the mod
 * subscribes to. The game's LocalUser.ApplyUserProfileBindingsToRewiredPlayer calls
 * Invoke_ApplyUserProfileBindingsToRewiredPlayer, which runs the subscribers as a chain around it.
 */
namespace On.RoR2
{
    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);

        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer;

        /// <summary>
        /// Each subscriber wraps the ones added before it, so the last one added runs first and the
        /// game's own method is the innermost orig.
        /// </summary>
        internal static void Invoke_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self, orig_ApplyUserProfileBindingsToRewiredPlayer orig)
        {
            var chain = orig;
            if (ApplyUserProfileBindingsToRewiredPlayer != null)
                foreach (hook_ApplyUserProfileBindingsToRewiredPlayer hook in ApplyUserProfileBindingsToRewiredPlayer.GetInvocationList())
                {
                    var next = chain;
                    chain = s => hook(next, s);
                }
            chain(self);
        }
    }
}
