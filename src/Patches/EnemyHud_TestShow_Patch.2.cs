/*
 * Harmony postfix on EnemyHud.TestShow that can only switch a shown enemy HUD off, never on;
 * exceptions are caught and logged.
 */
using System;
using HarmonyLib;

namespace FocusFollowedPlayer.Patches
{
    // Hides the enemy HUD of characters that FollowManager wants hidden.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class EnemyHud_TestShow_Patch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            try
            {
                // __result is checked first, so ShouldHide is only asked about characters the game
                // would already show.
                if (__result && c != null && FollowManager.ShouldHide(c)) __result = false;
            }
            catch (Exception e) { FFLog.ErrorThrottled("EnemyHud.TestShow", "EnemyHud.TestShow postfix failed", e, 10f); }
        }
    }
}
