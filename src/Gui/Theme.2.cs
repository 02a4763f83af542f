/*
 * Shared styling helpers for UI Toolkit elements: colour constants, one-call setters for radius,
 * borders, padding, margin and style transitions, and label and font setup. Fonts are resolved
 * once on first use by EnsureFonts. It tries the asset bundle, then Norse fonts already loaded as
 * TextMeshPro or legacy Font assets, and turns what it finds into font assets. SetFont and
 * MakeLabel read that cached result and leave an element's font alone when nothing was found.
 */
using System.Collections.Generic;
using FocusFollowedPlayer.Glow;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    // Visual language of the modern GUI. Bordered, flat panels with gold accents and
    // the bundled Norse font; bundle/resources failures keep the Unity default so the
    // GUI always works.
    public static class Theme
    {
        public static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.95f);
        public static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.95f);
        public static readonly Color PanelHover = new Color(0.19f, 0.145f, 0.098f, 0.95f);
        public static readonly Color Border = new Color(0.45f, 0.33f, 0.17f, 0.95f);
        public static readonly Color Gold = new Color(1.0f, 0.72f, 0.36f, 1.0f);
        public static readonly Color GoldDim = new Color(0.72f, 0.52f, 0.26f, 1.0f);
        public static readonly Color Text = new Color(0.9f, 0.85f, 0.75f, 1.0f);
        public static readonly Color TextDim = new Color(0.6f, 0.55f, 0.47f, 1.0f);
        public static readonly Color Track = new Color(0.03f, 0.025f, 0.02f, 1.0f);
        public static readonly Color OnDark = new Color(0.1f, 0.07f, 0.03f, 1.0f);

        /// <summary>
        /// Sets the same radius on all four corners.
        /// </summary>
        public static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        public static void Borders(VisualElement e, float w, Color c)
        {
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
        /// v sets top and bottom, h sets left and right.
        /// </summary>
        public static void Padding(VisualElement e, float v, float h)
        {
            e.style.paddingTop = v;
            e.style.paddingBottom = v;
            e.style.paddingLeft = h;
            e.style.paddingRight = h;
        }

        public static void Margin(VisualElement e, float top, float bottom)
        {
            e.style.marginTop = top;
            e.style.marginBottom = bottom;
        }

        /// <summary>
        /// Each name in props becomes a transition property and all of them share one 0.12 s
        /// duration; props must be USS property names such as "opacity".
        /// </summary>
        public static void Fade(VisualElement e, params string[] props)
        {
            List<StylePropertyName> names = new List<StylePropertyName>();
            foreach (string p in props)
            {
                names.Add(new StylePropertyName(p));
            }
            e.style.transitionProperty = new StyleList<StylePropertyName>(names);
            e.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0.12f, TimeUnit.Second) });
        }

        private const string FontPath = "Assets/FocusFollowedPlayer/Fonts/Norse.otf";
        private const string FontBoldPath = "Assets/FocusFollowedPlayer/Fonts/Norsebold.otf";

        private static UnityEngine.TextCore.Text.FontAsset _regular;
        private static UnityEngine.TextCore.Text.FontAsset _bold;
        /// <summary>
        /// Set before any loading starts, so the search runs once per process even when it finds
        /// nothing.
        /// </summary>
        private static bool _fontsTried;

        /// <summary>
        /// Labels ignore the pointer and never wrap; only title labels get the bold font here,
        /// while others inherit the font an ancestor set, such as the root in NotificationHud.
        /// </summary>
        public static Label MakeLabel(string text, float size, Color color, bool title = false)
        {
            Label l = new Label(text);
            l.pickingMode = PickingMode.Ignore;
            l.style.fontSize = size;
            l.style.color = color;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            if (title)
            {
                SetFont(l, true);
            }
            return l;
        }

        public static void SetFont(VisualElement e, bool bold)
        {
            EnsureFonts();
            // Bold falls back to regular; when both are null the element keeps its current font.
            UnityEngine.TextCore.Text.FontAsset font = bold ? (_bold ?? _regular) : _regular;
            if (font != null)
            {
                e.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(font));
            }
        }

        /// <summary>
        /// Fills _regular and _bold by priority: the bundle first, then TMP source fonts, then
        /// legacy Font objects, with later sources filling only slots that are still empty.
        /// </summary>
        private static void EnsureFonts()
        {
            if (_fontsTried)
            {
                return;
            }
            _fontsTried = true;
            Font regular = ShaderProvider.LoadOptional<Font>(FontPath);
            Font bold = ShaderProvider.LoadOptional<Font>(FontBoldPath);
            FFLog.Verbose("Theme: fonts from bundle: regular=" + (regular != null) + ", bold=" + (bold != null));
            // The scan runs when either face is missing, so a bundle with only one face can still
            // get the other from fonts already loaded.
            if (regular == null || bold == null)
            {
                // Fall back to Norse fonts already loaded, as TMP_FontAsset or as a legacy Font asset.
                TMPro.TMP_FontAsset[] tmps = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
                for (int i = 0; i < tmps.Length; i++)
                {
                    TMPro.TMP_FontAsset f = tmps[i];
                    if (f == null || f.sourceFontFile == null)
                    {
                        continue;
                    }
                    // Names match case-insensitively: any name containing "norse" qualifies, and
                    // one that also contains "bold" goes to the bold slot, e.g. "NorseBold SDF" is
                    // bold and "Norse SDF" regular; the first match per slot wins.
                    string n = f.name.ToLowerInvariant();
                    if (!n.Contains("norse"))
                    {
                        continue;
                    }
                    if (n.Contains("bold"))
                    {
                        if (bold == null)
                        {
                            bold = f.sourceFontFile;
                        }
                    }
                    else if (regular == null)
                    {
                        regular = f.sourceFontFile;
                    }
                }
                // Also searched when the TMP scan filled both slots; the null checks below leave
                // those slots untouched.
                Font[] legacy = Resources.FindObjectsOfTypeAll<Font>();
                for (int i = 0; i < legacy.Length; i++)
                {
                    Font f = legacy[i];
                    if (f == null)
                    {
                        continue;
                    }
                    string n = f.name.ToLowerInvariant();
                    if (!n.Contains("norse"))
                    {
                        continue;
                    }
                    if (n.Contains("bold"))
                    {
                        if (bold == null)
                        {
                            bold = f;
                        }
                    }
                    else if (regular == null)
                    {
                        regular = f;
                    }
                }
            }
            // With nothing found both caches stay null and SetFont does nothing, and since
            // _fontsTried is already set, no later call searches again.
            if (regular == null && bold == null)
            {
                FFLog.Warn("Norse font not found. Put Norse.otf / Norsebold.otf in Assets/FocusFollowedPlayer/Fonts in the Unity project and rebuild the bundle.");
                return;
            }
            if (regular != null)
            {
                _regular = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(regular);
            }
            if (bold != null)
            {
                _bold = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(bold);
            }
            // Only the bold face exists: use it for both so the GUI keeps the Norse look instead of Unity's default.
            if (_regular == null)
            {
                _regular = _bold;
            }
            FFLog.Verbose("Theme: font assets ready: regular=" + (_regular != null) + ", bold=" + (_bold != null)
                + " (sources: '" + (regular != null ? regular.name : "-") + "' / '" + (bold != null ? bold.name : "-") + "')");
        }
    }
}
