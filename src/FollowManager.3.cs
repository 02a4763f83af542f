/*
 * Decides whether a character's health bar is hidden while a followed player is online, lists the
 * other players' names, and reports each player's online state, position source and distance.
 * ShouldHide checks the plugin switches, then asks IsFollowedOnline, which reruns GetStatus at
 * most every 0.5 s of unscaled time for the same name. GetStatus looks at rendered players first,
 * then at ZNet's player list. MarkDenied stores a timestamp that IsDenied honours for 60 s,
 * unfollows a matching name and notifies the local player.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FocusFollowedPlayer
{
    public static class FollowManager
    {
        public enum PositionSource { None, Nearby, Map }

        /// <summary>
        /// Distance stays -1 when there is no local player or the source gives no position, and
        /// Describe then leaves out the metres.
        /// </summary>
        public class PlayerStatus
        {
            public string Name;
            public bool Online;
            public PositionSource Source;
            public float Distance = -1f;
            public bool Denied;

            public string Describe()
            {
                // Order matters: offline beats denied, and denied beats any position text.
                if (!Online) return "offline";
                if (Denied) return "does not allow following";
                // Example: Source Map with Distance -1 (no local player) gives "map".
                if (Distance < 0f && Source != PositionSource.None)
                    return Source == PositionSource.Nearby ? "nearby" : "map";
                switch (Source)
                {
                    // The "0" format rounds to whole metres, so 42.6 shows as "43".
                    case PositionSource.Nearby: return "nearby - " + Distance.ToString("0") + " m";
                    case PositionSource.Map: return "map - " + Distance.ToString("0") + " m";
                    // Reached when the player is online but listed without a public position, so
                    // Source is None.
                    default: return "position hidden";
                }
            }
        }

        // ---- health bar hiding ----

        private const float OnlineCheckInterval = 0.5f;
        /// <summary>
        /// Cache state for IsFollowedOnline: the name the cached result belongs to, the result, and
        /// the unscaled time after which it is checked again.
        /// </summary>
        private static string _onlineName;
        private static bool _online;
        private static float _nextOnlineCheck;

        /// <summary>True if this character's health bar is hidden: any other player while the followed player is online.</summary>
        public static bool ShouldHide(Character c)
        {
            if (!Plugin.Active) return false;
            if (Plugin.ShowHealthOfAllPlayers.Value) return false;
            string followed = Plugin.FollowedPlayer.Value;
            if (string.IsNullOrEmpty(followed)) return false;
            var p = c as Player;
            // The local player and non-player characters never lose their bar.
            if (p == null || p == Player.m_localPlayer) return false;
            // While the followed player is offline nothing is hidden.
            if (!IsFollowedOnline(followed)) return false;

            string name = p.GetPlayerName();
            // Only an exact, case-sensitive name match keeps its bar.
            bool hide = name != followed;
            if (FFLog.IsVerbose)
            {
                // Per-name keys let each player log once per 10 s instead of once per frame.
                if (hide) FFLog.Every("hide:" + name, 10f, "ShouldHide: hiding health bar of '" + name + "' (following '" + followed + "')");
                else FFLog.Every("keep:" + name, 10f, "ShouldHide: keeping health bar of followed player '" + name + "'");
            }
            return hide;
        }

        // The online check is cached for a short time: ShouldHide runs for every health bar every frame.
        private static bool IsFollowedOnline(string name)
        {
            // Unscaled time keeps the cache expiring even when the game's time scale is 0.
            float now = Time.unscaledTime;
            // A different name skips the cache at once; otherwise, after a check at 3.0 s, calls
            // up to 3.5 s reuse the result.
            if (name == _onlineName && now < _nextOnlineCheck) return _online;
            _onlineName = name;
            _nextOnlineCheck = now + OnlineCheckInterval;
            bool online = GetStatus(name).Online;
            if (FFLog.IsVerbose)
                FFLog.Every("followed-online", 10f, "ShouldHide: followed player '" + name + "' online=" + online);
            _online = online;
            return online;
        }

        // ---- name management for new players ----

        /// <summary>Every player currently reachable in the world, except us.</summary>
        public static List<string> GetOtherPlayerNames()
        {
            // Without a local player, me is empty and no non-empty name is filtered out.
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            var names = new List<string>();

            // Preferred source: the server's own player list. On a DEDICATED server there is no rendered
            // Player object at range (only netviews), so Player.GetAllPlayers alone sees nobody; the
            // server's player list works everywhere.
            var znet = ZNet.instance;
            if (znet != null)
            {
                var list = znet.GetPlayerList();
                for (int i = 0; i < list.Count; i++)
                    if (!string.IsNullOrEmpty(list[i].m_name) && list[i].m_name != me)
                        names.Add(list[i].m_name);
            }

            bool fallbackToNearby = false;
            // Rendered players are used only when the ZNet list produced no other names.
            if (names.Count == 0)
            {
                // Local player / client-side: fall back to the rendered players in range
                fallbackToNearby = true;
                foreach (var p in Player.GetAllPlayers())
                    if (p != null && p != Player.m_localPlayer) names.Add(p.GetPlayerName());
            }

            // Distinct removes names found twice; the list is sorted by the default string order.
            var result = names.Distinct().OrderBy(n => n).ToList();
            // Verbose-only (own 5 s dedupe): this runs every frame a menu is open.
            if (FFLog.IsVerbose)
                FFLog.Every("names", 5f, "GetOtherPlayerNames: me='" + me + "', znet=" + (znet != null) + ", fallbackToNearby=" + fallbackToNearby + ", result=[" + string.Join(", ", result.ToArray()) + "]");
            return result;
        }

        // ---- "does not allow being followed" ----

        // name -> time of the last denial
        private static readonly Dictionary<string, float> _denied = new Dictionary<string, float>();
        private const float DeniedShowSeconds = 60f;

        public static void MarkDenied(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Uses scaled game time, the same clock IsDenied compares against.
            _denied[name] = Time.time;
            // An empty name passes SetFollowed even while the mod is inactive, so unfollowing
            // always goes through.
            if (Plugin.FollowedPlayer.Value == name) SetFollowed(""); // can't follow: unfollow
            Plugin.SaveIfMenuClosed();
            Notify(name + " does not allow being followed");
            FFLog.Verbose("FollowManager: '" + name + "' denied being followed");
        }

        public static bool IsDenied(string name)
        {
            if (!_denied.TryGetValue(name, out float t)) return false;
            // Expired entries are removed on lookup: denied at 100 s, a call at 161 s removes it
            // and returns false.
            if (Time.time - t > DeniedShowSeconds) { _denied.Remove(name); return false; }
            return true;
        }

        public static PlayerStatus GetStatus(string name)
        {
            var st = new PlayerStatus { Name = name, Denied = IsDenied(name) };
            var local = Player.m_localPlayer;

            // A rendered player wins over the ZNet list, so it is reported as Nearby even if it
            // also shares a map position.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == local || p.GetPlayerName() != name) continue;
                st.Online = true;
                st.Source = PositionSource.Nearby;
                if (local != null) st.Distance = Vector3.Distance(local.transform.position, p.transform.position);
                return st;
            }
            var znet = ZNet.instance;
            if (znet != null)
            {
                foreach (var info in znet.GetPlayerList())
                {
                    if (info.m_name != name) continue;
                    st.Online = true;
                    // Without a public position the player is online but Source stays None and
                    // Distance stays -1.
                    if (info.m_publicPosition)
                    {
                        st.Source = PositionSource.Map;
                        if (local != null) st.Distance = Vector3.Distance(local.transform.position, info.m_position);
                    }
                    return st;
                }
            }
            // Found in neither source: Online stays false.
            return st;
        }

        // ---- local follow administration ----

        public static void SetFollowed(string name)
        {
            // Only a non-empty name is refused while inactive.
            if (!string.IsNullOrEmpty(name) && !Plugin.Active)
            {
                FFLog.Verbose("SetFollowed: refused, mod is switched off (server=" + Plugin.ModActive + ", enabled=" + Plugin.Enabled.Value + ")");
                Notify(Plugin.ModActive ? "FocusFollowedPlayer is switched off (General > Enabled), cannot follow" : "The server admin has switched FocusFollowedPlayer off, cannot follow");
                return;
            }
            string old = Plugin.FollowedPlayer.Value;
            // Null is stored as an empty string, meaning nobody is followed.
            Plugin.FollowedPlayer.Value = name ?? "";
            FFLog.Verbose("SetFollowed: '" + old + "' -> '" + name + "'");
        }

        public static void Notify(string msg)
        {
            var p = Player.m_localPlayer;
            bool shown = p != null;
            FFLog.Verbose("Notify: " + msg + (shown ? "" : " (no local player, not shown)"));
            // Without a local player the message goes only to the verbose log.
            if (shown) p.Message(MessageHud.MessageType.TopLeft, msg);
        }
    }
}
