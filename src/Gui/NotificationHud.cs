/*
 * Shows a short stack of two-part text lines over the game and fades each one out after a set
 * time. `Show` only records a message with its start time in a static list, so it can be called
 * before any UI exists and from any caller. Every frame, `Update` builds the UI Toolkit panel when
 * first needed and retrying after failures, then gives each new message its box. It then refreshes
 * size, position and opacity from the settings and drops messages whose time has run out. A
 * preview line sits in the same column and is shown only while the hub's Alerts preview flag is
 * set.
 */
using System.Collections.Generic;
using KydlCore.Common;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Glow;
using FocusFollowedPlayer.Portals;
using FocusFollowedPlayer.Presentation.Hub.Registration;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    /// <summary>
    /// Notification stack showing the last portal updates. The Hub "Alerts" tab turns on a
    /// preview line at the top. Lives in its own UI Toolkit panel, so the UI scale setting
    /// does not touch it.
    /// </summary>
    public class NotificationHud : MonoBehaviour
    {
        // Amount of lines the stack keeps.
        private const int MaxLines = 5;

        // Seconds, how long a line fades out before it is removed.
        private const float FadeSeconds = 1f;

        /// <summary>
        /// Created together with `_go` in `EnsureBuilt`, and destroyed together with it, both when
        /// the build fails and in `OnDestroy`.
        /// </summary>
        private PanelSettings _panel;
        private GameObject _go;
        /// <summary>
        /// Doubles as the "UI built" flag: `EnsureBuilt` returns true as soon as this is non-null.
        /// </summary>
        private VisualElement _box;          // stack box on the right, holds the lines
        private VisualElement _previewBox;   // preview line on top, shown while the Alerts preview is on
        private Label[] _previewLabels;

        // Retry building the UI after a delay instead of giving up forever.
        // Seconds between failed build attempts.
        private const float BuildRetrySeconds = 5f;
        /// <summary>
        /// In unscaled seconds. It starts at 0, so the first `EnsureBuilt` call tries to build at
        /// once.
        /// </summary>
        private float _nextBuildAttempt;
        /// <summary>
        /// Keeps the error logged once per run of failed builds; a successful build clears it.
        /// </summary>
        private bool _buildFailureLogged;

        // Padding of the message box in pixels (design scale 1920x1080).
        private const float BoxPadding = 10f;

        /// <summary>
        /// Static, so `Show` needs no instance. Index 0 is always the oldest message, because new
        /// ones are appended and trimming removes from the front.
        /// </summary>
        private static readonly List<Msg> _msgs = new List<Msg>();

        // Background of the message box.
        private static readonly Color BackgroundColor = new Color(0.07f, 0.06f, 0.05f, 0.85f);

        /// <summary>
        /// One queued line. `Box` and `Labels` stay null until `Update` creates the visuals, so
        /// code touching them must check for null.
        /// </summary>
        private class Msg
        {
            public string Prefix;
            public string Bold;
            /// <summary>
            /// `Time.unscaledTime` is used so fading keeps running when the game's time scale is 0
            /// or changed.
            /// </summary>
            public float Start;
            public VisualElement Box;
            public Label[] Labels;
        }

        // Adds a line to the stack. The first part (prefix) uses the regular font, the second (bold) the bold one.
        public static void Show(string prefix, string bold)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("Msg.Show(prefix=" + prefix + ", bold=" + bold + ")");

            // Only input with both parts empty is ignored; a line with just one part is still
            // added.
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(bold))
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Msg.Show: returns (line 44) - inputs (prefix=" + prefix + ", bold=" + bold + ")"); return;
            }

            // Only the data is stored here. The box is built by the next `Update`, which keeps
            // `Show` independent of the UI state.
            _msgs.Add(new Msg { Prefix = prefix, Bold = bold, Start = Time.unscaledTime });

            // Only keep the last lines.
            if (_msgs.Count > MaxLines)
            {
                // At most one message is added per call, so removing one keeps the count at
                // `MaxLines`. For example, the sixth call drops the first line and detaches its
                // box if it was already built.
                Msg old = _msgs[0];
                if (old.Box != null) old.Box.RemoveFromHierarchy();
                _msgs.RemoveAt(0);
            }

            FFLog.Verbose("NotificationHud: " + prefix + bold);
        }

        private void Update()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Msg.Update", 2)) ModLog.Every("Msg.Update", 2, $"Msg.Update() - messages={_msgs.Count}, box={(_box != null)}");

            try
            {
            // Read every frame, so opening or closing the Alerts tab shows or hides the preview on
            // the next frame.
            bool preview = HubTabs.AlertsPreview;

            // Nothing to do at all: no messages, no preview, no UI.
            if (_msgs.Count == 0 && !preview && _box == null) { if (RuleLog.IsOn() && ModLog.IsDue("Msg.Update:61", 2)) ModLog.Every("Msg.Update:61", 2, $"Msg.Update: returns (line 61) - when _msgs.Count == 0 && !preview && _box == null: _msgs.Count={_msgs.Count}, preview={preview}, _box={_box}"); return; }

            // Build the UI only when it is needed.
            if (!EnsureBuilt()) { if (RuleLog.IsOn() && ModLog.IsDue("Msg.Update:62", 2)) ModLog.Every("Msg.Update:62", 2, $"Msg.Update: returns (line 62) - UI not built yet, next try in {(_nextBuildAttempt - Time.unscaledTime):0.0} s"); return; }

            float duration = ModSettings.NotifyDuration.Value;
            float fontSize = ModSettings.NotifyFontSize.Value;

            // Offsets are reapplied every frame so settings changes take effect live. X is pixels
            // from the right edge, Y is a percent of the panel height.
            _box.style.right = ModSettings.NotifyOffsetX.Value;
            _box.style.top = Length.Percent(ModSettings.NotifyOffsetY.Value);

            // Walking backwards lets `RemoveAt(i)` drop expired entries without skipping the next
            // one.
            for (int i = _msgs.Count - 1; i >= 0; i--)
            {
                Msg m = _msgs[i];
                float age = Time.unscaledTime - m.Start;

                if (age > duration)
                {
                    if (m.Box != null) m.Box.RemoveFromHierarchy();
                    _msgs.RemoveAt(i);
                    continue;
                }

                // Boxes are appended in the order this loop reaches them. A line built in a later
                // frame lands below earlier lines, and lines first built in the same frame go
                // newest first. The preview box was added first, so it stays on top.
                if (m.Box == null)
                {
                    m.Box = MakeBox(m.Prefix, m.Bold, fontSize, out m.Labels);
                    _box.Add(m.Box);
                }

                // Reapplied each frame so a font size change also resizes lines that are already
                // shown.
                foreach (Label l in m.Labels) l.style.fontSize = fontSize;
                // The fade only covers the last `FadeSeconds`. With a duration of 5: age 3 gives
                // 2, clamped to 1 (fully visible); age 4.5 gives 0.5; age 5 gives 0. Past 5 the
                // line is removed above.
                m.Box.style.opacity = Mathf.Clamp01((duration - age) / FadeSeconds);
            }

            // The preview line always stays on top, faded as an example.
            foreach (Label l in _previewLabels) l.style.fontSize = fontSize;
            // The preview keeps the fixed 0.6 opacity set at build time; only its visibility
            // changes here.
            _previewBox.style.display = preview ? DisplayStyle.Flex : DisplayStyle.None;
            }
            catch (System.Exception ex)
            {
                // Errors are logged with throttling and swallowed. `Update` runs again next frame,
                // so a failing step repeats without stopping the component.
                if (ModLog.IsDue("NotificationHud.catch:94", 5)) ModLog.Every("NotificationHud.catch:94", 5, "NotificationHud: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 94) - the step is skipped this time and tried again later");
                FFLog.ErrorThrottled("NotificationHud.Update", "Notification update failed", ex, 10f);
            }
        }

        // Try to build again later instead of giving up for good.
        private bool EnsureBuilt()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Msg.EnsureBuilt", 2)) ModLog.Every("Msg.EnsureBuilt", 2, $"Msg.EnsureBuilt() - box={(_box != null)}, next attempt in {(_nextBuildAttempt - Time.unscaledTime):0.0} s");
            if (_box != null) { if (RuleLog.IsOn() && ModLog.IsDue("Msg.EnsureBuilt:103", 2)) ModLog.Every("Msg.EnsureBuilt:103", 2, $"Msg.EnsureBuilt: returns true (line 103) - when _box != null: _box={_box}"); return true; }
            // Between failed attempts this returns false without touching anything, so `Update`
            // skips all UI work until the delay has passed.
            if (Time.unscaledTime < _nextBuildAttempt) { if (RuleLog.IsOn() && ModLog.IsDue("Msg.EnsureBuilt:104", 2)) ModLog.Every("Msg.EnsureBuilt:104", 2, $"Msg.EnsureBuilt: returns false (line 104) - when Time.unscaledTime < _nextBuildAttempt: Time.unscaledTime={Time.unscaledTime}, _nextBuildAttempt={_nextBuildAttempt}"); return false; }

            // Own panel, so the UI scale setting does not touch it.
            _panel = ScriptableObject.CreateInstance<PanelSettings>();
            // With `ScaleWithScreenSize`, a 1920x1080 reference and match 0.5, scaling blends
            // width and height equally. Pixel values such as `BoxPadding` are therefore in
            // reference-resolution units.
            _panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panel.referenceResolution = new Vector2Int(1920, 1080);
            _panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panel.match = 0.5f;
            // A high sorting order draws this panel above panels with a lower order.
            _panel.sortingOrder = 31900;

            // The theme is optional; without it the panel is left with no theme style sheet.
            ThemeStyleSheet sheet = ShaderProvider.LoadOptional<ThemeStyleSheet>("Assets/FocusFollowedPlayer/FocusFollowedPlayerTheme.tss");
            if (sheet != null) _panel.themeStyleSheet = sheet;

            _go = new GameObject("FFP_Notifications");
            Object.DontDestroyOnLoad(_go);
            // The object stays inactive while the `UIDocument` is added, so `panelSettings` is
            // assigned before the component is enabled and attached on activation.
            _go.SetActive(false);

            UIDocument doc = _go.AddComponent<UIDocument>();
            doc.panelSettings = _panel;

            _go.SetActive(true);

            VisualElement root = doc.rootVisualElement;
            // With no root, everything created so far is destroyed and the next try is scheduled 5
            // s later; `_box` stays null, so `Update` keeps returning early.
            if (root == null)
            {
                _nextBuildAttempt = Time.unscaledTime + BuildRetrySeconds;
                if (!_buildFailureLogged)
                {
                    _buildFailureLogged = true;
                    FFLog.Error("NotificationHud: UI Toolkit root not available, trying again every " + BuildRetrySeconds.ToString("0") + " s.");
                }
                Object.Destroy(_go);
                _go = null;
                Object.Destroy(_panel);
                _panel = null;
                if (RuleLog.IsOn() && ModLog.IsDue("Msg.EnsureBuilt:134", 2)) ModLog.Every("Msg.EnsureBuilt:134", 2, $"Msg.EnsureBuilt: returns false (line 134) - UI Toolkit root missing, retry in {BuildRetrySeconds} s"); return false;
            }

            _buildFailureLogged = false;

            // The root covers the whole screen and ignores picking, so clicks pass through the
            // overlay to the game.
            root.style.position = Position.Absolute;
            root.style.left = 0;
            root.style.top = 0;
            root.style.right = 0;
            root.style.bottom = 0;
            root.pickingMode = PickingMode.Ignore;
            // Sets the regular font on the root. Labels inherit it, and only bold labels override
            // it in `MakeLabel`.
            Theme.SetFont(root, false);

            // Box on the right.
            _box = new VisualElement();
            _box.pickingMode = PickingMode.Ignore;
            _box.style.position = Position.Absolute;
            _box.style.flexDirection = FlexDirection.Column;
            // `FlexEnd` right-aligns lines of different widths against the box's right edge.
            _box.style.alignItems = Align.FlexEnd;
            root.Add(_box);

            // Preview line above the stack, only shown with the Alerts tab open.
            _previewBox = MakeBox(PortalTracker.LinePrefix("Example"), "Example Portal",
                ModSettings.NotifyFontSize.Value, out _previewLabels);
            _previewBox.style.opacity = 0.6f;
            _previewBox.style.display = DisplayStyle.None;
            _box.Add(_previewBox);

            FFLog.Verbose("NotificationHud: UI built");
            if (RuleLog.IsOn() && ModLog.IsDue("Msg.EnsureBuilt:156", 2)) ModLog.Every("Msg.EnsureBuilt:156", 2, $"Msg.EnsureBuilt: returns true (line 156) - UI built, font size {ModSettings.NotifyFontSize.Value}"); return true;
        }

        /// <summary>
        /// Builds one bordered line box and returns its two labels through `labels`, so `Update`
        /// can change their font size later without searching the tree.
        /// </summary>
        private static VisualElement MakeBox(string prefix, string bold, float size, out Label[] labels)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("Msg.MakeBox", 2)) ModLog.Every("Msg.MakeBox", 2, $"Msg.MakeBox(prefix={prefix}, bold={bold}, size={size})");

            VisualElement box = new VisualElement();
            box.pickingMode = PickingMode.Ignore;
            box.style.backgroundColor = BackgroundColor;
            Theme.Padding(box, BoxPadding, BoxPadding);
            Theme.Borders(box, 2, Theme.Gold);
            Theme.Radius(box, 4);
            box.style.marginTop = 4;

            VisualElement row = new VisualElement();
            row.pickingMode = PickingMode.Ignore;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            box.Add(row);

            // `prefixLabel` has no font of its own and inherits the regular font from the root;
            // `boldLabel` gets the bold font through the title flag.
            Label prefixLabel = Theme.MakeLabel(prefix, size, Color.white);
            Label boldLabel = Theme.MakeLabel(bold, size, Color.white, true);
            row.Add(prefixLabel);
            row.Add(boldLabel);

            labels = new Label[] { prefixLabel, boldLabel };
            if (RuleLog.IsOn() && ModLog.IsDue("Msg.MakeBox:182", 2)) ModLog.Every("Msg.MakeBox:182", 2, $"Msg.MakeBox: returns {box} (line 182)"); return box;
        }

        private void OnDestroy()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Msg.OnDestroy() - messages={_msgs.Count}, go={(_go != null)}, panel={(_panel != null)}");

            // The list is static and outlives this component, so it is cleared here; otherwise
            // queued messages would carry over to a new instance.
            _msgs.Clear();
            if (_go != null) Destroy(_go);
            if (_panel != null) Destroy(_panel);
        }
    }
}
