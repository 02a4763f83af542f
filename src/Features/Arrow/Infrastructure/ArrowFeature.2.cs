/*
 * Feature switch for the arrow: IsEnabled reads ArrowEnabled through ModSettings.FeatureOn, while
 * Start and Stop only set the static Running flag and report it as success.
 */
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Configuration;

namespace FocusFollowedPlayer.Features.Arrow.Infrastructure
{
    internal sealed class ArrowFeature : IFeature
    {
        internal const string FeatureId = "arrow";

        /// <summary>
        /// Shared by all instances; true from Start until Stop.
        /// </summary>
        internal static bool Running { get; private set; }

        public string Id
        {
            get { return FeatureId; }
        }

        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(ModSettings.ArrowEnabled);
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("ArrowFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("ArrowFeature: stopped");
            return !Running;
        }
    }
}
