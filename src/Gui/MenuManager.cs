/*
 * Builds a tabbed settings window with UI Toolkit on the first Open, then shows or hides it by
 * switching the root's display style. While the window is open, Update runs RefreshAll at most
 * every 0.2 seconds of unscaled time. RefreshAll runs every callback collected in _refresh,
 * rebuilds the paged player list only when its inputs change, and updates row status and portal
 * text. Open takes a snapshot of the tracked config values; IsDirty compares the live values
 * against it to decide whether the Revert button shows, RevertChanges writes the snapshot back,
 * and Close saves all config. Scrolling is built by hand: the body is shifted up by a negative top
 * inside a clipping viewport, while a track and thumb, wheel events and geometry callbacks keep
 * _scroll within body height minus viewport height. The tab elements, tab labels and pages are
 * parallel lists indexed by tab number.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FocusFollowedPlayer.Gui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    /// <summary>
    /// The whole UI. Lives in one GameObject with its own UIDocument.
    ///
    /// The panel is a UIDocument holding a VisualElement tree, and its width/height/colour are
    /// style properties we set in code.
    ///
    /// Layout rules that matter:
    ///     - a UIDocument always renders full-screen, its PanelSettings cannot size it
    ///     - build once; toggle display:none instead of recreating
    /// </summary>
    public class MenuManager : MonoBehaviour
    {
        /// <summary>
        /// Boxed config values as they were when the menu opened, keyed by entry. TakeSnapshot
        /// fills it, and IsDirty and RevertChanges read it. Boxing lets entries of any value type
        /// share one dictionary.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _saved = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// One entry for each player row currently built. It is cleared and refilled together with
        /// _playerList, so UpdatePlayerStatuses can rewrite the row texts without recreating the
        /// rows.
        /// </summary>
        private readonly List<RowStatus> _rowStatus = new List<RowStatus>();
        /// <summary>
        /// This list is handed to every toggle, slider and colour editor built here, and RefreshAll
        /// invokes each entry on every refresh.
        /// </summary>
        private readonly List<Action> _refresh = new List<Action>();

        /// <summary>
        /// These three lists are indexed by tab number. SelectTab loops over _pages.Count and uses
        /// the same index for the other two, so all three must grow in step and in the same order.
        /// </summary>
        private readonly List<VisualElement> _tabs = new List<VisualElement>();
        private readonly List<VisualElement> _pages = new List<VisualElement>();
        private readonly List<Label> _tabLabels = new List<Label>();

        /// <summary>
        /// Signature of the last player list that was built, in the form followed|page|names. The
        /// empty string never matches a real key, because a key always contains the separators, so
        /// setting it to "" forces a rebuild.
        /// </summary>
        private string _playersKey = "";
        /// <summary>
        /// Stays -1 until BuildWindow calls SelectTab(0). It survives Close, so Open can restore
        /// AlertsTabOpen from it.
        /// </summary>
        private int _selected = -1;

        /// <summary>
        /// Seconds between refreshes, measured against Time.unscaledTime, so the refresh keeps
        /// running even when the game's time scale is changed.
        /// </summary>
        private const float RefreshEvery = 0.2f;

        private GameObject _go;
        private PanelSettings _panel;
        private VisualElement _root;
        private VisualElement _playerList;
        private VisualElement _arrowColorBox;

        /// <summary>
        /// _scroll is the number of pixels the body is shifted up, kept between 0 and MaxScroll().
        /// The two drag fields record the pointer y and the scroll at the moment the thumb is
        /// pressed, so a drag moves the content relative to where it started.
        /// </summary>
        private VisualElement _viewport;
        private VisualElement _body;
        private VisualElement _scrollTrack;
        private VisualElement _scrollThumb;
        private float _scroll;
        private float _thumbDragStartY;
        private float _thumbDragStartScroll;
        private const float WheelStep = 18f;

        private Label _followingLabel;
        private VisualElement _stopButton;
        private VisualElement _revertButton;
        private Label _footLabel;
        private Label _disabledBanner;

        /// <summary>
        /// Page count is the ceiling of players / 7. For example, 15 players give (15 + 6) / 7 = 3
        /// pages.
        /// </summary>
        private const int PlayersPerPage = 7;
        private int _page;
        /// <summary>
        /// Starts at 0, so the first Update after opening refreshes at once. Open also calls
        /// RefreshAll directly.
        /// </summary>
        private float _nextRefresh;

        // ════════════════════════════════════════════════════════════════════
        // window
        // ════════════════════════════════════════════════════════════════════

        void OnScrollChanged(GeometryChangedEvent _) => UpdateScroll();
        /// <summary>
        /// Layout heights are only known after a layout pass, so any geometry change on the
        /// viewport, body or track runs UpdateScroll again to re-clamp the scroll and resize the
        /// thumb.
        /// </summary>
        void OnBodyGeoChanged(GeometryChangedEvent _) => UpdateScroll();
        void OnTrackGeoChanged(GeometryChangedEvent _) => UpdateScroll();

        /// <summary>
        /// Centres the thumb on the clicked point. For example, with a track of 200 and a thumb of
        /// 50, travel is 150; a click at y=100 gives (100 - 25) / 150 = 0.5, which is half of the
        /// maximum scroll. SetScroll clamps the result, so clicks near either end pin to 0 or to
        /// the maximum. The travel &gt; 1 guard avoids dividing by zero or by a tiny number.
        /// </summary>
        void TrackClick(PointerDownEvent e)
        {
            float travel = _scrollTrack.layout.height - _scrollThumb.layout.height;
            if (travel > 1f)
                SetScroll((e.localPosition.y - _scrollThumb.layout.height * 0.5f) / travel * MaxScroll());
            // Keeps the press from bubbling further up to the viewport and the window.
            e.StopPropagation();
        }

        /// <summary>
        /// Capturing the pointer keeps move and up events coming to the thumb after the cursor
        /// leaves it. Stopping propagation here keeps the parent track's TrackClick from also
        /// firing on the same press.
        /// </summary>
        void ThumbDown(PointerDownEvent e)
        {
            _scrollThumb.CapturePointer(e.pointerId);
            _thumbDragStartY = e.position.y;
            _thumbDragStartScroll = _scroll;
            e.StopPropagation();
        }

        void ThumbMove(PointerMoveEvent e)
        {
            if (!_scrollThumb.HasPointerCapture(e.pointerId)) return;
            float travel = _scrollTrack.layout.height - _scrollThumb.layout.height;
            float max = MaxScroll();
            if (travel <= 1f || max <= 0f) return;
            // Maps the pointer's pixel movement to scroll distance through max / travel. For
            // example, with max 300 and travel 150, a 10px drag scrolls 20px.
            SetScroll(_thumbDragStartScroll + (e.position.y - _thumbDragStartY) * max / travel);
        }

        void ThumbUp(PointerUpEvent e)
        {
            // Releases the pointer only if the thumb holds the capture, so an unrelated pointer-up
            // does nothing.
            if (_scrollThumb.HasPointerCapture(e.pointerId)) _scrollThumb.ReleasePointer(e.pointerId);
        }

        /// <summary>
        /// Yields nothing when Plugin.Instance is null; the snapshot is then empty and IsDirty
        /// reports false. It walks the config definitions and looks each entry up by its key.
        /// </summary>
        private static IEnumerable<ConfigEntryBase> AllEntries()
        {
            var inst = Plugin.Instance;
            if (inst == null) yield break;
            foreach (var def in inst.Config.Keys) yield return inst.Config[def];
        }

        // FollowedPlayer is per-client by design; Enabled follows the admin setting
        static bool Tracked(ConfigEntryBase e)
        {
            // Tracked is checked again in IsDirty and RevertChanges. An entry captured while
            // IsAdmin was true is therefore skipped later if IsAdmin has become false.
            // FollowedPlayer is never compared or reverted.
            if (e == Plugin.FollowedPlayer) return false;
            if (e == Plugin.ModEnabled && !Plugin.IsAdmin) return false;
            return true;
        }

        void TakeSnapshot()
        {
            _saved.Clear();
            // Replaces any earlier snapshot, so each opening measures changes from that moment.
            foreach (var e in AllEntries()) if (Tracked(e)) _saved[e] = e.BoxedValue;
            FFLog.Verbose("Menu: snapshot of " + _saved.Count + " config values taken");
        }

        bool IsDirty()
        {
            foreach (var kv in _saved)
            {
                if (!Tracked(kv.Key)) continue;
                // The static object.Equals handles null and compares boxed value types by value.
                // It returns at the first difference found.
                if (!Equals(kv.Key.BoxedValue, kv.Value)) return true;
            }
            return false;
        }

        void RevertChanges()
        {
            int n = 0;
            // The flag stays true across all the writes below. The finally block clears it even if
            // an assignment throws.
            Plugin.RangeSyncSuspended = true;
            try
            {
                foreach (var kv in _saved)
                {
                    if (!Tracked(kv.Key)) continue;
                    if (Equals(kv.Key.BoxedValue, kv.Value)) continue;
                    // Only entries that actually differ are written, and n counts them for the log
                    // line.
                    kv.Key.BoxedValue = kv.Value;
                    n++;
                }
            }
            finally
            {
                Plugin.RangeSyncSuspended = false;
            }
            FFLog.Verbose("Menu: reverted " + n + " value(s) to the saved config");
            // Refreshes so the widgets show the restored values and the Revert button hides again,
            // because IsDirty is now false.
            RefreshAll();
        }

        void Update()
        {
            // The component keeps running while the menu is closed, so this early return makes
            // Update cost nothing then.
            if (!IsOpen) return;

            // the menu closes itself when there is no local player any more or Escape is pressed
            try
            {
                if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
                {
                    FFLog.Verbose("Menu: closing (" + (Player.m_localPlayer == null
                        ? "no local player" : "Escape pressed") + ")");
                    Close();
                    return;
                }

                // Throttles the refresh to one run per RefreshEvery. The next deadline is set
                // before RefreshAll runs.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + RefreshEvery;
                    RefreshAll();
                }
            }
            catch (Exception ex) { FFLog.ErrorThrottled("Menu.Update", "Menu update failed", ex, 10f); }
        }

        // The game hides the cursor while playing; LateUpdate runs after the game's own updates,
        // so the cursor is shown again every frame the menu is open.
        void LateUpdate()
        {
            if (!IsOpen) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        void RefreshAll()
        {
            // Widget callbacks run first, then the player rows are rebuilt and their statuses
            // filled, and the dirty state is worked out last so the Revert button and footer
            // reflect the values the widgets just showed.
            foreach (var a in _refresh) a();
            RebuildPlayersIfChanged();
            UpdatePlayerStatuses();

            // arrow color box is only relevant when the arrow does not follow the glow color
            if (_arrowColorBox != null)
                _arrowColorBox.style.display = Plugin.ArrowFollowGlowColor.Value
                    ? DisplayStyle.None : DisplayStyle.Flex;

            // why nothing is happening: either the server admin switched the whole mod off, or this
            // client turned it off - and the two have to read differently or people blame the wrong one
            if (_disabledBanner != null)
            {
                // The banner text gives precedence to the server-wide switch. Whether the banner
                // shows depends only on Plugin.Active.
                if (!Plugin.ModActive)
                    _disabledBanner.text = "The server admin has switched this mod off - nothing is active.";
                else if (!Plugin.Enabled.Value)
                    _disabledBanner.text = "The mod is switched off for you (Options > Enabled) - nothing is active.";
                _disabledBanner.style.display = Plugin.Active ? DisplayStyle.None : DisplayStyle.Flex;
            }

            // Evaluated on every refresh, which happens every 0.2 seconds and after each click
            // that calls RefreshAll.
            bool dirty = IsDirty();
            if (_revertButton != null) _revertButton.style.display = dirty ? DisplayStyle.Flex : DisplayStyle.None;
            if (_footLabel != null) _footLabel.text = dirty
                ? "Preview only - saved when you close (F6 or Esc)"
                : "F6 or Esc to close";
        }

        /// <summary>
        /// Exposes the admin check as a method, so it can be passed as a method group to the Toggle
        /// call in BuildOptionsPage; a property cannot be passed that way.
        /// </summary>
        private static bool Plugin_IsAdmin() { return Plugin.IsAdmin; }

        // ════════════════════════════════════════════════════════════════════
        // UI construction (UI Toolkit)
        //
        // A UIDocument is full-screen by construction, so the panel itself is positioned with
        // style instead: Position.Absolute plus explicit width/height. Everything below must
        // take its size from the panel (the layout engine fills the tree top-down) rather than
        // asking the panel for its own size mid-construction.
        // ════════════════════════════════════════════════════════════════════

        /// <summary>true while the menu is shown</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>true while the Alerts tab is showing - that is what gates the portal preview line.</summary>
        public static bool AlertsTabOpen { get; private set; }

        /// <summary>
        /// Matches the position of "Alerts" in BuildTabBar's names and of the fifth AddPage call in
        /// BuildWindow.
        /// </summary>
        private const int AlertsTabIndex = 4;

        public void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        public void Open()
        {
            try
            {
                // After the first successful build, Build returns true at once, so later opens
                // only show the existing tree again.
                if (!Build()) { FFLog.Error("Menu: Open failed, UI could not be built"); return; }
                // The snapshot is taken before the window shows, so every edit made while it is
                // open counts as a change from this point.
                TakeSnapshot();
                _root.style.display = DisplayStyle.Flex;
                IsOpen = true;
                // Close clears AlertsTabOpen, but _selected persists, so reopening on the Alerts
                // tab turns the flag back on.
                AlertsTabOpen = _selected == AlertsTabIndex;
                FFLog.Verbose("Menu: opened");
                RefreshAll();
            }
            catch (Exception ex) { FFLog.Error("Menu: Open failed", ex); }
        }

        public void Close()
        {
            // Saving happens only on a real transition from open to closed. Values changed in the
            // window stay as previews until this point, unless they are reverted first.
            if (IsOpen) { FFLog.Verbose("Menu: closed, saving config"); IsOpen = false; AlertsTabOpen = false; Plugin.SaveAll(); }
            // _root is null if the UI was never built, so there is nothing to hide.
            if (_root != null) _root.style.display = DisplayStyle.None;
            IsOpen = false;
        }

        private bool Build()
        {
            // Building happens once. A non-null root means the whole tree already exists.
            if (_root != null) return true;
            FFLog.Verbose("Menu: building UI");

            // The panel scales against a 1920x1080 reference, with match 0.5 blending width and
            // height matching. At 3840x2160, for example, everything draws at twice the size. The
            // high sorting order places this panel above panels with lower orders.
            _panel = ScriptableObject.CreateInstance<PanelSettings>();
            _panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panel.referenceResolution = new Vector2Int(1920, 1080);
            _panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panel.match = 0.5f;
            _panel.sortingOrder = 32000;

            // The theme stylesheet is optional. All the layout and colours below are set in code
            // either way.
            var sheet = Glow.ShaderProvider.LoadOptional<ThemeStyleSheet>("Assets/FocusFollowedPlayer/FocusFollowedPlayerTheme.tss");
            if (sheet != null) _panel.themeStyleSheet = sheet;
            else FFLog.Verbose("Menu: no theme stylesheet in bundle, using code styling only");

            _go = new GameObject("FFP_Menu");
            // The menu object survives scene loads. OnDestroy destroys it explicitly.
            DontDestroyOnLoad(_go);

            // the document is attached while the object is inactive, so it already has its
            // PanelSettings when it is enabled
            _go.SetActive(false);
            var doc = _go.AddComponent<UIDocument>();
            doc.panelSettings = _panel;
            _go.SetActive(true);
            _root = doc.rootVisualElement;
            // On failure Build returns false and _root stays null, so the next Open calls Build
            // again.
            if (_root == null) { FFLog.Error("Menu: UI Toolkit root not available."); return false; }

            // root fills the screen and centres the panel
            _root.style.position = Position.Absolute;
            _root.style.left = 0; _root.style.top = 0; _root.style.right = 0; _root.style.bottom = 0;
            _root.style.alignItems = Align.Center;
            _root.style.justifyContent = Justify.Center;
            // The tree starts hidden. Open shows it.
            _root.style.display = DisplayStyle.None;
            // The full-screen root ignores the pointer, so clicks outside the window pass through
            // it. The window itself remains pickable.
            _root.pickingMode = PickingMode.Ignore;

            Theme.SetFont(_root);

            // Once the window is built, _pages holds the five tab pages.
            _root.Add(BuildWindow());
            FFLog.Verbose("Menu: UI built (" + _pages.Count + " tabs)");
            return true;
        }

        // a percentage here is relative to the root element, not the screen
        private const float WindowHeightPercent = 70f;

        VisualElement BuildWindow()
        {
            var win = new VisualElement();
            win.style.width = 600;
            // The root fills the screen, so 70% of it ties the window height to the panel's scaled
            // height, while the width stays a fixed 600.
            win.style.height = Length.Percent(WindowHeightPercent);
            win.style.backgroundColor = Theme.Panel;
            Theme.Radius(win, 8);
            Theme.Borders(win, 2f, Theme.Border);
            win.style.borderTopColor = Theme.Gold;  //gold accent at the top

            // a press on the window's empty background must not reach anything behind it
            win.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

            // Header, tab bar, banner and footer are given flexShrink 0, so when the window is
            // short only the viewport gives up height.
            var header = BuildHeader(); header.style.flexShrink = 0f; win.Add(header);

            var tabs = BuildTabBar(); tabs.style.flexShrink = 0f; win.Add(tabs);

            // why nothing is happening - the admin/client distinction decides the wording
            _disabledBanner = Theme.MakeLabel(
                "The server admin has switched this mod off - nothing is active.",
                14, new Color(1f, 0.35f, 0.3f));
            _disabledBanner.style.alignSelf = Align.Center;
            Theme.Margin(_disabledBanner, 6f, 0f);
            _disabledBanner.style.display = DisplayStyle.None;
            _disabledBanner.style.flexShrink = 0f;
            win.Add(_disabledBanner);

            // Fixed viewport + inner content: flexGrow on the viewport soaks up the window's
            // remaining height, the content overlaps it from top:0, and clipping hides the part
            // beyond - a measured scroll instead of a flexbox/clipping layout.
            // min-height 0: a flex item's min-height defaults to content size, so without it
            // the viewport would grow to the content instead of clipping it
            _viewport = new VisualElement();
            _viewport.style.overflow = Overflow.Hidden;
            // A basis of 0 makes the viewport's height come entirely from flexGrow, that is, from
            // whatever the fixed parts leave over.
            _viewport.style.flexBasis = 0;
            _viewport.style.flexGrow = 1;
            _viewport.style.flexShrink = 1;
            _viewport.style.minHeight = 0;
            win.Add(_viewport);

            _body = new VisualElement();
            Theme.Padding(_body, 14, 18);
            // The body must not shrink, so its layout height is the full content height that
            // MaxScroll subtracts the viewport height from.
            _body.style.flexShrink = 0f;
            _viewport.Add(_body);

            // The scrollbar is added to the viewport after _body. Later children draw on top, so
            // the track sits over the content.
            BuildScrollBar();
            _viewport.RegisterCallback<GeometryChangedEvent>(OnScrollChanged);
            _body.RegisterCallback<GeometryChangedEvent>(OnBodyGeoChanged);//re-clamp when content size changes
            // The wheel handler is on the window, so scrolling over the header or tab bar also
            // moves the body.
            win.RegisterCallback<WheelEvent>(OnWheel);

            // The page order must match the tab names in BuildTabBar, because SelectTab pairs them
            // by index.
            AddPage(_body, BuildPlayersPage());
            AddPage(_body, BuildOptionsPage());
            AddPage(_body, BuildGlowPage());
            AddPage(_body, BuildArrowPage());
            AddPage(_body, BuildAlertsPage());
            // Must run after the pages are added, since it loops over _pages to hide every page
            // except the first.
            SelectTab(0);

            var foot = new VisualElement();
            foot.style.flexDirection = FlexDirection.Row;
            foot.style.alignItems = Align.Center;
            foot.style.justifyContent = Justify.Center;
            Theme.Margin(foot, 0f, 10f);
            foot.style.flexShrink = 0f;

            // Starts hidden. RefreshAll shows it while IsDirty is true.
            _revertButton = Widgets.Button("Revert changes", RevertChanges);
            _revertButton.style.display = DisplayStyle.None;
            _revertButton.style.marginRight = 12;
            foot.Add(_revertButton);

            _footLabel = Theme.MakeLabel("F6 or Esc to close", 12, Theme.TextDim);
            foot.Add(_footLabel);
            win.Add(foot);

            return win;
        }

        VisualElement BuildHeader()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignItems = Align.Center;
            Theme.Padding(row, 12, 18);
            row.style.borderBottomWidth = 1f;
            row.style.borderBottomColor = Theme.Border;

            var title = Theme.MakeLabel("FOCUS FOLLOWED PLAYER", 26, Theme.Gold, bold: true);
            title.style.letterSpacing = 2f;
            row.Add(title);

            // Closing with X goes through the same Close path as Esc and F6, so the config is
            // saved.
            row.Add(Widgets.Button("X", Close));
            return row;
        }

        VisualElement BuildTabBar()
        {
            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            Theme.Padding(bar, 0, 12);
            bar.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);

            string[] names = { "Players", "Options", "Glow", "Arrow", "Alerts" };
            for (int i = 0; i < names.Length; i++)
            {
                // A per-iteration copy, because the lambdas below would otherwise all capture the
                // shared loop variable.
                int idx = i;
                var tab = new VisualElement();
                tab.style.flexGrow = 1;
                tab.style.alignItems = Align.Center;
                Theme.Padding(tab, 9, 8);
                tab.style.borderBottomWidth = 2f;
                tab.style.borderBottomColor = Color.clear;
                Theme.Fade(tab, "background-color", "border-bottom-color");

                var lbl = Theme.MakeLabel(names[i].ToUpperInvariant(), 15, Theme.TextDim, bold: true);
                lbl.style.letterSpacing = 1f;
                tab.Add(lbl);

                // Hover highlighting is skipped on the selected tab. Leaving the tab always clears
                // the background.
                tab.RegisterCallback<PointerEnterEvent>(_ => { if (!IsSelected(idx)) tab.style.backgroundColor = Theme.PanelLight; });
                tab.RegisterCallback<PointerLeaveEvent>(_ => tab.style.backgroundColor = Color.clear);
                tab.RegisterCallback<ClickEvent>(_ => SelectTab(idx));

                _tabs.Add(tab);
                _tabLabels.Add(lbl);
                bar.Add(tab);
            }
            return bar;
        }

        bool IsSelected(int i) { return _selected == i; }

        void SelectTab(int idx)
        {
            FFLog.Verbose("Menu: tab selected " + idx);
            // Called during the build while the menu is closed, too. In that case AlertsTabOpen is
            // set to false, because index 0 is not 4.
            _selected = idx;
            AlertsTabOpen = idx == AlertsTabIndex;
            for (int i = 0; i < _pages.Count; i++)
            {
                bool on = i == idx;
                _pages[i].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                _tabLabels[i].style.color = on ? Theme.Gold : Theme.TextDim;
                _tabs[i].style.borderBottomColor = on ? Theme.Gold : Color.clear;
                // Clears any hover background left on a tab, including the one just clicked.
                _tabs[i].style.backgroundColor = Color.clear;
            }

            // each tab has its own content height
            _scroll = 0f;
            // Resetting to the top and recomputing hides the track if the new page fits in the
            // viewport.
            UpdateScroll();
        }

        void BuildScrollBar()
        {
            _scrollTrack = new VisualElement();
            _scrollTrack.style.position = Position.Absolute;
            _scrollTrack.style.right = 4;
            _scrollTrack.style.top = 6;
            _scrollTrack.style.bottom = 6;
            _scrollTrack.style.width = 8;
            _scrollTrack.style.backgroundColor = Theme.Track;
            Theme.Radius(_scrollTrack, 4);
            _scrollTrack.style.display = DisplayStyle.None;   //only shows when there is something to scroll
            _viewport.Add(_scrollTrack);

            _scrollThumb = new VisualElement();
            _scrollThumb.style.position = Position.Absolute;
            // The thumb spans the track's width. Its height and top are set in UpdateScroll.
            _scrollThumb.style.left = 0; _scrollThumb.style.right = 0;
            Theme.Radius(_scrollThumb, 4);
            _scrollThumb.style.backgroundColor = Theme.GoldDim;
            _scrollTrack.Add(_scrollThumb);

            //resizing the window reflows the content - re-clamp so a scroll that fell beyond the
            //new maximum snaps back
            _scrollTrack.RegisterCallback<GeometryChangedEvent>(OnTrackGeoChanged);

            _scrollTrack.RegisterCallback<PointerDownEvent>(TrackClick);
            _scrollThumb.RegisterCallback<PointerDownEvent>(ThumbDown);
            _scrollThumb.RegisterCallback<PointerMoveEvent>(ThumbMove);
            _scrollThumb.RegisterCallback<PointerUpEvent>(ThumbUp);
        }

        float MaxScroll()
        {
            // Before Build these fields are null, and there is nothing to scroll.
            if (_body == null || _viewport == null) return 0f;
            //layout is NaN until the first layout pass - treat that as "nothing to scroll yet"
            float m = _body.layout.height - _viewport.layout.height;
            // For example, a body of 900 in a viewport of 500 gives 400. Content shorter than the
            // viewport gives 0 instead of a negative value.
            return float.IsNaN(m) || m < 0f ? 0f : m;
        }

        void SetScroll(float value)
        {
            // Every scroll change passes through here, so _scroll never leaves 0..MaxScroll().
            _scroll = Mathf.Clamp(value, 0f, MaxScroll());
            UpdateScroll();
        }

        void OnWheel(WheelEvent e)
        {
            // When there is nothing to scroll, the event is not consumed and keeps propagating.
            if (MaxScroll() <= 0.5f) return;
            // Each unit of wheel delta moves 18px. For example, a delta.y of 2 scrolls 36px down.
            SetScroll(_scroll + e.delta.y * WheelStep);
            e.StopPropagation();
        }

        void UpdateScroll()
        {
            if (_body == null || _viewport == null || _scrollTrack == null || _scrollThumb == null) return;

            float max = MaxScroll();
            // Re-clamps when the content has shrunk since the last scroll, such as after a page or
            // player-list change.
            if (_scroll > max) _scroll = max;
            // A negative top moves the body up inside the viewport, which clips whatever is
            // outside it.
            _body.style.top = -_scroll;

            // A half-pixel threshold keeps sub-pixel overflow from showing a scrollbar.
            bool needed = max > 0.5f;
            _scrollTrack.style.display = needed ? DisplayStyle.Flex : DisplayStyle.None;
            if (!needed) return;

            float viewH = _viewport.layout.height;
            float bodyH = _body.layout.height;
            float trackH = _scrollTrack.layout.height;
            // A track that was just shown may not have been laid out yet. Its height is then
            // estimated from the viewport minus the 6px top and bottom insets.
            if (float.IsNaN(trackH) || trackH <= 1f) trackH = viewH - 12f;
            if (float.IsNaN(viewH) || float.IsNaN(bodyH) || bodyH <= 1f || trackH <= 1f) return;

            // thumb: proportional to the visible part, position proportional to the scroll
            float thumbH = Mathf.Max(24f, trackH * viewH / bodyH);
            float travel = Mathf.Max(0f, trackH - thumbH);
            _scrollThumb.style.height = thumbH;
            _scrollThumb.style.top = travel * (_scroll / max);
        }

        void AddPage(VisualElement body, VisualElement page)
        {
            // A page's index in _pages is the order of its AddPage call.
            _pages.Add(page);
            body.Add(page);
        }

        VisualElement BuildPlayersPage()
        {
            var col = new VisualElement();

            var head = Widgets.Section("Following");
            var current = new VisualElement();
            current.style.flexDirection = FlexDirection.Row;
            current.style.alignItems = Align.Center;
            current.style.justifyContent = Justify.SpaceBetween;
            Theme.Padding(current, 2, 8);
            _followingLabel = Theme.MakeLabel("Nobody", 18, Theme.TextDim);
            current.Add(_followingLabel);
            _stopButton = Widgets.Button("Stop following", () =>
            {
                FFLog.Verbose("Menu: 'Stop following' clicked");
                // Clears the follow through FollowManager, then refreshes so the label and button
                // update at once instead of on the next tick.
                FollowManager.SetFollowed("");
                RefreshAll();
            });
            current.Add(_stopButton);
            head.Add(current);
            col.Add(head);

            var list = Widgets.Section("Players online");
            // Filled and refilled by RebuildPlayersIfChanged. Only the rows, the empty-list note
            // and the pager go here.
            _playerList = new VisualElement();
            list.Add(_playerList);
            var hint = Theme.MakeLabel("Click a player to follow them. Click again to stop.", 12, Theme.TextDim);
            Theme.Margin(hint, 6, 0);
            list.Add(hint);
            col.Add(list);

            return col;
        }

        VisualElement BuildOptionsPage()
        {
            var col = new VisualElement();

            var follow = Widgets.Section("Follow");
            follow.Add(Widgets.Toggle("Enabled", Plugin.Enabled, _refresh,
                "Off: the whole mod is off for you - no glow, arrow or hiding, you cannot follow or be followed"));
            follow.Add(Widgets.Toggle("Show health of all players", Plugin.ShowHealthOfAllPlayers, _refresh,
                "Off: while following, only the followed player keeps a health bar"));
            follow.Add(Widgets.Toggle("Force map position sharing", Plugin.ForcePublicPosition, _refresh,
                "Needs this mod on their side"));
            follow.Add(Widgets.Toggle("Allow others to follow me", Plugin.AllowFollowAndShare, _refresh,
                "Off: nobody can follow you or turn your map position on"));
            col.Add(follow);

            // only admins may change this
            var server = Widgets.Section("Server");
            // The final argument passes the admin check into this toggle.
            server.Add(Widgets.Toggle("Mod enabled for everybody", Plugin.ModEnabled, _refresh,
                "Server admins only. Off: the mod does nothing for anyone", Plugin_IsAdmin));
            col.Add(server);

            var log = Widgets.Section("Logging");
            log.Add(Widgets.Toggle("Verbose logging", Plugin.VerboseLogging, _refresh,
                "Off: only warnings and errors in the BepInEx log"));
            col.Add(log);

            return col;
        }

        VisualElement BuildAlertsPage()
        {
            var col = new VisualElement();

            var notify = Widgets.Section("Portal notification (right side of the screen)");
            notify.Add(Widgets.Toggle("Show when the followed player takes a portal", Plugin.NotifyPortals, _refresh,
                "Shows the portal name. Needs this mod on their side"));
            // The format strings set how the slider values print: "0" gives whole numbers and
            // "0.0" gives one decimal.
            notify.Add(Widgets.Slider("Distance from right edge (px)", Plugin.NotifyOffsetX, "0", _refresh));
            notify.Add(Widgets.Slider("Height on screen (%)", Plugin.NotifyOffsetY, "0", _refresh));
            notify.Add(Widgets.Slider("Text size", Plugin.NotifyFontSize, "0", _refresh));
            notify.Add(Widgets.Slider("Show for (seconds)", Plugin.NotifyDuration, "0", _refresh));
            col.Add(notify);

            var hint = Theme.MakeLabel("While this tab is open an example line is shown so you can place it.",
                12, Theme.TextDim);
            Theme.Margin(hint, 6, 0);
            col.Add(hint);

            return col;
        }

        VisualElement BuildGlowPage()
        {
            var col = new VisualElement();

            var outline = Widgets.Section("Outline");
            outline.Add(Widgets.Toggle("Enabled", Plugin.GlowEnabled, _refresh));
            outline.Add(Widgets.Toggle("Visible through walls", Plugin.GlowThroughWalls, _refresh));
            outline.Add(Widgets.Slider("Intensity", Plugin.GlowIntensity, "0.0", _refresh));
            outline.Add(Widgets.Slider("Width (px)", Plugin.GlowWidth, "0.0", _refresh));
            col.Add(outline);

            var range = Widgets.Section("Range");
            range.Add(Widgets.Toggle("Sync with arrow", Plugin.SyncRanges, _refresh,
                "On: the glow stops exactly where the arrow starts"));
            range.Add(Widgets.Toggle("Glow at any distance", Plugin.AllowGlowAtAnyDistance, _refresh,
                "On: ignores the distance below (and Sync). The arrow keeps its distance. Needs the player to be loaded"));
            // Reads and writes through Plugin.GlowRange and SetGlowRange instead of binding a
            // config entry directly. The slider range is 25 to 200 m.
            range.Add(Widgets.Slider("Glow visible up to (m)",
                () => Plugin.GlowRange(), v => Plugin.SetGlowRange(v), 25f, 200f,
                v => v.ToString("0"), _refresh, rounding: 1f));
            col.Add(range);

            var color = Widgets.Section("Color");
            color.Add(Widgets.ColorEditor(Plugin.GlowColor, _refresh));
            col.Add(color);

            return col;
        }

        VisualElement BuildArrowPage()
        {
            var col = new VisualElement();

            var arrow = Widgets.Section("Arrow");
            arrow.Add(Widgets.Toggle("Enabled", Plugin.ArrowEnabled, _refresh));
            arrow.Add(Widgets.Toggle("Follow vertical axis", Plugin.ArrowFollowVertical, _refresh,
                "Tilt up/down toward targets above or below you"));
            arrow.Add(Widgets.Toggle("See-through arrow", Plugin.ArrowSeeThrough, _refresh,
                "Only a thin border is drawn, the inside is see-through"));
            arrow.Add(Widgets.Toggle("Use glow color", Plugin.ArrowFollowGlowColor, _refresh));
            // Binds the same SyncRanges entry as the "Sync with arrow" toggle on the Glow page, so
            // both toggles show one setting.
            arrow.Add(Widgets.Toggle("Sync with glow", Plugin.SyncRanges, _refresh,
                //makes the arrow START where the glow STOPS - not "same number as the glow"
                "On: the arrow starts exactly where the glow stops"));
            arrow.Add(Widgets.Slider("Show beyond (m)",
                () => Plugin.ArrowRange(), v => Plugin.SetArrowRange(v), 25f, 200f,
                v => v.ToString("0"), _refresh, rounding: 1f));
            // The stored factor 0.5 to 1.0 is shown as a percentage. For example, 0.75 prints as
            // "75%".
            arrow.Add(Widgets.Slider("Size",
                () => Plugin.ArrowSize.Value, v => Plugin.ArrowSize.Value = v, 0.5f, 1.0f,
                v => Mathf.RoundToInt(v * 100f) + "%", _refresh, rounding: 100f));
            arrow.Add(Widgets.Slider("Height (m)", Plugin.ArrowHeight, "0.0", _refresh));
            arrow.Add(Widgets.Slider("Distance from you (m)", Plugin.ArrowOffset, "0.0", _refresh));
            col.Add(arrow);

            // Kept in a field so RefreshAll can hide the whole colour section while the arrow uses
            // the glow colour.
            _arrowColorBox = Widgets.Section("Arrow color");
            _arrowColorBox.Add(Widgets.ColorEditor(Plugin.ArrowColor, _refresh));
            col.Add(_arrowColorBox);

            return col;
        }

        // ════════════════════════════════════════════════════════════════════
        // player list
        // ════════════════════════════════════════════════════════════════════

        void RebuildPlayersIfChanged()
        {
            if (_playerList == null) return;

            List<string> others = FollowManager.GetOtherPlayerNames();
            string followed = Plugin.FollowedPlayer.Value ?? "";
            // At least one page, even with nobody online. For example, 0 players give 1 page and 8
            // players give 2.
            int pages = Mathf.Max(1, (others.Count + PlayersPerPage - 1) / PlayersPerPage);
            // Pulls the page back when players leave. For example, if the list drops from 8 to 7
            // names while page 2 is shown, the page becomes index 0.
            if (_page >= pages) _page = pages - 1;
            if (_page < 0) _page = 0;

            // The key covers the followed name, the page and the ordered names. Rows are recreated
            // only when one of these changes, not on every 0.2-second refresh.
            string key = followed + "|" + _page + "|" + string.Join(",", others.ToArray());
            if (key == _playersKey) return;
            _playersKey = key;
            FFLog.Verbose("Menu: rebuilding player list, followed='" + followed + "', page " + (_page + 1)
                + "/" + pages + ", online=[" + string.Join(", ", others.ToArray()) + "]");

            // Both lists are cleared together, so _rowStatus describes exactly the rows about to
            // be built.
            _playerList.Clear();
            _rowStatus.Clear();

            if (others.Count == 0)
            {
                //an empty list would be ambiguous otherwise - indistinguishable from a layout fault
                var empty = Theme.MakeLabel("No other players online", 14, Theme.TextDim);
                Theme.Padding(empty, 6, 8);
                _playerList.Add(empty);
            }

            int start = _page * PlayersPerPage;
            int end = Mathf.Min(others.Count, start + PlayersPerPage);
            // Only the current page's slice is built. For example, page index 1 with 10 players
            // shows indices 7 to 9.
            for (int i = start; i < end; i++) _playerList.Add(PlayerRow(others[i], others[i] == followed));

            //a followed player who left is still selectable so it can be unselected
            if (followed != "" && !others.Contains(followed)) _playerList.Add(PlayerRow(followed, true));

            // The pager is added only when there is more than one page. It sits below the rows of
            // the current page.
            if (pages > 1) _playerList.Add(BuildPager(pages));
        }

        VisualElement BuildPager(int pages)
        {
            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.justifyContent = Justify.SpaceBetween;
            Theme.Margin(bar, 6, 0);

            bar.Add(Widgets.Button("< Prev", () => ChangePage(-1)));
            bar.Add(Theme.MakeLabel("Page " + (_page + 1) + " / " + pages, 14, Theme.TextDim));
            bar.Add(Widgets.Button("Next >", () => ChangePage(1)));
            return bar;
        }

        void ChangePage(int delta)
        {
            // Only the lower bound is enforced here. RebuildPlayersIfChanged clamps the upper
            // bound against the current page count.
            _page += delta;
            if (_page < 0) _page = 0;
            FFLog.Verbose("Menu: player list page -> " + (_page + 1));
            _playersKey = "";   //force a rebuild next refresh
            RefreshAll();
        }

        VisualElement PlayerRow(string name, bool selected)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            Theme.Padding(row, 7, 10);
            Theme.Radius(row, 4);
            row.style.marginBottom = 3;
            // A selected row gets a translucent warm tint and a gold border. Other rows use the
            // plain panel colour.
            row.style.backgroundColor = selected
                ? new Color(1f, 0.72f, 0.36f, 0.18f) : Theme.PanelLight;
            Theme.Borders(row, 1f, selected ? Theme.Gold : Color.clear);
            Theme.Fade(row, "background-color");

            var dot = new VisualElement();
            dot.pickingMode = PickingMode.Ignore;   //the row is the click target
            dot.style.width = 8; dot.style.height = 8;
            dot.style.marginRight = 10;
            dot.style.flexShrink = 0f;
            Theme.Radius(dot, 4);
            dot.style.backgroundColor = selected ? Theme.Gold : Theme.Border;
            row.Add(dot);

            var nameLabel = Theme.MakeLabel(name, 17, selected ? Theme.Gold : Theme.Text);
            nameLabel.style.flexGrow = 1;
            row.Add(nameLabel);

            // portal name while a portal trip is pending - single line, clipped at the maximum width
            var portalLabel = Theme.MakeLabel("", 13, new Color(0.45f, 0.8f, 1f));
            portalLabel.style.flexShrink = 1;          //wider than this gives way rather than shoving the status off
            portalLabel.style.maxWidth = 230;
            portalLabel.style.marginRight = 12;
            portalLabel.style.overflow = Overflow.Hidden;
            portalLabel.style.whiteSpace = WhiteSpace.NoWrap;
            portalLabel.style.display = DisplayStyle.None;
            row.Add(portalLabel);

            var status = Theme.MakeLabel("", 13, selected ? Theme.GoldDim : Theme.TextDim);
            status.style.flexShrink = 0f;
            row.Add(status);

            _rowStatus.Add(new RowStatus { Name = name, Label = status, Portal = portalLabel });

            // The colour to restore when the pointer leaves. A selected row returns to its tint
            // instead of the plain panel colour.
            Color normal = selected ? row.style.backgroundColor.value : Theme.PanelLight;
            row.RegisterCallback<PointerEnterEvent>(_ => row.style.backgroundColor = Theme.PanelHover);
            row.RegisterCallback<PointerLeaveEvent>(_ => row.style.backgroundColor = normal);

            //routed through FollowManager so its checks apply
            row.RegisterCallback<ClickEvent>(_ =>
            {
                FFLog.Verbose("Menu: player row clicked '" + name + "' (currently followed=" + selected + ")");
                // Each click flips the state: a selected row clears the follow, and any other row
                // follows that name. The captured selected flag stays correct because the followed
                // name is part of the list key, so the rows are rebuilt after every follow change.
                FollowManager.SetFollowed(selected ? "" : name);
                RefreshAll();
            });
            return row;
        }

        /// <summary>
        /// Ties a row's player name to its status and portal labels. UpdatePlayerStatuses rewrites
        /// those labels in place.
        /// </summary>
        class RowStatus
        {
            public string Name;
            public Label Label;
            public Label Portal;
        }

        void UpdatePlayerStatuses()
        {
            for (int i = 0; i < _rowStatus.Count; i++)
            {
                var r = _rowStatus[i];
                // A null FollowedPlayer value counts as "", so no row matches it.
                bool followed = r.Name == (Plugin.FollowedPlayer.Value ?? "");
                // The status text comes from FollowManager for each row. The followed row gets the
                // FOLLOWING prefix.
                string txt = FollowManager.GetStatus(r.Name).Describe();
                r.Label.text = followed ? "FOLLOWING  |  " + txt : txt;

                // a portal in progress shows on every row, not just the followed one
                bool portalShown = Plugin.Active
                    && FocusFollowedPlayer.Portals.PortalTracker.TryGetPending(r.Name, out string why);
                if (r.Portal != null)
                {
                    r.Portal.style.display = portalShown ? DisplayStyle.Flex : DisplayStyle.None;
                    if (portalShown)
                    {
                        FocusFollowedPlayer.Portals.PortalTracker.TryGetPending(r.Name, out why);
                        // The shown text is the tracker's Display form of the pending value,
                        // prefixed with "Portal: ".
                        r.Portal.text = "Portal: " + FocusFollowedPlayer.Portals.PortalTracker.Display(why);
                    }
                }
            }

            // Before the Players page is built the label does not exist, and only the row loop
            // above runs.
            if (_followingLabel == null) return;
            string followedName = Plugin.FollowedPlayer.Value ?? "";
            if (followedName == "")
            {
                _followingLabel.text = "Nobody";
                _followingLabel.style.color = Theme.TextDim;
                // The Stop button shows only while someone is followed.
                if (_stopButton != null) _stopButton.style.display = DisplayStyle.None;
            }
            else
            {
                // The portal note is appended only while the mod is active and a portal trip is
                // pending for the followed player.
                string lead = Plugin.Active && FocusFollowedPlayer.Portals.PortalTracker.TryGetPending(followedName, out string why)
                    ? "  |  Portal: " + FocusFollowedPlayer.Portals.PortalTracker.Display(why) : "";
                _followingLabel.text = followedName + "  (" + FollowManager.GetStatus(followedName).Describe() + ")" + lead;
                _followingLabel.style.color = Theme.Gold;
                if (_stopButton != null) _stopButton.style.display = DisplayStyle.Flex;
            }
        }

        void OnDestroy()
        {
            FFLog.Verbose("Menu: OnDestroy");
            // Clears the static flag, so code that reads IsOpen does not see a menu that no longer
            // exists.
            IsOpen = false;
            // The menu GameObject and the PanelSettings instance are created in Build and not
            // owned by this component, so they are destroyed here explicitly.
            if (_go != null) Destroy(_go);
            if (_panel != null) Destroy(_panel);
        }
    }
}
