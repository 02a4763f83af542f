/*
 * Shows a short stack of notification boxes near the top-right of the screen using UI Toolkit. The
 * static Show method only queues messages in a shared list capped at five entries. Each frame,
 * Update creates boxes for queued messages, fades each one over the last second of its lifetime
 * and removes it once it expires. EnsureBuilt creates the panel and root container the first time
 * something must be drawn, and retries every five seconds if no root element is available. While
 * the menu's alerts tab is open, a dimmed example box is shown using the same font size and offset
 * settings.
 */
using System.Collections.Generic;
using FocusFollowedPlayer.Glow;
using FocusFollowedPlayer.Portals;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    public class NotificationHud : MonoBehaviour
    {
        /// <summary>
        /// Show trims the list right after each add, so at most five messages exist at once and the
        /// oldest is dropped first.
        /// </summary>
        private const int MaxLines = 5;
        /// <summary>
        /// Opacity is (duration - age) / FadeSeconds, clamped to 0..1; with a 5 s duration, a
        /// message at age 4.5 s is drawn at 0.5 and is fully opaque before age 4 s.
        /// </summary>
        private const float FadeSeconds = 1f;

        private PanelSettings _panel;
        private GameObject _go;
        private VisualElement _box;
        private VisualElement _previewBox;
        private Label[] _previewLabels;
        private const float BuildRetrySeconds = 5f;
        /// <summary>
        /// Unscaled time before which EnsureBuilt will not try again after a failed build.
        /// </summary>
        private float _nextBuildAttempt;
        /// <summary>
        /// Logs the root-missing error once per run of failures; a successful build resets it.
        /// </summary>
        private bool _buildFailureLogged;

        private class Msg
        {
            public string Prefix;
            public string Bold;
            public float Start;
            public VisualElement Box;
            public Label[] Labels;
        }

        /// <summary>
        /// Static so Show works without an instance and before the UI exists; a message's Box stays
        /// null until Update builds it.
        /// </summary>
        private static readonly List<Msg> _msgs = new List<Msg>();

        public static void Show(string prefix, string bold)
        {
            // A message is dropped only when both parts are empty; one empty part is still shown.
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(bold)) return;
            _msgs.Add(new Msg { Prefix = prefix, Bold = bold, Start = Time.unscaledTime });
            if (_msgs.Count > MaxLines)
            {
                var m = _msgs[0];
                // If the evicted message already has a box, it is detached so it does not linger
                // on screen.
                if (m.Box != null) m.Box.RemoveFromHierarchy();
                _msgs.RemoveAt(0);
            }
            FFLog.Verbose("NotificationHud: " + prefix + bold);
        }

        private void Update()
        {
            try
            {
                var inMenu = MenuManager.IsOpen && MenuManager.AlertsTabOpen;
                // Once the UI is built, updates continue even with no messages, so the preview can
                // be hidden again when the alerts tab closes.
                if (_msgs.Count == 0 && !inMenu && _box == null) return;           // nothing to show anyway
                if (!EnsureBuilt()) return;                                        // build failed; retried later

                var dur = Plugin.NotifyDuration.Value;
                var size = Plugin.NotifyFontSize.Value;
                // Offsets are reapplied every frame so setting changes take effect at once; the
                // vertical offset is a percentage of the panel height.
                _box.style.right = Plugin.NotifyOffsetX.Value;
                _box.style.top = Length.Percent((float)Plugin.NotifyOffsetY.Value);

                // Walks backwards so RemoveAt(i) does not skip the next entry.
                for (var i = _msgs.Count - 1; i >= 0; i--)
                {
                    var m = _msgs[i];
                    var age = Time.unscaledTime - m.Start;
                    // An expired message is removed before any box is made, so a message that
                    // expired before the UI was built never gets one.
                    if (age > dur)
                    {
                        if (m.Box != null) m.Box.RemoveFromHierarchy();
                        _msgs.RemoveAt(i);
                        continue;
                    }
                    if (m.Box == null)
                    {
                        // Boxes are appended as they are first built here; because the loop runs
                        // newest to oldest, messages built in the same frame are added newest
                        // first.
                        m.Box = MakeBox(m.Prefix, m.Bold, size, out m.Labels);
                        _box.Add(m.Box);
                    }
                    // Font size is reapplied to existing boxes so a changed setting reaches them
                    // too.
                    foreach (var l in m.Labels) l.style.fontSize = size;
                    m.Box.style.opacity = Mathf.Clamp01((dur - age) / FadeSeconds);
                }

                foreach (var l in _previewLabels) l.style.fontSize = size;
                _previewBox.style.display = inMenu ? DisplayStyle.Flex : DisplayStyle.None;
            }
            catch (System.Exception e)
            {
                // Throttled to one log per 10 s so a persistent failure does not flood the log
                // every frame.
                FFLog.ErrorThrottled("NotificationHud.Update", "Notification update failed", e, 10f);
            }
        }

        /// Builds the UI lazily, retries failed attempts every few seconds. False until it succeeds.
        private bool EnsureBuilt()
        {
            if (_box != null) return true;
            if (Time.unscaledTime < _nextBuildAttempt) return false;

            // Scales against a 1920x1080 reference, with match 0.5 weighting width and height
            // equally.
            _panel = ScriptableObject.CreateInstance<PanelSettings>();
            _panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panel.referenceResolution = new Vector2Int(1920, 1080);
            _panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panel.match = 0.5f;
            _panel.sortingOrder = 31900f;
            // The theme sheet is optional; without it the panel keeps its default theme.
            var ss = ShaderProvider.LoadOptional<ThemeStyleSheet>("Assets/FocusFollowedPlayer/FocusFollowedPlayerTheme.tss");
            if (ss != null) _panel.themeStyleSheet = ss;

            _go = new GameObject("FFP_Notifications");
            DontDestroyOnLoad(_go);
            // The document is added while the object is inactive and enabled only after its
            // panelSettings is assigned.
            _go.SetActive(false);
            var doc = _go.AddComponent<UIDocument>();
            doc.panelSettings = _panel;
            _go.SetActive(true);
            var root = doc.rootVisualElement;
            // Without a root, both created objects are destroyed and the next attempt is scheduled
            // five seconds later.
            if (root == null)
            {
                _nextBuildAttempt = Time.unscaledTime + BuildRetrySeconds;
                if (!_buildFailureLogged)
                {
                    _buildFailureLogged = true;
                    FFLog.Error("NotificationHud: UI Toolkit root not available, trying again every " + BuildRetrySeconds.ToString("0") + " s.");
                }
                Destroy(_go);
                _go = null;
                Destroy(_panel);
                _panel = null;
                return false;
            }
            _buildFailureLogged = false;
            root.style.position = Position.Absolute;
            root.style.left = 0f;
            root.style.top = 0f;
            root.style.right = 0f;
            root.style.bottom = 0f;
            // The full-screen root ignores picking so input passes through to whatever is
            // underneath.
            root.pickingMode = PickingMode.Ignore;
            Theme.SetFont(root, false);

            _box = new VisualElement();                                            // top-right corner, vertical stack
            _box.pickingMode = PickingMode.Ignore;
            _box.style.position = Position.Absolute;
            _box.style.flexDirection = FlexDirection.Column;
            _box.style.alignItems = Align.FlexEnd;
            root.Add(_box);

            // The preview is the first child of _box, so message boxes are stacked below it.
            _previewBox = MakeBox(PortalTracker.LinePrefix("Example"), "Example Portal", Plugin.NotifyFontSize.Value, out _previewLabels);
            _previewBox.style.opacity = 0.6f;
            _previewBox.style.display = DisplayStyle.None;
            _box.Add(_previewBox);

            FFLog.Verbose("NotificationHud: UI built");
            return true;
        }

        private static readonly Color BackgroundColor = new Color(0.07f, 0.06f, 0.05f, 0.85f);
        private const float BoxPadding = 10f;

        /// <summary>
        /// Builds one framed box holding a row with a regular prefix label and a title-font label.
        /// The labels are returned through the out parameter so Update can resize them later.
        /// </summary>
        private static VisualElement MakeBox(string prefix, string bold, float size, out Label[] labels)
        {
            var box = new VisualElement();
            box.pickingMode = PickingMode.Ignore;
            box.style.backgroundColor = BackgroundColor;
            Theme.Padding(box, BoxPadding, BoxPadding);
            Theme.Borders(box, 2f, Theme.Gold);
            Theme.Radius(box, 4f);
            box.style.marginTop = 4f;

            var row = new VisualElement();                                                 // text line
            row.pickingMode = PickingMode.Ignore;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            box.Add(row);

            var lp = Theme.MakeLabel(prefix, size, Color.white);
            var lb = Theme.MakeLabel(bold, size, Color.white, title: true);
            row.Add(lp);
            row.Add(lb);

            labels = new[] { lp, lb };
            return box;
        }

        private void OnDestroy()
        {
            // The queue is static, so clearing it here drops pending messages for any later
            // instance as well.
            _msgs.Clear();
            if (_go != null) Destroy(_go);
            if (_panel != null) Destroy(_panel);
        }
    }
}
