/*
 * Holds the shared colour palette and small helpers that set inline UI Toolkit styles on a
 * VisualElement. SetFont resolves the Norse faces lazily and only once. It looks in the bundle
 * first, then falls back to loaded TMP font assets and Font objects, matched by name. The result
 * is cached as FontAsset objects, and a missing face falls back to the other one.
 */
using FocusFollowedPlayer.Glow;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    // Colours and style helpers shared by the menu and notifications.
    public static class Theme
    {
        public static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.95f);
        public static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.95f);
        public static readonly Color PanelHover = new Color(0.190f, 0.145f, 0.098f, 0.95f);
        public static readonly Color Border = new Color(0.450f, 0.330f, 0.170f, 0.95f);
        public static readonly Color Gold = new Color(1.000f, 0.720f, 0.360f, 1f);
        public static readonly Color GoldDim = new Color(0.720f, 0.520f, 0.260f, 1f);
        public static readonly Color Text = new Color(0.900f, 0.850f, 0.750f, 1f);
        public static readonly Color TextDim = new Color(0.600f, 0.550f, 0.470f, 1f);
        public static readonly Color Track = new Color(0.030f, 0.025f, 0.020f, 1f);
        public static readonly Color OnDark = new Color(0.100f, 0.070f, 0.030f, 1f);

        /// Sets element radius.
        public static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        /// Sets the same border width and colour on all sides.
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

        /// Vertical-first padding.
        public static void Padding(VisualElement e, float v, float h)
        {
            e.style.paddingTop = v;
            e.style.paddingBottom = v;
            e.style.paddingLeft = h;
            e.style.paddingRight = h;
        }

        /// Vertical margin.
        public static void Margin(VisualElement e, float top, float bottom)
        {
            e.style.marginTop = top;
            e.style.marginBottom = bottom;
        }

        /// Short colour/background transition for interactive elements.
        public static void Fade(VisualElement e, params string[] props)
        {
            // The property names are passed as strings; the single 0.12 s duration applies to
            // every listed property.
            var list = new System.Collections.Generic.List<StylePropertyName>();
            foreach (var p in props) list.Add(new StylePropertyName(p));
            e.style.transitionProperty = list;
            e.style.transitionDuration = new System.Collections.Generic.List<TimeValue> { new TimeValue(0.12f, TimeUnit.Second) };
        }

        /// Creates a label with the standard colour and optional title font.
        public static Label MakeLabel(string text, float size, Color color, bool title = false)
        {
            var l = new Label(text);
            l.pickingMode = PickingMode.Ignore;
            l.style.fontSize = size;
            l.style.color = color;
            // NoWrap keeps each label on one line instead of wrapping inside a narrow box.
            l.style.whiteSpace = WhiteSpace.NoWrap;
            // Non-title labels get no font here and inherit one from an ancestor, such as the
            // notification root that receives the regular face.
            if (title) SetFont(l, true);
            return l;
        }

        private const string FontPath = "Assets/FocusFollowedPlayer/Fonts/Norse.otf";
        private const string FontBoldPath = "Assets/FocusFollowedPlayer/Fonts/Norsebold.otf";

        /// <summary>
        /// Cached SDF assets; both stay null when no Norse font was found.
        /// </summary>
        private static FontAsset _regular, _bold;
        /// <summary>
        /// Set before searching so a failed lookup is not repeated on every SetFont call.
        /// </summary>
        private static bool _fontsTried;

        /// Assigns the Valheim UI fonts. bold chooses the bold face when available.
        public static void SetFont(VisualElement e, bool bold)
        {
            EnsureFonts();
            // For example, with only a regular face found, SetFont(e, true) uses the regular one.
            var target = bold ? (_bold ?? _regular) : _regular;        // no bold? use the regular one rather than the OS fallback
            // With no target, the element keeps its inherited or default font.
            if (target != null) e.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(target));
        }

        private static void EnsureFonts()
        {
            if (_fontsTried) return;
            _fontsTried = true;
            Font r = ShaderProvider.LoadOptional<Font>(FontPath);
            Font b = ShaderProvider.LoadOptional<Font>(FontBoldPath);
            FFLog.Verbose("Theme: fonts from bundle: regular=" + (r != null) + ", bold=" + (b != null));
            // The scene search runs only if at least one face is missing from the bundle. Names
            // containing "norse" qualify, and those also containing "bold" count as the bold face.
            if (r == null || b == null)
            {
                foreach (var a in Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>())
                {
                    // TMP assets without a source Font are skipped because a Font is needed to
                    // build the asset below.
                    if (a == null || a.sourceFontFile == null) continue;
                    var n = a.name.ToLowerInvariant();
                    if (!n.Contains("norse")) continue;                 // bundle fonts retain their original file names
                    // The first match fills an empty slot only, so a font loaded from the bundle
                    // is never replaced.
                    if (n.Contains("bold")) { if (b == null) b = a.sourceFontFile; }
                    else { if (r == null) r = a.sourceFontFile; }
                }
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null) continue;
                    var n = f.name.ToLowerInvariant();
                    if (!n.Contains("norse")) continue;                 // bundle fonts retain their original file names
                    if (n.Contains("bold")) { if (b == null) b = f; }
                    else { if (r == null) r = f; }
                }
            }
            // With neither face found, it warns and leaves both caches null.
            if (r == null && b == null)
            {
                FFLog.Warn("Norse font not found. Put Norse.otf / Norsebold.otf in Assets/FocusFollowedPlayer/Fonts in the Unity project and rebuild the bundle.");
                return;
            }
            // CreateFontAsset builds a new SDF font asset from each Font that was found.
            if (r != null) _regular = FontAsset.CreateFontAsset(r);
            if (b != null) _bold = FontAsset.CreateFontAsset(b);
            // SetFont already falls back from bold to regular; this covers the reverse case.
            if (_regular == null) _regular = _bold;             // no regular face; use the bold one rather than the OS font
            FFLog.Verbose("Theme: font assets ready: regular=" + (_regular != null) + ", bold=" + (_bold != null)
                          + " (sources: '" + (r != null ? r.name : "-") + "' / '" + (b != null ? b.name : "-") + "')");
        }
    }
}
