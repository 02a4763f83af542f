using System.Collections.Generic;
using UnityEngine;
using L = KydlCore.Common.ModLog;

namespace FocusFollowedPlayer
{
    public static class FFLog
    {
        /// <summary>
        /// Unconditional: warnings, errors. Always shown.
        /// </summary>
        public static void Warn(string msg) => L.Warn(msg);
        public static void Error(string msg) => L.Error(msg);
        public static void Error(string msg, System.Exception ex) => L.Error(msg + " | " + ex);

        /// <summary>
        /// Throttled error: logs at most once per key per 'seconds'. For per
        /// frame failure sites, where the first instance is a bug report and
        /// the rest are noise.
        /// </summary>
        public static void ErrorThrottled(string key, string msg, System.Exception ex, float seconds = 10f)
        {
            // The "E:" and "V:" prefixes keep error and verbose throttles apart when they use the
            // same key.
            if (Allowed("E:" + key, seconds))
                Error(msg, ex);
        }

        /// <summary>
        /// Debug line, passed straight to ModLog.Verbose.
        /// </summary>
        public static void Verbose(string msg)
        {
            L.Verbose(msg);
        }

        public static bool IsVerbose => L.DebugOn;

        /// <summary>
        /// Per-call-site throttle, only when debug output is on. 'seconds' is
        /// real time since startup, so it keeps working while the game is
        /// paused.
        /// </summary>
        public static void Every(string key, float seconds, string msg)
        {
            // With debug output off, no throttle time is recorded for the key.
            if (IsVerbose && Allowed("V:" + key, seconds))
                Verbose(msg);
        }

        /// <summary>
        /// Debounced: the line is held until 'key' has been quiet for 400 ms,
        /// so a run of successive values collapses to its final one. Delayed
        /// by up to 400 ms, but exactly one line with the settled value.
        /// </summary>
        public static void Debounced(string key, string msg)
        {
            if (!IsVerbose)
                return;
            // Each call moves At forward. A key updated more often than every 400 ms is not
            // written until it pauses.
            if (!PendingLines.TryGetValue(key, out Pending p))
            {
                p = new Pending();
                PendingLines[key] = p;
            }
            p.Msg = msg;
            p.At = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Emit the lines that have been quiet for 400 ms. Call once per frame.
        /// </summary>
        public static void Flush()
        {
            if (PendingLines.Count == 0)
                return;
            float now = Time.realtimeSinceStartup;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            FlushKeys.Clear();
            foreach (KeyValuePair<string, Pending> kv in PendingLines)
            {
                if (now - kv.Value.At >= DebounceSeconds)
                    FlushKeys.Add(kv.Key);
            }
            foreach (string key in FlushKeys)
            {
                Verbose(PendingLines[key].Msg);
                PendingLines.Remove(key);
            }
        }

        private static bool Allowed(string key, float seconds)
        {
            // Real time keeps throttles running while the time scale is 0.
            float now = Time.realtimeSinceStartup;
            if (NextAllowed.TryGetValue(key, out float next) && now < next)
                return false;
            // The first call per key passes. With seconds=10 at t=3, calls before t=13 are
            // dropped, not queued.
            NextAllowed[key] = now + seconds;
            return true;
        }

        private const float DebounceSeconds = 0.4f;

        private sealed class Pending
        {
            public string Msg;
            public float At;
        }

        private static readonly Dictionary<string, float> NextAllowed = new Dictionary<string, float>();
        private static readonly Dictionary<string, Pending> PendingLines = new Dictionary<string, Pending>();
        private static readonly List<string> FlushKeys = new List<string>();
    }
}
