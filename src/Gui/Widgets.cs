/*
 * Builds the UI Toolkit controls for a settings panel: section headers, buttons, switch-style
 * toggles, sliders with a typed value box, and a colour editor made of preset swatches, RGB
 * channel sliders and a hex field. Controls read and write their value through a getter and setter
 * pair or a BepInEx ConfigEntry, never holding a copy of it. The toggle, slider and colour editor
 * draw themselves once and then add their redraw action to a caller-supplied refresh list, so the
 * caller can resync every control after values change. All spacing, colours, borders, fades and
 * labels come from Theme helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UIElements;

namespace FocusFollowedPlayer.Gui
{
    public static class Widgets
    {
        /// <summary>
        /// Returns a block headed by the uppercased title, with a one-pixel divider line under it;
        /// anything later added to the returned element appears below that line.
        /// </summary>
        public static VisualElement Section(string title)
        {
            VisualElement root = new VisualElement();
            Theme.Margin(root, 0f, 14f);
            Label header = Theme.MakeLabel(title.ToUpperInvariant(), 17, Theme.Gold, true);
            header.style.letterSpacing = 1.5f;
            root.Add(header);
            VisualElement rule = new VisualElement();
            rule.style.height = 1f;
            rule.style.backgroundColor = Theme.Border;
            Theme.Margin(rule, 4f, 8f);
            root.Add(rule);
            return root;
        }

        // ------------------------------------------------------------------
        // Buttons
        // ------------------------------------------------------------------

        public static VisualElement Button(string text, Action onClick, bool primary = false)
        {
            // The hover handlers swap the background between a resting and a highlight colour, so
            // the resting colour set here must match the one restored on pointer leave.
            VisualElement b = new VisualElement();
            b.style.flexDirection = FlexDirection.Row;
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            Theme.Padding(b, 6f, 14f);
            Theme.Radius(b, 4f);
            Theme.Borders(b, 1f, Theme.Border);
            b.style.backgroundColor = primary ? Theme.GoldDim : Theme.PanelLight;
            // The fade is applied to background-color, the one property the hover handlers change.
            Theme.Fade(b, "background-color");

            Label label = Theme.MakeLabel(text, 15, primary ? Theme.OnDark : Theme.Text);
            b.Add(label);

            b.RegisterCallback<PointerEnterEvent>(_ => b.style.backgroundColor = primary ? Theme.Gold : Theme.PanelHover);
            b.RegisterCallback<PointerLeaveEvent>(_ => b.style.backgroundColor = primary ? Theme.GoldDim : Theme.PanelLight);
            b.RegisterCallback<ClickEvent>(_ => onClick());
            return b;
        }

        // ------------------------------------------------------------------
        // Toggle
        // ------------------------------------------------------------------

        public static VisualElement Toggle(string label, Func<bool> get, Action<bool> set, List<Action> refresh, string hint = null,
                                           Func<bool> editable = null)
        {
            // The whole row is the click target, so a click on the label or on the switch flips
            // the value.
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.SpaceBetween;
            Theme.Padding(row, 6f, 8f);
            Theme.Radius(row, 4f);
            Theme.Fade(row, "background-color");
            row.style.marginBottom = 2f;

            VisualElement text = new VisualElement();
            text.style.flexShrink = 1f;
            // The label block, switch and knob all ignore picking, so pointer events target the
            // row itself rather than its children.
            text.pickingMode = PickingMode.Ignore;
            text.Add(Theme.MakeLabel(label, 16, Theme.Text));
            if (!String.IsNullOrEmpty(hint)) text.Add(Theme.MakeLabel(hint, 12, Theme.TextDim));
            row.Add(text);

            VisualElement sw = new VisualElement();
            sw.pickingMode = PickingMode.Ignore;
            sw.style.width = 44f;
            sw.style.height = 22f;
            sw.style.flexShrink = 0f;
            Theme.Radius(sw, 11f);
            Theme.Borders(sw, 1f, Theme.Border);
            Theme.Fade(sw, "background-color");

            VisualElement knob = new VisualElement();
            knob.pickingMode = PickingMode.Ignore;
            knob.style.position = Position.Absolute;
            knob.style.top = 2f;
            knob.style.width = 16f;
            knob.style.height = 16f;
            Theme.Radius(knob, 8f);
            Theme.Fade(knob, "left", "background-color");
            sw.Add(knob);
            row.Add(sw);

            // A null editable means the toggle is always editable. The condition is re-evaluated
            // on every call, so a change takes effect at the next redraw, hover or click.
            Func<bool> canEdit = () => editable == null || editable();
            // Redraws from get() each time, not from cached state. Offsets of 2 and 24 put the
            // 16-pixel knob at the left or right end of the 44-pixel switch.
            Action apply = () =>
            {
                bool v = get();
                // A non-editable toggle is dimmed but still shows its current value.
                row.style.opacity = canEdit() ? 1f : 0.5f;
                sw.style.backgroundColor = v ? Theme.GoldDim : Theme.Track;
                knob.style.left = v ? 24f : 2f;
                knob.style.backgroundColor = v ? Theme.Gold : Theme.TextDim;
            };
            // Draws once now; the registered copy lets the caller redraw this toggle when the
            // value is changed from elsewhere.
            apply();
            refresh.Add(apply);

            row.RegisterCallback<PointerEnterEvent>(_ => { if (canEdit()) row.style.backgroundColor = Theme.PanelLight; });
            // The highlight is cleared even when the row is not editable, so one set before it
            // became read-only does not stick.
            row.RegisterCallback<PointerLeaveEvent>(_ => row.style.backgroundColor = Color.clear);
            row.RegisterCallback<ClickEvent>(_ =>
            {
                // Flips from a fresh get() rather than the drawn state, then redraws only this
                // toggle; other controls catch up through the refresh list.
                if (!canEdit()) return;
                set(!get());
                apply();
            });
            return row;
        }

        public static VisualElement Toggle(string label, ConfigEntry<bool> entry, List<Action> refresh, string hint = null,
                                           Func<bool> editable = null)
        {
            // Every read and write goes straight through entry.Value.
            return Toggle(label, () => entry.Value, v => entry.Value = v, refresh, hint, editable);
        }

        // ------------------------------------------------------------------
        // Slider
        // ------------------------------------------------------------------

        public static VisualElement Slider(string label, Func<float> get, Action<float> set, float min, float max,
            Func<float, string> fmt, List<Action> refresh, float displayScale = 1f)
        {
            // A label with a typed value box on top, and below it a 22-pixel strip that holds the
            // track, its fill and a draggable handle.
            VisualElement root = new VisualElement();
            Theme.Padding(root, 4f, 8f);
            root.style.marginBottom = 2f;

            VisualElement header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.justifyContent = Justify.SpaceBetween;
            header.pickingMode = PickingMode.Ignore;
            header.Add(Theme.MakeLabel(label, 15, Theme.Text));
            header.style.alignItems = Align.Center;

            // The value is editable: type a number and hit Enter to set it exactly.
            TextField input = new TextField { maxLength = 8 };
            // The maxLength of 8 caps how many characters can be typed into the box.
            input.style.width = 72f;
            input.style.marginTop = 0f;
            input.style.marginBottom = 0f;
            input.style.marginLeft = 0f;
            input.style.marginRight = 0f;
            Theme.SetFont(input);
            // The inner text element is styled on each geometry change; StyleTextInput returns
            // early until that element exists, and repeating it is harmless.
            input.RegisterCallback<GeometryChangedEvent>(_ => StyleTextInput(input));
            header.Add(input);

            root.Add(header);

            // The editable value text is kept in sync from get() — but not while it is being
            // typed into, so a slider drag cannot overwrite a number mid-edit.
            bool editing = false;

            // Track, fill and handle ignore picking, so every pointer event targets this strip and
            // localPosition.x is measured across its width.
            VisualElement hit = new VisualElement();
            hit.style.height = 22f;
            hit.style.justifyContent = Justify.Center;
            root.Add(hit);

            VisualElement track = new VisualElement();
            track.pickingMode = PickingMode.Ignore;
            track.style.height = 6f;
            Theme.Radius(track, 3f);
            track.style.backgroundColor = Theme.Track;
            Theme.Borders(track, 1f, Theme.Border);
            hit.Add(track);

            VisualElement fill = new VisualElement();
            fill.pickingMode = PickingMode.Ignore;
            fill.style.position = Position.Absolute;
            fill.style.left = 0f;
            fill.style.top = 0f;
            fill.style.bottom = 0f;
            fill.style.backgroundColor = Theme.GoldDim;
            Theme.Radius(fill, 3f);
            track.Add(fill);

            // The handle is a child of the strip, not the track, so its percentage left matches
            // the width fromX divides by. A margin of -7 centres the 14-pixel handle on that
            // point, and a top of 4 centres it vertically in the 22-pixel strip.
            VisualElement handle = new VisualElement();
            handle.pickingMode = PickingMode.Ignore;
            handle.style.position = Position.Absolute;
            handle.style.top = 4f;
            handle.style.width = 14f;
            handle.style.height = 14f;
            handle.style.marginLeft = -7f;
            Theme.Radius(handle, 7f);
            handle.style.backgroundColor = Theme.Gold;
            Theme.Borders(handle, 1f, Theme.OnDark);
            hit.Add(handle);

            Action apply = () =>
            {
                // InverseLerp clamps to 0..1. With min 0, max 2 and a value of 0.5, t is 0.25, so
                // fill and handle both sit at 25%.
                float t = Mathf.InverseLerp(min, max, get());
                fill.style.width = Length.Percent(t * 100f);
                handle.style.left = Length.Percent(t * 100f);
                // The box shows fmt(get()), which may be scaled for display; commit divides by
                // displayScale to undo that.
                if (!editing) input.SetValueWithoutNotify(fmt(get()));
            };
            apply();
            refresh.Add(apply);

            // Commit whatever number is in the box: scaled back into real units, clamped to the
            // range, then re-rendered from get() so nonsense cannot linger on screen.
            Action commit = () =>
            {
                float entered;
                // Text that fails to parse leaves the value unchanged, and apply then rewrites the
                // box. With displayScale 255, typing 128 stores 128/255, about 0.502, clamped to
                // 0..1.
                if (TryParseNumber(input.value, out entered))
                    set(Mathf.Clamp(entered / displayScale, min, max));
                apply();
            };

            input.RegisterCallback<FocusInEvent>(_ =>
            {
                editing = true;
            });
            input.RegisterCallback<FocusOutEvent>(_ =>
            {
                // Editing must be cleared before commit, or apply would leave the typed text in
                // the box instead of re-rendering it.
                editing = false;
                commit();
            });
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                // StopPropagation keeps the Enter key from reaching ancestor handlers.
                e.StopPropagation();
                editing = false;
                commit();
                // Blur raises FocusOutEvent, so the box is committed again from the text apply has
                // just written.
                input.Blur();
            });

            Action<float> fromX = x =>
            {
                // A width of one pixel or less means the strip has not been laid out yet, so the
                // drag is ignored.
                float width = hit.resolvedStyle.width;
                if (width <= 1f) return;
                set(Mathf.Lerp(min, max, Mathf.Clamp01(x / width)));
                apply();
            };

            hit.RegisterCallback<PointerDownEvent>(e =>
            {
                // Capturing the pointer keeps move events coming to this strip while a drag leaves
                // it, until the pointer is released.
                hit.CapturePointer(e.pointerId);
                fromX(e.localPosition.x);
                e.StopPropagation();
            });
            hit.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Moves only count while this strip holds the capture, so hovering without
                // pressing changes nothing.
                if (hit.HasPointerCapture(e.pointerId)) fromX(e.localPosition.x);
            });
            hit.RegisterCallback<PointerUpEvent>(e =>
            {
                if (hit.HasPointerCapture(e.pointerId)) hit.ReleasePointer(e.pointerId);
            });

            return root;
        }

        public static VisualElement Slider(string label, ConfigEntry<float> entry, string format, List<Action> refresh)
        {
            // The range defaults to 0..1 when the entry has no AcceptableValueRange<float>
            // attached.
            float min = 0f, max = 1f;
            AcceptableValueRange<float> range = entry.Description?.AcceptableValues as AcceptableValueRange<float>;
            if (range != null)
            {
                min = range.MinValue;
                max = range.MaxValue;
            }
            // ToString(format) uses the current culture and may print a comma as the decimal mark,
            // which TryParseNumber accepts on the way back in.
            return Slider(label, () => entry.Value, v => entry.Value = v, min, max, v => v.ToString(format), refresh);
        }

        /// <summary>Parse a typed number, tolerating a trailing percent sign and either
        /// decimal separator, so "80" and "80%" both mean what they look like they mean.</summary>
        private static bool TryParseNumber(string text, out float value)
        {
            // Null becomes an empty string, which fails to parse. " 80% " becomes "80" and "0,5"
            // becomes "0.5" before invariant parsing.
            string cleaned = (text ?? "").Trim().Replace(',', '.').Replace("%", "").Trim();
            return Single.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static void StyleTextInput(TextField tf)
        {
            // The query returns null until the inner input element exists, and the next geometry
            // change tries again.
            VisualElement input = tf.Q(className: TextField.inputUssClassName);
            if (input == null) return;
            input.style.backgroundColor = Theme.Track;
            input.style.color = Theme.Gold;
            input.style.fontSize = 15;
            Theme.Borders(input, 1f, Theme.Border);
            Theme.Radius(input, 4f);
            Theme.Padding(input, 3f, 6f);
            input.style.unityTextAlign = TextAnchor.MiddleLeft;
        }

        // ------------------------------------------------------------------
        // Color editor — hex + RGB
        // ------------------------------------------------------------------

        public static VisualElement ColorEditor(ConfigEntry<Color> entry, List<Action> refresh)
        {
            // The colour editor stacks a preview bar, a row of preset swatches, red, green and
            // blue sliders, and a hex field, all reading and writing the same entry.
            VisualElement root = new VisualElement();
            Theme.Padding(root, 4f, 8f);

            // The preview always shows the colour at full alpha.
            VisualElement preview = new VisualElement();
            preview.style.height = 24f;
            Theme.Radius(preview, 4f);
            Theme.Borders(preview, 1f, Theme.Border);
            root.Add(preview);

            // Preset swatches — common colours in one click.
            VisualElement swatches = new VisualElement();
            swatches.style.flexDirection = FlexDirection.Row;
            Theme.Margin(swatches, 8f, 4f);
            foreach (Color preset in Presets)
            {
                VisualElement sw = new VisualElement();
                sw.style.width = 26f;
                sw.style.height = 26f;
                sw.style.marginRight = 6f;
                sw.style.backgroundColor = preset;
                Theme.Radius(sw, 4f);
                Theme.Borders(sw, 1f, Theme.Border);
                sw.RegisterCallback<PointerEnterEvent>(_ => Theme.Borders(sw, 2f, Theme.Gold));
                sw.RegisterCallback<PointerLeaveEvent>(_ => Theme.Borders(sw, 1f, Theme.Border));
                // The click only writes the entry; the preview, sliders and hex text catch up when
                // the caller runs the refresh list.
                sw.RegisterCallback<ClickEvent>(_ => entry.Value = new Color(preset.r, preset.g, preset.b, 1f));
                swatches.Add(sw);
            }
            root.Add(swatches);

            // Each channel slider reads the whole colour and writes back only its own component,
            // so the three sliders never overwrite each other.
            root.Add(Channel("Red", entry, 0, refresh));
            root.Add(Channel("Green", entry, 1, refresh));
            root.Add(Channel("Blue", entry, 2, refresh));

            VisualElement hexRow = new VisualElement();
            hexRow.style.flexDirection = FlexDirection.Row;
            hexRow.style.alignItems = Align.Center;
            hexRow.style.justifyContent = Justify.SpaceBetween;
            Theme.Margin(hexRow, 6f, 0f);
            hexRow.Add(Theme.MakeLabel("Hex", 15, Theme.Text));

            // Type a colour as hex — applied as you type, committed on blur/Enter.
            TextField tf = new TextField { maxLength = 9 };
            tf.style.width = 110f;
            tf.style.marginTop = 0f;
            tf.style.marginBottom = 0f;
            tf.style.marginLeft = 0f;
            tf.style.marginRight = 0f;
            Theme.SetFont(tf);
            tf.RegisterCallback<GeometryChangedEvent>(_ => StyleTextInput(tf));
            // While typing, only six or eight digits are applied, so "ff8000" takes effect at
            // once; three or four digits, such as "f80", wait for blur or Enter. Text that fails
            // to parse leaves the entry unchanged, and alpha is always stored as 1.
            Action<string, bool> applyHex = (text, commit) =>
            {
                string s = (text ?? "").Trim().TrimStart('#');
                bool complete = s.Length == 6 || s.Length == 8;
                bool shorthand = s.Length == 3 || s.Length == 4;   // "fff" etc., only on commit
                if (!complete && !(commit && shorthand)) return;
                Color parsed;
                if (ColorUtility.TryParseHtmlString("#" + s, out parsed))
                    entry.Value = new Color(parsed.r, parsed.g, parsed.b, 1f);
            };
            tf.RegisterValueChangedCallback(ev => applyHex(ev.newValue, false));
            tf.RegisterCallback<FocusOutEvent>(_ => applyHex(tf.value, true));
            tf.RegisterCallback<KeyDownEvent>(ev =>
            {
                if (ev.keyCode != KeyCode.Return && ev.keyCode != KeyCode.KeypadEnter) return;
                ev.StopPropagation();
                applyHex(tf.value, true);
                tf.Blur();
            });
            hexRow.Add(tf);
            root.Add(hexRow);

            // While the hex field has focus its text is left alone, so a redraw cannot replace
            // what is being typed; otherwise it shows six RGB digits with no '#'.
            Action sync = () =>
            {
                Color c = entry.Value;
                preview.style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
                if (tf.focusController == null || tf.focusController.focusedElement != tf)
                    tf.SetValueWithoutNotify(ColorUtility.ToHtmlStringRGB(c));
            };
            // Sync draws once now and is added to the refresh list alongside the three channel
            // sliders' own redraw actions.
            sync();
            refresh.Add(sync);
            return root;
        }

        private static VisualElement Channel(string name, ConfigEntry<Color> entry, int ch, List<Action> refresh)
        {
            // Channel 0 is red, 1 is green and any other value is blue. A display scale of 255
            // shows 0 to 255: a green of 0.5 displays as 128, and typing 64 stores 64/255, about
            // 0.251.
            return Slider(name,
                () => { Color c = entry.Value; return ch == 0 ? c.r : ch == 1 ? c.g : c.b; },
                v =>
                {
                    Color c = entry.Value;
                    if (ch == 0) c.r = v; else if (ch == 1) c.g = v; else c.b = v;
                    // Alpha is reset to 1 on every write, matching the swatches and the hex field.
                    c.a = 1f;
                    entry.Value = c;
                },
                0f, 1f, v => Mathf.RoundToInt(v * 255f).ToString(), refresh, 255f);
        }

        /// <summary>
        /// Swatches appear left to right in this order, and each click stores the colour with alpha
        /// 1.
        /// </summary>
        private static readonly Color[] Presets = new Color[]
        {
            new Color(0.00f, 1.00f, 1.00f),   // cyan
            new Color(1.00f, 0.72f, 0.36f),   // gold
            new Color(1.00f, 0.15f, 0.15f),   // red
            new Color(0.20f, 1.00f, 0.30f),   // green
            new Color(1.00f, 0.20f, 1.00f),   // magenta
            new Color(1.00f, 1.00f, 1.00f),   // white
            new Color(1.00f, 0.50f, 0.00f),   // orange
            new Color(0.30f, 0.50f, 1.00f),   // blue
        };
    }
}
