using System;

namespace FocusFollowedPlayer.Core
{
    /// <summary>
    /// The architecture contract version and tag of the code.
    /// </summary>
    internal static class Architecture
    {
        /// <summary>
        /// The version of this contract.
        /// </summary>
        internal const Int32 Version = 1;

        /// <summary>
        /// The tag this layout answers to.
        /// </summary>
        internal static readonly String Tag = "FocusFollowedPlayer-KYDL-SPEC-V1";
    }
}
