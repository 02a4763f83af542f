using System.Collections.Generic;
using System.Linq;
using FocusFollowedPlayer.Configuration;
using UnityEngine;

namespace FocusFollowedPlayer
{
    public static class FollowManager
    {
        /// <summary>
        /// Denial time per player name, in Time.time. Expired entries are removed only when
        /// IsDenied reads them.
        /// </summary>
        private static readonly Dictionary<string, float> _denied = new Dictionary<string, float>();

        // Hiding other players' health bars is checked per bar per frame, while
        // the followed name almost never changes. Cache the followed player's
        // online state for a short interval so the per frame cost is a string
        // compare.
        private const float OnlineCheckInterval = 0.5f;
        /// <summary>
        /// The cache is keyed by name, so a different followed name forces a fresh check at once.
        /// </summary>
        private static string _onlineName;
        private static bool _online;
        private static float _nextOnlineCheck;

        // Denied markers expire after this many seconds.
        private const float DeniedShowSeconds = 60f;

        /// <summary>
        /// Whether a player's health bar should be hidden: the mod is active,
        /// showing the health of all players is off, a followed player is set
        /// and online, and this player is someone else.
        /// </summary>
        public static bool ShouldHide(Character c)
        {
            if (!ModSettings.Active)
                return false; // Mod switched off, touch nothing
            if (ModSettings.ShowHealthOfAllPlayers.Value)
                return false;
            string name = ModSettings.FollowedPlayer.Value;
            if (string.IsNullOrEmpty(name))
                return false;
            // Only player health bars are affected; other characters are never hidden.
            if (!(c is Player p))
                return false;
            // The local player's own bar is never hidden.
            if (p == Player.m_localPlayer)
                return false;
            if (!IsFollowedOnline(name))
                return false;

            string playerName = p.GetPlayerName();
            // The name compare is exact and case sensitive.
            bool hide = playerName != name;
            if (FFLog.IsVerbose)
            {
                // Keys are per player, so each player's line is throttled separately.
                if (hide)
                    FFLog.Every("hide:" + playerName, 10f, $"ShouldHide: hiding health bar of '{playerName}' (following '{name}')");
                else
                    FFLog.Every("keep:" + playerName, 10f, $"ShouldHide: keeping health bar of followed player '{playerName}'");
            }

            return hide;
        }

        /// <summary>
        /// Whether the followed player, by name, is actually in the world. When
        /// they are not, nobody's health bar is hidden. A change is picked up
        /// within OnlineCheckInterval.
        /// </summary>
        private static bool IsFollowedOnline(string name)
        {
            // Unscaled time keeps the cache expiring while the time scale is 0.
            float now = Time.unscaledTime;
            if (name == _onlineName && now < _nextOnlineCheck)
                return _online;

            _onlineName = name;
            _nextOnlineCheck = now + OnlineCheckInterval;
            // Online here means loaded nearby or present in the server player list.
            bool online = GetStatus(name).Online;
            if (FFLog.IsVerbose)
                FFLog.Every("followed-online", 10f, $"ShouldHide: followed player '{name}' online={online}");
            _online = online;
            return online;
        }

        /// <summary>
        /// Distinct, sorted names of everyone but the local player, matched by name against the
        /// server list.
        /// </summary>
        public static List<string> GetOtherPlayerNames()
        {
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            List<string> names = new List<string>();
            ZNet net = ZNet.instance;
            if (net != null)
            {
                foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                {
                    if (!string.IsNullOrEmpty(info.m_name) && info.m_name != me)
                        names.Add(info.m_name);
                }
            }

            // When the server player list yields nobody, fall back to whoever
            // is nearby.
            bool nearbyFallback = false;
            // In the nearby fallback, the local player is excluded by reference rather than by
            // name.
            if (names.Count == 0)
            {
                nearbyFallback = true;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null && p != Player.m_localPlayer)
                        names.Add(p.GetPlayerName());
                }
            }

            // Distinct merges players who share a name. OrderBy uses the default,
            // culture-sensitive string comparison.
            List<string> result = names.Distinct().OrderBy(n => n).ToList();
            if (FFLog.IsVerbose)
                FFLog.Every("names", 5f, $"GetOtherPlayerNames: me='{me}', znet={net != null}, fallbackToNearby={nearbyFallback}, result=[{string.Join(", ", result.ToArray())}]");
            return result;
        }

        /// <summary>
        /// A player refused being followed. Remember it for a while so the UI
        /// can show it, and release the follow if it was about the current
        /// target.
        /// </summary>
        public static void MarkDenied(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;
            // A repeated denial refreshes the time and restarts the 60 s window.
            _denied[name] = Time.time;
            // Only the current target is released. A denial from anyone else just marks them.
            if (ModSettings.FollowedPlayer.Value == name)
                SetFollowed("");
            ModSettings.SaveIfMenuClosed();
            Notify(name + " does not allow being followed");
            FFLog.Verbose($"FollowManager: '{name}' denied being followed");
        }

        public static bool IsDenied(string name)
        {
            if (!_denied.TryGetValue(name, out float at))
                return false;
            if (Time.time - at > DeniedShowSeconds)
            {
                _denied.Remove(name);
                return false;
            }
            return true;
        }

        public enum PositionSource { None, Nearby, Map }

        /// <summary>
        /// Where another player can currently be tracked, for the UI. Online
        /// means on this server; Online without a source means their position
        /// is not available. Distance is only set for Nearby and Map when
        /// there is a local player.
        /// </summary>
        public class PlayerStatus
        {
            public string Name;
            public bool Online;
            public PositionSource Source;
            public bool Denied;
            public float Distance = -1f;

            public string Describe()
            {
                if (!Online)
                    return "offline";
                if (Denied)
                    return "does not allow following";
                // Nearby or Map without a distance (no local player) shows only the source.
                if (Distance < 0f && Source != PositionSource.None)
                    return Source == PositionSource.Map ? "map" : "nearby";
                // Denied is checked before the source, so a denied player never shows a distance.
                switch (Source)
                {
                    case PositionSource.Nearby:
                        return "nearby - " + Distance.ToString("0") + " m";
                    case PositionSource.Map:
                        return "map - " + Distance.ToString("0") + " m";
                    default:
                        return "position hidden";
                }
            }
        }

        public static PlayerStatus GetStatus(string name)
        {
            PlayerStatus ps = new PlayerStatus { Name = name, Denied = IsDenied(name) };
            Player me = Player.m_localPlayer;
            // A loaded nearby player takes precedence over the server list, and the distance comes
            // from their actual transform.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me || p.GetPlayerName() != name)
                    continue;
                ps.Online = true;
                ps.Source = PositionSource.Nearby;
                if (me != null)
                    ps.Distance = Vector3.Distance(me.transform.position, p.transform.position);
                return ps;
            }

            ZNet net = ZNet.instance;
            if (net != null)
            {
                foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                {
                    if (info.m_name != name)
                        continue;
                    ps.Online = true;
                    // Without a public position the player stays Online with Source None, which
                    // shows "position hidden".
                    if (info.m_publicPosition)
                    {
                        ps.Source = PositionSource.Map;
                        if (me != null)
                            ps.Distance = Vector3.Distance(me.transform.position, info.m_position);
                    }
                    return ps;
                }
            }
            return ps;
        }

        public static void SetFollowed(string name)
        {
            // Following someone requires the mod to be active; releases (empty
            // name) are always allowed.
            if (!string.IsNullOrEmpty(name) && !ModSettings.Active)
            {
                FFLog.Verbose("SetFollowed: refused, mod is switched off (server=" + ModSettings.ModActive
                              + ", enabled=" + ModSettings.Enabled.Value + ")");
                // ModActive false means the server switched the mod off; otherwise the local
                // Enabled setting did.
                Notify(ModSettings.ModActive
                    ? "FocusFollowedPlayer is switched off (General > Enabled), cannot follow"
                    : "The server admin has switched FocusFollowedPlayer off, cannot follow");
                return;
            }

            string previous = ModSettings.FollowedPlayer.Value;
            // A null name is stored as an empty string.
            ModSettings.FollowedPlayer.Value = name ?? "";
            FFLog.Verbose($"SetFollowed: '{previous}' -> '{name}'");
        }

        public static void Notify(string msg)
        {
            Player p = Player.m_localPlayer;
            bool shown = p != null;
            // Every message is logged; it is shown on screen only when there is a local player.
            FFLog.Verbose($"Notify: {msg}" + (shown ? "" : " (no local player, not shown)"));
            if (shown)
                p.Message(MessageHud.MessageType.TopLeft, msg);
        }
    }
}
