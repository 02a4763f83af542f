// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), its text fonts (TextCore, TMPro) and IMGUI (GUI, GUILayout): keeps the element tree and styles, draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Element styles and trees are plain data here. The IMGUI calls take their input from GUI's
    /// queues and leave a text trace in GUI.Drawn instead of handling real events.
    /// </summary>
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum PickingMode { Position, Ignore }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public override string ToString() => value + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct StyleLength
    {
        public Length value;
        public static implicit operator StyleLength(float v) => new StyleLength { value = new Length(v) };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
        public override string ToString() => value.ToString();
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
        public override string ToString() => value.ToString();
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    public struct StylePropertyName
    {
        private readonly string _name;
        public StylePropertyName(string name) { _name = name; }
        public override string ToString() => _name;
    }

    public struct TimeValue
    {
        public float value;
        public TimeValue(float value) { this.value = value; }
    }

    public struct StyleList<T>
    {
        public List<T> value;
        public StyleList(List<T> v) { value = v; }
    }

    public struct FontDefinition
    {
        public UnityEngine.TextCore.Text.FontAsset fontAsset;
        public static FontDefinition FromSDFFont(UnityEngine.TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value;
        public StyleFontDefinition(FontDefinition v) { value = v; }
    }

    /// <summary>The inline style of an element: keeps every value set on it.</summary>
    public class IStyle
    {
        public StyleLength left, top, right, bottom, fontSize;
        public StyleLength paddingTop, paddingBottom, paddingLeft, paddingRight, marginTop, marginBottom;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleFloat borderTopWidth, borderRightWidth, borderBottomWidth, borderLeftWidth;
        public StyleColor borderTopColor, borderRightColor, borderBottomColor, borderLeftColor, color, backgroundColor;
        public StyleFloat opacity = 1f;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Position> position;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Align> alignItems;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleList<StylePropertyName> transitionProperty;
        public StyleList<TimeValue> transitionDuration;
        public StyleFontDefinition unityFontDefinition;
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        public IStyle style { get; } = new IStyle();
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public IEnumerable<VisualElement> Children() => _children.ToList();

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent = null;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { this.text = text; }
    }

    public class ThemeStyleSheet : ScriptableObject { }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float sortingOrder { get; set; }
    }

    /// <summary>A UI document: its root element exists once it has panel settings and its object is active.</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && panelSettings != null && gameObject.activeInHierarchy) _root = new VisualElement();
                return _root;
            }
        }
    }
}

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }
        public static FontAsset CreateFontAsset(Font font) => font == null ? null : new FontAsset { sourceFontFile = font, name = font.name };
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        public UnityEngine.Font sourceFontFile { get; set; }
    }
}

namespace UnityEngine
{
    public class GUILayoutOption
    {
        internal readonly string Kind; internal readonly object Value;
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
    }

    /// <summary>
    /// Immediate-mode GUI. A drawer runs once a frame; what a user does between two runs is queued
    /// here (<see cref="Type"/>, <see cref="Slide"/>) and taken by the control it is aimed at on the next run.
    /// <see cref="Drawn"/> lists the controls of the last run with their values.
    /// </summary>
    public static class GUI
    {
        private static string _nextName;
        private static string _focused = "";
        private static readonly Dictionary<string, string> _typed = new Dictionary<string, string>();
        private static readonly Dictionary<int, float> _slid = new Dictionary<int, float>();
        internal static int SliderIndex;
        public static readonly List<string> Drawn = new List<string>();
        public static Color color { get; set; } = Color.white;

        public static void SetNextControlName(string name) { _nextName = name; }
        public static string GetNameOfFocusedControl() => _focused;

        /// <summary>The user clicks into the named text field and types its whole new text.</summary>
        public static void Type(string controlName, string text) { _focused = controlName; _typed[controlName] = text; }
        /// <summary>The user moves the n-th slider of the next run (0-based) to a value.</summary>
        public static void Slide(int index, float value) { _focused = ""; _slid[index] = value; }

        /// <summary>Starts a new run of the drawers.</summary>
        public static void BeginRun() { Drawn.Clear(); SliderIndex = 0; }

        internal static string TakeText(string text)
        {
            string name = _nextName ?? ""; _nextName = null;
            if (_typed.TryGetValue(name, out string typed)) { _typed.Remove(name); text = typed; }
            Drawn.Add("[" + text + "]");
            return text;
        }

        internal static float TakeSlider(float value)
        {
            int i = SliderIndex++;
            if (_slid.TryGetValue(i, out float v)) { _slid.Remove(i); value = v; }
            Drawn.Add("<" + value + ">");
            return value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("expandWidth", e);
        /// <summary>
        /// Empty here, so horizontal groups and layout options have no effect, unlike in Unity.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Only records the current GUI.color in Drawn; the image and options are ignored.
        /// </summary>
        public static void Box(Texture image, params GUILayoutOption[] options)
        {
            Color c = GUI.color;
            GUI.Drawn.Add("■" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", c.r, c.g, c.b));
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string t = GUI.TakeText(text);
            return t.Length > maxLength ? t.Substring(0, maxLength) : t;
        }
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options) =>
            Mathf.Clamp(GUI.TakeSlider(value), left, right);
    }
}
