/*
 * Holds the shared colors and small style helpers used to build UI Toolkit elements, plus lazy
 * loading of the Norse fonts. Each helper writes the same value to every side or corner of an
 * element, so callers set a whole border, padding or radius in one call. Fonts are resolved once,
 * on the first `SetFont` call: asset bundle paths first, then loaded TextMeshPro font assets, then
 * loaded `Font` objects, matching names that contain "norse". The found fonts are turned into UI
 * Toolkit font assets, with regular and bold each standing in for the other when one is missing.
 */
using KydlCore.Common;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Glow;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    /// <summary>
    /// Colors and fonts of the Hub. Colors use the game's own tones: dark background panels
    /// with gold borders and cream text. One source for the hub and the notifications.
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// Asset paths of the Norse fonts in the asset bundle. If they are missing there,
        /// the game's loaded fonts are scanned by name.
        /// </summary>
        private const string FontPath = "Assets/FocusFollowedPlayer/Fonts/Norse.otf";
        private const string FontBoldPath = "Assets/FocusFollowedPlayer/Fonts/Norsebold.otf";

        /// <summary>
        /// Null until `EnsureFonts` finds a source. After loading, `_regular` is never null while
        /// `_bold` is set.
        /// </summary>
        private static FontAsset _regular;
        private static FontAsset _bold;
        /// <summary>
        /// Set before the search starts, so a failed search is never repeated. Fonts loaded into
        /// the game later are not picked up.
        /// </summary>
        private static bool _fontsTried;

        /// <summary>
        /// The three panel tones share an alpha of 0.95 and get brighter from `Panel` to
        /// `PanelLight` to `PanelHover`.
        /// </summary>
        public static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.95f);
        public static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.95f);
        public static readonly Color PanelHover = new Color(0.19f, 0.145f, 0.098f, 0.95f);
        public static readonly Color Border = new Color(0.45f, 0.33f, 0.17f, 0.95f);
        public static readonly Color Gold = new Color(1f, 0.72f, 0.36f, 1f);
        public static readonly Color GoldDim = new Color(0.72f, 0.52f, 0.26f, 1f);
        public static readonly Color Text = new Color(0.9f, 0.85f, 0.75f, 1f);
        public static readonly Color TextDim = new Color(0.6f, 0.55f, 0.47f, 1f);
        public static readonly Color Track = new Color(0.03f, 0.025f, 0.02f, 1f);
        public static readonly Color OnDark = new Color(0.1f, 0.07f, 0.03f, 1f);

        /// <summary>
        /// Applies one radius to all four corners.
        /// </summary>
        public static void Radius(VisualElement e, float r)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.Radius", 2)) ModLog.Every("Theme.Radius", 2, $"Theme.Radius(e={e}, r={r})");
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        /// <summary>
        /// Applies one width and one color to all four sides; a width of 0 hides the border
        /// whatever the color.
        /// </summary>
        public static void Borders(VisualElement e, float w, Color c)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.Borders", 2)) ModLog.Every("Theme.Borders", 2, $"Theme.Borders(e={e}, w={w}, c={c})");
            e.style.borderTopWidth = w;
            e.style.borderRightWidth = w;
            e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w;
            e.style.borderTopColor = c;
            e.style.borderRightColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
        }

        /// <summary>
        /// `v` sets top and bottom, `h` sets left and right.
        /// </summary>
        public static void Padding(VisualElement e, float v, float h)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.Padding", 2)) ModLog.Every("Theme.Padding", 2, $"Theme.Padding(e={e}, v={v}, h={h})");
            e.style.paddingTop = v;
            e.style.paddingBottom = v;
            e.style.paddingLeft = h;
            e.style.paddingRight = h;
        }

        /// <summary>
        /// Only vertical margins are set; left and right keep their current values.
        /// </summary>
        public static void Margin(VisualElement e, float top, float bottom)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Theme.Margin(e={e}, top={top}, bottom={bottom})");
            e.style.marginTop = top;
            e.style.marginBottom = bottom;
        }

        /// <summary>
        /// Each string in `props` must be a USS property name. Every listed property animates over
        /// 0.12 s, since the one duration in the list is used for all of them. With no names, the
        /// transition list is empty.
        /// </summary>
        public static void Fade(VisualElement e, params string[] props)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Theme.Fade(e={e})");
            var names = new System.Collections.Generic.List<StylePropertyName>();
            foreach (string p in props) names.Add(new StylePropertyName(p));

            e.style.transitionProperty = new StyleList<StylePropertyName>(names);
            e.style.transitionDuration = new StyleList<TimeValue>(new System.Collections.Generic.List<TimeValue> { new TimeValue(0.12f) });
        }

        /// <summary>
        /// Single-line label with the given size and color; title labels get the bold font.
        /// </summary>
        public static Label MakeLabel(string text, float size, Color color, bool title = false)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.MakeLabel", 2)) ModLog.Every("Theme.MakeLabel", 2, $"Theme.MakeLabel(text={text}, size={size}, color={color}, title={title})");
            // `NoWrap` keeps the text on one line, so long text widens the label instead of
            // wrapping. Non-title labels get no font here and take the one inherited from their
            // parent.
            Label label = new Label(text);
            label.pickingMode = PickingMode.Ignore;
            label.style.fontSize = size;
            label.style.color = color;
            label.style.whiteSpace = WhiteSpace.NoWrap;

            if (title) SetFont(label, true);
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.MakeLabel:82", 2)) ModLog.Every("Theme.MakeLabel:82", 2, $"Theme.MakeLabel: returns {label} (line 82)"); return label;
        }

        public static void SetFont(VisualElement e, bool bold)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.SetFont", 2)) ModLog.Every("Theme.SetFont", 2, $"Theme.SetFont(e={e}, bold={bold})");
            EnsureFonts();
            // A bold request falls back to the regular font. If neither was found, nothing is set
            // and the element keeps its inherited or default font.
            FontAsset font = bold ? (_bold ?? _regular) : _regular;
            if (font != null) e.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(font));
        }

        private static void EnsureFonts()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Theme.EnsureFonts", 2)) ModLog.Every("Theme.EnsureFonts", 2, $"Theme.EnsureFonts() - tried={_fontsTried}");
            if (_fontsTried) { if (RuleLog.IsOn() && ModLog.IsDue("Theme.EnsureFonts:97", 2)) ModLog.Every("Theme.EnsureFonts:97", 2, $"Theme.EnsureFonts: returns (line 97) - when _fontsTried: _fontsTried={_fontsTried}"); return; }
            _fontsTried = true;

            // Both bundle paths are tried; any missing one is then searched for in the game.
            Font regular = ShaderProvider.LoadOptional<Font>(FontPath);
            Font bold = ShaderProvider.LoadOptional<Font>(FontBoldPath);
            FFLog.Verbose("Theme: fonts from bundle: regular=" + (regular != null) + ", bold=" + (bold != null));

            // Fallback: scan the game for its own Norse font assets.
            if (regular == null || bold == null)
            {
                // Only font assets with a source font file are usable, because the search collects
                // `Font` objects. The first matching asset fills each slot, and later matches are
                // ignored.
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (TMP_FontAsset fa in all)
                {
                    if (fa == null || fa.sourceFontFile == null) continue;
                    // Matching is case-insensitive. For example, a name like "NorseBold SDF" fills
                    // the bold slot, while "Norse SDF" fills the regular one.
                    string n = fa.name.ToLowerInvariant();
                    if (!n.Contains("norse")) continue;
                    if (n.Contains("bold")) { if (bold == null) bold = fa.sourceFontFile; }
                    else if (regular == null) regular = fa.sourceFontFile;
                }

                // Then the loaded fonts themselves.
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null) continue;
                    string n = f.name.ToLowerInvariant();
                    if (!n.Contains("norse")) continue;
                    if (n.Contains("bold")) { if (bold == null) bold = f; }
                    else if (regular == null) regular = f;
                }
            }

            // Since `_fontsTried` is already set, this warning appears at most once per run.
            if (regular == null && bold == null)
            {
                FFLog.Warn("Norse font not found. Put Norse.otf / Norsebold.otf in Assets/FocusFollowedPlayer/Fonts in the Unity project and rebuild the bundle.");
                if (RuleLog.IsOn() && ModLog.IsDue("Theme.EnsureFonts:130", 2)) ModLog.Every("Theme.EnsureFonts:130", 2, $"Theme.EnsureFonts: returns (line 130) - Norse regular={regular != null}, bold={bold != null}: no font");
                return;
            }

            // Build the UI Toolkit font assets.
            if (regular != null) _regular = FontAsset.CreateFontAsset(regular);
            if (bold != null) _bold = FontAsset.CreateFontAsset(bold);
            // If only a bold font was found, it also serves as regular. If only regular was found,
            // `_bold` stays null and `SetFont` falls back to regular.
            if (_regular == null) _regular = _bold;

            FFLog.Verbose("Theme: font assets ready: regular=" + (_regular != null) + ", bold=" + (_bold != null)
                + " (sources: '" + (regular != null ? regular.name : "-") + "' / '" + (bold != null ? bold.name : "-") + "')");
        }
    }
}
