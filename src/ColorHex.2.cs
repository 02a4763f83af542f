using System;
using System.Globalization;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// HEX form of the 8-bit color channels: "#RRGGBB" (alpha is ignored
    /// here). Parsing also accepts the value without the leading "#".
    /// </summary>
    internal static class ColorHex
    {
        /// <summary>
        /// Out-of-range channels are clamped, e.g. (300, -4, 16) gives "#FF0010".
        /// </summary>
        public static string Format(int r, int g, int b)
        {
            return "#" + Clamp(r).ToString("X2", CultureInfo.InvariantCulture)
                + Clamp(g).ToString("X2", CultureInfo.InvariantCulture)
                + Clamp(b).ToString("X2", CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out int r, out int g, out int b)
        {
            // On any failure all three outputs are 0.
            r = g = b = 0;
            if (text == null)
                return false;
            string value = text.Trim();
            if (value.StartsWith("#", StringComparison.Ordinal))
                value = value.Substring(1);
            // Accept 8-bit RGB only, exactly 6 digits.
            if (value.Length != 6)
                return false;
            // AllowHexSpecifier accepts no sign and no "0x". Six digits are at most 0xFFFFFF, so
            // the parse cannot overflow.
            if (!int.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int hex))
                return false;
            // Shift binds tighter than &, so this is (hex >> 16) & 0xFF, e.g. "1A2B3C" gives r=26,
            // g=43, b=60.
            r = hex >> 16 & 0xFF;
            g = hex >> 8 & 0xFF;
            b = hex & 0xFF;

            return true;
        }

        private static int Clamp(int v)
        {
            return v < 0 ? 0 : v > 255 ? 255 : v;
        }
    }
}
