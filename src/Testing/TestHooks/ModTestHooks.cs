using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Presentation.Hub.Registration;

namespace FocusFollowedPlayer.Testing.TestHooks
{
    // Test-lab hooks under the namespace this mod owns ("FocusFollowedPlayer.<verb>").
    internal static class ModTestHooks
    {
        // Move the local player to the test arena.
        [KydlCore.Common.TestHook("FocusFollowedPlayer.arena")]
        private static string Arena() { return TestArena.MovePlayer(); }

        // Run this mod's own in-game checks in THIS running game.
        [KydlCore.Common.TestHook("FocusFollowedPlayer.selftest")]
        private static string SelfTest() { return TestLabSupport.RunInGameTests(typeof(Testing.InGameTests), true); }

        // True when the feature id is registered AND currently running.
        [KydlCore.Common.TestHook("FocusFollowedPlayer.featureRunning")]
        private static bool FeatureRunning(string id) { return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id); }

        // True when a tab with that id is registered for this mod.
        [KydlCore.Common.TestHook("FocusFollowedPlayer.tabRegistered")]
        private static bool TabRegistered(string id) { return KyHub.HasTab(Plugin.ModGuid, id); }

        // The player this mod currently follows ("" when not following anyone).
        [KydlCore.Common.TestHook("FocusFollowedPlayer.followed")]
        private static string Followed() { return ModSettings.FollowedPlayer == null ? "" : ModSettings.FollowedPlayer.Value; }

        // True while the alerts preview is on.
        [KydlCore.Common.TestHook("FocusFollowedPlayer.alertsPreview")]
        private static bool AlertsPreview() { return HubTabs.AlertsPreview; }
    }
}
