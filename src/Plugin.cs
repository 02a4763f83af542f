using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FocusFollowedPlayer
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        public const string Guid = "velvemex.FocusFollowedPlayer";
        public const string Name = "FocusFollowedPlayer";
        public const string Version = "1.0.0";

        /// <summary>Prefix of all dynamically created objects.</summary>
        public const string ObjPrefix = "FFP_";

        // ---- Limits ----
        public const float GlowIntensityMin = 0.1f;
        public const float GlowIntensityMax = 1.0f;
        public const float GlowIntensityDefault = 0.5f;
        public const float RangeMin = 25f;   // lowest distance for glow and arrow
        public const float RangeMax = 200f;
        public const float RangeDefault = 100f;
        // -------------------

        public static ManualLogSource Log;

        // ---- Logging ----
        // Normally only warnings and errors are written to the BepInEx log.
        // Turn Verbose on while testing, then back off.
        public static ConfigEntry<bool> VerboseLogging;

        // ---- Config ----
        // General
        public static ConfigEntry<bool> ModEnabled;     // [Server Config] switch whole mod off (admin). Bind in BindServerSetting.
        public static ConfigEntry<bool> SyncRanges;     // glow activation = arrow start
        public static ConfigEntry<float> GlowMaxDistance; // maximum glow distance
        public static ConfigEntry<bool> AllowFollowAndShare; // others may follow me + turn my map position ON
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ShowHealthOfAllPlayers;
        public static ConfigEntry<string> FollowedPlayer;
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<KeyboardShortcut> MenuKey;
        // Glow
        public static ConfigEntry<bool> GlowEnabled;
        public static ConfigEntry<Color> GlowColor;
        public static ConfigEntry<float> GlowIntensity;
        public static ConfigEntry<float> GlowWidth;
        public static ConfigEntry<bool> GlowThroughWalls;
        public static ConfigEntry<bool> AllowGlowAtAnyDistance; // ignore MaxDistance/sync; we can only DRAW it when the player is loaded
        // Arrow
        public static ConfigEntry<bool> ArrowEnabled;
        public static ConfigEntry<bool> ArrowFollowGlowColor;
        public static ConfigEntry<Color> ArrowColor;
        public static ConfigEntry<float> ArrowMinDistance;
        public static ConfigEntry<float> ArrowHeight;
        public static ConfigEntry<float> ArrowSize;        // 0.5 = half, 1 = default
        public static ConfigEntry<bool> ArrowSeeThrough;   // only a thin border, rest see-through
        // Portal notifications (client-side display)
        public static ConfigEntry<bool> NotifyPortals;
        public static ConfigEntry<float> NotifyOffsetX;
        public static ConfigEntry<float> NotifyOffsetY;
        public static ConfigEntry<float> NotifyFontSize;
        public static ConfigEntry<float> NotifyDuration;
        // Arrow
        public static ConfigEntry<float> ArrowOffset;
        public static ConfigEntry<bool> ArrowFollowVertical;
        public static ConfigEntry<bool> ForcePublicPosition;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            FFLog.Init(Logger);

            // While binding MANY settings the config file would otherwise be rewritten on EVERY Bind.
            // We save ONCE after Bind.
            Config.SaveOnConfigSet = false;

            // Server setting first: it must exist before any client connects, and the GUI reads it
            // to show/hide admin controls. Admin-only, server-saved.
            BindServerSetting();

            // Bound before the SettingChanged hook and the first Verbose call, so verbose output
            // from here on honours the setting.
            VerboseLogging = Config.Bind(
                "Logging", "Verbose", false,
                "OFF: only warnings/errors are written to the BepInEx log. ON: log everything (very chatty).");
            // Attached before the other Binds; changes during start-up go through the debounce,
            // which only keeps text while Verbose is on.
            Config.SettingChanged += OnSettingChanged;
            FFLog.Verbose("Awake: " + Name + " v" + Version + " loading from " + Info.Location);

            // ---- General ----
            Enabled = Config.Bind("General", "Enabled", true,
                "Turns the whole mod on/off for you: no health bar hiding, no glow, no arrow, you cannot follow anybody and nobody can follow you (follow requests are answered with 'does not allow being followed').");
            // Default OFF = "hide all OTHER players' health bars while following someone".
            ShowHealthOfAllPlayers = Config.Bind("General", "ShowHealthOfAllPlayers", false,
                "OFF (default): while you follow somebody, the health bars of all OTHER players are hidden. ON: the health bars of all players are shown as usual.");
            FollowedPlayer = Config.Bind("General", "FollowedPlayer", "",
                "Name of the followed player. Empty = nobody followed, nothing hidden.");
            ToggleKey = Config.Bind("Hotkeys", "Toggle", new KeyboardShortcut(KeyCode.F8),
                "Turn the mod on/off for you (same as General > Enabled).");

            // ---- Glow ----
            GlowEnabled = Config.Bind("Glow", "Enabled", true, "Glowing outline around the followed player.");
            GlowColor = Config.Bind("Glow", "Color", new Color(0.0f, 1.0f, 1.0f, 1.0f),
                "Outline color (any). Format: RGBA hex, e.g. #00FFFFFF.");
            GlowIntensity = Config.Bind("Glow", "Intensity", GlowIntensityDefault,
                new ConfigDescription("Brightness multiplier of the glow and arrow (0.1 - 1, default 0.5).",
                    new AcceptableValueRange<float>(GlowIntensityMin, GlowIntensityMax)));
            GlowWidth = Config.Bind("Glow", "WidthPixels", 2f,
                new ConfigDescription("Outline thickness in screen pixels.", new AcceptableValueRange<float>(0.5f, 12f)));
            GlowThroughWalls = Config.Bind("Glow", "ThroughWalls", true,
                "Visible through terrain and objects.");
            AllowGlowAtAnyDistance = Config.Bind("Glow", "AllowGlowAtAnyDistance", false,
                "ON: the followed player glows at any distance (ignores MaxDistance and the sync setting). The arrow still uses its own distance. The glow can only be drawn while the player is loaded in your game.");
            GlowMaxDistance = Config.Bind("Glow", "MaxDistance", RangeDefault,
                new ConfigDescription("The glow is only shown up to this distance (m). Further away the arrow takes over. 25 - 200.",
                    new AcceptableValueRange<float>(RangeMin, RangeMax)));
            SyncRanges = Config.Bind("Range", "SyncActivationPoint", true,
                "ON: the glow stops exactly where the arrow starts (one shared distance). OFF: glow and arrow each use their own distance.");

            // ---- Arrow ----
            ArrowEnabled = Config.Bind("Arrow", "Enabled", true,
                "Arrow pointing to the followed player when far away.");
            ArrowFollowGlowColor = Config.Bind("Arrow", "UseGlowColor", true,
                "ON: the arrow uses the glow color. OFF: it uses Arrow > Color. The glow Intensity setting is applied to the arrow in both cases.");
            ArrowColor = Config.Bind("Arrow", "Color", new Color(1f, 0.5f, 0f, 1f),
                "Arrow color when UseGlowColor is false. RGBA hex.");
            ArrowMinDistance = Config.Bind("Arrow", "MinDistance", RangeDefault,
                new ConfigDescription("Arrow only shows beyond this distance (m). 25 - 200.",
                    new AcceptableValueRange<float>(RangeMin, RangeMax)));

            // Attached after ArrowMinDistance is bound; SyncArrowRangeToGlow still checks for null
            // in case it fires earlier.
            SyncRanges.SettingChanged += (o, e) => SyncArrowRangeToGlow();
            GlowMaxDistance.SettingChanged += (o, e) => SyncArrowRangeToGlow();

            NotifyPortals = Config.Bind("Notifications", "PortalEnabled", true,
                "Show a text on the right side of the screen when the followed player takes a portal (needs this mod on their side).");
            NotifyOffsetX = Config.Bind("Notifications", "DistanceFromRightEdge", 30f,
                new ConfigDescription("Distance of the notification text from the right screen edge, in pixels.", new AcceptableValueRange<float>(0f, 800f)));
            NotifyOffsetY = Config.Bind("Notifications", "HeightOnScreen", 30f,
                new ConfigDescription("Vertical position of the notification text, in % of the screen height from the top.", new AcceptableValueRange<float>(0f, 100f)));
            NotifyFontSize = Config.Bind("Notifications", "TextSize", 20f,
                new ConfigDescription("Notification text size.", new AcceptableValueRange<float>(12f, 40f)));
            NotifyDuration = Config.Bind("Notifications", "ShowSeconds", 10f,
                new ConfigDescription("How long a notification stays on screen (seconds).", new AcceptableValueRange<float>(3f, 30f)));
            ArrowSize = Config.Bind("Arrow", "Size", 1f,
                new ConfigDescription("Arrow size. 1 = full (default) size, 0.5 = half size.", new AcceptableValueRange<float>(0.5f, 1f)));
            ArrowSeeThrough = Config.Bind("Arrow", "ArrowSeeThrough", false,
                "ON: only a thin border of the arrow is drawn, the inside is see-through. Color and intensity are unchanged.");
            ArrowHeight = Config.Bind("Arrow", "HeightAboveGround", 3f,
                new ConfigDescription("Hover height above ground (m).", new AcceptableValueRange<float>(0f, 30f)));
            ArrowFollowVertical = Config.Bind("Arrow", "FollowVertical", true,
                "Tilt the arrow up/down toward the target (e.g. target high in the air or far below).");
            ArrowOffset = Config.Bind("Arrow", "DistanceFromPlayer", 5f,
                new ConfigDescription("How far from you, toward the target (m).", new AcceptableValueRange<float>(0f, 50f)));
            ForcePublicPosition = Config.Bind("Arrow", "ForcePublicPosition", true,
                "Ask the followed player (must have this mod) to turn their map position sharing ON.");
            AllowFollowAndShare = Config.Bind("Privacy", "AllowFollowAndShare", true,
                "ON: other players can follow you and turn ON your map position sharing. OFF: nobody can follow you, your map position is never forced.");

            // ---- Hotkeys ----
            MenuKey = Config.Bind("Hotkeys", "Menu", new KeyboardShortcut(KeyCode.F6),
                "Open the FocusFollowedPlayer menu.");
            DumpConfig();
            // Writes all new defaults in one go, since automatic saving is switched off above.
            Config.Save(); // ONE single save after all Binds

            // Components are added after all settings are bound, because their start-up reads
            // these entries.
            gameObject.AddComponent<Glow.GlowManager>();
            gameObject.AddComponent<Arrow.ArrowManager>();
            gameObject.AddComponent<Gui.MenuManager>();
            gameObject.AddComponent<Gui.NotificationHud>();
            FFLog.Verbose("Awake: components added (GlowManager, ArrowManager, MenuManager)");

            // A failed patch is logged but does not stop the plugin; the components above stay
            // active without the Harmony patches.
            try
            {
                _harmony = new Harmony(Guid);
                _harmony.PatchAll();
                int n = 0;
                foreach (var m in _harmony.GetPatchedMethods()) { n++; FFLog.Verbose("Awake: patched " + m.DeclaringType?.ToString() + "." + m.Name); }
                FFLog.Verbose("Awake: Harmony patched " + n + " method(s)");
            }
            catch (Exception e) { FFLog.Error("Awake: Harmony PatchAll failed", e); }

            FFLog.Verbose("Awake: done");
        }

        /// <summary>
        /// Server-enforced (network-compatibility) setting under [Server Config]. For the server setting
        /// to take effect and sync to clients, it MUST be bound at load (here, in Awake).
        /// </summary>
        private void BindServerSetting()
        {
            ModEnabled = Config.Bind(
                "Server", "ModEnabled", true,
                new ConfigDescription(
                    "Server admin setting: turns the whole mod off/on for every player on the server. Only admins can change it; it is only saved on the server. [Synced with Server]",
                    null,                                     // acceptable values
                    new ConfigurationManagerAttributes        // only admins may change it
                    {
                        IsAdminOnly = true
                    }));

            // Save when the admin changes it (only the side that owns the server settings writes to disk).
            ModEnabled.SettingChanged += (o, e) => { if (OwnsServerSettings) SaveIfMenuClosed(); };
        }

        /// <summary>True when there is no network session or this instance is the server.</summary>
        public static bool OwnsServerSettings
        {
            // No ZNet instance means main menu or offline, where the local file is the owner.
            get { var zn = ZNet.instance; return zn == null || zn.IsServer(); }
        }

        /// <summary>Server admin kill-switch. ON while the setting is not bound yet.</summary>
        public static bool ModActive => ModEnabled == null || ModEnabled.Value;

        /// <summary>True when the mod is fully usable: server allows it AND this player has it enabled.</summary>
        public static bool Active => ModActive && (Enabled == null || Enabled.Value);

        /// <summary>Local player is an admin of the current world (Jotunn's AdminList); true when offline.</summary>
        public static bool IsAdmin
        {
            // Without a synchronization manager there is no session to restrict, so the local
            // player counts as admin.
            get { var sm = Jotunn.Managers.SynchronizationManager.Instance; return sm == null || sm.PlayerIsAdmin; }
        }

        /// <summary>Glow distance, clamped.</summary>
        public static float GlowRange() => Mathf.Clamp(GlowMaxDistance.Value, RangeMin, RangeMax);

        /// <summary>Arrow start distance, clamped.</summary>
        public static float ArrowRange()
        {
            // With sync on the arrow distance is the glow distance, whatever ArrowMinDistance
            // holds.
            if (SyncRanges.Value) return GlowRange();
            return Mathf.Clamp(ArrowMinDistance.Value, RangeMin, RangeMax);
        }

        /// <summary>True while the menu moves both sliders together: don't re-sync (sliders jumping around).</summary>
        public static bool RangeSyncSuspended;

        private static void SyncArrowRangeToGlow()
        {
            // Set by the menu while it writes both values itself, so this handler does not
            // overwrite a value mid-drag.
            if (RangeSyncSuspended) return;
            if (SyncRanges == null || ArrowMinDistance == null || GlowMaxDistance == null) return;
            if (!SyncRanges.Value) return;
            // Round to whole meters: a `Range` slider only moves by 1 m, and the value shown under a slider
            // is rounded - so the stored twin may end up fractional (101.7) while the UI shows 102.
            ArrowMinDistance.Value = Mathf.Round(Mathf.Clamp(GlowMaxDistance.Value, RangeMin, RangeMax));
        }

        public static void SetGlowRange(float v)
        {
            // Example: 230.4 becomes 200, 99.6 becomes 100; both entries get the same whole-meter
            // value when synced.
            v = Mathf.Round(Mathf.Clamp(v, RangeMin, RangeMax));
            GlowMaxDistance.Value = v;
            if (SyncRanges.Value) ArrowMinDistance.Value = v;
        }

        public static void SetArrowRange(float v)
        {
            v = Mathf.Round(Mathf.Clamp(v, RangeMin, RangeMax));
            ArrowMinDistance.Value = v;
            // Setting GlowMaxDistance raises SyncArrowRangeToGlow, which writes the same rounded
            // value back, so the pair stays equal.
            if (SyncRanges.Value) GlowMaxDistance.Value = v;
        }

        /// <summary>Write the config to disk. Can take long while dragging (event storm) - for dragging use SaveIfMenuClosed.</summary>
        public static void SaveAll()
        {
            // Instance is only set in Awake; a call before that throws and is caught and logged
            // here.
            try { Instance.Config.Save(); FFLog.Verbose("SaveAll: config saved"); }
            catch (Exception e) { FFLog.Error("SaveAll failed", e); }
        }

        /// <summary>
        /// If the menu is open: DON'T save, don't slow down the dragging (it's saved when the menu closes).
        /// If the menu is closed (hotkey etc.): save now.
        /// </summary>
        public static void SaveIfMenuClosed()
        {
            // Menu closing is expected to save, so changes made while it is open are not lost.
            if (!Gui.MenuManager.IsOpen) SaveAll();
        }

        /// <summary>Glow (and arrow) intensity multiplier, clamped to the allowed range.</summary>
        public static float GetGlowIntensity()
        {
            return Mathf.Clamp(GlowIntensity.Value, GlowIntensityMin, GlowIntensityMax);
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            var s = e.ChangedSetting;
            // Key per section and entry, so dragging one slider yields one log line once it
            // settles, not one per step.
            FFLog.Debounced("cfg:" + s.Definition.Section + "/" + s.Definition.Key,
                "Setting changed: [" + s.Definition.Section + "] " + s.Definition.Key + " = " + s.BoxedValue);
        }

        private void DumpConfig()
        {
            // Config[key] reads every bound entry; skipped entirely when Verbose is off.
            if (!FFLog.IsVerbose) return; // loop over all settings at every start - only that's worth it
            foreach (var key in Config.Keys)
                FFLog.Verbose("Config: [" + key.Section + "] " + key.Key + " = " + Config[key].BoxedValue);
        }

        private void Update()
        {
            try
            {
                // Runs before the local-player check, so pending log lines and position syncs also
                // advance in menus and loading screens.
                FFLog.Flush(); // take out the debounced (non-stop) settings messages once they've calmed down
                PublicPositionSync.Tick();
                PublicPositionSync.TickFollowed();
                // Portal state is cleared every frame while out of a world, so nothing carries
                // over into the next session.
                if (ZNet.instance == null) Portals.PortalTracker.Clear(); // left the world

                // Hotkeys need a local player; Notify would not show anything without one.
                if (Player.m_localPlayer == null) return;

                // The menu key also works while the menu is open.
                if (MenuKey.Value.IsDown() && (Gui.MenuManager.IsOpen || !IsTyping()))
                {
                    FFLog.Verbose("Update: menu key pressed (menu open=" + Gui.MenuManager.IsOpen + ")");
                    var menu = GetComponent<Gui.MenuManager>();
                    if (menu != null) menu.Toggle();
                    // Returning stops the toggle key from also firing in the frame the menu opens
                    // or closes.
                    return;
                }

                if (Gui.MenuManager.IsOpen || IsTyping()) return;

                if (ToggleKey.Value.IsDown())
                {
                    // Saved right away since the menu is closed here; SaveIfMenuClosed is not
                    // needed.
                    Enabled.Value = !Enabled.Value;
                    FFLog.Verbose("Update: toggle key pressed -> Enabled=" + Enabled.Value);
                    SaveAll();
                    FollowManager.Notify(Enabled.Value ? "FocusFollowedPlayer: ON" : "FocusFollowedPlayer: OFF");
                }
            }
            catch (Exception e) { FFLog.ErrorThrottled("Plugin.Update", "Update failed", e); }
        }

        // Don't let our keys interfere while the player is typing/interacting.
        private static bool IsTyping()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) ||
                   Console.IsVisible() ||
                   TextInput.IsVisible() ||
                   Menu.IsVisible();
        }

        private void OnDestroy()
        {
            FFLog.Verbose("OnDestroy: unpatching and unloading bundle");
            try
            {
                // Null-conditional covers a Harmony constructor that threw in Awake.
                _harmony?.UnpatchSelf();
                Glow.ShaderProvider.Unload();
            }
            catch (Exception e) { FFLog.Error("OnDestroy failed", e); }
        }
    }
}
