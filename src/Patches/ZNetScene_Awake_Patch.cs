/*
 * Harmony postfix on ZNetScene.Awake. When ZRoutedRpc is missing it only logs a warning and
 * doesn't retry, and any exception from registration is logged instead of breaking Awake.
 */
using FocusFollowedPlayer.Configuration;
using HarmonyLib;

namespace FocusFollowedPlayer.Patches
{
    // Register the public-position RPC as soon as ZNetScene is ready and the client's ZRoutedRpc exists.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    PublicPositionSync.Register();
                }
                else
                {
                    FFLog.Warn("ZNetScene.Awake: ZRoutedRpc.instance is null, RPC not registered");
                }
            }
            catch (System.Exception ex)
            {
                FFLog.Error("ZNetScene.Awake postfix failed", ex);
            }
        }
    }
}
