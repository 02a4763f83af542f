/*
 * Enabled through ModSettings.FeatureOn on the NotifyPortals setting; Start and Stop set only the
 * static Running flag and return true, with no other setup or teardown.
 */
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Configuration;

namespace FocusFollowedPlayer.Features.Notifications.Infrastructure
{
    // On/off switch for the notifications feature.
    internal sealed class NotificationsFeature : IFeature
    {
        internal const string FeatureId = "notifications";

        /// <summary>
        /// Static flag shared by all instances, true from Start until Stop.
        /// </summary>
        internal static bool Running { get; private set; }

        public string Id
        {
            get { return FeatureId; }
        }

        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(ModSettings.NotifyPortals);
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("NotificationsFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("NotificationsFeature: stopped");
            return !Running;
        }
    }
}
