/*
 * Feature switch for following, enabled whenever ModSettings.On is true; Start and Stop set the
 * static Running flag and return true.
 */
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Presentation.Hub.Registration;

namespace FocusFollowedPlayer.Features.Follow.Infrastructure
{
    // Switch for following a player; adds the Hub "Players" tab while running.
    internal sealed class FollowFeature : IFeature
    {
        internal const string FeatureId = "follow";

        /// <summary>
        /// Static, so it reflects the last Start or Stop across all instances.
        /// </summary>
        internal static bool Running { get; private set; }

        public string Id
        {
            get { return FeatureId; }
        }

        public bool IsEnabled()
        {
            return ModSettings.On;
        }

        public bool Start()
        {
            Running = true;
            HubTabs.AddPlayersTab();
            ModLog.Verbose("FollowFeature: started");
            return Running;
        }

        /// <summary>
        /// The Players tab is removed before Running is cleared; Stop returns true once the flag is
        /// false.
        /// </summary>
        public bool Stop()
        {
            HubTabs.RemovePlayersTab();
            Running = false;
            ModLog.Verbose("FollowFeature: stopped");
            return !Running;
        }
    }
}
