/*
 * Switches the follow part, which is the only feature switch here with a side effect: Start marks
 * the feature running and registers the Players tab through HubTabs, and Stop removes the tab and
 * clears the flag. IsEnabled depends on the whole-mod switch alone, not on a per-feature setting.
 * Running is static and shared by every instance.
 */
using System;
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Presentation.Hub.Registration;

namespace FocusFollowedPlayer.Features.Follow.Infrastructure
{
    /// <summary>
    /// The switch of the actual feature: the "Players" tab of the hub
    /// is registered on 'start' (and removed on 'stop').
    /// </summary>
    internal sealed class FollowFeature : IFeature
    {
        /// <summary>
        /// The registry name of this feature.
        /// </summary>
        internal const string FeatureId = "follow";

        /// <summary>
        /// True while the feature is started.
        /// </summary>
        internal static Boolean Running { get; private set; }

        /// <summary>
        /// Registry id.
        /// </summary>
        public String Id
        {
            get { return FeatureId; }
        }

        /// <summary>
        /// The interesting user setting here is the whole-mod switch.
        /// </summary>
        /// <returns><see langword="true"/> if the mod is on</returns>
        public Boolean IsEnabled()
        {
            // Unlike the other feature switches this skips FeatureOn and has no own setting, so it
            // is true whenever the mod is on, including while Enabled is not bound yet.
            return FocusFollowedPlayer.Configuration.ModSettings.On;
        }

        /// <summary>
        /// The feature switch turned ON: register the Players tab.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Start()
        {
            // Running is set before the tab is added, so anything reading Running during
            // AddPlayersTab already sees the feature as started.
            Running = true;
            HubTabs.AddPlayersTab();
            ModLog.Verbose("FollowFeature: started - running=" + Running.ToString() + ", Players tab added");
            return Running;
        }

        /// <summary>
        /// The feature switch turned OFF: take the Players tab out again.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Stop()
        {
            // The tab is removed while Running is still true; the flag drops only after removal,
            // the reverse of Start's order.
            HubTabs.RemovePlayersTab();
            Running = false;
            ModLog.Verbose("FollowFeature: stopped - running=" + Running.ToString() + ", Players tab removed");
            return !Running;
        }
    }
}
