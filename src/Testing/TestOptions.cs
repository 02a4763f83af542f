/*
 * Holds three test-only switches bound under the config file's Testing section; until Bind runs
 * they read as off.
 */
using BepInEx.Configuration;

namespace FocusFollowedPlayer.Testing
{
    /// Visual/debug switches used while testing. All default OFF; values are read
    /// live from the config entries.
    public static class TestOptions
    {
        /// <summary>
        /// Set by Bind and null before then, which ForceArrowOn treats as off.
        /// </summary>
        public static ConfigEntry<bool> ForceArrow;
        public static ConfigEntry<bool> GlowOnSelf;
        public static ConfigEntry<bool> ShowOwnPortal;

        public static void Bind(ConfigFile cfg)
        {
            // The config file stores this under the key AlwaysShowArrow, not under the field name.
            ForceArrow = cfg.Bind("Testing", "AlwaysShowArrow", false,
                "TEST ONLY: show the arrow all the time (ignores Enabled and MinDistance). "
              + "Points at the followed player, or slowly spins when nobody is followed.");
            GlowOnSelf = cfg.Bind("Testing", "GlowOnSelf", false,
                "TEST ONLY: show the glow around your own character (overrides the followed "
              + "player's glow while ON).");
            ShowOwnPortal = cfg.Bind("Testing", "ShowOwnPortal", false,
                "TEST ONLY: show a notification with the name of the portal YOU took "
              + "(normally you only see other players' portals).");
            FFLog.Verbose("TestOptions: bound (AlwaysShowArrow=" + ForceArrow.Value + ", GlowOnSelf=" + GlowOnSelf.Value + ")");
        }

        /// <summary>
        /// Each getter reads the entry's Value on every call rather than caching it, so a config
        /// change takes effect without rebinding.
        /// </summary>
        public static bool ForceArrowOn { get { return ForceArrow != null && ForceArrow.Value; } }
        public static bool ShowOwnPortalOn { get { return ShowOwnPortal != null && ShowOwnPortal.Value; } }
        public static bool GlowOnSelfOn { get { return GlowOnSelf != null && GlowOnSelf.Value; } }
    }
}
