using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Portals;
using HarmonyLib;
using UnityEngine;

namespace FocusFollowedPlayer.Patches
{
    // Reports portal use by the local player. The prefix stores in __state whether the player was already
    // teleporting; the postfix reports the portal tag only when the player started teleporting with this call.
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorld_Teleport_Patch
    {
        /// <summary>
        /// __0 is the first argument of Teleport. __state carries whether the player was already
        /// teleporting to the postfix.
        /// </summary>
        private static void Prefix(Player __0, out bool __state)
        {
            __state = __0 != null && __0.IsTeleporting();
        }

        private static void Postfix(TeleportWorld __instance, Player __0, bool __state)
        {
            try
            {
                // The player was already teleporting, so this call did not start a trip and no
                // second alert is sent.
                if (__state) return;
                // Only the local player's portal use is reported.
                if (__0 == null || __0 != Player.m_localPlayer) return;
                // Teleport may not start a trip. A report goes out only when teleporting actually
                // began.
                if (!__0.IsTeleporting()) return;

                string tag = "";
                // Portal tag from the instance ZDO.
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // Without a valid view or ZDO the tag stays empty, and an empty tag is still
                // reported after Sanitize.
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo != null)
                {
                    tag = zdo.GetString(ZDOVars.s_tag, "");
                }
                tag = PortalTracker.Sanitize(tag);

                PortalTracker.OnLocalPortalUsed(tag);
            }
            catch (System.Exception ex)
            {
                FFLog.ErrorThrottled("PortalPatch", "TeleportWorld.Teleport postfix failed", ex, 10f);
            }
        }
    }
}
