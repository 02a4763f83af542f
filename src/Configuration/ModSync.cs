/*
 * Owns the single ConfigSync object, created by KyNetwork.Register in the static initializer, and
 * lets the server decide chosen entries. Share hands one entry to the sync. ShareAdminOnly hands
 * over every admin-only entry of a file and returns how many there were. Start only logs the
 * sync's name, version and whether the mod is required on every player. ModSettings.IsAdmin and
 * Bind both go through Sync.
 */
using System;
using BepInEx.Configuration;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Core;
using KydlCore.Common;
using KydlCore.ServerSync;

namespace FocusFollowedPlayer.Configuration
{
    /// <summary>
    /// Server-configuration rules: the server decides the shared entries,
    /// clients follow.
    /// </summary>
    internal static class ModSync
    {
        /// <summary>
        /// Shared ConfigSync - everyone needs the same mod version on
        /// server and clients
        /// </summary>
        public static readonly ConfigSync Sync = KydlCore.Common.KyNetwork.Register(Plugin.ModGuid, Plugin.ModName, Plugin.ModVersion, KydlCore.Common.KyNetworkLevel.MATCH_MODS);

        /// <summary>
        /// Logs the network check once the mod has started
        /// </summary>
        public static void Start()
        {
            ModLog.Verbose("ModSync.Start: network check active for " + Sync.Name + " " + Sync.CurrentVersion + " (required on every player: " + Sync.ModRequired.ToString() + ")");
        }

        /// <summary>
        /// Join a server-config entry to ModSync so the server can push it.
        /// </summary>
        /// <returns>The shared entry</returns>
        /// <param name="entry">Config entry to get pushed by ModSync</param>
        /// <typeparam name="T">Value type of the entry</typeparam>
        public static ConfigEntry<T> Share<T>(ConfigEntry<T> entry)
        {
            // Returns what KyNetwork.Share returns, not the argument itself.
            ConfigEntry<T> shared = KydlCore.Common.KyNetwork.Share(Sync, entry);
            ModLog.Verbose("ModSync.Share: [" + entry.Definition.Section + "] " + entry.Definition.Key + " is decided by the server (mod version " + Plugin.ModVersion + ")");
            return shared;
        }

        /// <summary>
        /// Lets the server decide every admin-only entry of the file.
        /// </summary>
        /// <returns>the number of shared entries</returns>
        public static Int32 ShareAdminOnly(ConfigFile config)
        {
            // ModSettings.Bind calls this after every entry is bound, so all admin-only entries of
            // the file are counted.
            Int32 synced = KydlCore.Common.KyNetwork.ShareAdminOnly(Sync, config);
            ModLog.Verbose("ModSync.ShareAdminOnly: " + synced.ToString() + " admin-only setting(s) decided by the server");
            return synced;
        }
    }
}
