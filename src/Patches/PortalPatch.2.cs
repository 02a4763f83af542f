using System;
using HarmonyLib;

namespace FocusFollowedPlayer.Patches
{
    /// Publish local portal usage ("Followed player X used portal p").
    ///
    /// Only a launch that starts in this call counts: the player must not have been
    /// teleporting before, and must be teleporting afterwards.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class TeleportWorld_Teleport_Patch
    {
        private static void Prefix(Player __0, out bool __state)
        {
            // Records the state before the call, so a player already mid-teleport does not trigger
            // another announcement.
            __state = __0 != null && __0.IsTeleporting();
        }

        private static void Postfix(TeleportWorld __instance, Player __0, bool __state)
        {
            try
            {
                if (__state || __0 == null || __0 != Player.m_localPlayer) return;
                if (!__0.IsTeleporting()) return;   // launch declined
                string tag = "";
                var nview = __instance.GetComponent<ZNetView>();
                var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // The tag read here is sanitized again in OnLocalPortalUsed; repeated cleaning
                // leaves the result unchanged.
                if (zdo != null) tag = zdo.GetString(ZDOVars.s_tag, "");   // "" for unnamed portals
                // Same name filter as the carried/shown value on the read side.
                tag = FocusFollowedPlayer.Portals.PortalTracker.Sanitize(tag);
                FocusFollowedPlayer.Portals.PortalTracker.OnLocalPortalUsed(tag);
            }
            catch (Exception e) { FFLog.ErrorThrottled("PortalPatch", "TeleportWorld.Teleport postfix failed", e, 10f); }
        }
    }

    /// Blocks mouse-wheel delta while our config panel is open: zeroes the
    /// result of the wrapper and of the worker method, whichever exists.
    /// With the menu closed the wheel works exactly as in the vanilla game.
    [HarmonyPatch]
    internal static class ZInput_MouseScrollWheel_Patch
    {
        /// <summary>
        /// Either method may be missing, so both are looked up and only those found are patched.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var wrapper = HarmonyLib.AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
            if (wrapper != null) yield return wrapper;
            var worker = HarmonyLib.AccessTools.Method(typeof(ZInput), "Internal_GetMouseScrollWheel");
            if (worker != null) yield return worker;
        }

        private static void Postfix(ref float __result)
        {
            if (FocusFollowedPlayer.Gui.MenuManager.IsOpen) __result = 0f;
        }
    }

    /// While our panel is open, report the game's text input as visible so the
    /// game treats keyboard input as taken.
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class TextInput_IsVisible_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (FocusFollowedPlayer.Gui.MenuManager.IsOpen) __result = true;
        }
    }
}
