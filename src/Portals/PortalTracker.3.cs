using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace FocusFollowedPlayer.Portals
{
    /// "The followed player used portal X" notification.
    ///
    /// Cooperative only: the clients of players running this mod tell everyone
    /// when they take a portal. A player without the mod never notifies.
    public static class PortalTracker
    {
        private const string RpcName = "FocusFollowedPlayer_PortalUsed";
        // Portal names are a player-controlled string carried in a routed RPC and shown
        // in a notification: keep it short and strip the rich text / control characters
        // so a malicious client cannot spoof a clean "Followed player X used portal p"
        // line.
        private const int MaxPortalNameLength = 64;
        /// <summary>
        /// The raw cap runs before the regex and the length cap after cleaning, so 256 limits the
        /// work and 64 limits what is shown.
        /// </summary>
        private const int MaxRawLength = 256;
        // Matches rich-text tags like <b>/<color> so a portal name cannot inject look-alike UI text.
        private static readonly Regex RichTextTag = new Regex("<[^>]*>", RegexOptions.Compiled);

        // player name -> name of the last portal they took (overwritten on their
        // next portal; dropped when the local player takes the same portal).
        private static readonly Dictionary<string, string> _pending = new Dictionary<string, string>();

        /// Called once at startup (with the other RPC registrations).
        public static void Register()
        {
            ZRoutedRpc.instance.Register<string>(RpcName, RPC_PortalUsed);
            FFLog.Verbose("PortalTracker: RPC '" + RpcName + "' registered");
        }

        /// Display text for a portal name; a marker for portals without a name.
        public static string Display(string portal)
        {
            // Both branches start with a space because the text is appended straight after the
            // line prefix.
            return string.IsNullOrEmpty(portal) ? " (unnamed portal) " : " " + portal;
        }

        /// Prefix of the notification line.
        public static string LinePrefix(string playerName)
        {
            return "Followed player " + playerName + " used portal ";
        }

        private static void ShowLine(string playerName, string portal)
        {
            FocusFollowedPlayer.Gui.NotificationHud.Show(LinePrefix(playerName), Display(portal));
        }

        // ---- read side: which portal did a player take? --

        /// False when no portal is known for this player.
        public static bool TryGetPending(string playerName, out string portal)
        {
            portal = null;
            if (string.IsNullOrEmpty(playerName)) return false;
            return _pending.TryGetValue(playerName, out portal);
        }

        /// Session cleanup hook.
        public static void Clear()
        {
            if (_pending.Count > 0) _pending.Clear();
        }

        /// Cleans a carried portal name for display/storage in a notification.
        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Cutting at 256 may leave a tag half open; a lone unclosed "<" matches no tag and
            // stays in the text.
            if (s.Length > MaxRawLength) s = s.Substring(0, MaxRawLength);   // bound regex/StringBuilder cost
            // Remove rich-text tags so a crafted name cannot mimic the clean
            // "Followed player X used portal p" notification, then drop control chars.
            s = RichTextTag.Replace(s, "");
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsControl(c)) sb.Append(c);
            // Trim happens before the final cut so padding does not take up the 64 allowed
            // characters.
            s = sb.ToString().Trim();
            // Then bound the length for the notification.
            if (s.Length > MaxPortalNameLength) s = s.Substring(0, MaxPortalNameLength).TrimEnd();
            return s;
        }

        private static bool SameName(string a, string b)
        {
            // Portal tags are compared ignoring case and outer spaces, so "Home" and " home" count
            // as the same portal.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // ---- write side -------------------------------------------------

        /// Called by the TeleportWorld patch when the local player takes a
        /// portal (portal = the portal's tag, "" when unnamed).
        public static void OnLocalPortalUsed(string portal)
        {
            portal = Sanitize(portal);   // never render rich text from the local tag either
            FFLog.Verbose("PortalTracker: local player took portal '" + portal + "'");
            // Players known to have taken the same portal: drop their entry.
            var cleared = new List<string>();
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var kv in _pending)
                if (SameName(kv.Value, portal)) cleared.Add(kv.Key);
            foreach (var name in cleared)
            {
                _pending.Remove(name);
                FFLog.Verbose("PortalTracker: '" + name + "' portal info cleared (I used the same portal)");
            }
            // Announce to everybody; gated by Allow follow & share.
            if (!Plugin.Active || !Plugin.AllowFollowAndShare.Value) return;
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, new object[] { portal });
        }

        private static void RPC_PortalUsed(long sender, string portal)
        {
            try
            {
                if (!Plugin.Active) return;
                var znet = ZNet.instance;
                if (znet == null || sender == 0L) return;
                string name = null;
                foreach (var p in znet.GetPlayerList())
                {
                    if (p.m_characterID.UserID != sender) continue;
                    name = p.m_name;
                    break;
                }
                // Names are resolved from the local player list, never from the payload, so a
                // sender cannot claim another name.
                if (string.IsNullOrEmpty(name)) return;   // sender not in my server player list (yet)
                var me = Player.m_localPlayer;
                // Skips our own broadcast when it is routed back to us; this is matched by name,
                // not user ID.
                if (me == null || name == me.GetPlayerName()) return;   // my own portal
                portal = Sanitize(portal);
                // Stored for every sender, not only the followed one, so TryGetPending works after
                // switching whom we follow.
                _pending[name] = portal;
                FFLog.Verbose("PortalTracker: '" + name + "' took portal '" + portal + "'");
                // Show the line only for the followed player.
                if (Plugin.NotifyPortals.Value && name == (Plugin.FollowedPlayer.Value ?? ""))
                    ShowLine(name, portal);
            }
            catch (Exception e) { FFLog.Error("PortalTracker.RPC_PortalUsed failed", e); }
        }
    }
}
