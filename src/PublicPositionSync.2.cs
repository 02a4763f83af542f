using System;
using FocusFollowedPlayer.Configuration;
using UnityEngine;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// Follow requests between players.
    ///
    /// The follower regularly pings the followed player over a routed RPC.
    /// The followed player, if the mod is active and following is allowed,
    /// makes their map position public on request and turns it off again once
    /// the pings stop; otherwise they answer with a denial.
    /// </summary>
    public static class PublicPositionSync
    {
        private const string RpcName = "FocusFollowedPlayer_Follow";
        private const string DeniedRpcName = "FocusFollowedPlayer_FollowDenied";
        /// <summary>
        /// With pings every 5 s and RestoreAfter at 20 s, sharing survives about three lost pings
        /// before it is turned off.
        /// </summary>
        private const float Interval = 5f;

        // Sharing we turned on stays public this long after the last ping.
        private const float RestoreAfter = 20f;

        /// <summary>
        /// Set only when a request turned sharing on here. Sharing the player enabled themselves is
        /// never turned off by this class.
        /// </summary>
        private static bool _weTurnedSharingOn;
        private static float _lastFollowPing;

        private static float _next;

        public static void Register()
        {
            // Both sides register both RPCs. The followed side sends DeniedRpcName back and the
            // follower receives it.
            ZRoutedRpc.instance.Register<bool>(RpcName, RPC_Follow);
            ZRoutedRpc.instance.Register(DeniedRpcName, RPC_Denied);
            Portals.PortalTracker.Register();
            FFLog.Verbose($"PublicPositionSync: RPC '{RpcName}' registered");
        }

        // Followed side: a follower asks us to make our position public. If the
        // mod or following is switched off here, the follower is told so.
        private static void RPC_Follow(long sender, bool wantPublic)
        {
            try
            {
                FFLog.Verbose($"PublicPositionSync: follow request from sender {sender} (wantPublic={wantPublic})");
                // When the server has switched the mod off, the request gets no reply at all, not
                // even a denial.
                if (!ModSettings.ModActive)
                    return;
                if (!ModSettings.Enabled.Value || !ModSettings.AllowFollowAndShare.Value)
                {
                    FFLog.Verbose($"PublicPositionSync: refused (Enabled={ModSettings.Enabled.Value}, AllowFollowAndShare={ModSettings.AllowFollowAndShare.Value}) -> telling the follower");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(sender, DeniedRpcName);
                    return;
                }

                // Any ping keeps our sharing alive, including wantPublic=false. That is what the
                // follower sends once it sees the position as public.
                if (_weTurnedSharingOn)
                    _lastFollowPing = Time.time;

                if (!wantPublic)
                    return;

                ZNet net = ZNet.instance;
                if (net == null)
                {
                    FFLog.Warn("PublicPositionSync: RPC received but ZNet.instance is null");
                    return;
                }

                // Sharing that was already public is not taken over, so TickFollowed never turns
                // it off.
                if (net.IsReferencePositionPublic())
                {
                    FFLog.Verbose("PublicPositionSync: position already public, nothing to do");
                    return;
                }

                net.SetPublicReferencePosition(true);
                _weTurnedSharingOn = true;
                _lastFollowPing = Time.time;
                FFLog.Verbose($"PublicPositionSync: map position sharing turned ON on request of {sender}");
                FollowManager.Notify("FocusFollowedPlayer: map position sharing turned ON (requested)");
            }
            catch (Exception ex)
            {
                FFLog.Error("PublicPositionSync.RPC_Follow failed", ex);
            }
        }

        // Follower side: the player we follow refused our request. Mark them
        // denied by name on this client; if we follow them, the follow is
        // released as well.
        private static void RPC_Denied(long sender)
        {
            try
            {
                ZNet net = ZNet.instance;
                // A sender of 0 cannot be matched to any player.
                if (net == null || sender == 0)
                    return;
                foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                {
                    // The sender id is mapped back to a name because denials are kept by name.
                    if (info.m_characterID.UserID == sender)
                    {
                        FollowManager.MarkDenied(info.m_name);
                        return;
                    }
                }

                FFLog.Verbose($"PublicPositionSync: denial from unknown sender {sender}");
            }
            catch (Exception ex)
            {
                FFLog.Error("PublicPositionSync.RPC_Denied failed", ex);
            }
        }

        /// <summary>
        /// Turns map position sharing off again once no follow ping arrived
        /// within RestoreAfter seconds, or the mod or following is no longer
        /// allowed. Only sharing we turned on ourselves is touched.
        /// </summary>
        public static void TickFollowed()
        {
            if (!_weTurnedSharingOn)
                return;
            try
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    _weTurnedSharingOn = false;
                    return;
                }
                // If sharing was made private some other way, ownership is dropped without a
                // message.
                if (!net.IsReferencePositionPublic())
                {
                    // Already private again, nothing to undo
                    _weTurnedSharingOn = false;
                    return;
                }
                // Sharing stays public while the mod is active, following is allowed, and the last
                // ping is at most 20 s old. For example, a ping at 100 s keeps it public through
                // 120 s.
                if (ModSettings.Active && ModSettings.AllowFollowAndShare.Value && Time.time - _lastFollowPing <= RestoreAfter)
                    return;
                // The flag is cleared before the call, and the catch clears it too, so a throwing
                // call is not retried every frame.
                _weTurnedSharingOn = false;
                net.SetPublicReferencePosition(false);
                FFLog.Verbose("PublicPositionSync: nobody follows any more (or not allowed), map position sharing turned OFF again");
                FollowManager.Notify("FocusFollowedPlayer: map position sharing turned OFF again (nobody follows you)");
            }
            catch (Exception ex)
            {
                _weTurnedSharingOn = false;
                FFLog.ErrorThrottled("PublicPositionSync.TickFollowed", "PublicPositionSync.TickFollowed failed", ex);
            }
        }

        /// <summary>
        /// Follower side: every Interval seconds, ping the followed player,
        /// asking for a public position when ForcePublicPosition is on and
        /// theirs is not public.
        /// </summary>
        public static void Tick()
        {
            if (!ModSettings.Active)
                return;
            // _next starts at 0, so the first active tick pings at once.
            if (Time.time < _next)
                return;
            // The next slot is set before the checks, so skipped ticks also wait the full
            // interval.
            _next = Time.time + Interval;

            string followed = ModSettings.FollowedPlayer.Value;
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (string.IsNullOrEmpty(followed) || net == null || rpc == null || Player.m_localPlayer == null)
            {
                FFLog.Every("pps-skip", 30f, $"PublicPositionSync.Tick: skipped (followed='{followed}', znet={net != null}, rpc={rpc != null}, localPlayer={Player.m_localPlayer != null})");
                return;
            }

            bool found = false;
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                if (info.m_name != followed)
                    continue;
                found = true;
                // Without a user id the player cannot be routed to; the next interval tries again.
                if (info.m_characterID.UserID == 0)
                {
                    FFLog.Every("pps-noid", 30f, $"PublicPositionSync.Tick: '{followed}' has no character ID yet, not pinging");
                    break;
                }

                // The follower asks for a public position only when forcing is on and the position
                // is not already public. Otherwise the ping is a plain keep-alive.
                bool wantPublic = ModSettings.ForcePublicPosition.Value && !info.m_publicPosition;
                FFLog.Every("pps-send", 30f, $"PublicPositionSync.Tick: ping '{followed}' (user {info.m_characterID.UserID}, wantPublic={wantPublic})");
                rpc.InvokeRoutedRPC(info.m_characterID.UserID, RpcName, wantPublic);
                // Only the first list entry with the followed name is pinged.
                break;
            }
            if (!found)
                FFLog.Every("pps-notfound", 30f, $"PublicPositionSync.Tick: followed player '{followed}' not in server player list");
        }
    }
}
