// Test helper: a fresh game for each test, started as the host starts it (loader, plugins, world).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Portals;
using KydlCore;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FocusFollowedPlayer.Tests
{
    internal sealed class World
    {
        public const string Guid = "com.velvemex.FocusFollowedPlayer";
        public static readonly List<string> Log = new List<string>();
        public Game Game { get; private set; }
        public string Root { get; }
        public string CfgPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");
        public ConfigFile Config => Plugin.Instance.Config;

        static World() { ManualLogSource.LineWritten += l => { lock (Log) Log.Add(l); }; }

        /// <summary>Closes any game left open, then starts a new one in an empty folder (with <paramref name="files"/> in its config folder).</summary>
        public World(params (string name, string text)[] files)
        {
            Close();
            Root = Path.Combine(Path.GetTempPath(), "ffp-tests", System.Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Root);
            foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Paths.ConfigPath, name), text);
        }

        /// <summary>Closes the game and starts it again in the same folder.</summary>
        public World Restart() { Close(); return Start(); }

        private static void Close()
        {
            Engine.Shutdown();
            Chainloader.Reset();
            PortalTracker.Clear();
            lock (Log) Log.Clear();
        }

        public World Start()
        {
            Chainloader.LoadPlugins(typeof(KydlCorePlugin).Assembly);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Game = Game.StartWorld();
            Engine.Run(0.1f);
            return this;
        }

        public static bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }
    }
}
