/*
 * Runs the mod inside the game's plugin lifecycle. Awake sets up logging, binds settings, adds the
 * glow, arrow and notification components, applies Harmony patches, installs the features and then
 * subscribes to setting changes so each change reconciles them. Update hot-reloads the config and
 * flushes logs. It syncs positions and flips the enable setting on the toggle key or pad button
 * while a session is active and nothing has input focus. OnDestroy unsubscribes, unpatches,
 * unloads shaders, uninstalls the features and disposes the watcher.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FocusFollowedPlayer.Glow;
using FocusFollowedPlayer.Arrow;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Gui;
using FocusFollowedPlayer.Patches;
using FocusFollowedPlayer.Portals;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace FocusFollowedPlayer.Bootstrap
{
    /// <summary>
    /// The BepInEx entry point. Slim by design - it binds the config, wires the log sink and the
    /// logger, applies the Harmony patches, hands the features to the <see cref="ModInstaller"/> conductor,
    /// runs the per-frame toggle/clean-up, and tears everything down on destroy. The behaviour
    /// lives in the installer and the features, not here.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.velvemex.KydlCore", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.FocusFollowedPlayer";
        public const string ModName = "FocusFollowedPlayer";
        public const string ModVersion = "2.0.2";

        public const string ObjPrefix = "FFP_";

        private ConfigReloader _cfgWatcher;
        private ModInstaller _installer;

        internal static Plugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // The debug check tolerates a null DebugLog because ModSettings.Bind has not run yet
            // when logging starts.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info("FocusFollowedPlayer " + ModVersion + " loaded (dll built " + File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
            ModSettings.Bind(Config);
            RuleLog.Sink = ModLog.Verbose;
            // The guard every RuleLog preview uses to stay off the hot path: it follows DebugLog.
            RuleLog.DebugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
            // Built on the same ConfigFile, so Update can poll it with Tick every frame.
            _cfgWatcher = new ConfigReloader(Config);
            gameObject.AddComponent<GlowManager>();
            gameObject.AddComponent<ArrowManager>();
            gameObject.AddComponent<NotificationHud>();
            // Patches are keyed by ModGuid so OnDestroy can remove exactly this mod's patches.
            PatchInstaller.Apply(ModGuid, Assembly.GetExecutingAssembly());
            _installer = new ModInstaller(Config);
            var installed = _installer.Install();
            ModSync.Start();
            // Subscribed only after Install, so settings written during setup never call Refresh
            // on a half-built installer.
            Config.SettingChanged += OnSettingChanged;
            ModLog.Verbose("Plugin: Awake finished (architecture " + Architecture.Tag + ", Harmony patches applied, installer " + (installed ? "ok" : "had failures") + ")");
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("Plugin.OnSettingChanged(sender={0}, e={1})", sender, e));
            var entry = e.ChangedSetting;
            // The debounce key is the setting's section/key
            FFLog.Debounced("cfg:" + entry.Definition.Section + "/" + entry.Definition.Key, "Setting changed: [" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.BoxedValue);
            // Every setting change reconciles all features, including the toggle written in
            // Update.
            if (_installer != null) _installer.Refresh();
        }

        private void Update()
        {
            if (_cfgWatcher != null) _cfgWatcher.Tick(); // in-game config-file edits hot-reload
            // One guard covers the clean-up and the key check - a throw in either skips the rest
            // of this frame's work.
            try
            {
                FFLog.Flush();
                // Position sync runs before the session checks below, so it ticks even with no
                // local player.
                PublicPositionSync.Tick();
                PublicPositionSync.TickFollowed();
                // With no network instance there is no session, so tracked portals are cleared on
                // every such frame.
                if (ZNet.instance == null) PortalTracker.Clear();
                // Skip the toggle while the player is absent, the settings hub owns its keys,
                // or a text field has focus.
                if (Player.m_localPlayer == null) { if (RuleLog.IsOn() && ModLog.IsDue("Plugin.Update:86", 2)) ModLog.Every("Plugin.Update:86", 2, "Plugin.Update: returns (line 86) - when Player.m_localPlayer == null: Player.m_localPlayer=" + Player.m_localPlayer); return; } // no session
                if (KyHub.IsOpen || IsTyping()) { if (RuleLog.IsOn() && ModLog.IsDue("Plugin.Update:87", 2)) ModLog.Every("Plugin.Update:87", 2, "Plugin.Update: returns (line 87) - when global::KydlCore.Features.Hub.Contracts.KyHub.IsOpen || IsTyping(): KydlCore.Features.Hub.Contracts.KyHub.IsOpen=" + KyHub.IsOpen); return; } // the settings hub owns its keys while open; never toggle mid-typing
                if (ModSettings.ToggleKey.Value.IsDown() || ModSettings.TogglePad.Down())
                {
                    // Writing Enabled raises SettingChanged, so the new state reaches the features
                    // through OnSettingChanged and Refresh rather than a direct call.
                    ModSettings.Enabled.Value = !ModSettings.Enabled.Value;
                    ModLog.Verbose("Plugin: toggle key pressed -> EnableMod=" + ModSettings.Enabled.Value);
                    ModSettings.SaveAll();
                    FollowManager.Notify(ModSettings.Enabled.Value ? "FocusFollowedPlayer: ON" : "FocusFollowedPlayer: OFF"); // via the mod's own speech bubble + log (not Hud.AddMessage)
                }
            }
            catch (InvalidOperationException e) { FFLog.ErrorThrottled("Plugin.Update", "Update failed", e, 10f); if (ModLog.IsDue("Plugin.Update:ioe", 5)) ModLog.Every("Plugin.Update:ioe", 5, "Plugin.Update: caught " + e.GetType().FullName + ": " + e.Message + " - this frame's key check is skipped"); }
            catch (NullReferenceException e) { FFLog.ErrorThrottled("Plugin.Update", "Update failed", e, 10f); if (ModLog.IsDue("Plugin.Update:nre", 5)) ModLog.Every("Plugin.Update:nre", 5, "Plugin.Update: caught " + e.GetType().FullName + ": " + e.Message + " - this frame's key check is skipped"); }
        }

        private static bool IsTyping()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Plugin.IsTyping", 2)) ModLog.Every("Plugin.IsTyping", 2, "Plugin.IsTyping() - chat=" + (Chat.instance != null && Chat.instance.HasFocus()) + ", console=" + Console.IsVisible() + ", text=" + TextInput.IsVisible() + ", menu=" + Menu.IsVisible());
            // Chat focus, the console, a text-input dialog or the menu each count as typing, so
            // the toggle cannot fire while the player types or navigates a menu.
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();
        }

        private void OnDestroy()
        {
            // Unsubscribed first so changes during teardown cannot call Refresh on an installer
            // that is being uninstalled.
            Config.SettingChanged -= OnSettingChanged;
            ModLog.Verbose("Plugin: unpatching (" + ModGuid + ") and unloading the bundle - instance=" + (Instance != null));
            try
            {
                PatchInstaller.Remove(ModGuid);
                ShaderProvider.Unload();
            }
            // An unpatch or the bundle unload can throw during the destroy of a closing game - log
            // and skip, never let it propagate into BepInEx's destroy pass.
            catch (InvalidOperationException e) { FFLog.Error("Plugin: OnDestroy failed", e); ModLog.Verbose("Plugin.OnDestroy: caught " + e.GetType().FullName + ": " + e.Message + " - the rest of the clean-up is skipped (the game is closing)"); }
            // Placed after the try block, so features are uninstalled and the watcher disposed
            // even when unpatching threw InvalidOperationException; nulling the fields makes a
            // repeated destroy do nothing.
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            if (_cfgWatcher != null) { _cfgWatcher.Dispose(); _cfgWatcher = null; }
        }
    }
}
