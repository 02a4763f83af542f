using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// Custom config drawer for color settings: a swatch, a HEX text field and
    /// R/G/B sliders, all writing to the one ConfigEntry&lt;Color&gt;.
    /// </summary>
    internal static class ColorDrawer
    {
        /// <summary>
        /// Typed-but-not-committed HEX text per field key, so typing a 6-digit
        /// HEX can pass through states that do not parse (e.g. "abc" on the way
        /// to "abc123") without the field snapping back. Cleared when a slider
        /// changes the color.
        /// </summary>
        private static readonly Dictionary<string, string> Typing = new Dictionary<string, string>();

        /// <summary>
        /// Draws one row for a color entry and ignores any other entry type. Only R/G/B are edited;
        /// alpha is carried over from the current value.
        /// </summary>
        public static void Draw(ConfigEntryBase entryBase)
        {
            if (!(entryBase is ConfigEntry<Color> entry))
                return;
            Color color = entry.Value;
            // Channels as 0..255 integers, e.g. 0.2 becomes 51 and 1.0 becomes 255.
            int r = Mathf.RoundToInt(color.r * 255f);
            int g = Mathf.RoundToInt(color.g * 255f);
            int b = Mathf.RoundToInt(color.b * 255f);

            // The control name must be stable across frames or GUI.GetNameOfFocusedControl
            // would not match it and the typing buffer below would never be used.
            string fieldKey = "ffp_hex_" + entryBase.Definition.Section + "_" + entryBase.Definition.Key;
            GUILayout.BeginHorizontal(GUILayout.ExpandWidth(true));
            Color oldColor = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, 1f);
            GUILayout.Box(Texture2D.whiteTexture, GUILayout.Width(28f), GUILayout.Height(18f));
            GUI.color = oldColor;

            string hex = ColorHex.Format(r, g, b);
            // The pending text is shown only while this field has focus. Otherwise the field shows
            // the committed color.
            if (GUI.GetNameOfFocusedControl() == fieldKey && Typing.TryGetValue(fieldKey, out string pending))
                hex = pending;

            GUI.SetNextControlName(fieldKey);
            // A maximum length of 7 fits "#RRGGBB" exactly.
            string textHex = GUILayout.TextField(hex, 7, GUILayout.Width(76f));
            if (textHex != hex)
            {
                Typing[fieldKey] = textHex;
                // Text that does not parse yet only updates the buffer. The channels change once a
                // full six-digit value parses.
                if (ColorHex.TryParse(textHex, out int hr, out int hg, out int hb))
                {
                    r = hr;
                    g = hg;
                    b = hb;
                }
            }

            // The sliders start from the parsed HEX value, so they follow the typing in the same
            // frame.
            int sr = Mathf.RoundToInt(GUILayout.HorizontalSlider(r, 0f, 255f, GUILayout.Width(60f)));
            int sg = Mathf.RoundToInt(GUILayout.HorizontalSlider(g, 0f, 255f, GUILayout.Width(60f)));
            int sb = Mathf.RoundToInt(GUILayout.HorizontalSlider(b, 0f, 255f, GUILayout.Width(60f)));
            GUILayout.EndHorizontal();
            // A moved slider wins over the text. The buffer is dropped so the field shows the
            // slider's value.
            if (sr != r || sg != g || sb != b)
            {
                r = sr;
                g = sg;
                b = sb;
                Typing.Remove(fieldKey);
            }

            Color converted = new Color(r / 255f, g / 255f, b / 255f, color.a);
            // The value is written back only when a rounded channel actually changed. Otherwise
            // every redraw would reassign it and float drift could leak in.
            if (r != Mathf.RoundToInt(color.r * 255f) || g != Mathf.RoundToInt(color.g * 255f)
                    || b != Mathf.RoundToInt(color.b * 255f))
                entry.Value = converted;
        }
    }
}
