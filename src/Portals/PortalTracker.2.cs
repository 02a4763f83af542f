using System.Collections.Generic;
using System.Text;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Gui;
using UnityEngine;

namespace FocusFollowedPlayer.Portals
{
    /// <summary>
    /// When a followed (modded) player takes a portal, shows the portal name under the
    /// notification list.
    ///
    /// The name travels in an RPC payload, so it is ours to sanitize and bound. While shown:
    ///   - other followed players using portals add their own lines;
    ///   - the local player taking a portal clears the lines of every player who took that same portal.
    /// </summary>
    public static class PortalTracker
    {
        /// <summary>
        /// Register and InvokeRoutedRPC both use this name, so every client must use the same
        /// string for the message to arrive.
        /// </summary>
        private const string RpcName = "FocusFollowedPlayer_PortalUsed";

        /// <summary>Longest portal name kept after sanitizing.</summary>
        private const int MaxPortalNameLength = 64;

        /// <summary>Cap on the payload, before sanitizing.</summary>
        private const int MaxRawLength = 256;

        /// <summary>
        /// Keyed by player name, the value is the sanitized portal name; one entry per player, so a
        /// newer portal overwrites the older one.
        /// </summary>
        private static readonly Dictionary<string, string> _pending = new Dictionary<string, string>();

        /// <summary>
        /// Matches unity rich text tags, which could break out of a Text component.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RichTextTag =
            new System.Text.RegularExpressions.Regex("<[^>]*>", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static void Register()
        {
            ZRoutedRpc.instance.Register<string>(RpcName, RPC_PortalUsed);
            FFLog.Verbose($"PortalTracker: RPC '{RpcName}' registered");
        }

        /// <summary>
        /// Makes a raw portal name safe to display and bounded: caps the length, drops rich text
        /// tags and control characters, trims whitespace.
        /// </summary>
        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The raw cap runs first, so the regex and the character loop never see more than 256
            // characters, whatever the sender put in the payload.
            if (s.Length > MaxRawLength) s = s.Substring(0, MaxRawLength);
            s = RichTextTag.Replace(s, "");

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsControl(c)) sb.Append(c);
            // Example: "  <b>Home</b>" followed by a newline loses the tags and the newline, then
            // trims to "Home".
            s = sb.ToString().Trim();

            if (s.Length > MaxPortalNameLength)
                s = s.Substring(0, MaxPortalNameLength).TrimEnd();
            return s;
        }

        public static string Display(string portal)
        {
            return string.IsNullOrEmpty(portal) ? " (unnamed portal) " : $" {portal}";
        }

        /// <summary>
        /// The text before the portal name, kept in one place so every caller builds the same line.
        /// </summary>
        public static string LinePrefix(string playerName)
        {
            return $"Followed player {playerName} used portal ";
        }

        private static void ShowLine(string playerName, string portal)
        {
            NotificationHud.Show(LinePrefix(playerName), Display(portal));
        }

        /// <summary>The portal currently shown for this player, if any.</summary>
        public static bool TryGetPending(string playerName, out string portal)
        {
            portal = null;
            // A null or empty name always returns false with portal set to null.
            if (string.IsNullOrEmpty(playerName)) return false;
            return _pending.TryGetValue(playerName, out portal);
        }

        public static void Clear()
        {
            if (_pending.Count > 0) _pending.Clear();
        }

        /// <summary>
        /// Case and whitespace insensitive compare of two portal names. Portal names are
        /// user-provided, so an exact match would silently fail on a trailing space or a
        /// different case.
        /// </summary>
        private static bool SameName(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Called when the LOCAL player takes a portal.</summary>
        public static void OnLocalPortalUsed(string portal)
        {
            portal = Sanitize(portal);
            FFLog.Verbose($"PortalTracker: local player took portal '{portal}'");

            // The local player using a portal clears the shown info for this exact portal
            // (whoever the followed player was). A different portal leaves it alone.
            var dead = new List<string>();
            // Keys are collected first and removed afterwards because removing from a Dictionary
            // while enumerating it throws.
            foreach (var kv in _pending)
                if (SameName(kv.Value, portal)) dead.Add(kv.Key);
            foreach (var name in dead)
            {
                _pending.Remove(name);
                FFLog.Verbose($"PortalTracker: '{name}' portal info cleared (I used the same portal)");
            }

            // Tell the world.
            if (!ModSettings.Active || !ModSettings.AllowFollowAndShare.Value) return;
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, portal);
        }

        private static void RPC_PortalUsed(long sender, string portal)
        {
            // A failure while handling one message is logged here and does not escape into the
            // game's RPC handling.
            try
            {
                if (!ModSettings.Active) return;

                var znet = ZNet.instance;
                if (znet == null || sender == 0) return;

                string playerName = null;
                // The sender's peer ID is mapped to a display name through the player list; a
                // sender missing from the list is ignored.
                foreach (var info in znet.GetPlayerList())
                    if (info.m_characterID.UserID == sender) { playerName = info.m_name; break; }
                if (string.IsNullOrEmpty(playerName)) return;

                var localPlayer = Player.m_localPlayer;
                // Messages naming the local player are skipped by comparing names.
                if (localPlayer == null || playerName == localPlayer.GetPlayerName()) return;

                // The payload is ours to sanitize: it comes from another client.
                portal = Sanitize(portal);

                // Remembered per player before anything else, so TryGetPending always has it.
                _pending[playerName] = portal;
                FFLog.Verbose($"PortalTracker: '{playerName}' took portal '{portal}'");

                // Only the notice depends on these settings and on who is followed; the entry
                // above is stored for every sender.
                if (!ModSettings.NotifyPortals.Value) return;
                if (playerName != (ModSettings.FollowedPlayer.Value ?? "")) return;
                ShowLine(playerName, portal);
            }
            catch (System.Exception e)
            {
                FFLog.Error("PortalTracker.RPC_PortalUsed failed", e);
            }
        }
    }
}
