/*
 * Keeps a map from player name to the portal that player last took, and drives the followed-player
 * portal notification. The local side enters through OnLocalPortalUsed: it sanitizes the tag,
 * drops every stored entry that matches it and, when the mod is active and sharing is allowed,
 * broadcasts the tag under RpcName. The receiving side, RPC_PortalUsed, resolves the sender's name
 * from ZNet's player list, sanitizes again and stores the entry. It shows LinePrefix plus Display
 * through NotificationHud when the sender is the followed player. Incoming calls reach
 * RPC_PortalUsed only after Register has hooked it to ZRoutedRpc.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Gui;
using KydlCore.Common;
using UnityEngine;

namespace FocusFollowedPlayer.Portals
{
    /// <summary>
    /// Tracks portal usage by other players and surfaces a notification on the
    /// local client when the followed player takes one.
    /// When the local player takes a portal (patch lives in Patches/PortalPatch.cs),
    /// its sanitized tag is sent to the other peers through a routed RPC. Each
    /// receiver stores it keyed by the sender's player name. Taking the same portal
    /// as a stored player clears that player's entry.
    /// </summary>
    public static class PortalTracker
    {
        /// <summary>
        /// The same name is used both to register the handler and to send, so sender and receiver
        /// must agree on it.
        /// </summary>
        private const string RpcName = "FocusFollowedPlayer_PortalUsed";

        // The last portal each other player took, keyed by player name.
        private static readonly Dictionary<string, string> _pending = new Dictionary<string, string>();

        // Rich Text tags the game would render inline - stripped so a portal tag can't style the HUD text.
        private static readonly Regex RichTextTag = new Regex("<[^>]*>", RegexOptions.Compiled);

        // Sanitize caps. Defends against a peer crafting a huge portal string to flood
        // the local HUD or fill _pending. MaxRawLength bounds the input before the regex
        // runs, so a huge payload isn't fed to Regex.Replace; MaxPortalNameLength bounds
        // the final stored string.
        private const int MaxPortalNameLength = 64;
        private const int MaxRawLength = 256;

        /// <summary>Registers the portal RPC against the game's ZRoutedRpc. Called after it's up.</summary>
        public static void Register()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.Register", 2d))
                ModLog.Every("PortalTracker.Register", 2d, "PortalTracker.Register() - rpc " + RpcName + ", routed=" + (ZRoutedRpc.instance != null));
            // There is no null check here: ZRoutedRpc.instance must already exist when this is
            // called. The string type argument matches the single portal string sent by
            // InvokeRoutedRPC.
            ZRoutedRpc.instance.Register<string>(RpcName, RPC_PortalUsed);
            FFLog.Verbose("PortalTracker: RPC '" + RpcName + "' registered");
        }

        /// <summary>The portal part of the notification: " (unnamed portal) " when the name is empty, else a space and the name.</summary>
        public static string Display(string portal)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("PortalTracker.Display(portal=" + portal + ")");
            // Examples: null or "" gives " (unnamed portal) ", and "Home" gives " Home".
            string value = string.IsNullOrEmpty(portal) ? " (unnamed portal) " : " " + portal;
            if (RuleLog.IsOn())
                ModLog.Verbose("PortalTracker.Display: returns " + value + " (line 33)");
            return value;
        }

        /// <summary>The notification's start: "Followed player NAME used portal ". Display supplies the portal name after it.</summary>
        public static string LinePrefix(string playerName)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.LinePrefix", 2d))
                ModLog.Every("PortalTracker.LinePrefix", 2d, "PortalTracker.LinePrefix(playerName=" + playerName + ")");
            string value = "Followed player " + playerName + " used portal ";
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.LinePrefix:40", 2d))
                ModLog.Every("PortalTracker.LinePrefix:40", 2d, "PortalTracker.LinePrefix: returns " + value + " (line 40)");
            return value;
        }

        // Shows the portal notification as prefix + portal name.
        private static void ShowLine(string playerName, string portal)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("PortalTracker.ShowLine(playerName=" + playerName + ", portal=" + portal + ")");
            // The prefix and the portal part go to NotificationHud.Show as two separate strings
            // rather than being joined here.
            NotificationHud.Show(LinePrefix(playerName), Display(portal));
        }

        /// <summary>True if a portal is stored for playerName. Sets the out-param to the sanitized portal name if so.</summary>
        public static bool TryGetPending(string playerName, out string portal)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("PortalTracker.TryGetPending(playerName=" + playerName + ")");
            portal = null;
            // A null or empty name returns false with portal null without touching the dictionary,
            // whose lookup would throw on a null key.
            if (string.IsNullOrEmpty(playerName))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("PortalTracker.TryGetPending: returns false (line 53) - inputs (playerName=" + playerName + ")");
                return false;
            }
            // The lookup is case-sensitive on the name, unlike the case-insensitive portal
            // comparison in SameName.
            bool value = _pending.TryGetValue(playerName, out portal);
            if (RuleLog.IsOn())
                ModLog.Verbose("PortalTracker.TryGetPending: returns " + value + " (line 54)");
            return value;
        }

        /// <summary>
        /// Clears the stored portal records.
        /// </summary>
        public static void Clear()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.Clear", 2d))
                ModLog.Every("PortalTracker.Clear", 2d, "PortalTracker.Clear() - pending=" + _pending.Count);
            if (_pending.Count > 0) _pending.Clear();
        }

        /// <summary>
        /// Bounds a portal string before any HUD or _pending sees it. Strips Rich Text tags and control
        /// characters, trims it and truncates to MaxPortalNameLength, trimming trailing whitespace left by the cut.
        /// </summary>
        public static string Sanitize(string s)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.Sanitize", 2d))
                ModLog.Every("PortalTracker.Sanitize", 2d, "PortalTracker.Sanitize(s=" + s + ")");
            // Null and empty both come back as "", so callers never receive null.
            if (string.IsNullOrEmpty(s))
            {
                if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.Sanitize:79", 2d))
                    ModLog.Every("PortalTracker.Sanitize:79", 2d, "PortalTracker.Sanitize: returns \"\" (line 79) - inputs (s=" + s + ")");
                return "";
            }
            // Cap the raw input FIRST so Regex / StringBuilder never see a pathological multi-megabyte payload.
            if (s.Length > MaxRawLength) s = s.Substring(0, MaxRawLength);
            // Strip Unity Rich Text tags (<color=red>..</color>, <size>, <i>, <b>, <link>, ...).
            // Pattern is intentionally broad - any tag-shaped chunk is removed; the displayed text
            // is whatever was OUTSIDE the brackets.
            s = RichTextTag.Replace(s, "");
            // Drop control chars (\r, \n, \t, ...) that could shift the HUD layout when
            // inserted verbatim.
            StringBuilder sb = new StringBuilder(s.Length);
            // Example: "<b>Home</b>\n" becomes "Home\n" after the regex and "Home" after this
            // loop. A lone "<" with no closing ">" is not matched and stays.
            foreach (char c in s)
                if (!char.IsControl(c)) sb.Append(c);
            // Trim runs after the control characters are gone. The TrimEnd after the cut removes
            // any space left at the end by the 64-character boundary.
            s = sb.ToString().Trim();
            if (s.Length > MaxPortalNameLength)
                s = s.Substring(0, MaxPortalNameLength).TrimEnd();
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.Sanitize:89", 2d))
                ModLog.Every("PortalTracker.Sanitize:89", 2d, "PortalTracker.Sanitize: returns " + s + " (line 89)");
            return s;
        }

        private static bool SameName(string a, string b)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.SameName", 2d))
                ModLog.Every("PortalTracker.SameName", 2d, "PortalTracker.SameName(a=" + a + ", b=" + b + ")");
            // Both sides are trimmed and compared ignoring case, so "Home " matches "home". Null
            // counts as empty, so two unnamed portals also match.
            bool value = String.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.SameName:95", 2d))
                ModLog.Every("PortalTracker.SameName:95", 2d, "PortalTracker.SameName: returns " + value + " (line 95)");
            return value;
        }

        // Client hook for the Teleport patch: the local player used a portal with this tag.
        public static void OnLocalPortalUsed(string portal)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.OnLocalPortalUsed", 2d))
                ModLog.Every("PortalTracker.OnLocalPortalUsed", 2d, "PortalTracker.OnLocalPortalUsed(portal=" + portal + ")");
            // Sanitize at entry too: the value flows into the RPC payload and the
            // comparison against _pending below.
            portal = Sanitize(portal);
            FFLog.Verbose("PortalTracker: local player took portal '" + portal + "'");

            // Anyone whose stored portal matches the one I just used is cleared.
            var toClear = new List<string>();
            // Keys are collected first and removed in a second loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (var kv in _pending)
                if (SameName(kv.Value, portal)) toClear.Add(kv.Key);
            foreach (var who in toClear)
            {
                _pending.Remove(who);
                FFLog.Verbose("PortalTracker: '" + who + "' portal info cleared (I used the same portal)");
            }

            // The clearing above happens even when the mod is inactive or sharing is off; only the
            // broadcast is skipped.
            if (!ModSettings.Active || !ModSettings.AllowFollowAndShare.Value)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.OnLocalPortalUsed:116", 2d))
                    ModLog.Every("PortalTracker.OnLocalPortalUsed:116", 2d, "PortalTracker.OnLocalPortalUsed: returns (line 116) - inputs (portal=" + portal + ")");
                return;
            }
            // With no ZRoutedRpc instance, this use is not sent and is not retried.
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("PortalTracker.OnLocalPortalUsed:118", 2d))
                    ModLog.Every("PortalTracker.OnLocalPortalUsed:118", 2d, "PortalTracker.OnLocalPortalUsed: returns (line 118) - inputs (portal=" + portal + ")");
                return;
            }

            // Everybody addresses every peer; receivers skip their own name.
            routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, portal);
        }

        // Receives another player's portal use and stores it under their name.
        private static void RPC_PortalUsed(long sender, string portal)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("PortalTracker.RPC_PortalUsed(sender=" + sender + ", portal=" + portal + ")");
            try
            {
                // While the mod is inactive, incoming uses are dropped, not stored for later.
                if (!ModSettings.Active)
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("PortalTracker.RPC_PortalUsed: returns (line 128) - inputs (sender=" + sender + ", portal=" + portal + ")");
                    return;
                }
                ZNet zNet = ZNet.instance;
                // Without ZNet there is no player list to resolve the sender from, so the message
                // is dropped.
                if (zNet == null || sender == 0L)
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("PortalTracker.RPC_PortalUsed: returns (line 131) - inputs (sender=" + sender + ", portal=" + portal + ")");
                    return;
                }

                string senderName = null;
                // Find the sender's name through the owner id of their character's ZDOID.
                foreach (var pi in zNet.GetPlayerList())
                    if (pi.m_characterID.UserID == sender)
                    { senderName = pi.m_name; break; }
                // If no player in the list has this sender id, nothing is stored, since entries
                // are keyed by name.
                if (string.IsNullOrEmpty(senderName))
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("PortalTracker.RPC_PortalUsed: returns (line 140) - inputs (sender=" + sender + ", portal=" + portal + ")");
                    return;
                }

                Player local = Player.m_localPlayer;
                // A message carrying the local player's own name is ignored, as is any message
                // that arrives before the local player exists.
                if (local == null || senderName == local.GetPlayerName())
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("PortalTracker.RPC_PortalUsed: returns (line 143) - inputs (sender=" + sender + ", portal=" + portal + ")");
                    return;
                }

                //Sanitize again: the sending build may not have done it.
                portal = Sanitize(portal);
                // The indexer overwrites, so each player keeps only their latest portal. The
                // followed-player check below compares names exactly, case included. A null
                // FollowedPlayer becomes "", which no sender name can equal here, because empty
                // names returned earlier.
                _pending[senderName] = portal;
                FFLog.Verbose("PortalTracker: '" + senderName + "' took portal '" + portal + "'");

                // Only the followed player's portals are announced.
                if (ModSettings.NotifyPortals.Value && senderName == (ModSettings.FollowedPlayer.Value ?? ""))
                    ShowLine(senderName, portal);
            }
            catch (Exception ex)
            {
                // Any exception is logged and the message discarded; an entry stored before the
                // failure stays in the map.
                if (ModLog.IsDue("PortalTracker.catch:152", 5d))
                    ModLog.Every("PortalTracker.catch:152", 5d, "PortalTracker: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 152) - the step is skipped this time and tried again later");
                FFLog.Error("PortalTracker.RPC_PortalUsed failed", ex);
            }
        }
    }
}
