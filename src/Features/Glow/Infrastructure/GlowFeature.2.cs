/*
 * Feature switch for the glow: IsEnabled reads GlowEnabled through ModSettings.FeatureOn, while
 * Start and Stop only set the static Running flag and return true.
 */
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Configuration;

namespace FocusFollowedPlayer.Features.Glow.Infrastructure
{
    internal sealed class GlowFeature : IFeature
    {
        internal const string FeatureId = "glow";

        internal static bool Running { get; private set; }

        public string Id
        {
            get { return FeatureId; }
        }

        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(ModSettings.GlowEnabled);
        }

        /// <summary>
        /// Nothing is set up besides the flag, and it returns Running, which is true at that point.
        /// </summary>
        public bool Start()
        {
            Running = true;
            ModLog.Verbose("GlowFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("GlowFeature: stopped");
            return !Running;
        }
    }
}
