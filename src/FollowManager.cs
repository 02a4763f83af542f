/*
 * Decides, for each Character whose health bar is drawn, whether that bar is hidden, and tracks
 * the followed player's status. ShouldHide reads the followed name from
 * ModSettings.FollowedPlayer, which SetFollowed writes. It asks IsFollowedOnline, which caches
 * GetStatus's answer for half a second so per-bar calls stay cheap. GetStatus looks first at
 * players present on this machine, then at ZNet's server player list, and folds in the deny memory
 * that MarkDenied fills and IsDenied expires. Notify reports refusals and denies to the local
 * player.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using KydlCore.Common;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Core;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// Everything about which player we follow: online, reachable or not, whether they
    /// allow being followed at all, the selected player and whose health bars are hidden.
    /// </summary>
    public static class FollowManager
    {
        // --- deciding which health bars to hide ---

        // how often the followed player's online state is checked at most - not once per
        // redrawn bar
        private const float OnlineCheckInterval = 0.5f;
        /// <summary>
        /// Cache for IsFollowedOnline: the name last checked, its answer, and the unscaled time
        /// after which it is checked again. A different name always forces a fresh check.
        /// </summary>
        private static string _onlineName;
        private static bool _online;
        private static float _nextOnlineCheck;

        /// <summary>
        /// The hide rule for any Character: true means its health bar has to be hidden.
        /// Enemies, the local player and the followed player keep their bars.
        /// </summary>
        public static bool ShouldHide(Character c)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide", 2.0)) { ModLog.Every("FollowManager.ShouldHide", 2.0, "FollowManager.ShouldHide(c=" + c + ")"); }
            // The early returns run from cheapest to costliest, so the online lookup is reached
            // only when every other rule still allows hiding.
            if (!ModSettings.Active)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:17", 2.0)) { ModLog.Every("FollowManager.ShouldHide:17", 2.0, "FollowManager.ShouldHide: returns false (line 17) - inputs (c=" + c + ")"); }
                return false;
            }
            if (ModSettings.ShowHealthOfAllPlayers.Value)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:18", 2.0)) { ModLog.Every("FollowManager.ShouldHide:18", 2.0, "FollowManager.ShouldHide: returns false (line 18) - inputs (c=" + c + ")"); }
                return false;
            }

            string followed = ModSettings.FollowedPlayer.Value;
            if (string.IsNullOrEmpty(followed))
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:21", 2.0)) { ModLog.Every("FollowManager.ShouldHide:21", 2.0, "FollowManager.ShouldHide: returns false (line 21) - inputs (c=" + c + ")"); }
                return false;
            }
            // Only players are ever hidden, so creatures and other non-Player characters always
            // keep their bars.
            Player player = c as Player;
            if (player == null)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:24", 2.0)) { ModLog.Every("FollowManager.ShouldHide:24", 2.0, "FollowManager.ShouldHide: returns false (line 24) - inputs (c=" + c + ")"); }
                return false;
            }
            if (player == Player.m_localPlayer)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:25", 2.0)) { ModLog.Every("FollowManager.ShouldHide:25", 2.0, "FollowManager.ShouldHide: returns false (line 25) - inputs (c=" + c + ")"); }
                return false;
            }

            // the selected player is offline: hiding every other bar would leave none, so
            // nothing is hidden until they are back
            if (!IsFollowedOnline(followed))
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:29", 2.0)) { ModLog.Every("FollowManager.ShouldHide:29", 2.0, "FollowManager.ShouldHide: returns false (line 29) - inputs (c=" + c + ")"); }
                return false;
            }

            // The comparison is exact and case-sensitive: when following 'X', a player named 'x'
            // is hidden.
            string playerName = player.GetPlayerName();
            bool hide = playerName != followed;

            // Without verbose logging the answer is returned at once, which skips building the
            // per-name log strings on every bar draw.
            if (!FFLog.IsVerbose)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:33", 2.0)) { ModLog.Every("FollowManager.ShouldHide:33", 2.0, "FollowManager.ShouldHide: returns " + hide + " (line 33) - when !FFLog.IsVerbose: FFLog.IsVerbose=" + FFLog.IsVerbose); }
                return hide;
            }

            if (hide)
            {
                // The log key includes the player name, so each hidden or kept player gets its own
                // 10 second log interval.
                FFLog.Every("hide:" + playerName, 10f,
                    "ShouldHide: hiding health bar of '" + playerName +
                    "' (following '" + followed + "')");
            }
            else
            {
                FFLog.Every("keep:" + playerName, 10f,
                    "ShouldHide: keeping health bar of followed player '" + playerName + "'");
            }
            if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.ShouldHide:38", 2.0)) { ModLog.Every("FollowManager.ShouldHide:38", 2.0, "FollowManager.ShouldHide: returns " + hide + " (line 38)"); }
            return hide;
        }

        // is the followed player online - somewhere on the server, not just within sight -
        // refreshed at most two times a second
        private static bool IsFollowedOnline(string name)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsFollowedOnline", 2.0)) { ModLog.Every("FollowManager.IsFollowedOnline", 2.0, "FollowManager.IsFollowedOnline(name=" + name + ")"); }
            // Time.unscaledTime is not affected by Time.timeScale, so the half-second interval
            // holds even when game time is slowed or paused.
            float now = Time.unscaledTime;
            // Example: a check at 10.0 sets the next check to 10.5. Calls for the same name at
            // 10.2 return the cached answer without scanning players.
            if (name == _onlineName && now < _nextOnlineCheck)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsFollowedOnline:51", 2.0))
                {
                    ModLog.Every("FollowManager.IsFollowedOnline:51", 2.0,
                        "FollowManager.IsFollowedOnline: returns " + _online +
                        " (line 51) - when name == _onlineName && now < _nextOnlineCheck: name=" + name +
                        ", _onlineName=" + _onlineName + ", now=" + now + ", _nextOnlineCheck=" + _nextOnlineCheck);
                }
                return _online;
            }

            // The name and deadline are stored before the lookup, so every call in the next half
            // second reuses this result.
            _onlineName = name;
            _nextOnlineCheck = now + OnlineCheckInterval;

            // Only Online is used here: a player who denies following but is online still counts
            // as online for hiding.
            bool online = GetStatus(name).Online;
            if (FFLog.IsVerbose)
            {
                FFLog.Every("followed-online", 10f,
                    "ShouldHide: followed player '" + name + "' online=" + online);
            }
            _online = online;
            if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsFollowedOnline:59", 2.0)) { ModLog.Every("FollowManager.IsFollowedOnline:59", 2.0, "FollowManager.IsFollowedOnline: returns " + online + " (line 59)"); }
            return online;
        }

        /// <summary>
        /// The players worth following: everyone on the server except me. ZNet knows all of
        /// them through its player list even when they are far away, so that is tried first;
        /// when it yields no one, the players that are present on this machine are used instead.
        /// </summary>
        public static List<string> GetOtherPlayerNames()
        {
            // When there is no local player, nobody is excluded from the ZNet names apart from
            // entries with empty names.
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

            var names = new List<string>();
            ZNet znet = ZNet.instance;
            if (znet != null)
            {
                // ZNet's list covers everyone on the server, wherever they are, so a distant
                // player can still be selected.
                foreach (ZNet.PlayerInfo info in znet.GetPlayerList())
                {
                    if (!string.IsNullOrEmpty(info.m_name) && info.m_name != me)
                    {
                        names.Add(info.m_name);
                    }
                }
            }

            bool fallbackToNearby = false;
            // The nearby fallback is used only when ZNet contributed no names at all, never to add
            // to a partial list.
            if (names.Count == 0)
            {
                // no names from ZNet: the players present on this machine
                fallbackToNearby = true;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null && p != Player.m_localPlayer)
                    {
                        names.Add(p.GetPlayerName());
                    }
                }
            }

            // de-duplicated, sorted, deterministic across frames
            List<string> result = names.Distinct().OrderBy(n => n).ToList();

            if (FFLog.IsVerbose)
            {
                FFLog.Every("names", 5f,
                    "GetOtherPlayerNames: me='" + me + "', znet=" + (znet != null) +
                    ", fallbackToNearby=" + fallbackToNearby + ", result=[" +
                    string.Join(", ", result.ToArray()) + "]");
            }
            if (RuleLog.IsOn()) { ModLog.Verbose("FollowManager.GetOtherPlayerNames: returns " + result + " (line 86)"); }
            return result;
        }

        // a player asked not to be followed: the deny is remembered for a while and the
        // selection is cleared when it is them
        public static void MarkDenied(string name)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("FollowManager.MarkDenied(name=" + name + ")"); }
            if (string.IsNullOrEmpty(name))
            {
                if (RuleLog.IsOn()) { ModLog.Verbose("FollowManager.MarkDenied: returns (line 96) - inputs (name=" + name + ")"); }
                return;
            }
            // The deny time is stored in Time.time. A second deny from the same name overwrites
            // the entry and restarts the minute.
            _denied[name] = Time.time;
            // Clearing uses an empty name, which SetFollowed accepts even while the mod is
            // switched off.
            if (ModSettings.FollowedPlayer.Value == name) { SetFollowed(""); }
            ModSettings.SaveIfMenuClosed();
            Notify(name + " does not allow being followed");
            FFLog.Verbose("FollowManager: '" + name + "' denied being followed");
        }

        // a deny counts for a minute after it came in
        private const float DeniedShowSeconds = 60f;
        /// <summary>
        /// Maps a player name to the Time.time at which their deny arrived. Entries are removed
        /// lazily by IsDenied once they are older than DeniedShowSeconds.
        /// </summary>
        private static readonly Dictionary<string, float> _denied = new Dictionary<string, float>();

        public static bool IsDenied(string name)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsDenied", 2.0)) { ModLog.Every("FollowManager.IsDenied", 2.0, "FollowManager.IsDenied(name=" + name + ")"); }
            float t;
            if (!_denied.TryGetValue(name, out t))
            {
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsDenied:108", 2.0)) { ModLog.Every("FollowManager.IsDenied:108", 2.0, "FollowManager.IsDenied: returns false (line 108) - inputs (name=" + name + ")"); }
                return false;
            }
            // Example: a deny at 100 s is still reported at 160 s, because 60 is not greater than
            // 60. At 160.1 s it is removed and false is returned, so later calls skip straight to
            // the missing-entry branch.
            if (Time.time - t > DeniedShowSeconds)
            {
                _denied.Remove(name);
                if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsDenied:109", 2.0)) { ModLog.Every("FollowManager.IsDenied:109", 2.0, "FollowManager.IsDenied: returns false (line 109) - inputs (name=" + name + ")"); }
                return false;
            }
            if (RuleLog.IsOn() && ModLog.IsDue("FollowManager.IsDenied:110", 2.0)) { ModLog.Every("FollowManager.IsDenied:110", 2.0, "FollowManager.IsDenied: returns true (line 110) - inputs (name=" + name + ")"); }
            return true;
        }

        // --- reachability ---

        /// <summary>How a player's position is known.</summary>
        public enum PositionSource
        {
            /// <summary>
            /// No position is known: either the player is offline or the server list does not
            /// publish their position.
            /// </summary>
            None,
            /// <summary>Near the local player: real distance.</summary>
            Nearby,
            /// <summary>Outside sight: position from the server's player list, only when public.</summary>
            Map,
        }

        /// <summary>Where a followed player is now: online, distance, denying the follow.</summary>
        public class PlayerStatus
        {
            public string Name;
            public bool Online;
            public PositionSource Source;
            /// <summary>
            /// -1 means no distance is known. That happens when there is no local player to measure
            /// from, or the source is None.
            /// </summary>
            public float Distance = -1f;
            public bool Denied;

            public string Describe()
            {
                if (!Online)
                {
                    if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.Describe: returns \"offline\" (line 127) - online=" + Online); }
                    return "offline";
                }
                if (Denied)
                {
                    if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.Describe: returns \"does not allow following\" (line 128) - denied=" + Denied); }
                    return "does not allow following";
                }
                // A known source without a distance, such as a nearby player while there is no
                // local player, is reported by source alone.
                if (Distance < 0f && Source != PositionSource.None)
                {
                    string where = Source == PositionSource.Nearby ? "nearby" : "map";
                    if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.Describe: returns " + where + " (line 129) - when Distance < 0f && Source != PositionSource.None: PositionSource.None=" + PositionSource.None); }
                    return where;
                }
                // Distances are rounded to whole metres, e.g. 12.6 becomes "nearby - 13 m". An
                // online player with source None falls to "position hidden".
                switch (Source)
                {
                    case PositionSource.Nearby:
                    {
                        string text = "nearby - " + Distance.ToString("0") + " m";
                        if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.Describe: returns " + text + " (line 132)"); }
                        return text;
                    }
                    case PositionSource.Map:
                    {
                        string text = "map - " + Distance.ToString("0") + " m";
                        if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.Describe: returns " + text + " (line 133)"); }
                        return text;
                    }
                    default:
                        if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.Describe: returns \"position hidden\" (line 134) - online=" + Online + ", denied=" + Denied); }
                        return "position hidden";
                }
            }
        }

        public static PlayerStatus GetStatus(string name)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PlayerStatus.GetStatus", 2.0)) { ModLog.Every("PlayerStatus.GetStatus", 2.0, "PlayerStatus.GetStatus(name=" + name + ")"); }
            // Denied is filled in before the search and does not depend on whether the player is
            // found. Calling IsDenied here can also drop an expired deny entry.
            var s = new PlayerStatus { Name = name, Denied = IsDenied(name) };
            Player me = Player.m_localPlayer;

            // Players present on this machine are checked first because they give a real distance.
            // The first name match wins.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me) { continue; }
                if (p.GetPlayerName() != name) { continue; }
                s.Online = true;
                s.Source = PositionSource.Nearby;
                if (me != null) { s.Distance = Vector3.Distance(me.transform.position, p.transform.position); }
                if (RuleLog.IsOn() && ModLog.IsDue("PlayerStatus.GetStatus:152", 2.0)) { ModLog.Every("PlayerStatus.GetStatus:152", 2.0, "PlayerStatus.GetStatus: returns " + s + " (line 152)"); }
                return s;
            }

            // not near the local player - the server's player list knows them even when out of sight
            ZNet znet = ZNet.instance;
            if (znet != null)
            {
                foreach (ZNet.PlayerInfo info in znet.GetPlayerList())
                {
                    if (info.m_name != name) { continue; }
                    s.Online = true;
                    // A player found only in the server list is online. Their source and distance
                    // are set only when their position is public; otherwise the source stays None
                    // and the distance stays -1.
                    if (info.m_publicPosition)
                    {
                        s.Source = PositionSource.Map;
                        if (me != null) { s.Distance = Vector3.Distance(me.transform.position, info.m_position); }
                    }
                    if (RuleLog.IsOn() && ModLog.IsDue("PlayerStatus.GetStatus:167", 2.0)) { ModLog.Every("PlayerStatus.GetStatus:167", 2.0, "PlayerStatus.GetStatus: returns " + s + " (line 167)"); }
                    return s;
                }
            }
            if (RuleLog.IsOn() && ModLog.IsDue("PlayerStatus.GetStatus:170", 2.0)) { ModLog.Every("PlayerStatus.GetStatus:170", 2.0, "PlayerStatus.GetStatus: returns " + s + " (line 170)"); }
            // Not found anywhere: Online stays false, so Describe reports "offline".
            return s;
        }

        // --- actions ---

        /// <summary>
        /// Selects the followed player; an empty name clears the selection. Refused while the
        /// mod is switched off.
        /// </summary>
        public static void SetFollowed(string name)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.SetFollowed(name=" + name + ")"); }
            // Only selecting someone is refused while the mod is off. Clearing with an empty or
            // null name always goes through.
            if (!string.IsNullOrEmpty(name) && !ModSettings.Active)
            {
                FFLog.Verbose("SetFollowed: refused, mod is switched off (server=" + ModSettings.ModActive +
                              ", enabled=" + ModSettings.Enabled.Value + ")");
                // When ModActive is true, the switch-off must come from the local Enabled setting,
                // so the message names that setting; otherwise the server side is named.
                Notify(ModSettings.ModActive
                    ? "FocusFollowedPlayer is switched off (General > Enabled), cannot follow"
                    : "The server admin has switched FocusFollowedPlayer off, cannot follow");
                if (RuleLog.IsOn()) { ModLog.Verbose("PlayerStatus.SetFollowed: returns (line 183) - inputs (name=" + name + ")"); }
                return;
            }
            string previous = ModSettings.FollowedPlayer.Value;
            // A null name is stored as an empty string, so readers such as ShouldHide only ever
            // see an empty or filled name.
            ModSettings.FollowedPlayer.Value = name ?? "";
            FFLog.Verbose("SetFollowed: '" + previous + "' -> '" + name + "'");
        }

        public static void Notify(string msg)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("PlayerStatus.Notify", 2.0)) { ModLog.Every("PlayerStatus.Notify", 2.0, "PlayerStatus.Notify(msg=" + msg + ")"); }
            Player local = Player.m_localPlayer;
            // The message is always logged, but it is shown on screen only when a local player
            // exists to receive it.
            bool shown = local != null;
            FFLog.Verbose("Notify: " + msg + (shown ? "" : " (no local player, not shown)"));
            if (shown)
            {
                local.Message(MessageHud.MessageType.TopLeft, msg);
            }
        }
    }
}
