/*
 * Harmony postfix on EnemyHud.TestShow that can only turn a true result into false and never shows
 * a hidden bar; any exception goes to the throttled error log while the original result stands.
 */
using FocusFollowedPlayer.Configuration;
using HarmonyLib;

namespace FocusFollowedPlayer.Patches
{
    // Postfix only suppresses health bars that ShouldHide rejects.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class EnemyHud_TestShow_Patch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            try
            {
                if (__result && c != null && FollowManager.ShouldHide(c))
                {
                    __result = false;
                }
            }
            catch (System.Exception ex)
            {
                FFLog.ErrorThrottled("EnemyHud.TestShow", "EnemyHud.TestShow postfix failed", ex, 10f);
            }
        }
    }
}
