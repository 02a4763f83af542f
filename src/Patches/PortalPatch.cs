/*
 * Hooks two game methods: TeleportWorld.Teleport, to report a portal the local player has just
 * entered, and ZNetScene.Awake, to register PublicPositionSync's RPC. The Teleport prefix records
 * whether the player was already teleporting. The postfix acts only when this call started a new
 * teleport for the local player: it reads the portal's tag from its ZDO and passes it, sanitized,
 * to PortalTracker.OnLocalPortalUsed. Both postfixes catch and log every exception, so a failure
 * never escapes into the game's call.
 */
using System;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Portals;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace FocusFollowedPlayer.Patches
{
    /// <summary>
    /// Tells <see cref="PortalTracker"/> when the local player starts a teleport
    /// through a portal, passing the portal's sanitized tag.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorld_Teleport_Patch
    {
        // Capture the local-player-is-teleporting state BEFORE the original
        // Teleport() runs, into Harmony's documented out-parameter.
        private static void Prefix(Player __0, out bool __state)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("TeleportWorld_Teleport_Patch.Prefix", 2d))
                ModLog.Every("TeleportWorld_Teleport_Patch.Prefix", 2d, "TeleportWorld_Teleport_Patch.Prefix(__0=" + __0 + ")");
            // A null player counts as not teleporting, so __state is false and the postfix's own
            // null check decides.
            __state = __0 != null && __0.IsTeleporting();
        }

        private static void Postfix(TeleportWorld __instance, Player __0, bool __state)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("TeleportWorld_Teleport_Patch.Postfix", 2d))
                ModLog.Every("TeleportWorld_Teleport_Patch.Postfix", 2d, "TeleportWorld_Teleport_Patch.Postfix(__instance=" + __instance + ", __0=" + __0 + ", __state=" + __state + ")");
            try
            {
                // Returning early when __state is true means a Teleport call during a teleport
                // already under way is not reported a second time. Other players' teleports are
                // ignored as well.
                if (__state || __0 == null || __0 != Player.m_localPlayer)
                {
                    if (RuleLog.IsOn() && ModLog.IsDue("TeleportWorld_Teleport_Patch.Postfix:27", 2d))
                        ModLog.Every("TeleportWorld_Teleport_Patch.Postfix:27", 2d, "TeleportWorld_Teleport_Patch.Postfix: returns (line 27) - inputs (__instance=" + __instance + ", __0=" + __0 + ", __state=" + __state + ")");
                    return;
                }
                // Teleport can return without starting a teleport; only a player who is
                // teleporting after the call counts as having used the portal.
                if (!__0.IsTeleporting())
                {
                    if (RuleLog.IsOn() && ModLog.IsDue("TeleportWorld_Teleport_Patch.Postfix:28", 2d))
                        ModLog.Every("TeleportWorld_Teleport_Patch.Postfix:28", 2d, "TeleportWorld_Teleport_Patch.Postfix: returns (line 28) - inputs (__instance=" + __instance + ", __0=" + __0 + ", __state=" + __state + ")");
                    return;
                }

                string raw = "";
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // Without a valid network view or ZDO, raw stays empty and the portal is reported
                // as unnamed.
                ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
                if (zdo != null)
                    raw = zdo.GetString(ZDOVars.s_tag, "");

                PortalTracker.OnLocalPortalUsed(PortalTracker.Sanitize(raw));
            }
            catch (Exception ex)
            {
                if (ModLog.IsDue("PortalPatch.catch:38", 5d))
                    ModLog.Every("PortalPatch.catch:38", 5d, "PortalPatch: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 38) - the step is skipped this time and tried again later");
                FFLog.ErrorThrottled("PortalPatch", "TeleportWorld.Teleport postfix failed", ex, 10f);
            }
        }
    }

    /// <summary>
    /// Registers PublicPositionSync's RPC once the game's ZRoutedRpc is up.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ZNetScene_Awake_Patch.Postfix", 2d))
                ModLog.Every("ZNetScene_Awake_Patch.Postfix", 2d, "ZNetScene_Awake_Patch.Postfix() - routed rpc=" + (ZRoutedRpc.instance != null));
            try
            {
                // When ZRoutedRpc.instance is missing, the RPC stays unregistered for this scene
                // and the warning is the only trace.
                if (ZRoutedRpc.instance != null)
                    PublicPositionSync.Register();
                else
                    FFLog.Warn("ZNetScene.Awake: ZRoutedRpc.instance is null, RPC not registered");
            }
            catch (Exception ex)
            {
                if (ModLog.IsDue("ZNetSceneAwakePatch.catch:22", 5d))
                    ModLog.Every("ZNetSceneAwakePatch.catch:22", 5d, "ZNetSceneAwakePatch: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 22) - the step is skipped this time and tried again later");
                FFLog.Error("ZNetScene.Awake postfix failed", ex);
            }
        }
    }
}
