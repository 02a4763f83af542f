/*
 * Converts between three 0-255 channel values and "#RRGGBB" text, using invariant culture and no
 * game or engine types. Format clamps each channel and writes two uppercase hex digits per
 * channel. TryParse accepts text with or without a leading '#' and surrounding whitespace,
 * requires exactly six hex digits, and splits the number into bytes. A failed parse always leaves
 * the out values at zero. ColorDrawer uses Format to show the current value and TryParse to take
 * typed text.
 */
using System;
using System.Globalization;
using KydlCore.Common;
using FocusFollowedPlayer.Core;

namespace FocusFollowedPlayer
{
    /// <summary>Pure text&lt;-&gt;RGB for #RRGGBB - no Valheim / Unity, testable alone.</summary>
    internal static class ColorHex
    {
        public static string Format(int r, int g, int b)
        {
            if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.Format(r=" + r + ", g=" + g + ", b=" + b + ")"); }
            // Example: (255, 128, 0) gives "#FF8000". Out-of-range input such as (300, -5, 16) is
            // clamped to "#FF0010".
            string text = "#" + Clamp(r).ToString("X2", CultureInfo.InvariantCulture) +
                                Clamp(g).ToString("X2", CultureInfo.InvariantCulture) +
                                Clamp(b).ToString("X2", CultureInfo.InvariantCulture);
            if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.Format: returns " + text + " (line 18)"); }
            return text;
        }

        /// <summary>
        /// Parses #RRGGBB or RRGGBB. On failure returns false and sets r,g,b to 0
        /// (callers keep valid UI state, we never throw).
        /// </summary>
        public static bool TryParse(string text, out int r, out int g, out int b)
        {
            if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.TryParse(text=" + text + ")"); }
            // The out values are zeroed before any early return, so every failure path leaves them
            // at zero.
            r = g = b = 0;
            if (text == null)
            {
                if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.TryParse: returns false (line 28) - inputs (text=" + text + ")"); }
                return false;
            }
            string t = text.Trim();
            // Only one leading '#' is removed, so "##FF8000" still has seven characters and fails
            // the length check.
            if (t.StartsWith("#", StringComparison.Ordinal)) { t = t.Substring(1); }
            if (t.Length != 6)
            {
                if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.TryParse: returns false (line 39) - inputs (text=" + text + ")"); }
                return false;
            }
            int value;
            // AllowHexSpecifier accepts upper- and lowercase digits but no sign, prefix or inner
            // whitespace. Six digits are at most 0xFFFFFF, so the value always fits an int.
            if (!int.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.TryParse: returns false (line 45) - inputs (text=" + text + ")"); }
                return false;
            }
            // Example: "FF8000" is 0xFF8000, so red is 0xFF = 255, green 0x80 = 128 and blue 0x00
            // = 0.
            r = (value >> 16) & 0xFF;
            g = (value >> 8) & 0xFF;
            b = value & 0xFF;
            if (RuleLog.IsOn()) { RuleLog.Verbose("ColorHex.TryParse: returns true (line 53) - inputs (text=" + text + ")"); }
            return true;
        }

        private static int Clamp(int v)
        {
            if (RuleLog.IsOn()) { RuleLog.Every("ColorHex.Clamp", 2.0, "ColorHex.Clamp(v=" + v + ")"); }
            // Keeps each channel within the two hex digits Format writes.
            int result = v < 0 ? 0 : (v > 255 ? 255 : v);
            if (RuleLog.IsOn()) { RuleLog.Every("ColorHex.Clamp:60", 2.0, "ColorHex.Clamp: returns " + result + " (line 60)"); }
            return result;
        }
    }
}
