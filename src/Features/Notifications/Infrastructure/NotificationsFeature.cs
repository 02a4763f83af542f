/*
 * Switches the portal-notification part on and off. IsEnabled reads the whole-mod switch and the
 * NotifyPortals setting afresh on every call through ModSettings.FeatureOn. Start and Stop only
 * set the static Running flag and log the new state. Because Running is static, every instance and
 * any other code share the same flag, and calling Start twice just sets it again.
 */
using System;
using KydlCore.Common;
using KydlCore.Core;

namespace FocusFollowedPlayer.Features.Notifications.Infrastructure
{
    /// <summary>
    /// The switch of the portal-notification part.
    /// </summary>
    internal sealed class NotificationsFeature : IFeature
    {
        /// <summary>
        /// The registry name of this feature.
        /// </summary>
        internal const string FeatureId = "notifications";

        /// <summary>
        /// True while the feature is started.
        /// </summary>
        internal static Boolean Running { get; private set; }

        /// <summary>
        /// Registry id.
        /// </summary>
        public String Id { get { return FeatureId; } }

        /// <summary>
        /// The notification setting.
        /// </summary>
        /// <returns><see langword="true"/> if on</returns>
        public Boolean IsEnabled()
        {
            // False when the whole mod is off, even with NotifyPortals on; true while neither
            // setting is bound yet, because FeatureOn counts a null entry as on.
            return FocusFollowedPlayer.Configuration.ModSettings.FeatureOn(FocusFollowedPlayer.Configuration.ModSettings.NotifyPortals);
        }

        /// <summary>
        /// The feature switch turned ON.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Start()
        {
            Running = true;
            ModLog.Verbose("NotificationsFeature: started - running=" + Running.ToString());
            return Running;
        }

        /// <summary>
        /// The feature switch turned OFF.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Stop()
        {
            Running = false;
            ModLog.Verbose("NotificationsFeature: stopped - running=" + Running.ToString());
            // Reports success as !Running, which is true right after the assignment above.
            return !Running;
        }
    }
}
