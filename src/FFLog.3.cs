using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace FocusFollowedPlayer
{
    public static class FFLog
    {
        private static ManualLogSource _src;
        private static readonly Dictionary<string, float> _nextAllowed = new Dictionary<string, float>();
        /// <summary>
        /// Keyed debounced messages; a repeated key overwrites the text and restarts the 0.4 s
        /// wait, so only the last value per key is logged.
        /// </summary>
        private static readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// <summary>
        /// Reused scratch list: keys cannot be removed from _pending while enumerating it, so ready
        /// keys are collected first and removed afterwards.
        /// </summary>
        private static readonly List<string> _flushKeys = new List<string>();
        private class Pending
        {
            public string Msg;
            public float At;
        }
        private const float DebounceSeconds = 0.4f;

        public static void Init(ManualLogSource src) { _src = src; }

        /// <summary>
        /// False while the Verbose entry is not bound yet, so anything logged before the Logging
        /// section is bound stays silent.
        /// </summary>
        public static bool IsVerbose => Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value;

        // ---- always written (at least to the console) ----

        public static void Warn(string msg)
        {
            if (_src != null) _src.LogWarning(msg);
        }

        public static void Error(string msg)
        {
            if (_src != null) _src.LogError(msg);
        }

        public static void Error(string msg, System.Exception ex)
        {
            if (_src != null) _src.LogError(msg + " | " + ex);
        }

        /// <summary>Repeating errors (e.g. per frame) get max 1 log per interval. Key identifies WHICH error.</summary>
        public static void ErrorThrottled(string key, string msg, System.Exception ex, float seconds = 10f)
        {
            // Prefixes keep error, warning and verbose keys apart, so the same key string used by
            // ErrorThrottled and Every is throttled separately.
            if (!Allowed("E:" + key, seconds)) return;
            Error(msg, ex);
        }

        /// <summary>Condition warnings that would otherwise repeat for a long time.</summary>
        public static void WarnThrottled(string key, string msg, float seconds = 30f)
        {
            if (!Allowed("W:" + key, seconds)) return;
            Warn(msg);
        }

        // ---- only when "Verbose" is ON ----

        public static void Verbose(string msg)
        {
            if (!IsVerbose || _src == null) return;
            _src.LogInfo(msg);
        }

        /// <summary>Once per <paramref name="seconds"/> per key.</summary>
        public static void Every(string key, float seconds, string msg)
        {
            if (!IsVerbose) return;
            if (!Allowed("V:" + key, seconds)) return;
            Verbose(msg);
        }

        /// <summary>
        /// Setting changed event: may fire many times in a row while dragging. Only LOGGED after the
        /// setting has BEEN (almost) still for 0.4 s - so we log the result and not every step. The value read
        /// at log time is the current one. Without Verbose it's ignored right away (memory/CPU friendly).
        /// </summary>
        public static void Debounced(string key, string msg)
        {
            if (!IsVerbose) return; // don't fill the dictionary with strings that are never used
            // One Pending per key is reused; at most one entry per distinct key exists until Flush
            // writes it out.
            if (!_pending.TryGetValue(key, out var p)) { p = new Pending(); _pending[key] = p; }
            p.Msg = msg;
            p.At = Time.realtimeSinceStartup;
        }

        /// <summary>Call once per frame: write out the debounced messages that have calmed down. NO LINQ - most efficient, no GC.</summary>
        public static void Flush()
        {
            if (_pending.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            _flushKeys.Clear();
            foreach (var kv in _pending)
                if (now - kv.Value.At >= DebounceSeconds) _flushKeys.Add(kv.Key);
            for (int i = 0; i < _flushKeys.Count; i++)
            {
                string key = _flushKeys[i];
                // Verbose re-checks IsVerbose, so messages queued before Verbose was switched off
                // are dropped here but still removed.
                Verbose(_pending[key].Msg);
                _pending.Remove(key);
            }
        }

        /// <summary>
        /// The first call for a key always passes; each pass starts a new window. Example: seconds
        /// = 10 and a pass at 5 s blocks the key until 15 s. Blocked calls do not extend the
        /// window.
        /// </summary>
        private static bool Allowed(string key, float seconds)
        {
            // Real time keeps throttling running when the game time scale is zero or paused.
            float t = Time.realtimeSinceStartup;
            if (_nextAllowed.TryGetValue(key, out float next) && t < next) return false;
            _nextAllowed[key] = t + seconds;
            return true;
        }
    }
}
