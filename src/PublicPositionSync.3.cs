using System;
using HarmonyLib;
using UnityEngine;

namespace FocusFollowedPlayer
{
    /// Only needed while "Allow follow & share" is ON:
    ///
    /// * The follower (you) periodically pings the followed player's mod, which
    ///   may turn map position sharing ON while someone is followed, and OFF again
    ///   some seconds after the pings stop.
    /// * The followed player's game then shows that player on your map.
    ///
    /// When "Allow follow & share" is OFF on the followed side, the request is
    /// refused and the follower is told so.
    public static class PublicPositionSync
    {
        private const string RpcName = "FocusFollowedPlayer_Follow";
        // One-way ack sent back to the follower when the followed player's mod
        // refused to enable map sharing -- lets us warn the user.
        private const string DeniedRpcName = "FocusFollowedPlayer_FollowDenied";
        /// <summary>
        /// A ping every 5 s against a 20 s grace window means about three pings can be lost before
        /// sharing is dropped.
        /// </summary>
        private const float Interval = 5f;        // every ~5 s tell the followed player who we are
        private const float RestoreAfter = 20f;    // pings stop for this long => nobody follows any more

        /// <summary>
        /// Set only when this mod switched sharing on itself; TickFollowed never switches it off
        /// unless this is true, so a player's own choice stays untouched.
        /// </summary>
        private static bool _weTurnedSharingOn;
        private static float _lastFollowPing;
        private static float _next;

        /// Called once at startup: register our RPC with the game's RPC system.
        public static void Register()
        {
            ZRoutedRpc.instance.Register<bool>(RpcName, RPC_Follow);
            // Acks from another player's denied follow, routed straight back to us.
            ZRoutedRpc.instance.Register(DeniedRpcName, RPC_Denied);
            // Portal usage announcements are registered together with these.
            FocusFollowedPlayer.Portals.PortalTracker.Register();
            FFLog.Verbose("PublicPositionSync: RPC '" + RpcName + "' registered");
        }

        /// <summary>
        /// Runs on the followed player's side; sender is the follower's user ID and is also where a
        /// denial gets routed back to.
        /// </summary>
        private static void RPC_Follow(long sender, bool wantPublic)
        {
            try
            {
                FFLog.Verbose("PublicPositionSync: follow request from sender " + sender + " (wantPublic=" + wantPublic + ")");
                // With the mod inactive nothing is sent back, so the follower gets no warning in
                // that case, only in the disabled or not-allowed case below.
                if (!Plugin.ModActive) return;   // mod not active here
                if (!Plugin.Enabled.Value || !Plugin.AllowFollowAndShare.Value)
                {
                    // Mod (or follow/share) off here -> refuse AND tell the follower, so
                    // it can show a warning instead of silently seeing no position.
                    FFLog.Verbose("PublicPositionSync: refused (Enabled=" + Plugin.Enabled.Value
                        + ", AllowFollowAndShare=" + Plugin.AllowFollowAndShare.Value + ") -> telling the follower");
                    var r = ZRoutedRpc.instance;
                    if (r != null) r.InvokeRoutedRPC(sender, DeniedRpcName, new object[0]);
                    return;
                }
                // Every ping refreshes the grace timer, even when we already share.
                if (_weTurnedSharingOn) _lastFollowPing = Time.time;
                // Pings without wantPublic only keep the grace timer alive and never switch
                // sharing on.
                if (!wantPublic) return;
                var znet = ZNet.instance;
                if (znet == null)
                {
                    FFLog.Warn("PublicPositionSync: RPC received but ZNet.instance is null");
                    return;
                }
                // If the player already shares, we leave the flag unset so the player's own
                // setting is never reverted by us.
                if (znet.IsReferencePositionPublic())
                {
                    FFLog.Verbose("PublicPositionSync: position already public, nothing to do");
                    return;
                }
                znet.SetPublicReferencePosition(true);
                _weTurnedSharingOn = true;
                _lastFollowPing = Time.time;
                FFLog.Verbose("PublicPositionSync: map position sharing turned ON on request of " + sender);
                FollowManager.Notify("FocusFollowedPlayer: map position sharing turned ON (requested)");
            }
            catch (Exception e)
            {
                FFLog.Error("PublicPositionSync.RPC_Follow failed", e);
            }
        }

        /// The followed player answered: their mod refused to enable map
        /// sharing on their side. Mark them as denied (FollowManager shows the warning).
        private static void RPC_Denied(long sender)
        {
            try
            {
                var znet = ZNet.instance;
                // A zero sender cannot be matched to a player, so such acks are dropped.
                if (znet == null || sender == 0L) return;
                foreach (var p in znet.GetPlayerList())
                {
                    // Denials are keyed by player name because FollowManager tracks the followed
                    // player by name, not by user ID.
                    if (p.m_characterID.UserID != sender) continue;
                    FollowManager.MarkDenied(p.m_name);
                    return;
                }
                FFLog.Verbose("PublicPositionSync: denial from unknown sender " + sender);
            }
            catch (Exception e)
            {
                FFLog.Error("PublicPositionSync.RPC_Denied failed", e);
            }
        }

        /// Called every frame: turns sharing OFF shortly after nobody follows,
        /// but only if WE turned it ON -- never touch the player's own setting otherwise.
        public static void TickFollowed()
        {
            if (!_weTurnedSharingOn) return;
            try
            {
                var znet = ZNet.instance;
                if (znet == null) { _weTurnedSharingOn = false; return; }     // session changed
                // If sharing was switched off elsewhere, we only forget ownership and do not show
                // an OFF notice.
                if (!znet.IsReferencePositionPublic()) { _weTurnedSharingOn = false; return; } // turned off by hand
                // Gating turned off while we share => stop right away.
                if (Plugin.Active && Plugin.AllowFollowAndShare.Value && (Time.time - _lastFollowPing) <= RestoreAfter) return;
                _weTurnedSharingOn = false;
                znet.SetPublicReferencePosition(false);
                FFLog.Verbose("PublicPositionSync: nobody follows any more (or not allowed), map position sharing turned OFF again");
                FollowManager.Notify("FocusFollowedPlayer: map position sharing turned OFF again (nobody follows you)");
            }
            catch (Exception e) { _weTurnedSharingOn = false; FFLog.ErrorThrottled("PublicPositionSync.TickFollowed", "PublicPositionSync.TickFollowed failed", e, 10f); }
        }

        /// Called every frame: periodically ping the followed player.
        public static void Tick()
        {
            if (!Plugin.Active) return;
            // Throttles to one ping per Interval; _next starts at 0, so the first call pings right
            // away.
            if (Time.time < _next) return;
            _next = Time.time + Interval;

            var followed = Plugin.FollowedPlayer.Value;
            var znet = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (string.IsNullOrEmpty(followed) || znet == null || rpc == null || Player.m_localPlayer == null)
            {
                FFLog.Every("pps-skip", 30f, "PublicPositionSync.Tick: skipped (followed='" + followed + "', znet=" + (znet != null) + ", rpc=" + (rpc != null) + ", localPlayer=" + (Player.m_localPlayer != null) + ")");
                return;
            }

            bool found = false;
            foreach (var p in znet.GetPlayerList())
            {
                if (p.m_name != followed) continue;
                found = true;
                // A zero user ID cannot be routed to, so we wait until the player list carries a
                // real ID.
                if (p.m_characterID.UserID == 0L)
                {
                    FFLog.Every("pps-noid", 30f, "PublicPositionSync.Tick: '" + followed + "' has no character ID yet, not pinging");
                    break;
                }
                // Optionally ask to force position sharing ON when the followed
                // player does not share their position.
                bool wantPublic = Plugin.ForcePublicPosition.Value && !p.m_publicPosition;
                FFLog.Every("pps-send", 30f, "PublicPositionSync.Tick: ping '" + followed + "' (user " + p.m_characterID.UserID + ", wantPublic=" + wantPublic + ")");
                rpc.InvokeRoutedRPC(p.m_characterID.UserID, RpcName, new object[] { wantPublic });
                break;
            }
            if (!found) FFLog.Every("pps-notfound", 30f, "PublicPositionSync.Tick: followed player '" + followed + "' not in server player list");
        }
    }

    /// Register our RPCs when ZNetScene wakes up, once ZRoutedRpc.instance exists.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix()
        {
            try
            {
                // ZNetScene.Awake runs again per session, so Register is called once per scene
                // start, not once per process.
                if (ZRoutedRpc.instance != null) PublicPositionSync.Register();
                else FFLog.Warn("ZNetScene.Awake: ZRoutedRpc.instance is null, RPC not registered");
            }
            catch (Exception e) { FFLog.Error("ZNetScene.Awake postfix failed", e); }
        }
    }
}
