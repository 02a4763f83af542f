/*
 * Holds private check methods, each returning a PASS, FAIL or SKIP string; they take no arguments
 * and only write verbose log lines. The startup checks confirm that the settings were bound, that
 * the installer ran and registered at least one feature, and that the required core plugin is in
 * BepInEx's loaded plugin table. The world check needs a local player to exist.
 */
using BepInEx.Bootstrap;
using KydlCore.Common;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Configuration;
using UnityEngine;

namespace FocusFollowedPlayer.Testing
{
    // Checks that run inside a running game. Each check returns "PASS: ...", "FAIL: ..." (something
    // is actually wrong) or "SKIP: ..." (cannot run from this spot, not a failure).
    internal static class InGameTests
    {
        // --- Startup ---
        private static string Startup_ConfigBound()
        {
            if (ModSettings.Enabled == null) return "FAIL: ModSettings.Bind did not run (Enabled is null)";
            // A mod that is bound but switched off is reported as SKIP, so a disabled config does
            // not count as a failure.
            if (!ModSettings.On) return "SKIP: EnableMod is off in the config";
            return "PASS: EnableMod on";
        }
        private static string Startup_FeaturesInstalled()
        {
            var inst = ModInstaller.Current;
            if (inst == null) return "FAIL: ModInstaller.Install did not run";
            int running = 0;
            foreach (var f in inst.Features.All) if (inst.Features.IsRunning(f.Id)) running++;
            ModLog.Verbose("InGameTests: Startup_FeaturesInstalled " + inst.Features.Count + " feature(s), " + running + " running");
            // Only an empty feature registry fails; the running count is reported, and zero
            // running features still passes.
            if (inst.Features.Count <= 0) return "FAIL: no feature registered";
            return "PASS: " + inst.Features.Count + " feature(s), " + running + " running";
        }
        private static string Startup_CoreLoaded()
        {
            bool core = Chainloader.PluginInfos.ContainsKey("com.velvemex.KydlCore");
            ModLog.Verbose("InGameTests: Startup_CoreLoaded " + core);
            if (!core) return "FAIL: com.velvemex.KydlCore is not loaded (this mod requires it)";
            return "PASS: com.velvemex.KydlCore is loaded";
        }

        // --- World ---
        private static string World_PlayerPresent()
        {
            var p = Player.m_localPlayer;
            ModLog.Verbose("InGameTests: World_PlayerPresent player " + (p != null ? p.GetPlayerName() : "null"));
            if (p == null) return "FAIL: no local player 5 s after the world loaded";
            return "PASS: " + p.GetPlayerName() + " at " + p.transform.position.ToString("F1");
        }
    }
}
