/*
 * Holds every setting of the mod as static ConfigEntry fields, plus the derived switches and
 * clamped values the rest of the code reads. Bind must run once with the plugin's ConfigFile
 * before the entries are used: until then the fields are null, and On, FeatureOn and ModActive
 * count null as on. Bind takes over another settings file if needed, binds all entries with
 * defaults drawn from orphaned on/off values, moves other orphaned values, applies the ConfigTools
 * repairs, hands admin-only entries to the server sync, and only then hooks change handlers.
 * Saving happens through SaveAll.
 */
using System;
using BepInEx.Configuration;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Core;
using KydlCore.Common;
using UnityEngine;

namespace FocusFollowedPlayer.Configuration
{
    /// <summary>
    /// All user-configurable settings
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>
        /// Read through On; before Bind fills it, On counts the mod as on.
        /// </summary>
        public static ConfigEntry<Boolean> Enabled;           // Setting: whole-mod on/off (the old "EnableAll")
        public static ConfigEntry<Boolean> ShowHealthOfAllPlayers; // Setting: with someone followed, show health bars of all OTHER players too
        public static ConfigEntry<String> FollowedPlayer;     // Setting: name of the player to track (no header bar)
        public static ConfigEntry<KeyboardShortcut> ToggleKey; // Hotkey
        /// <summary>
        /// A KyPadCombo rather than a ConfigEntry; Bind creates it through KyPadCombo.Bind under
        /// General/TogglePad.
        /// </summary>
        public static KyPadCombo TogglePad;                   // Gamepad combo: LT + LB + X
        public static ConfigEntry<Boolean> ForcePublicPosition; // Setting: ask the followed player to share their map position
        public static ConfigEntry<Boolean> AllowFollowAndShare; // Setting
        /// <summary>
        /// Marked IsAdminOnly in Bind, so ShareAdminOnly hands it to the server sync; read through
        /// ModActive, which FeatureOn does not consult.
        /// </summary>
        public static ConfigEntry<Boolean> ModEnabled;        // Server-owned: whole mod on/off for everyone
        public static ConfigEntry<Boolean> GlowEnabled;       // Setting: draw the glow around the followed player (own distance: MaxDistance)
        public static ConfigEntry<Color> GlowColor;
        public static ConfigEntry<Single> GlowIntensity;
        public static ConfigEntry<Single> GlowWidth;
        public static ConfigEntry<Boolean> GlowThroughWalls;
        public static ConfigEntry<Boolean> AllowGlowAtAnyDistance; // Setting: glow at any distance without the range check
        /// <summary>
        /// Read clamped through GlowRange; while SyncRanges is on, changing it also rewrites
        /// ArrowMinDistance.
        /// </summary>
        public static ConfigEntry<Single> GlowMaxDistance;        // Setting: own distance of the glow (25-200, m)
        public static ConfigEntry<Boolean> SyncRanges;            // Setting: arrow starts where the glow ends
        public static ConfigEntry<Boolean> ArrowEnabled;      // Setting: draw the direction arrow when the target is far away
        public static ConfigEntry<Boolean> ArrowFollowGlowColor; // OFF = arrow uses its own color below
        public static ConfigEntry<Color> ArrowColor;          // used when the color toggle is off
        /// <summary>
        /// Read through ArrowRange, which uses the glow distance instead while SyncRanges is on.
        /// </summary>
        public static ConfigEntry<Single> ArrowMinDistance;   // Arrow range (m)
        public static ConfigEntry<Single> ArrowHeight;        // Arrow (height above ground, m)
        public static ConfigEntry<Single> ArrowSize;          // Arrow size, 1 = full size
        public static ConfigEntry<Boolean> ArrowSeeThrough;   // Arrow: draw only a thin border, the inside is see-through
        public static ConfigEntry<Single> ArrowOffset;        // Arrow (distance from player, m)
        public static ConfigEntry<Boolean> ArrowFollowVertical; // Arrow: tilt up/down toward the target
        public static ConfigEntry<Boolean> NotifyPortals;    // Setting: notification when the followed player takes a portal
        public static ConfigEntry<Single> NotifyOffsetX;     // Screen (pixels from the right edge of the screen)
        public static ConfigEntry<Single> NotifyOffsetY;     // Screen (% of the screen height from the top)
        public static ConfigEntry<Single> NotifyFontSize;    // Text size
        public static ConfigEntry<Single> NotifyDuration;    // Show time (seconds)
        public static ConfigEntry<Boolean> DebugLog;         // Setting: verbose diagnostics in the BepInEx log (off while playing)

        /// <summary>
        /// Whether the whole mod is on for this player (true while the
        /// setting is not bound yet).
        /// </summary>
        public static Boolean On { get { return Enabled == null || Enabled.Value; } }

        /// <summary>
        /// 'On' AND the given per-feature Enabled setting. 'On' stays the
        /// single whole-mod switch, so turning the mod off still turns
        /// everything off.
        /// </summary>
        /// <param name="ownEnable">insert the relevant ...Enabled entry</param>
        /// <returns><see langword="true"/> if that feature should apply</returns>
        public static Boolean FeatureOn(ConfigEntry<Boolean> ownEnable)
        {
            // Example: Enabled on and GlowEnabled off gives false; Enabled off gives false for
            // every feature; a null ownEnable counts as on, leaving only the whole-mod switch to
            // decide.
            return On && (ownEnable == null || ownEnable.Value);
        }

        /// <summary>
        /// Server-controlled: when false the mod does nothing on this server.
        /// </summary>
        public static Boolean ModActive { get { return ModEnabled == null || ModEnabled.Value; } }

        /// <summary>
        /// ModActive AND the mod is on.
        /// </summary>
        public static Boolean Active { get { return ModActive && On; } }

        /// <summary>
        /// True when this client may change server-owned mod settings, as
        /// decided by the server sync (true while no sync exists).
        /// </summary>
        public static Boolean IsAdmin
        {
            get
            {
                // With no sync object every client counts as admin.
                Boolean admin = ModSync.Sync == null || ModSync.Sync.IsAdmin;
                // RuleLog.IsOn is tested first, and ModLog.IsDue with the same key and 5 s gap as
                // Every, so the message string is only built when a row can go out.
                if (RuleLog.IsOn() && ModLog.IsDue("ModSettings.IsAdmin", 5.0))
                {
                    ModLog.Every("ModSettings.IsAdmin", 5.0, "ModSettings.IsAdmin: sync=" + (ModSync.Sync != null).ToString() + " -> " + admin.ToString());
                }
                return admin;
            }
        }

        /// <summary>
        /// True when this game owns the server-scoped settings: there is no
        /// network yet, or this game is the server.
        /// </summary>
        public static Boolean OwnsServerSettings
        {
            get
            {
                // ZNet.instance is null before any network exists, which counts as owning the
                // server settings.
                ZNet server = ZNet.instance;
                return server == null || server.IsServer();
            }
        }

        // --- Glow intensity range ---
        public const Single GlowIntensityMin = 0.1f;
        /// <summary>
        /// GetGlowIntensity clamps to these, and Bind uses them as the Intensity entry's accepted
        /// range and default.
        /// </summary>
        public const Single GlowIntensityMax = 1.0f;
        public const Single GlowIntensityDefault = 0.5f;

        // --- Distance ranges (m) ---
        public const Single RangeMin = 25f;                 // 25-200, steps by whole meters
        /// <summary>
        /// These give the accepted range of GlowMaxDistance and ArrowMinDistance in Bind and the
        /// clamp limits of GlowRange, ArrowRange and SyncArrowRangeToGlow.
        /// </summary>
        public const Single RangeMax = 200f;
        public const Single RangeDefault = 100f;

        /// <summary>
        /// The glow's own distance, clamped to 25-200 m.
        /// </summary>
        public static Single GlowRange()
        {
            // Clamped at read time, independent of the entry's accepted range; example: 250 reads
            // as 200 and 10 as 25.
            return UnityEngine.Mathf.Clamp(GlowMaxDistance.Value, RangeMin, RangeMax);
        }

        /// <summary>
        /// The arrow's own distance: its own setting, or the glow's distance
        /// when the two get the same distance (SyncRanges).
        /// </summary>
        public static Single ArrowRange()
        {
            // With SyncRanges on, the arrow distance is whatever GlowRange returns, and
            // ArrowMinDistance is ignored; example: a MaxDistance of 150 gives 150 for both.
            if (SyncRanges.Value)
            {
                Single glow = GlowRange();
                // Each branch uses its own throttle key, so both can log within the same 2 s
                // window.
                if (RuleLog.IsOn() && ModLog.IsDue("ModSettings.ArrowRange:109", 2.0))
                {
                    ModLog.Every("ModSettings.ArrowRange:109", 2.0, "ModSettings.ArrowRange: returns " + glow.ToString() + " (line 109) - when SyncRanges.Value: SyncRanges.Value=" + SyncRanges.Value.ToString());
                }
                return glow;
            }
            // Without sync, the arrow's own setting is clamped the same way; example: 20 reads as
            // 25.
            Single arrow = UnityEngine.Mathf.Clamp(ArrowMinDistance.Value, RangeMin, RangeMax);
            if (RuleLog.IsOn() && ModLog.IsDue("ModSettings.ArrowRange:110", 2.0))
            {
                ModLog.Every("ModSettings.ArrowRange:110", 2.0, "ModSettings.ArrowRange: returns " + arrow.ToString() + " (line 110)");
            }
            return arrow;
        }

        /// <summary>
        /// Clamped glow intensity value.
        /// </summary>
        /// <returns>value clamped to GlowIntensityMin - GlowIntensityMax</returns>
        public static Single GetGlowIntensity()
        {
            // Example: an Intensity of 0.05 reads as 0.1, 1.5 reads as 1.0, and 0.5 is unchanged.
            return UnityEngine.Mathf.Clamp(GlowIntensity.Value, GlowIntensityMin, GlowIntensityMax);
        }

        /// <summary>
        /// Writes all changed entries of the plugin config to disk.
        /// Called when the Mod Options menu closes.
        /// </summary>
        public static void SaveAll()
        {
            try
            {
                // Plugin.Instance must be set before this runs; only IOException is caught, and
                // any other exception passes to the caller.
                Plugin.Instance.Config.Save();
                ModLog.Verbose("ModSettings: config saved to " + Plugin.Instance.Config.ConfigFilePath);
            }
            catch (System.IO.IOException e)
            {
                ModLog.Error("ModSettings: saving the config failed: " + e.Message);
            }
        }

        // Menu calls this on mod-options close
        public static void SaveIfMenuClosed()
        {
            // Only forwards to SaveAll, so closing the menu saves every changed entry.
            SaveAll();
        }

        /// <summary>
        /// With SyncRanges on, sets the arrow distance to the glow distance.
        /// </summary>
        private static void SyncArrowRangeToGlow()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ModSettings.SyncArrowRangeToGlow() - sync=" + (SyncRanges != null && SyncRanges.Value).ToString() + ", glow=" + (GlowMaxDistance == null ? "<none>" : GlowMaxDistance.Value.ToString()) + " m");
            }
            // Leaves ArrowMinDistance untouched while sync is off or any entry is unbound, so the
            // arrow keeps its own value for when sync is off.
            if (SyncRanges == null || ArrowMinDistance == null || GlowMaxDistance == null || !SyncRanges.Value)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ModSettings.SyncArrowRangeToGlow: returns (line 129) - when SyncRanges == null || ArrowMinDistance == null || GlowMaxDistance == null || !Sy: SyncRanges=" + SyncRanges + ", ArrowMinDistance=" + ArrowMinDistance + ", GlowMaxDistance=" + GlowMaxDistance);
                }
                return;
            }
            // Clamped to 25-200 and rounded to whole meters; example: a glow distance of 87.6
            // writes 88. The handlers in Bind listen only on SyncRanges and GlowMaxDistance, so
            // this write does not call this method again.
            ArrowMinDistance.Value = UnityEngine.Mathf.Round(UnityEngine.Mathf.Clamp(GlowMaxDistance.Value, RangeMin, RangeMax));
        }

        /// <summary>
        /// Takes over the settings file of the first public release
        /// (velvemex.FocusFollowedPlayer.cfg) as the settings file of the
        /// renamed mod, if the new file does not exist yet.
        /// </summary>
        /// <param name="c">the plugin configuration file</param>
        /// <returns><see langword="true"/> if an old settings file was taken over</returns>
        private static Boolean ImportOldFile(ConfigFile c)
        {
            try
            {
                // Looks in the BepInEx config folder for a settings file under another name.
                String oldPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "velvemex.FocusFollowedPlayer.cfg");
                // Nothing is copied if the mod's own file already exists or the other file is
                // missing, so an existing file is never replaced.
                if (System.IO.File.Exists(c.ConfigFilePath) || !System.IO.File.Exists(oldPath))
                {
                    if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.ImportOldFile: returns false (line 139) - inputs (c=" + c + ")"); }
                    return false;
                }
                // File.Copy without overwrite: a target file that appears in the meantime raises
                // IOException, which is handled below.
                System.IO.File.Copy(oldPath, c.ConfigFilePath);
                // Reload makes the ConfigFile read the copied file, so the binds that follow in
                // Bind see its values.
                c.Reload();
                // The reported result is whether the target file exists after the copy and reload.
                Boolean copied = System.IO.File.Exists(c.ConfigFilePath);
                ModLog.Info("Config: the settings of " + oldPath + " were taken over into " + c.ConfigFilePath + " (copied=" + copied.ToString() + ")");
                return copied;
            }
            catch (System.IO.IOException e)
            {
                ModLog.Warn("Config: taking over the old settings file failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds an entry description with an acceptable value range.
        /// </summary>
        /// <param name="text">description text</param>
        /// <param name="min">smallest accepted value</param>
        /// <param name="max">largest accepted value</param>
        private static ConfigDescription Range(String text, Single min, Single max)
        {
            // BepInEx uses the AcceptableValueRange to keep the entry's value within min and max
            // and shows the range in the description.
            return new ConfigDescription(text, new AcceptableValueRange<Single>(min, max));
        }

        /// <summary>
        /// Reads the value of an on/off setting saved under an old
        /// section/key, to use as the default of the renamed entry.
        /// </summary>
        /// <param name="c">plugin config file</param>
        /// <param name="sectionAndKey">BepInEx old section/key pairs, repeated as needed</param>
        /// <returns>the first old value found, else <see langword="true"/></returns>
        private static Boolean Old(ConfigFile c, params String[] sectionAndKey)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.Old(c=" + c + ")"); }
            // The orphaned entries are read by reflection, the same way ConfigMigration.Move reads
            // them; if the property is missing, the default below is returned.
            System.Reflection.PropertyInfo orphanedProperty = typeof(ConfigFile).GetProperty(
                "OrphanedEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            System.Collections.IDictionary orphaned = orphanedProperty != null ? orphanedProperty.GetValue(c, null) as System.Collections.IDictionary : null;
            // Arguments are read as section/key pairs; a trailing unpaired string is ignored by
            // the i + 1 test, and a missing dictionary ends the loop at once.
            for (Int32 i = 0; orphaned != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                ConfigDefinition definition = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                if (!orphaned.Contains(definition))
                {
                    continue;
                }
                Boolean value;
                // The first pair whose saved text parses as a bool decides; text that does not
                // parse, such as "yes", sends the search on to the next pair.
                if (Boolean.TryParse((orphaned[definition] as String ?? "").Trim(), out value))
                {
                    if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.Old: returns " + (value).ToString() + " (line 164)"); }
                    return value;
                }
            }
            if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.Old: returns true (line 168) - inputs (c=" + c + ")"); }
            // With no usable orphaned value the default is true, so these switches start on.
            return true;
        }

        /// <summary>
        /// Read or create the plugin configuration file (one file with all
        /// sections).
        /// </summary>
        /// <param name="c">plugin config file</param>
        /// <returns><see langword="true"/> if the entries bound</returns>
        public static Boolean Bind(ConfigFile c)
        {
            // Runs first, so a copied file is already loaded before any entry is bound.
            ImportOldFile(c);
            // Entries BepInEx already wrote: captured BEFORE the binds for
            // the comma repair below
            String[] entriesBefore = KydlCore.Common.ConfigTools.Capture(c);

            // Old runs before c.Bind because call arguments are evaluated first; its result only
            // serves as the default, used when the file has no value under the new key.
            Enabled = c.Bind<Boolean>("General", "Enable Mod", Old(c,
                "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Turns the whole mod on/off for you: no health bar hiding, no glow, no " +
                "arrow, you cannot follow anybody and nobody can follow you (follow requests are answered " +
                "with 'does not allow being followed')."));
            ShowHealthOfAllPlayers = c.Bind<Boolean>("General", "ShowHealthOfAllPlayers", false,
                "OFF (default): while you follow somebody, the health bars of all OTHER players are hidden. " +
                "ON: the health bars of all players are shown as usual.");
            // An empty string means nobody is followed; Browsable = false keeps it out of the
            // settings menu.
            FollowedPlayer = c.Bind<String>("General", "FollowedPlayer", "",
                new ConfigDescription("Name of the followed player. Empty = nobody followed, nothing hidden. " +
                "Set it with the Players tab of the KY hub.", null,
                new KydlCore.Common.ConfigurationManagerAttributes { Browsable = false }));

            ToggleKey = c.Bind<KeyboardShortcut>("General", "ToggleKey",
                new KeyboardShortcut(KeyCode.F8),
                "Turn the mod on/off for you (same as EnableMod).");
            // Bound in the same ConfigFile as the entries, so the saved combo sits in the General
            // section next to ToggleKey.
            TogglePad = KydlCore.Common.KyPadCombo.Bind(c, "General", "TogglePad",
                "JoyLTrigger+JoyLBumper+JoyButtonX",
                "Gamepad combo: hold LT + LB and press X to turn the mod on/off for you (same as ToggleKey).");

            ForcePublicPosition = c.Bind<Boolean>("General", "ForcePublicPosition", true,
                "Ask the followed player (must have this mod) to turn their map position sharing ON.");
            AllowFollowAndShare = c.Bind<Boolean>("General", "AllowFollowAndShare", true,
                "ON: other players can follow you and turn ON your map position sharing. " +
                "OFF: nobody can follow you, your map position is never forced.");

            // Server administration
            ModEnabled = c.Bind<Boolean>("Server", "Active for everyone", Old(c,
                "Server", "Enable"),
                new ConfigDescription("Server admin setting: turns the whole mod off/on for every player on the " +
                "server. Only admins can change it; it is only saved on the server. [Synced with Server]",
                null, new KydlCore.Common.ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Old is given the new section/key first and another pair second, so a saved value
            // under either name becomes the default; the new key is still orphaned at this point
            // because it is not yet bound.
            GlowEnabled = c.Bind<Boolean>("General", "Enable Glow", Old(c,
                "General", "Enable Glow", "Glow", "Enable"),
                "Glowing outline around the followed player.");

            GlowColor = c.Bind<Color>("Glow", "Color",
                new Color(0f, 1f, 1f, 1f),   // cyan, RGBA hex 00FFFFFF, full strength
                new ConfigDescription("Outline color (any). In the config file: RGBA hex, e.g. 00FFFFFF. " +
                    "In the F1 menu: a colour box, a hex box (#RRGGBB) and Red / Green / Blue sliders, synced both ways.",
                    null, new KydlCore.Common.ConfigurationManagerAttributes { CustomDrawer = ColorDrawer.Draw }));
            // The accepted range comes from the same constants that GetGlowIntensity clamps to.
            GlowIntensity = c.Bind<Single>("Glow", "Intensity", GlowIntensityDefault, Range(
                "Brightness multiplier of the glow and arrow (0.1 - 1, default 0.5).", GlowIntensityMin, GlowIntensityMax));
            GlowWidth = c.Bind<Single>("Glow", "WidthPixels", 2f,
                Range("Outline thickness in screen pixels.", 0.5f, 12f));
            GlowThroughWalls = c.Bind<Boolean>("Glow", "ThroughWalls", true,
                "Visible through terrain and objects.");
            AllowGlowAtAnyDistance = c.Bind<Boolean>("Glow", "AllowGlowAtAnyDistance", false,
                "ON: the followed player glows at any distance (ignores MaxDistance and the sync setting). " +
                "The arrow still uses its own distance. The glow can only be drawn while the player is " +
                "loaded in your game.");
            // Bound with RangeDefault and the 25-200 range of the constants above, the same as
            // ArrowMinDistance.
            GlowMaxDistance = c.Bind<Single>("Glow", "MaxDistance", RangeDefault,
                Range("The glow is only shown up to this distance (m). Further away the arrow takes over. 25 - 200.", RangeMin, RangeMax));
            SyncRanges = c.Bind<Boolean>("Glow", "SyncWithArrow", true,
                "ON: the glow stops exactly where the arrow starts (one shared distance). " +
                "OFF: glow and arrow each use their own distance.");

            ArrowEnabled = c.Bind<Boolean>("General", "Enable Arrow", Old(c,
                "General", "Enable Arrow", "Arrow", "Enable"),
                "Arrow pointing to the followed player when far away.");
            ArrowFollowGlowColor = c.Bind<Boolean>("Arrow", "UseGlowColor", true,
                "ON: the arrow uses the glow color. OFF: it uses Arrow > Color. " +
                "The glow Intensity setting is applied to the arrow in both cases.");
            ArrowColor = c.Bind<Color>("Arrow", "Color",
                new Color(1f, 0.5f, 0f, 1f),  // orange
                new ConfigDescription("Arrow color when UseGlowColor is false. In the config file: RGBA hex. " +
                    "In the F1 menu: a colour box, a hex box (#RRGGBB) and Red / Green / Blue sliders, synced both ways.",
                    null, new KydlCore.Common.ConfigurationManagerAttributes { CustomDrawer = ColorDrawer.Draw }));
            // Its value is ignored by ArrowRange while SyncRanges is on, and it is overwritten by
            // SyncArrowRangeToGlow when sync or the glow distance changes.
            ArrowMinDistance = c.Bind<Single>("Arrow", "MinDistance", RangeDefault,
                Range("Arrow only shows beyond this distance (m). 25 - 200.", RangeMin, RangeMax));
            ArrowSize = c.Bind<Single>("Arrow", "Size", 1f,
                Range("Arrow size. 1 = full (default) size, 0.5 = half size.", 0.5f, 1f));
            ArrowSeeThrough = c.Bind<Boolean>("Arrow", "ArrowSeeThrough", false,
                "ON: only a thin border of the arrow is drawn, the inside is see-through. Color and intensity are unchanged.");
            ArrowHeight = c.Bind<Single>("Arrow", "HeightAboveGround", 3f,
                Range("Hover height above ground (m).", 0f, 30f));
            ArrowFollowVertical = c.Bind<Boolean>("Arrow", "FollowVertical", true,
                "Tilt the arrow up/down toward the target (e.g. target high in the air or far below).");
            ArrowOffset = c.Bind<Single>("Arrow", "DistanceFromPlayer", 5f,
                Range("How far from you, toward the target (m).", 0f, 50f));

            NotifyPortals = c.Bind<Boolean>("General", "Enable Notifications", Old(c,
                "General", "Enable Notifications", "Notifications", "Enable"),
                "Show a text on the right side of the screen when the followed player takes a portal " +
                "(needs this mod on their side).");
            NotifyOffsetX = c.Bind<Single>("Notifications", "DistanceFromRightEdge", 30f,
                Range("Distance of the notification text from the right screen edge, in pixels.", 0f, 800f));
            NotifyOffsetY = c.Bind<Single>("Notifications", "HeightOnScreen", 30f,
                Range("Vertical position of the notification text, in % of the screen height from the top.", 0f, 100f));
            NotifyFontSize = c.Bind<Single>("Notifications", "TextSize", 20f,
                Range("Notification text size.", 12f, 40f));
            NotifyDuration = c.Bind<Single>("Notifications", "ShowSeconds", 10f,
                Range("How long a notification stays on screen (seconds).", 3f, 30f));

            // Bound last among the entries; Bind's return value checks it together with Enabled.
            DebugLog = c.Bind<Boolean>("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). " +
                "Leave off while playing normally.");

            // Settings the mod recorded under their old section/key names: the
            // player's change under the old name is kept.
            ConfigMigration.Move(c, "General", "Enabled", Enabled);
            // These moves run after every entry is bound, because Move writes into the bound
            // entry; each one applies only while the target still holds its default.
            ConfigMigration.Move(c, "Server", "ModEnabled", ModEnabled);
            ConfigMigration.Move(c, "Hotkeys", "Toggle", ToggleKey);
            ConfigMigration.Move(c, "Arrow", "ForcePublicPosition", ForcePublicPosition);
            ConfigMigration.Move(c, "Privacy", "AllowFollowAndShare", AllowFollowAndShare);
            ConfigMigration.Move(c, "Glow", "Enabled", GlowEnabled);
            ConfigMigration.Move(c, "Range", "SyncActivationPoint", SyncRanges);
            ConfigMigration.Move(c, "Arrow", "Enabled", ArrowEnabled);
            ConfigMigration.Move(c, "Notifications", "PortalEnabled", NotifyPortals);
            ConfigMigration.Move(c, "Logging", "Verbose", DebugLog);

            // Uses the entry list captured before the binds, so the repair can compare against
            // what the file held before binding.
            KydlCore.Common.ConfigTools.ApplyCommaFix(c, entriesBefore);
            KydlCore.Common.ConfigTools.DropRemoved(c);

            // Runs after all binds and moves, so every entry marked IsAdminOnly, such as
            // ModEnabled, exists and already holds its moved value.
            Int32 synced = ModSync.ShareAdminOnly(c);
            ModLog.Verbose("ModSettings.Bind: network check registered (everyone " + Plugin.ModVersion + "), " + synced.ToString() + " admin-only setting(s) decided by the server");

            // Keep the arrow distance glued to the glow distance.
            SyncRanges.SettingChanged += (object o, EventArgs e) => { SyncArrowRangeToGlow(); };
            // The change handlers are attached only after the moves and repairs above, so the
            // values set during Bind do not trigger them; afterwards, changing either setting
            // rewrites ArrowMinDistance while sync is on.
            GlowMaxDistance.SettingChanged += (object o, EventArgs e) => { SyncArrowRangeToGlow(); };
            // Log changes of the whole-mod switch
            Enabled.SettingChanged += (object s, EventArgs e) =>
            {
                ModLog.Info("Config: EnableMod = " + Enabled.Value.ToString() + (Enabled.Value ? ", the mod is on" : ", the mod is inert (no effects)"));
            };
            ModLog.Verbose("Config: bound (EnableMod " + Enabled.Value.ToString() + ", debug log " + DebugLog.Value.ToString() + ")");
            // True when both Enabled and DebugLog hold bound entries.
            return Enabled != null && DebugLog != null;
        }
    }
}
