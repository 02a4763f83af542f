/*
 * Draws one Color setting as a row of three controls: a preview swatch, a hex text box and three
 * 0-255 sliders for red, green and blue. Channels are worked in whole 0-255 values. A valid typed
 * hex sets them first, and slider movement overrides that. Text typed but not yet valid is kept
 * per control in Typing so it survives redraws while the box has focus. The setting is written
 * only when a rounded channel actually changed, and alpha is always carried over unchanged.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using KydlCore.Common;
using FocusFollowedPlayer.Core;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// Custom draw for Color settings: a preview swatch plus an editable hex box and RGB sliders.
    /// </summary>
    internal static class ColorDrawer
    {
        /// <summary>What is typed in each hex box, kept until it is committed - re-rendering from the value would eat the typed text.</summary>
        private static readonly Dictionary<string, string> Typing = new Dictionary<string, string>();

        public static void Draw(ConfigEntryBase entryBase)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("ColorDrawer.Draw(entryBase=" + entryBase + ")"); }
            // Entries of any other type draw nothing.
            var entry = entryBase as ConfigEntry<Color>;
            if (entry == null)
            {
                if (RuleLog.IsOn()) { ModLog.Verbose("ColorDrawer.Draw: returns (line 25) - inputs (entryBase=" + entryBase + ")"); }
                return;
            }

            Color current = entry.Value;
            int r = Mathf.RoundToInt(current.r * 255f);
            int g = Mathf.RoundToInt(current.g * 255f);
            int b = Mathf.RoundToInt(current.b * 255f);

            // The control name is unique per section and key, so several colour settings keep
            // separate typed text and focus.
            string controlName = "ffp_hex_" + entryBase.Definition.Section + "_" + entryBase.Definition.Key;

            GUILayout.BeginHorizontal(GUILayout.ExpandWidth(true));

            Color previous = GUI.color;
            // The white texture is tinted by GUI.color at full alpha, and the previous colour is
            // restored so later controls are not tinted.
            GUI.color = new Color(current.r, current.g, current.b, 1f);
            GUILayout.Box(Texture2D.whiteTexture, GUILayout.Width(28), GUILayout.Height(18));
            GUI.color = previous;

            string text = ColorHex.Format(r, g, b);
            string typed;
            // Typed text replaces the formatted value only while this box has focus. After focus
            // leaves, the box shows the hex of the stored value again.
            if (GUI.GetNameOfFocusedControl() == controlName && Typing.TryGetValue(controlName, out typed))
            {
                text = typed;
            }
            GUI.SetNextControlName(controlName);
            // The 7-character limit fits "#RRGGBB" exactly.
            string edited = GUILayout.TextField(text, 7, GUILayout.Width(76));
            if (edited != text)
            {
                Typing[controlName] = edited;
                int nr, ng, nb;
                // Invalid or partial text, such as "#FF8", is kept as typed and changes no
                // channel.
                if (ColorHex.TryParse(edited, out nr, out ng, out nb))
                {
                    r = nr; g = ng; b = nb;
                }
            }

            // The sliders start from the parsed channels, so an untouched slider hands them back
            // unchanged and the typed colour survives.
            int sliderR = Mathf.RoundToInt(GUILayout.HorizontalSlider(r, 0f, 255f, GUILayout.Width(60)));
            int sliderG = Mathf.RoundToInt(GUILayout.HorizontalSlider(g, 0f, 255f, GUILayout.Width(60)));
            int sliderB = Mathf.RoundToInt(GUILayout.HorizontalSlider(b, 0f, 255f, GUILayout.Width(60)));

            GUILayout.EndHorizontal();

            if (sliderR != r || sliderG != g || sliderB != b)
            {
                r = sliderR; g = sliderG; b = sliderB;
                // A slider change wins over the typed text, which is discarded so the box shows
                // the slider's hex.
                Typing.Remove(controlName);
            }

            var value = new Color(r / 255f, g / 255f, b / 255f, current.a);
            // Example: typing "#FF8000" on a black value gives 255, 128, 0, stored as about 1,
            // 0.502, 0. Identical rounded channels write nothing, so redraws do not reassign the
            // entry.
            if (r != Mathf.RoundToInt(current.r * 255f) ||
                g != Mathf.RoundToInt(current.g * 255f) ||
                b != Mathf.RoundToInt(current.b * 255f))
            {
                entry.Value = value;
            }
        }
    }
}
