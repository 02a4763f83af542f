/*
 * Runs a request-and-expiry protocol for map position sharing over two routed RPCs. On the
 * follower's machine, Tick looks up the followed name in the server player list every few seconds
 * and pings that user. On the followed machine, RPC_Follow either sends the refusal RPC back,
 * refreshes the ping time, or turns sharing on and records that this class did it. TickFollowed,
 * called repeatedly on the followed machine, turns sharing off only if this class turned it on and
 * the pings have lapsed or the feature is no longer allowed. RPC_Denied, back on the follower,
 * maps the refusing user ID to a player name.
 */
using System;
using KydlCore.Common;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Core;
using UnityEngine;

namespace FocusFollowedPlayer
{
    // Ping-pong between follower and followed player: while you follow someone, Tick asks the
    // followed player (RPC to their user ID) whether he wants to share his map position; that side
    // answers by calling SetPublicReferencePosition(true) on its own machine, or tells the follower
    // that it refuses. Once no ping has arrived for RestoreAfter seconds, TickFollowed turns the
    // sharing off again.
    public static class PublicPositionSync
    {
        /// <summary>
        /// Both machines register and invoke these same names, so changing either string breaks
        /// communication with players who still use the other value.
        /// </summary>
        private const string RpcName = "FocusFollowedPlayer_Follow";
        private const string DeniedRpcName = "FocusFollowedPlayer_FollowDenied";
        private const float Interval = 5f; // ping the followed player this often while following
        private const float RestoreAfter = 20f; // how long after the last ping we assume nobody follows any more

        /// <summary>
        /// Ownership flag, set only when RPC_Follow itself made the position public, so
        /// TickFollowed never turns off sharing that the player enabled on his own.
        /// </summary>
        private static bool _weTurnedSharingOn;
        /// <summary>
        /// Time.time of the most recent ping received while this class owns the sharing;
        /// TickFollowed compares the gap since then against RestoreAfter.
        /// </summary>
        private static float _lastFollowPing;
        /// <summary>
        /// Time.time before which Tick does nothing; because it starts at zero, the first Tick
        /// pings at once.
        /// </summary>
        private static float _next;

        public static void Register()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.Register", 2.0)) ModLog.Every("PublicPositionSync.Register", 2.0, "PublicPositionSync.Register() - rpc " + RpcName + " / " + DeniedRpcName + ", routed=" + (ZRoutedRpc.instance != null));
            // Precondition: ZRoutedRpc.instance must already exist, because these calls
            // dereference it without a check and would throw. The ping carries one bool and the
            // refusal carries no payload, so the two use different Register overloads.
            ZRoutedRpc.instance.Register<bool>(RpcName, RPC_Follow);
            ZRoutedRpc.instance.Register(DeniedRpcName, RPC_Denied);
            FocusFollowedPlayer.Portals.PortalTracker.Register();
            FFLog.Verbose("PublicPositionSync: RPC '" + RpcName + "' registered");
        }

        // Followed side: answers a follower's ping.
        private static void RPC_Follow(long sender, bool wantPublic) {
            if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Follow(sender=" + sender + ", wantPublic=" + wantPublic + ")");
            try
            {
                FFLog.Verbose("PublicPositionSync: follow request from sender " + sender + " (wantPublic=" + wantPublic + ")");
                // Under the ModActive switch this side returns without replying, so the follower
                // gets neither sharing nor a refusal.
                if (!ModSettings.ModActive) { if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Follow: returns (line 44) - inputs (sender=" + sender + ", wantPublic=" + wantPublic + ")"); return; } // emergency off: no logic
                // While disabled, a refusal is sent for every ping, including pings with
                // wantPublic false, so the follower marks this player denied again on each ping.
                if (!ModSettings.Enabled.Value || !ModSettings.AllowFollowAndShare.Value)
                {
                    // Tell the follower that sharing is refused on this side.
                    FFLog.Verbose("PublicPositionSync: refused (Enabled=" + ModSettings.Enabled.Value + ", AllowFollowAndShare=" + ModSettings.AllowFollowAndShare.Value + ") -> telling the follower");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(sender, DeniedRpcName);
                    if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Follow: returns (line 53) - inputs (sender=" + sender + ", wantPublic=" + wantPublic + ")"); return;
                }
                // Any ping keeps the sharing window open while we are the ones who turned sharing on.
                if (_weTurnedSharingOn) _lastFollowPing = Time.time;
                if (!wantPublic) { if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Follow: returns (line 59) - inputs (sender=" + sender + ", wantPublic=" + wantPublic + ")"); return; }
                var znet = ZNet.instance;
                if (znet == null) { FFLog.Warn("PublicPositionSync: RPC received but ZNet.instance is null"); if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Follow: returns (line 65) - inputs (sender=" + sender + ", wantPublic=" + wantPublic + ")"); return; }
                // If the position is already public and this class did not turn it on, ownership
                // is not taken, so TickFollowed leaves that sharing alone.
                if (znet.IsReferencePositionPublic()) { FFLog.Verbose("PublicPositionSync: position already public, nothing to do"); if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Follow: returns (line 70) - inputs (sender=" + sender + ", wantPublic=" + wantPublic + ")"); return; }
                znet.SetPublicReferencePosition(true);
                // The flag and the timestamp are set together, so the first TickFollowed after
                // this sees a fresh ping and keeps sharing on.
                _weTurnedSharingOn = true;
                _lastFollowPing = Time.time;
                FFLog.Verbose("PublicPositionSync: map position sharing turned ON on request of " + sender);
                FollowManager.Notify("FocusFollowedPlayer: map position sharing turned ON (requested)");
            }
            catch (Exception ex) { if (ModLog.IsDue("PublicPositionSync.catch:79", 5.0)) ModLog.Every("PublicPositionSync.catch:79", 5.0, "PublicPositionSync: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 79) - the step is skipped this time and tried again later"); FFLog.Error("PublicPositionSync.RPC_Follow failed", ex); }
        }

        // Follower side: the followed player refuses to share his position; mark that player as denied.
        private static void RPC_Denied(long sender) {
            if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Denied(sender=" + sender + ")");
            try
            {
                var znet = ZNet.instance;
                // A zero sender cannot match a real user ID and is ignored.
                if (znet == null || sender == 0) { if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Denied: returns (line 92) - inputs (sender=" + sender + ")"); return; }
                foreach (var p in znet.GetPlayerList())
                {
                    // Only the first player whose user ID matches is marked, and the name rather
                    // than the ID is passed on.
                    if (p.m_characterID.UserID != sender) continue;
                    FollowManager.MarkDenied(p.m_name);
                    if (RuleLog.IsOn()) ModLog.Verbose("PublicPositionSync.RPC_Denied: returns (line 97) - inputs (sender=" + sender + ")"); return;
                }
                FFLog.Verbose("PublicPositionSync: denial from unknown sender " + sender);
            }
            catch (Exception ex) { if (ModLog.IsDue("PublicPositionSync.catch:102", 5.0)) ModLog.Every("PublicPositionSync.catch:102", 5.0, "PublicPositionSync: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 102) - the step is skipped this time and tried again later"); FFLog.Error("PublicPositionSync.RPC_Denied failed", ex); }
        }

        // Followed side: turns sharing off again once no ping arrived for RestoreAfter seconds.
        public static void TickFollowed() {
            if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.TickFollowed", 2.0)) ModLog.Every("PublicPositionSync.TickFollowed", 2.0, "PublicPositionSync.TickFollowed() - we turned sharing on=" + _weTurnedSharingOn + ", last follow ping " + (Time.time - _lastFollowPing).ToString("0.0") + " s ago");
            // Returns early when this class does not own the sharing, so nothing below runs for
            // sharing the player set himself.
            if (!_weTurnedSharingOn) { if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.TickFollowed:111", 2.0)) ModLog.Every("PublicPositionSync.TickFollowed:111", 2.0, "PublicPositionSync.TickFollowed: returns (line 111) - when !_weTurnedSharingOn: _weTurnedSharingOn=" + _weTurnedSharingOn); return; }
            // Any exception clears the ownership flag in the catch. After a failure, later ticks
            // therefore return at the first check and leave the current sharing state as it is.
            try
            {
                var znet = ZNet.instance;
                // Without a network instance the state cannot be checked, so ownership is dropped
                // rather than kept.
                if (znet == null) { _weTurnedSharingOn = false; if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.TickFollowed:115", 2.0)) ModLog.Every("PublicPositionSync.TickFollowed:115", 2.0, "PublicPositionSync.TickFollowed: returns (line 115) - when znet == null: znet=" + znet); return; }
                if (!znet.IsReferencePositionPublic()) { _weTurnedSharingOn = false; if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.TickFollowed:116", 2.0)) ModLog.Every("PublicPositionSync.TickFollowed:116", 2.0, "PublicPositionSync.TickFollowed: returns (line 116) - the player already turned map sharing OFF himself (public=" + znet.IsReferencePositionPublic() + ")"); return; } // player already turned it off himself
                // Mod inactive or follow-and-share not allowed: never keep the map position public.
                bool allowed = ModSettings.Active && ModSettings.AllowFollowAndShare.Value;
                // Example: with the last ping at 100.0 s, at 119.0 s the gap is 19 ≤ 20 and
                // sharing stays on; at 121.0 s the gap exceeds RestoreAfter and the code falls
                // through to turn sharing off. If allowed is false, the gap is not checked and
                // sharing is turned off on this tick.
                if (allowed && Time.time - _lastFollowPing <= RestoreAfter) { if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.TickFollowed:120", 2.0)) ModLog.Every("PublicPositionSync.TickFollowed:120", 2.0, "PublicPositionSync.TickFollowed: returns (line 120) - when allowed && UnityEngine.Time.time - _lastFollowPing <= RestoreAfter: allowed=" + allowed + ", UnityEngine.Time.time=" + Time.time + ", _lastFollowPing=" + _lastFollowPing + ", RestoreAfter=" + RestoreAfter); return; } // someone still follows / still allowed, let it stay ON
                // Clearing the flag means later ticks return early until RPC_Follow takes
                // ownership again.
                _weTurnedSharingOn = false;
                znet.SetPublicReferencePosition(false);
                FFLog.Verbose("PublicPositionSync: nobody follows any more (or not allowed), map position sharing turned OFF again");
                FollowManager.Notify("FocusFollowedPlayer: map position sharing turned OFF again (nobody follows you)");
            }
            catch (Exception ex) { if (ModLog.IsDue("PublicPositionSync.catch:129", 5.0)) ModLog.Every("PublicPositionSync.catch:129", 5.0, "PublicPositionSync: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 129) - the step is skipped this time and tried again later"); _weTurnedSharingOn = false; FFLog.ErrorThrottled("PublicPositionSync.TickFollowed", "PublicPositionSync.TickFollowed failed", ex); }
        }

        // Follower side: pings the followed player every Interval seconds.
        public static void Tick() {
            if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.Tick", 2.0)) ModLog.Every("PublicPositionSync.Tick", 2.0, "PublicPositionSync.Tick() - active=" + ModSettings.Active + ", next in " + (_next - Time.time).ToString("0.0") + " s");
            if (!ModSettings.Active) { if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.Tick:138", 2.0)) ModLog.Every("PublicPositionSync.Tick:138", 2.0, "PublicPositionSync.Tick: returns (line 138) - when !ModSettings.Active: ModSettings.Active=" + ModSettings.Active); return; }
            if (Time.time < _next) { if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.Tick:139", 2.0)) ModLog.Every("PublicPositionSync.Tick:139", 2.0, "PublicPositionSync.Tick: returns (line 139) - when UnityEngine.Time.time < _next: UnityEngine.Time.time=" + Time.time + ", _next=" + _next); return; }
            // _next advances before the checks below, so a skipped attempt also waits a full
            // Interval. For example, a call at 12.3 s sets _next to 17.3 s, and every call before
            // then returns.
            _next = Time.time + Interval;

            string followed = ModSettings.FollowedPlayer.Value;
            var znet = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (string.IsNullOrEmpty(followed) || znet == null || rpc == null || Player.m_localPlayer == null)
            {
                FFLog.Every("pps-skip", 30f, "PublicPositionSync.Tick: skipped (followed='" + followed + "', znet=" + (znet != null) + ", rpc=" + (rpc != null) + ", localPlayer=" + (Player.m_localPlayer != null) + ")");
                if (RuleLog.IsOn() && ModLog.IsDue("PublicPositionSync.Tick:149", 2.0)) ModLog.Every("PublicPositionSync.Tick:149", 2.0, "PublicPositionSync.Tick: returns (line 149) - skipped: followed='" + followed + "', znet=" + (znet != null) + ", rpc=" + (rpc != null) + ", localPlayer=" + (Player.m_localPlayer != null));
                return;
            }

            bool found = false;
            foreach (var p in znet.GetPlayerList())
            {
                // Names are compared exactly; if several entries share the name, the break means
                // only the first is pinged.
                if (p.m_name != followed) continue;
                found = true;
                long userId = p.m_characterID.UserID;
                // With a zero user ID the player cannot be pinged yet. found stays true, so the
                // not-found message is not also logged.
                if (userId == 0) { FFLog.Every("pps-noid", 30f, "PublicPositionSync.Tick: '" + followed + "' has no character ID yet, not pinging"); break; }
                // The ping asks for sharing only when ForcePublicPosition is on and the list entry
                // shows the position is not yet public. Otherwise it only refreshes the followed
                // side's last-ping time.
                bool wantPublic = ModSettings.ForcePublicPosition.Value && !p.m_publicPosition;
                FFLog.Every("pps-send", 30f, "PublicPositionSync.Tick: ping '" + followed + "' (user " + userId + ", wantPublic=" + wantPublic + ")");
                rpc.InvokeRoutedRPC(userId, RpcName, wantPublic);
                break;
            }
            if (!found) FFLog.Every("pps-notfound", 30f, "PublicPositionSync.Tick: followed player '" + followed + "' not in server player list");
        }
    }
}
