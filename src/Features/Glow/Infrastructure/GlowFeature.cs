/*
 * Switches the glow part on and off. IsEnabled asks ModSettings.FeatureOn for the whole-mod switch
 * together with GlowEnabled, and Start and Stop only flip the shared static Running flag and log
 * it. No state other than Running is touched here.
 */
using System;
using KydlCore.Common;
using KydlCore.Core;

namespace FocusFollowedPlayer.Features.Glow.Infrastructure
{
    /// <summary>
    /// The switch of the glow part.
    /// </summary>
    internal sealed class GlowFeature : IFeature
    {
        /// <summary>
        /// The registry name of this feature.
        /// </summary>
        internal const string FeatureId = "glow";

        /// <summary>
        /// True while the feature is started.
        /// </summary>
        internal static Boolean Running { get; private set; }

        /// <summary>
        /// Registry id.
        /// </summary>
        public String Id { get { return FeatureId; } }

        /// <summary>
        /// The glow setting.
        /// </summary>
        /// <returns><see langword="true"/> if on</returns>
        public Boolean IsEnabled()
        {
            // Example: Enabled on and GlowEnabled off gives false; Enabled off gives false
            // whatever GlowEnabled holds; both unbound gives true.
            return FocusFollowedPlayer.Configuration.ModSettings.FeatureOn(FocusFollowedPlayer.Configuration.ModSettings.GlowEnabled);
        }

        /// <summary>
        /// The feature switch turned ON.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Start()
        {
            Running = true;
            ModLog.Verbose("GlowFeature: started - running=" + Running.ToString());
            return Running;
        }

        /// <summary>
        /// The feature switch turned OFF.
        /// </summary>
        /// <returns><see langword="true"/></returns>
        public Boolean Stop()
        {
            Running = false;
            ModLog.Verbose("GlowFeature: stopped - running=" + Running.ToString());
            // Returns !Running, so a completed stop reports true.
            return !Running;
        }
    }
}
