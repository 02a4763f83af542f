/*
 * Loads the plugin through the Chainloader and checks what start-up creates: the load log line,
 * six config sections, three Harmony-patched methods owned by the plugin, four running features
 * and five hub tabs. Engine.Shutdown must undo the patches, the installer and the tabs.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using FocusFollowedPlayer.Bootstrap;
using HarmonyLib;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Counts methods carrying a patch owned by the plugin GUID; a method without patch info
        /// counts as not owned.
        /// </summary>
        private static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m)?.Owners.Contains(World.Guid) == true);

        [Fact]
        public void PluginLoadsThroughTheChainloaderAndDestroyingItUndoesEverything()
        {
            var world = new World().Start();

            Assert.True(Chainloader.PluginInfos.ContainsKey(World.Guid));
            Assert.True(World.Logged("FocusFollowedPlayer 2.0.2 loaded"));
            string[] sections = File.ReadAllLines(world.CfgPath).Where(l => l.StartsWith("[")).ToArray();
            Assert.Equal(new[] { "[Arrow]", "[DebugLog]", "[General]", "[Glow]", "[Notifications]", "[Server]" }, sections);
            Assert.Equal(3, PatchedMethods());
            Assert.Equal(4, ModInstaller.Current.Features.Count);
            Assert.All(ModInstaller.Current.Features.All, f => Assert.True(ModInstaller.Current.Features.IsRunning(f.Id)));
            Assert.Equal(5, KyHub.Tabs(World.Guid).Count());

            // Shutting down must leave no patch, no current installer and no hub tab behind.
            Engine.Shutdown();

            Assert.Equal(0, PatchedMethods());
            Assert.Null(ModInstaller.Current);
            Assert.Empty(KyHub.Tabs(World.Guid));
        }
    }
}
