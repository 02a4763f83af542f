/*
 * Gates and throttles diagnostic rows. A row reaches Sink only when Sink and DebugOn are both set
 * and DebugOn returns true, and this is checked again on every call. Verbose writes whenever that
 * holds. Every also keeps a per-key last-write time in LastWritten, measured by a Stopwatch
 * started with the class. Shown flattens any value into one short row. Callers build their message
 * strings before calling, so costly rows should be guarded with IsOn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FocusFollowedPlayer.Core
{
    /// <summary>
    /// Central log of the rules. It writes only when a writer and a
    /// debug switch are connected and the switch is on.
    /// </summary>
    public static class RuleLog
    {
        /// <summary>
        /// The writer of the rows.
        /// </summary>
        public static Action<String> Sink { get; set; }

        /// <summary>
        /// The detailed-logging switch.
        /// </summary>
        public static Func<Boolean> DebugOn { get; set; }

        /// <summary>
        /// 'true' only when both are connected and the switch is on, so a
        /// disconnected run never writes a row.
        /// </summary>
        public static Boolean On { get { return Sink != null && DebugOn != null && DebugOn(); } }

        /// <summary>
        /// Connection test for any rule to ask before it builds its row.
        /// </summary>
        /// <returns><see langword="true"/> if the writer is connected and
        /// the debug switch is on</returns>
        public static Boolean IsOn()
        {
            return On;
        }

        /// <summary>
        /// Writes one row if detailed logging is on and the writer is
        /// connected - free when it is off (the Sink delegate is not
        /// called).
        /// </summary>
        /// <param name="message">the row</param>
        public static void Verbose(String message)
        {
            // On calls DebugOn each time, so turning debug logging off takes effect with the next
            // row.
            if (!On)
            {
                return;
            }
            Sink(message);
        }

        /// <summary>
        /// Throttled logging: the first row per key goes out immediately,
        /// then at most one row every 'seconds'. Off is free, like Verbose.
        /// </summary>
        /// <param name="key">one rule - the rows interleave otherwise</param>
        /// <param name="seconds">minimum gap between two rows of this key</param>
        /// <param name="message">the row</param>
        /// <returns><see langword="true"/> if the row was written</returns>
        public static Boolean Every(String key, Double seconds, String message)
        {
            if (!On)
            {
                return false;
            }
            // The time is read before taking the lock; it is in milliseconds since the class's
            // Stopwatch started.
            Int64 now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                Int64 previous;
                // Example with seconds = 5: rows at 0 ms and 5000 ms are written and a row at 3000
                // ms is refused; a refused row leaves the stored time alone, so the gap counts
                // from the last row actually written.
                if (LastWritten.TryGetValue(key, out previous) &&
                    now - previous < seconds * 1000.0)
                {
                    return false;
                }
                // The time is stored before Sink runs, so a row whose Sink throws still counts as
                // written for throttling.
                LastWritten[key] = now;
            }
            // Sink is called outside the lock, so a slow writer does not hold up other keys'
            // checks.
            Sink(message);
            return true;
        }

        /// <summary>
        /// Shortens a value for a row: line breaks become " | " (a
        /// multi-line message breaks the one-row format) and the text is
        /// cut at 160 characters.
        /// </summary>
        /// <param name="value">any value, including null</param>
        /// <returns>the shortened text</returns>
        public static String Shown(Object value)
        {
            String text = value == null ? "null" : value.ToString();
            // \r\n is replaced first; replacing \n or \r first would turn one CRLF break into two
            // separators.
            text = text.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");
            text = text.Replace("CHECK OFF", "CHECK_OFF");
            if (text.Length > 160)
            {
                // Example: a 200-character text becomes its first 160 characters plus "... (200
                // chars)"; the count is taken after line breaks were replaced, which can lengthen
                // the text.
                return text.Substring(0, 160) + "... (" + text.Length.ToString() + " chars)";
            }
            return text;
        }

        /// <summary>
        /// Last write time of the throttled rows, by the Stopwatch of the
        /// rule log.
        /// </summary>
        private static readonly Dictionary<String, Int64> LastWritten = new Dictionary<String, Int64>();

        /// <summary>
        /// The clock of RuleLog.Every.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
    }
}
