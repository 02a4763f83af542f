// Stand-in for the core mod KydlCore (com.velvemex.KydlCore): its logging, config repairs and reloader, gamepad combos and server sync.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using KydlCore.ServerSync;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>A mod's log: Info, Warn and Error always; Verbose and the throttled Every rows only while its debug switch is on.</summary>
    public static class ModLog
    {
        private static ManualLogSource _log;
        private static Func<bool> _debugOn = () => false;
        private static readonly Dictionary<string, float> _lastWritten = new Dictionary<string, float>();

        public static void Init(ManualLogSource log, string modName, Func<bool> debugOn)
        {
            _log = log ?? new ManualLogSource(modName);
            _debugOn = debugOn ?? (() => false);
            _lastWritten.Clear();
        }

        public static bool DebugOn => _debugOn();
        public static void Info(string msg) { _log?.LogInfo(msg); }
        public static void Warn(string msg) { _log?.LogWarning(msg); }
        public static void Error(string msg) { _log?.LogError(msg); }
        public static void Verbose(string msg) { if (DebugOn) _log?.LogDebug(msg); }

        /// <summary>Whether a row under this key would be written now: debug is on and none was written in the last <paramref name="seconds"/>.</summary>
        public static bool IsDue(string key, double seconds) =>
            DebugOn && (!_lastWritten.TryGetValue(key, out float last) || Time.realtimeSinceStartup - last >= seconds);

        public static bool Every(string key, double seconds, string msg)
        {
            if (!IsDue(key, seconds)) return false;
            _lastWritten[key] = Time.realtimeSinceStartup;
            Verbose(msg);
            return true;
        }
    }

    /// <summary>The entry settings the configuration manager (and the KY hub) read from a description's tags.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? Browsable;
        public bool? IsAdminOnly;
        public Action<ConfigEntryBase> CustomDrawer;
    }

    /// <summary>Repairs of a settings file that earlier versions left behind.</summary>
    public static class ConfigTools
    {
        private static readonly Regex DecimalComma = new Regex(@"^-?\d+,\d+$");

        /// <summary>What the file held before the binds, one "Section/Key=value" line a key.</summary>
        public static string[] Capture(ConfigFile c) =>
            File.Exists(c.ConfigFilePath)
                ? ConfigFile.Parse(File.ReadAllLines(c.ConfigFilePath)).Select(kv => kv.Key.Section + "/" + kv.Key.Key + "=" + kv.Value).ToArray()
                : new string[0];

        /// <summary>Reads again, with a decimal point, the number entries that were saved with a decimal comma (so "0,8" is 0.8, not 8).</summary>
        public static int ApplyCommaFix(ConfigFile c, string[] before)
        {
            int fixedCount = 0;
            foreach (string line in before ?? new string[0])
            {
                int slash = line.IndexOf('/'), eq = line.IndexOf('=', slash + 1);
                if (slash < 0 || eq < 0) continue;
                string text = line.Substring(eq + 1);
                var def = new ConfigDefinition(line.Substring(0, slash), line.Substring(slash + 1, eq - slash - 1));
                if (!DecimalComma.IsMatch(text) || !c.Keys.Contains(def) || c[def].SettingType != typeof(float)) continue;
                c[def].BoxedValue = float.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
                fixedCount++;
            }
            return fixedCount;
        }

        /// <summary>Removes from the saved file the keys that no entry binds any more.</summary>
        public static int DropRemoved(ConfigFile c)
        {
            var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(c) as System.Collections.IDictionary;
            int count = orphans?.Count ?? 0;
            if (count == 0) return 0;
            orphans.Clear();
            c.Save();
            return count;
        }
    }

    /// <summary>A gamepad button combination kept as a setting ("JoyLTrigger+JoyLBumper+JoyButtonX").</summary>
    public sealed class KyPadCombo
    {
        private readonly ConfigEntry<string> _entry;
        private KyPadCombo(ConfigEntry<string> entry) { _entry = entry; }

        public static KyPadCombo Bind(ConfigFile c, string section, string key, string defaultCombo, string description) =>
            new KyPadCombo(c.Bind(section, key, defaultCombo, description));

        private string[] Buttons => _entry.Value.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).ToArray();

        /// <summary>True on the frame the combination completes: every button held, one of them pressed this frame.</summary>
        public bool Down()
        {
            string[] buttons = Buttons;
            return buttons.Length > 0 && buttons.All(ZInput.GetButton) && buttons.Any(ZInput.GetButtonDown);
        }
    }

    public enum KyNetworkLevel { NONE, MATCH_MODS }

    /// <summary>Registers a mod with the server sync and hands it the entries the server decides.</summary>
    public static class KyNetwork
    {
        public static ConfigSync Register(string guid, string name, string version, KyNetworkLevel level) =>
            new ConfigSync(guid) { Name = name, CurrentVersion = version, ModRequired = level == KyNetworkLevel.MATCH_MODS };

        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry)
        {
            sync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>Shares every entry of the file marked IsAdminOnly; returns how many.</summary>
        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            int count = 0;
            foreach (var kv in config)
            {
                var attrs = kv.Value.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
                if (attrs?.IsAdminOnly != true) continue;
                sync.AddConfigEntry(kv.Value);
                count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Hot reload of a settings file: polls the file on disk and reloads it when it says something
    /// other than the entries hold, so the mod's own saves are not taken for edits.
    /// </summary>
    public sealed class ConfigReloader : IDisposable
    {
        private const float PollSeconds = 0.25f;
        private ConfigFile _config;
        private string _seen;
        private float _nextPoll;

        public ConfigReloader(ConfigFile config) { _config = config; _seen = Text(); }

        private string Text() => File.Exists(_config.ConfigFilePath) ? File.ReadAllText(_config.ConfigFilePath) : "";

        public void Tick()
        {
            if (_config == null || Time.realtimeSinceStartup < _nextPoll) return;
            _nextPoll = Time.realtimeSinceStartup + PollSeconds;
            string text = Text();
            if (text == _seen) return;
            _seen = text;
            if (Edited()) { ModLog.Info("ConfigReloader: " + Path.GetFileName(_config.ConfigFilePath) + " changed on disk, reloading"); _config.Reload(); }
        }

        private bool Edited()
        {
            foreach (var kv in ConfigFile.Parse(_seen.Split('\n')))
            {
                if (!_config.Keys.Contains(kv.Key)) continue;
                ConfigEntryBase entry = _config[kv.Key];
                try { if (TomlTypeConverter.Serialize(TomlTypeConverter.Deserialize(kv.Value, entry.SettingType)) != entry.GetSerializedValue()) return true; }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { return true; }
            }
            return false;
        }

        public void Dispose() { _config = null; }
    }
}

namespace KydlCore.ServerSync
{
    /// <summary>A mod's server sync: the entries the server decides, and whether this game may change them.</summary>
    public sealed class ConfigSync
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        public string Guid { get; }
        public string Name { get; set; }
        public string CurrentVersion { get; set; }
        public bool ModRequired { get; set; }
        public ConfigSync(string guid) { Guid = guid; }

        public IReadOnlyList<ConfigEntryBase> Entries => _entries;
        public void AddConfigEntry(ConfigEntryBase entry) { if (!_entries.Contains(entry)) _entries.Add(entry); }

        /// <summary>True offline and on the server.</summary>
        public bool IsAdmin => ZNet.instance == null || ZNet.instance.IsServer();
    }
}
