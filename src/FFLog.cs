/*
 * Wraps ModLog with three kinds of output control: plain pass-through warnings and errors, per-key
 * rate limits through Allowed, and debounced lines that are buffered in PendingLines and written
 * by Flush. Every and ErrorThrottled share the NextAllowed table but prefix keys with "V:" or
 * "E:", so the same key name throttles the two independently. The verbose-only paths check
 * IsVerbose first, so with debug off they neither buffer lines nor use up throttle slots.
 * Debounced lines appear only if Flush is driven every frame.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using FocusFollowedPlayer.Core;
using UnityEngine;

namespace FocusFollowedPlayer
{
    public static class FFLog
    {
        /// <summary>
        /// A line is written once it has gone unchanged this long. For example, updates at 10.0,
        /// 10.2 and 10.3 s are written as the 10.3 s text by the first Flush at or after 10.7 s.
        /// </summary>
        private const float DebounceSeconds = 0.4f;

        public static bool IsVerbose { get { return ModLog.DebugOn; } }
        public static void Warn(string msg) { ModLog.Warn(msg); }
        public static void Error(string msg) { ModLog.Error(msg); }
        public static void Error(string msg, Exception ex) { ModLog.Error(msg + " | " + ex); } // full exception always, never throttled

        // Throttled ERROR (at most one line per `seconds` per key): always reported, never hidden by
        // the debug switch — but a tick-loop failure must not flood the log every frame.
        public static void ErrorThrottled(string key, string msg, Exception ex, float seconds = 10f)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Pending.ErrorThrottled", 2.0)) ModLog.Every("Pending.ErrorThrottled", 2.0, "Pending.ErrorThrottled(key=" + key + ", msg=" + msg + ", ex=" + ex + ", seconds=" + seconds + ")");
            if (Allowed("E:" + key, seconds)) Error(msg, ex);
        }
        public static void Verbose(string msg) { ModLog.Verbose(msg); }
        public static void Every(string key, float seconds, string msg) { if (RuleLog.IsOn() && ModLog.IsDue("Pending.Every", 2.0)) ModLog.Every("Pending.Every", 2.0, "Pending.Every(key=" + key + ", seconds=" + seconds + ", msg=" + msg + ")"); if (IsVerbose && Allowed("V:" + key, seconds)) Verbose(msg); }

        // Lines that change quickly are held back until they have been the last one for their key
        // for a short while, then written out (call Flush() once per frame).
        private sealed class Pending { public string Msg; public float At; }
        private static readonly Dictionary<string, Pending> PendingLines = new Dictionary<string, Pending>();
        /// <summary>
        /// Reused scratch list: the keys due for output are collected first because PendingLines
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<string> FlushKeys = new List<string>();

        // Replaces a still-pending older line with this same key instead of adding a second one;
        // does nothing unless the verbose log is on.
        public static void Debounced(string key, string msg)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Pending.Debounced(key=" + key + ", msg=" + msg + ")");
            if (!IsVerbose) { if (RuleLog.IsOn()) ModLog.Verbose("Pending.Debounced: returns (line 52) - inputs (key=" + key + ", msg=" + msg + ")"); return; }
            Pending p;
            if (!PendingLines.TryGetValue(key, out p)) { p = new Pending(); PendingLines[key] = p; }
            p.Msg = msg;
            // The timestamp is reset on every call, so a key updated every frame is never flushed
            // until its updates stop. Intermediate messages are overwritten and never written.
            p.At = Time.realtimeSinceStartup;
        }

        // Writes out every pending line that has stayed the same for at least DebounceSeconds;
        // call once per frame.
        public static void Flush() {
            if (RuleLog.IsOn() && ModLog.IsDue("Pending.Flush", 2.0)) ModLog.Every("Pending.Flush", 2.0, "Pending.Flush() - pending lines=" + PendingLines.Count);
            if (PendingLines.Count == 0) { if (RuleLog.IsOn() && ModLog.IsDue("Pending.Flush:62", 2.0)) ModLog.Every("Pending.Flush:62", 2.0, "Pending.Flush: returns (line 62) - when PendingLines.Count == 0: PendingLines.Count=" + PendingLines.Count); return; }
            // realtimeSinceStartup keeps advancing when Unity's time scale is zero, so pending
            // lines still flush while the game is paused.
            float now = Time.realtimeSinceStartup;
            FlushKeys.Clear();
            foreach (var kv in PendingLines) if (now - kv.Value.At >= DebounceSeconds) FlushKeys.Add(kv.Key);
            for (int i = 0; i < FlushKeys.Count; i++) { Verbose(PendingLines[FlushKeys[i]].Msg); PendingLines.Remove(FlushKeys[i]); }
        }

        // throttle key "V:"/"E:" = once per `seconds` at most
        private static readonly Dictionary<string, float> NextAllowed = new Dictionary<string, float>();
        /// <summary>
        /// The first call for a key passes and records now + seconds. Calls before that moment
        /// return false without moving it, and a call exactly at it passes. For example, with
        /// seconds 30, a pass at 100 blocks the key until 130.
        /// </summary>
        private static bool Allowed(string key, float seconds) { if (RuleLog.IsOn() && ModLog.IsDue("Pending.Allowed", 2.0)) ModLog.Every("Pending.Allowed", 2.0, "Pending.Allowed(key=" + key + ", seconds=" + seconds + ")"); float now = Time.realtimeSinceStartup; float next; if (NextAllowed.TryGetValue(key, out next) && now < next) { if (RuleLog.IsOn() && ModLog.IsDue("Pending.Allowed:79", 2.0)) ModLog.Every("Pending.Allowed:79", 2.0, "Pending.Allowed: returns false (line 79) - inputs (key=" + key + ", seconds=" + seconds + ")"); return false; } NextAllowed[key] = now + seconds; if (RuleLog.IsOn() && ModLog.IsDue("Pending.Allowed:81", 2.0)) ModLog.Every("Pending.Allowed:81", 2.0, "Pending.Allowed: returns true (line 81) - inputs (key=" + key + ", seconds=" + seconds + ")"); return true; }
    }
}
