/*
 * Hides the health bars chosen by FollowManager.ShouldHide with a Harmony postfix, and applies and
 * removes every Harmony patch in the assembly under one id. The postfix runs after
 * EnemyHud.TestShow and can only turn a true result into false, so a bar the game already hides
 * stays hidden. Apply and Remove report success as a bool and log the problem instead of throwing
 * when Harmony raises a HarmonyException.
 */
using System.Reflection;
using FocusFollowedPlayer.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace FocusFollowedPlayer.Patches
{
    // Hides the health bar of a character that FollowManager.ShouldHide picks
    // out; every other bar shows as the game decides.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class EnemyHud_TestShow_Patch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("EnemyHud_TestShow_Patch.Postfix", 2d))
                ModLog.Every("EnemyHud_TestShow_Patch.Postfix", 2d, "EnemyHud_TestShow_Patch.Postfix(c=" + c + ", __result=" + __result + ")");
            try
            {
                // ShouldHide is skipped for bars the game already hides and for a null character.
                // If it throws, __result keeps the game's value and the bar shows.
                if (__result && c != null && FollowManager.ShouldHide(c))
                    __result = false;
            }
            catch (System.Exception ex)
            {
                if (ModLog.IsDue("EnemyHudPatch.catch:22", 5d))
                    ModLog.Every("EnemyHudPatch.catch:22", 5d, "EnemyHudPatch: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 22) - the step is skipped this time and tried again later");
                FFLog.ErrorThrottled("EnemyHud.TestShow", "EnemyHud.TestShow postfix failed", ex, 10f);
            }
        }
    }

    //Registers our Harmony methods and gives a readable trace when one fails.
    internal static class PatchInstaller
    {
        internal static bool Apply(string harmonyId, Assembly assembly)
        {
            try
            {
                Harmony harmony = new Harmony(harmonyId);
                // PatchAll applies every [HarmonyPatch] class in the given assembly, including the
                // TestShow, Teleport and ZNetScene.Awake patches.
                harmony.PatchAll(assembly);
                int count = 0;
                // GetPatchedMethods on this instance lists the originals patched under harmonyId,
                // so the count covers only this id's patches.
                foreach (MethodBase m in harmony.GetPatchedMethods())
                {
                    count++;
                    ModLog.Verbose("PatchInstaller: patched " + m.DeclaringType + "." + m.Name);
                }
                ModLog.Verbose("PatchInstaller: Harmony patched " + count + " method(s)");
                return true;
            }
            catch (HarmonyException ex)
            {
                // Only HarmonyException is caught here; any other exception from patching passes
                // on to the caller.
                ModLog.Error("PatchInstaller: Harmony PatchAll failed - the health bar hiding, portal alerts and follow pings may not work. "
                    + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        //Removes every patch applied under this Harmony id.
        internal static bool Remove(string harmonyId)
        {
            try
            {
                new Harmony(harmonyId).UnpatchSelf();
                if (RuleLog.IsOn() && ModLog.IsDue("PatchInstaller.Remove:38", 2d))
                    ModLog.Every("PatchInstaller.Remove:38", 2d, "PatchInstaller.Remove: returns true (line 38) - inputs (harmonyId=" + harmonyId + ")");
                return true;
            }
            catch (HarmonyException ex)
            {
                ModLog.Warn("PatchInstaller: unpatching failed: " + ex.Message);
                return false;
            }
        }
    }
}
