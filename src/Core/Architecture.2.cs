/*
 * Holds the spec version number and a tag string built from it, ending in V1.
 */
namespace FocusFollowedPlayer.Core
{
    internal static class Architecture
    {
        internal const int Version = 1;
        internal static readonly string Tag = "FocusFollowedPlayer-KYDL-SPEC-V" + Version;
    }
}
