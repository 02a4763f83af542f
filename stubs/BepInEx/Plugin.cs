// Stand-in for BepInEx, the plugin loader: plugin attributes, BaseUnityPlugin, Paths, logging and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Where the game's BepInEx folder is; the config folder is made below it.</summary>
        public static void SetRoot(string root) { BepInExRootPath = root; Directory.CreateDirectory(ConfigPath); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.Loading ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            // Without [BepInPlugin], meta is null and this throws NullReferenceException;
            // BepInEx's BaseUnityPlugin throws an InvalidOperationException that names the missing
            // attribute.
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, as it appears on the console.</summary>
        public static event Action<string> LineWritten;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogDebug(object data) { Write("Debug", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Every level, Debug included, goes straight to the console here; BepInEx hands each
            // entry to its log listeners, whose configured levels decide what is shown.
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            System.Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        internal static PluginInfo Loading;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject ManagerObject;

        /// <summary>Records a plugin that another assembly brought in as loaded.</summary>
        public static void AddLoaded(string guid, string name, string version)
        {
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        }

        /// <summary>
        /// Loads the [BepInPlugin] classes of an assembly: each whose dependencies are loaded in
        /// the version it asks for is added as a component of the manager object.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out var dep) || dep.Metadata.Version < d.MinimumVersion).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " +
                        string.Join(", ", missing.Select(d => d.DependencyGUID + " (v" + d.MinimumVersion + " or newer)")));
                    continue;
                }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                var info = new PluginInfo { Metadata = meta, Location = assembly.Location };
                PluginInfos[meta.GUID] = info;
                Loading = info;
                try
                {
                    var add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
                    loaded.Add((BaseUnityPlugin)add.Invoke(ManagerObject, null));
                }
                finally { Loading = null; }
            }
            return loaded;
        }

        /// <summary>Forgets every loaded plugin (the game closed).</summary>
        public static void Reset() { PluginInfos.Clear(); ManagerObject = null; }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks: removes every patch made under this instance's id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
