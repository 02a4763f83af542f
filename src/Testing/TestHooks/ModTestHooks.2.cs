/*
 * Named test hooks, each a TestHook-attributed private method that either runs an action or
 * reports state: moving the player to the test arena, running InGameTests, checking a feature or
 * hub tab, and reading the followed player and the alerts preview flag.
 */
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using LabTab = FocusFollowedPlayer.Presentation.Hub.Registration.HubTabs;

namespace FocusFollowedPlayer.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for FocusFollowedPlayer.
    /// </summary>
    internal static class ModTestHooks
    {
        [TestHook("FocusFollowedPlayer.arena")]
        private static string Arena() => TestArena.MovePlayer();

        [TestHook("FocusFollowedPlayer.selftest")]
        private static string SelfTest()
            => TestLabSupport.RunInGameTests(typeof(InGameTests), true);


        /// <summary>
        /// Gives false instead of throwing when the installer has not run yet.
        /// </summary>
        [TestHook("FocusFollowedPlayer.featureRunning")]
        private static bool FeatureRunning(string id)
            => ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);


        [TestHook("FocusFollowedPlayer.tabRegistered")]
        private static bool TabRegistered(string id)
            => KyHub.HasTab("com.velvemex.FocusFollowedPlayer", id);


        /// <summary>
        /// An unbound setting reads as an empty name, the same as following nobody.
        /// </summary>
        [TestHook("FocusFollowedPlayer.followed")]
        private static string Followed()
            => ModSettings.FollowedPlayer == null ? "" : ModSettings.FollowedPlayer.Value;


        [TestHook("FocusFollowedPlayer.alertsPreview")]
        private static bool AlertsPreview()
            => LabTab.AlertsPreview;
    }
}
