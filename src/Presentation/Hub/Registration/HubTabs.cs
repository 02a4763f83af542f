/*
 * Registers this mod's pages with the KyHub settings hub and tracks which hub tab is on screen.
 * RegisterModPage sets the title, subscribes OnTabShown and adds four config tabs whose contents
 * come from KyHub.ConfigEntries over named config groups. AddPlayersTab and RemovePlayersTab
 * manage the Players page separately. OnTabShown keeps the last shown mod and tab id in two static
 * fields, which AlertsPreview reads together with KyHub.IsOpen. UnregisterModPage drops the
 * subscription and the four config tabs, and judges each removal by whether the tab still exists
 * afterwards.
 */
using BepInEx.Configuration;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Presentation.Hub.ViewModels;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Presentation.Hub.Registration
{
    /// <summary>
    /// All of this mod's Kydl Hub surface, in one place: the Players page
    /// (built by <see cref="PlayersPage"/>) plus our settings tabs
    /// (Options/Glow/Arrow/Alerts), which use KyHub's config renderers.
    /// </summary>
    internal static class HubTabs
    {
        /// <summary>
        /// These ids are passed to KyHub, and RemoveTab and AlertsPreview look tabs up by the same
        /// strings, so renaming one changes which tab they find.
        /// </summary>
        internal const string PlayersId = "players";
        internal const string OptionsId = "options";
        internal const string GlowId = "glow";
        internal const string ArrowId = "arrow";
        internal const string AlertsId = "alerts";

        private const string ModGuid = Plugin.ModGuid;

        // Order of our tabs on the mod's Hub page.
        private const int PlayersOrder = 0;
        private const int OptionsOrder = 10;
        private const int GlowOrder = 20;
        private const int ArrowOrder = 30;
        private const int AlertsOrder = 40;

        /// <summary>
        /// Whether the Hub is open and showing our Alerts tab, as last reported
        /// through the TabShown event.
        /// </summary>
        internal static bool AlertsPreview =>
            KyHub.IsOpen && _shownMod == ModGuid && _shownTab == AlertsId;

        // The tab the Hub last showed - fed by the TabShown event.
        private static string _shownMod = "";
        /// <summary>
        /// Both fields start empty, so AlertsPreview stays false until TabShown fires. For example,
        /// after TabShown(ModGuid, "alerts") with the Hub open, it is true; it turns false once the
        /// Hub closes or another tab is shown.
        /// </summary>
        private static string _shownTab = "";

        /// <summary>
        /// Registers our title and Options/Glow/Arrow/Alerts pages. Returns
        /// false when any of the tabs did not register.
        /// </summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle(ModGuid, Plugin.ModName, null);
            // Unsubscribe first so a repeated registration never subscribes twice.
            KyHub.TabShown -= OnTabShown;
            KyHub.TabShown += OnTabShown;

            // Each lambda captures config and runs whenever KyHub invokes it, not during
            // registration.
            var opt = KyHub.AddTab(ModGuid, OptionsId, "Options",
                () => KyHub.ConfigEntries(config, "General", "Server", "DebugLog"), OptionsOrder);
            var glow = KyHub.AddTab(ModGuid, GlowId, "Glow",
                () => KyHub.ConfigEntries(config, "Glow"), GlowOrder);
            var arrow = KyHub.AddTab(ModGuid, ArrowId, "Arrow",
                () => KyHub.ConfigEntries(config, "Arrow"), ArrowOrder);
            var alerts = KyHub.AddTab(ModGuid, AlertsId, "Alerts",
                () => KyHub.ConfigEntries(config, "Notifications"), AlertsOrder);
            // A null tab means that registration failed. Tabs that did register stay registered
            // when another one fails, since nothing here removes them.
            bool ok = opt != null && glow != null
                && arrow != null && alerts != null;
            ModLog.Verbose("HubTabs: title + config tabs " + (ok ? "registered" : "FAILED"));
            return ok;
        }

        // Remembers which mod and tab the Hub is showing.
        private static void OnTabShown(string modGuid, string tabId)
        {
            // A null id from the event is stored as an empty string, which never equals ModGuid or
            // AlertsId.
            _shownMod = modGuid ?? "";
            _shownTab = tabId ?? "";
        }

        internal static bool AddPlayersTab()
        {
            // The Players page is added outside RegisterModPage, so it can be added and removed
            // independently of the config tabs.
            var tab = KyHub.AddPage(ModGuid, PlayersId, "Players",
                PlayersPage.Build, PlayersOrder, 2);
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
            // Non-short-circuit: every tab gets its removal attempt.
            bool ok = RemoveTab(OptionsId) & RemoveTab(GlowId) & RemoveTab(ArrowId) & RemoveTab(AlertsId);
            if (RuleLog.IsOn())
                ModLog.Verbose("HubTabs.UnregisterModPage: returns " + ok + " (line 65)");
            return ok;
        }

        // HasTab is the whole answer: success means the tab is gone afterwards,
        // whatever RemoveTab reported.
        private static bool RemoveTab(string id)
        {
            // The reported flag only shapes the log message. A tab that was never registered still
            // counts as removed, because HasTab then finds nothing.
            bool reported = KyHub.RemoveTab(ModGuid, id);
            bool gone = !KyHub.HasTab(ModGuid, id);
            ModLog.Verbose("HubTabs: tab '" + id + "' " + (reported ? "removed" : "was not registered")
                + (gone ? "" : " - STILL THERE"));
            return gone;
        }
    }
}
