// Stand-in for BepInEx's configuration system: a .cfg file that is loaded, bound, saved and reloaded, with orphaned keys, change events and accepted ranges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx's ConfigDefinition throws on a null section or key, on whitespace at either end,
        /// and on characters such as '=', '[', ']' or a newline; this stub stores any string
        /// without a check.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\u0001" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.Serialize(MinValue) + " to " + TomlTypeConverter.Serialize(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public override string ToString() => "SettingChanged(" + ChangedSetting.Definition + ")";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; Description = description ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public string GetSerializedValue() => TomlTypeConverter.Serialize(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            // Only format, overflow and argument errors are caught here; BepInEx's
            // SetSerializedValue catches every exception and logs the same warning, so other
            // failures escape only in this stub.
            try { BoxedValue = TomlTypeConverter.Deserialize(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
            file.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Keys read from the file that no entry binds (yet), with their text.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys.ToList();
        public int Count => _entries.Count;
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                _loading = true;
                try { entry.SetSerializedValue(text); } finally { _loading = false; }
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (_loading) return;
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Reads the file again: bound entries take its values (raising SettingChanged where a value changed), other keys become orphans.</summary>
        public void Reload()
        {
            // Unlike BepInEx's Reload, this raises no ConfigReloaded event afterwards; listeners
            // get only the SettingChanged events of values that changed.
            var values = Parse(File.ReadAllLines(ConfigFilePath));
            OrphanedEntries.Clear();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var kv in values)
                {
                    if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
                    else OrphanedEntries[kv.Key] = kv.Value;
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        /// <summary>The section/key/value lines of the .cfg text format, in file order.</summary>
        public static List<KeyValuePair<ConfigDefinition, string>> Parse(IEnumerable<string> lines)
        {
            var values = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                values.Add(new KeyValuePair<ConfigDefinition, string>(
                    new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
            }
            return values;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var sections = _entries.Keys.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (entry.Description.Description.Length > 0) sb.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + TomlTypeConverter.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers ?? new KeyCode[0]; }
        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Deserialize(string text)
        {
            // A word that is no KeyCode name makes Enum.Parse throw here, and SetSerializedValue
            // then keeps the old value; BepInEx's Deserialize logs an error and returns an empty
            // shortcut instead.
            var keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (int)MainKey;
        public override string ToString() => Serialize();
    }

    /// <summary>Converts the supported value types to and from their text in the .cfg file.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these five types pass; BepInEx also converts types such as int, double, enums and
        /// vectors, so a Bind with those throws ArgumentException in this stub but not in BepInEx.
        /// </summary>
        public static bool CanConvert(Type t) =>
            t == typeof(bool) || t == typeof(string) || t == typeof(float) || t == typeof(Color) || t == typeof(KeyboardShortcut);

        public static string Serialize(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(NumberFormatInfo.InvariantInfo);
                case Color c: return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
                case KeyboardShortcut k: return k.Serialize();
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Hex(float channel) => ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");

        public static object Deserialize(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberFormatInfo.InvariantInfo);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
            {
                string hex = text.Trim().TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException("not an RGB or RGBA hex colour");
                uint v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (hex.Length == 6) v = (v << 8) | 0xFF;
                return new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            }
            return text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
        }
    }
}
