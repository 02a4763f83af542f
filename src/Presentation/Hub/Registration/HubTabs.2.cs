/*
 * Registers this mod's tabs with KyHub and tracks which tab is shown. RegisterModPage adds the
 * four config tabs, each listing config sections, and subscribes to TabShown, which keeps
 * _shownMod and _shownTab current. AlertsPreview combines those with KyHub.IsOpen. The Players
 * page is added and removed separately, and each removal counts as success only if the tab is gone
 * afterwards.
 */
using BepInEx.Configuration;
using FocusFollowedPlayer.Presentation.Hub.ViewModels;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Presentation.Hub.Registration
{
    // Hub tabs: the Players page plus the Options, Glow, Arrow and Alerts config tabs.
    internal static class HubTabs
    {
        private const string ModId = "com.velvemex.FocusFollowedPlayer";
        internal const string PlayersId = "players";
        internal const string OptionsId = "options";
        internal const string GlowId = "glow";
        internal const string ArrowId = "arrow";
        internal const string AlertsId = "alerts";
        /// <summary>
        /// Order values are spaced by ten with Players first.
        /// </summary>
        private const int PlayersOrder = 0;
        private const int OptionsOrder = 10;
        private const int GlowOrder = 20;
        private const int ArrowOrder = 30;
        private const int AlertsOrder = 40;

        /// <summary>
        /// True only while the hub is open on this mod's Alerts tab; NotificationHud polls it every
        /// frame to show its preview box.
        /// </summary>
        internal static bool AlertsPreview
        {
            get { return KyHub.IsOpen && _shownMod == ModId && _shownTab == AlertsId; }
        }

        private static string _shownMod = "";
        private static string _shownTab = "";

        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle(ModId, "FocusFollowedPlayer", null);
            // Unsubscribing first keeps repeated registration from adding the handler twice.
            KyHub.TabShown -= OnTabShown;
            KyHub.TabShown += OnTabShown;
            KyTab options = KyHub.AddTab(ModId, OptionsId, "Options", delegate { return KyHub.ConfigEntries(config, "General", "Server", "DebugLog"); }, OptionsOrder);
            KyTab glow = KyHub.AddTab(ModId, GlowId, "Glow", delegate { return KyHub.ConfigEntries(config, "Glow"); }, GlowOrder);
            KyTab arrow = KyHub.AddTab(ModId, ArrowId, "Arrow", delegate { return KyHub.ConfigEntries(config, "Arrow"); }, ArrowOrder);
            KyTab alerts = KyHub.AddTab(ModId, AlertsId, "Alerts", delegate { return KyHub.ConfigEntries(config, "Notifications"); }, AlertsOrder);
            // Reports success only when all four tabs were created.
            bool ok = options != null && glow != null && arrow != null && alerts != null;
            ModLog.Verbose("HubTabs: title + config tabs " + (ok ? "registered" : "FAILED"));
            return ok;
        }

        private static void OnTabShown(string modGuid, string tabId)
        {
            _shownMod = modGuid ?? "";
            _shownTab = tabId ?? "";
        }

        internal static bool AddPlayersTab()
        {
            KyTab tab = KyHub.AddPage(ModId, PlayersId, "Players", PlayersPage.Build, PlayersOrder);
            ModLog.Verbose("HubTabs: players tab " + (tab != null ? "registered" : "FAILED"));
            return tab != null;
        }

        internal static bool RemovePlayersTab()
        {
            return RemoveTab(PlayersId);
        }

        internal static bool UnregisterModPage()
        {
            KyHub.TabShown -= OnTabShown;
            // Uses & instead of && so every tab removal runs even after one fails.
            return RemoveTab(OptionsId) & RemoveTab(GlowId) & RemoveTab(ArrowId) & RemoveTab(AlertsId);
        }

        /// <summary>
        /// Returns true when the tab is absent afterwards, even if it was never registered; removed
        /// only changes the log text.
        /// </summary>
        private static bool RemoveTab(string id)
        {
            bool removed = KyHub.RemoveTab(ModId, id);
            bool gone = !KyHub.HasTab(ModId, id);
            ModLog.Verbose("HubTabs: tab '" + id + "' " + (removed ? "removed" : "was not registered") + (gone ? "" : " - STILL THERE"));
            return gone;
        }
    }
}
