// Stand-in for the core mod KydlCore (com.velvemex.KydlCore): its test lab, which runs the hooks and in-game checks that mods offer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>Marks a static method as a test-lab hook under a name ("Mod.verb"); it takes no argument or one string.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHook : Attribute
    {
        public string Name { get; }
        public TestHook(string name) { Name = name; }
    }

    /// <summary>The test lab: finds hooks by their attribute across the loaded plugins' assemblies and runs them.</summary>
    public static class TestLab
    {
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static string Run(string name, string argument = null)
        {
            var hooks = Chainloader.PluginInfos.Values.Where(p => p.Instance != null).Select(p => p.Instance.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(Static))
                .Where(m => m.GetCustomAttribute<TestHook>()?.Name == name).ToList();
            if (hooks.Count == 0) return "no such hook: " + name;
            MethodInfo hook = hooks[0];
            int count = hook.GetParameters().Length;
            if (count > 1) return "hook " + name + " takes more than one argument";
            try
            {
                object result = hook.Invoke(null, count == 0 ? null : new object[] { argument ?? "" });
                return result == null ? "" : result.ToString();
            }
            catch (TargetInvocationException e) { return "hook " + name + " threw " + e.InnerException?.GetType().Name + ": " + e.InnerException?.Message; }
        }
    }

    public static class TestLabSupport
    {
        /// <summary>
        /// Runs every private static check of <paramref name="checks"/> that returns a string and
        /// takes nothing; each answers "PASS: …", "FAIL: …" or "SKIP: …". Returns a line a check and
        /// a count, and with <paramref name="log"/> writes the lines to the log as well.
        /// </summary>
        public static string RunInGameTests(Type checks, bool log)
        {
            var lines = new List<string>();
            int pass = 0, fail = 0, skip = 0;
            foreach (MethodInfo m in checks.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                         .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0))
            {
                string answer;
                try { answer = (string)m.Invoke(null, null) ?? "FAIL: no answer"; }
                catch (TargetInvocationException e) { answer = "FAIL: threw " + e.InnerException?.Message; }
                if (answer.StartsWith("PASS", StringComparison.Ordinal)) pass++;
                else if (answer.StartsWith("SKIP", StringComparison.Ordinal)) skip++;
                else fail++;
                lines.Add(m.Name + ": " + answer);
            }
            lines.Add("self test: " + pass + " pass, " + fail + " fail, " + skip + " skip");
            if (log) foreach (string l in lines) ModLog.Info("TestLab: " + l);
            return string.Join("\n", lines);
        }
    }

    public static class TestArena
    {
        /// <summary>Moves the local player to the test arena, the world's start temple, on the ground there.</summary>
        public static string MovePlayer()
        {
            Player p = Player.m_localPlayer;
            ZoneSystem zones = ZoneSystem.instance;
            if (p == null || zones == null) return "no world loaded";
            if (!zones.FindClosestLocation("StartTemple", p.transform.position, out Vector3 arena)) return "this world has no test arena";
            arena.y = Mathf.Max(zones.GetGroundHeight(arena), zones.m_waterLevel);
            p.TeleportTo(arena, p.transform.rotation, true);
            return "moved to the test arena at " + p.transform.position.ToString("F1");
        }
    }
}
