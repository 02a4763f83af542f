/*
 * Applies and removes all Harmony patches of the mod under one Harmony id. Both methods report
 * success as a bool and catch only HarmonyException, so other exceptions reach the caller.
 */
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;

namespace FocusFollowedPlayer.Patches
{
    // Single Harmony entry for every Harmony attribute in the assembly.
    internal static class PatchInstaller
    {
        internal static bool Apply(string harmonyId, Assembly assembly)
        {
            try
            {
                Harmony harmony = new Harmony(harmonyId);
                harmony.PatchAll(assembly);
                int count = 0;
                // Counts only the methods patched under this id and logs each one, so the verbose
                // log lists which targets were hooked.
                foreach (MethodBase target in harmony.GetPatchedMethods())
                {
                    count++;
                    ModLog.Verbose("PatchInstaller: patched " + target.DeclaringType + "." + target.Name);
                }
                ModLog.Verbose("PatchInstaller: Harmony patched " + count + " method(s)");
                return true;
            }
            catch (HarmonyException ex)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed - the health bar hiding, portal alerts and follow pings may not work. " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        internal static bool Remove(string harmonyId)
        {
            try
            {
                // A new instance with the same id is enough, because UnpatchSelf removes the
                // patches owned by that id, not by one instance.
                Harmony harmony = new Harmony(harmonyId);
                harmony.UnpatchSelf();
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
