/*
 * Self-test checks for the mod, each a private static method that returns a result string starting
 * with PASS, FAIL or SKIP followed by a short detail; the self-test hook passes this class's type
 * to TestLabSupport.RunInGameTests. The startup checks confirm that the config was bound, that the
 * installer ran and registered features, and that the required core plugin is loaded. The world
 * check confirms a local player exists.
 */
using BepInEx.Bootstrap;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Configuration;
using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace FocusFollowedPlayer.Testing
{
    /// <summary>
    /// In-game self tests for FocusFollowedPlayer, run through the self test hook. Smoke, not depth.
    /// </summary>
    internal static class InGameTests
    {
        // ---- Startup ---------------------------------------------------------------------------

        private static string Startup_ConfigBound()
        {
            // A null Enabled entry means Bind never ran; a bound config with the mod switched off
            // is reported as SKIP, not FAIL.
            if (ModSettings.Enabled == null)
                return "FAIL: ModSettings.Bind did not run (Enabled is null)";
            if (!ModSettings.On)
                return "SKIP: EnableMod is off in the config";
            return "PASS: EnableMod on";
        }


        private static string Startup_FeaturesInstalled()
        {
            ModInstaller inst = ModInstaller.Current;
            if (inst == null)
                return "FAIL: ModInstaller.Install did not run";

            int running = 0;
            // Only registered features count toward the result: one registered but stopped feature
            // still passes, while zero registered fails.
            foreach (IFeature f in inst.Features.All)
                if (inst.Features.IsRunning(f.Id))
                    running++;

            ModLog.Verbose($"InGameTests: Startup_FeaturesInstalled {inst.Features.Count} feature(s), {running} running");
            if (inst.Features.Count <= 0)
                return "FAIL: no feature registered";
            return $"PASS: {inst.Features.Count} feature(s), {running} running";
        }


        private static string Startup_CoreLoaded()
        {
            // Looks up the required core plugin by its GUID in the table of plugins the BepInEx
            // chainloader has loaded.
            bool present = Chainloader.PluginInfos.ContainsKey("com.velvemex.KydlCore");
            ModLog.Verbose($"InGameTests: Startup_CoreLoaded {present}");
            if (!present)
                return "FAIL: com.velvemex.KydlCore is not loaded (this mod requires it)";
            return "PASS: com.velvemex.KydlCore is loaded";
        }

        // ---- World -----------------------------------------------------------------------------

        private static string World_PlayerPresent()
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose($"InGameTests: World_PlayerPresent player {(p != null ? p.GetPlayerName() : "null")}");
            if (p == null)
                return "FAIL: no local player 5 s after the world loaded";
            return $"PASS: {p.GetPlayerName()} at {p.transform.position.ToString("F1")}";
        }
    }
}
