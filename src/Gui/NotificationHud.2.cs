/*
 * Shows stacked alert boxes near the right edge of the screen through a UI Toolkit panel, plus a
 * faded sample box while the hub's alerts tab is open. Show only queues text in a static list, so
 * it can be called before any UI exists. Update builds the panel lazily through EnsureBuilt and
 * creates a box for each queued message with MakeBox. Each frame it also refreshes font size,
 * offsets and fade, and drops messages older than the configured duration.
 */
using System;
using System.Collections.Generic;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Glow;
using FocusFollowedPlayer.Portals;
using FocusFollowedPlayer.Presentation.Hub.Registration;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    public class NotificationHud : MonoBehaviour
    {
        /// <summary>
        /// One queued alert; Box and Labels stay null until Update builds them, and Start is
        /// unscaled time so the fade ignores the game's time scale.
        /// </summary>
        private class Msg
        {
            public string Prefix;
            public string Bold;
            public float Start;
            public VisualElement Box;
            public Label[] Labels;
        }

        private const int MaxLines = 5;
        private const float FadeSeconds = 1f;
        /// <summary>
        /// Shared by every instance and by the static Show, so it outlives any single component
        /// until OnDestroy clears it.
        /// </summary>
        private static readonly List<Msg> _msgs = new List<Msg>();

        public static void Show(string prefix, string bold)
        {
            // Dropped only when both parts are empty; a message with one empty part is still
            // shown.
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(bold)) return;
            _msgs.Add(new Msg { Prefix = prefix, Bold = bold, Start = Time.unscaledTime });
            // Keeps at most five messages: a sixth one detaches the oldest box, if Update already
            // built it, and removes that message from the front.
            if (_msgs.Count > MaxLines)
            {
                Msg old = _msgs[0];
                if (old.Box != null) old.Box.RemoveFromHierarchy();
                _msgs.RemoveAt(0);
            }
            FFLog.Verbose("NotificationHud: " + prefix + bold);
        }

        // Root + panel settings + the box. Null until the UI Toolkit root is available.
        private PanelSettings _panel;
        private GameObject _go;
        private VisualElement _box;
        private VisualElement _previewBox;
        private Label[] _previewLabels;
        private const float BuildRetrySeconds = 5f;
        /// <summary>
        /// Unscaled time before which EnsureBuilt won't try again after a failed build;
        /// _buildFailureLogged limits the error to once per failure streak.
        /// </summary>
        private float _nextBuildAttempt;
        private bool _buildFailureLogged;

        private void Update()
        {
            try
            {
                bool hubPreview = HubTabs.AlertsPreview;
                // Skips work only while nothing is queued, no preview is wanted and nothing was
                // built yet; once _box exists Update keeps running so the preview can be hidden
                // again.
                if (_msgs.Count == 0 && !hubPreview && _box == null) return;
                if (!EnsureBuilt()) return;

                // Settings are read every frame, so changes to duration, size or offsets also
                // apply to boxes already on screen.
                float duration = ModSettings.NotifyDuration.Value;
                float size = ModSettings.NotifyFontSize.Value;
                _box.style.right = ModSettings.NotifyOffsetX.Value;
                _box.style.top = Length.Percent(ModSettings.NotifyOffsetY.Value);

                // Walks backwards so RemoveAt(i) doesn't shift entries that are still to be
                // visited.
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
                    if (m.Box == null)
                    {
                        m.Box = MakeBox(m.Prefix, m.Bold, size, out m.Labels);
                        _box.Add(m.Box);
                    }
                    for (int k = 0; k < m.Labels.Length; k++) m.Labels[k].style.fontSize = size;
                    // Opacity stays 1 until the last FadeSeconds of life, e.g. duration 5 and age
                    // 4.5 give (5 - 4.5) / 1 = 0.5, while age 3 gives 2, clamped to 1.
                    m.Box.style.opacity = Mathf.Clamp01((duration - age) / FadeSeconds);
                }

                for (int i = 0; i < _previewLabels.Length; i++) _previewLabels[i].style.fontSize = size;
                // Preview box is shown only while the alerts tab of the hub is open
                _previewBox.style.display = (hubPreview ? DisplayStyle.Flex : DisplayStyle.None);
            }
            catch (Exception e)
            {
                FFLog.ErrorThrottled("NotificationHud.Update", "Notification update failed", e, 10f);
            }
        }

        private const float BoxPadding = 10f;

        /// <summary>
        /// Returns true once the panel exists; otherwise tries to build it at most every
        /// BuildRetrySeconds and cleans up the half-built objects when the root is missing.
        /// </summary>
        private bool EnsureBuilt()
        {
            if (_box != null) return true;
            if (Time.unscaledTime < _nextBuildAttempt) return false;

            _panel = ScriptableObject.CreateInstance<PanelSettings>();
            _panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            // Layout scales from a 1920x1080 reference, and match 0.5 blends width and height
            // scaling equally.
            _panel.referenceResolution = new Vector2Int(1920, 1080);
            _panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panel.match = 0.5f;
            _panel.sortingOrder = 31900f;
            UnityEngine.UIElements.ThemeStyleSheet theme = ShaderProvider.LoadOptional<ThemeStyleSheet>(
                "Assets/FocusFollowedPlayer/FocusFollowedPlayerTheme.tss");
            if (theme != null) _panel.themeStyleSheet = theme;

            _go = new GameObject("FFP_Notifications");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            // Kept inactive while the UIDocument is added, so the document is enabled only after
            // its panelSettings are assigned.
            _go.SetActive(false);
            UIDocument doc = _go.AddComponent<UIDocument>();
            doc.panelSettings = _panel;
            _go.SetActive(true);
            VisualElement root = doc.rootVisualElement;
            if (root == null)
            {
                _nextBuildAttempt = Time.unscaledTime + BuildRetrySeconds;
                if (!_buildFailureLogged)
                {
                    _buildFailureLogged = true;
                    FFLog.Error("NotificationHud: UI Toolkit root not available, trying again every " + BuildRetrySeconds.ToString("0") + " s.");
                }
                // Both objects are destroyed so each retry starts from scratch instead of leaving
                // them behind.
                UnityEngine.Object.Destroy(_go);
                _go = null;
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                return false;
            }
            _buildFailureLogged = false;
            root.style.position = Position.Absolute;
            root.style.left = 0;
            root.style.top = 0;
            root.style.right = 0;
            root.style.bottom = 0;
            // The root spans the whole screen but ignores the pointer, so clicks pass through to
            // the game.
            root.pickingMode = PickingMode.Ignore;
            Theme.SetFont(root, false);

            _box = new VisualElement();
            _box.pickingMode = PickingMode.Ignore;
            _box.style.position = Position.Absolute;
            _box.style.flexDirection = FlexDirection.Column;
            // FlexEnd in a column aligns every box to the right edge; the preview is added first,
            // so it sits above messages appended later.
            _box.style.alignItems = Align.FlexEnd;
            root.Add(_box);

            _previewBox = MakeBox(PortalTracker.LinePrefix("Example"), "Example Portal", ModSettings.NotifyFontSize.Value, out _previewLabels);
            _previewBox.style.opacity = 0.6f;
            _previewBox.style.display = DisplayStyle.Flex;
            _box.Add(_previewBox);
            FFLog.Verbose("NotificationHud: UI built");
            return true;
        }

        private static readonly Color BackgroundColor = new Color(0.07f, 0.06f, 0.05f, 0.85f);

        /// <summary>
        /// Builds one bordered box holding a row with the regular prefix label followed by the bold
        /// label; labels is handed back so Update can resize both fonts each frame.
        /// </summary>
        private static VisualElement MakeBox(string prefix, string bold, float size, out Label[] labels)
        {
            VisualElement box = new VisualElement();
            box.pickingMode = PickingMode.Ignore;
            box.style.backgroundColor = BackgroundColor;
            Theme.Padding(box, BoxPadding, BoxPadding);
            Theme.Borders(box, 2f, Theme.Gold);
            Theme.Radius(box, 4f);
            box.style.marginTop = 4f;

            VisualElement row = new VisualElement();
            row.pickingMode = PickingMode.Ignore;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            box.Add(row);
            Label lp = Theme.MakeLabel(prefix, size, Color.white, false);
            Label lb = Theme.MakeLabel(bold, size, Color.white, true);
            row.Add(lp);
            row.Add(lb);
            labels = new Label[] { lp, lb };
            return box;
        }

        private void OnDestroy()
        {
            // Clears the shared queue so old messages don't reach a later instance, then destroys
            // the panel object and settings that EnsureBuilt created.
            _msgs.Clear();
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
        }
    }
}
