/*
 * Switches the arrow part on and off. IsEnabled combines the whole-mod switch and ArrowEnabled
 * through ModSettings.FeatureOn on every call, while Start and Stop only flip the static Running
 * flag, shared by all instances, and log it.
 */
using System;
using KydlCore.Common;
using KydlCore.Core;

namespace FocusFollowedPlayer.Features.Arrow.Infrastructure
{
    /// <summary>
    /// The switch of the arrow part.
    /// </summary>
    internal sealed class ArrowFeature : IFeature
    {
        /// <summary>
        /// The registry name of this feature.
        /// </summary>
        internal const string FeatureId = "arrow";

        /// <summary>
        /// True while the feature is started.
        /// </summary>
        internal static Boolean Running { get; private set; }

        /// <summary>
        /// Registry id.
        /// </summary>
        public String Id { get { return FeatureId; } }

        /// <summary>
        /// The arrow setting.
        /// </summary>
        /// <returns><see langword="true"/> if on</returns>
        public Boolean IsEnabled()
        {
            // Example: Enabled on and ArrowEnabled off gives false; Enabled off gives false for
            // the arrow whatever its own setting holds.
            return FocusFollowedPlayer.Configuration.ModSettings.FeatureOn(FocusFollowedPlayer.Configuration.ModSettings.ArrowEnabled);
        }

        /// <summary>
        /// The feature switch turned ON.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Start()
        {
            Running = true;
            ModLog.Verbose("ArrowFeature: started - running=" + Running.ToString());
            return Running;
        }

        /// <summary>
        /// The feature switch turned OFF.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Stop()
        {
            Running = false;
            ModLog.Verbose("ArrowFeature: stopped - running=" + Running.ToString());
            // Returns !Running, so a completed stop reports true.
            return !Running;
        }
    }
}
