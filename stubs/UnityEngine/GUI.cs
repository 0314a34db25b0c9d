// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility, GUIContent, GUIStyle,
// GUISkin, Event) and PlayerPrefs, written for this plug-in; not Unity's code.
// The host delivers each input event through GUI.Dispatch; controls react to it as
// Unity's do, and a Repaint records what was drawn in GUI.Frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        // Repaint and Layout events cannot be used up, as in Unity.
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(Texture image) : this("", image, "") { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;

        public static GUIStyle none { get; } = new GUIStyle { name = "none" };

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin); overflow = Copy(other.overflow);
        }
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    /// <summary>
    /// The default skin built here has bare styles, with no background textures and only the few
    /// settings given below; Unity's built-in skin gives each style its textures, padding and
    /// margins.
    /// </summary>
    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle { name = "textfield", clipping = TextClipping.Clip };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        // The pivot is in the current window's coordinates, like every GUI position.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = pivotPoint + GUI.Offset;
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // One thing drawn on a Repaint, at its screen position (window offset applied, GUI.matrix not).
        public sealed class Item
        {
            public string kind, text, tooltip;
            public Rect rect;
            public Texture image;
            public Color color;
            public bool enabled;
            public GUIStyle style;
            public float value;
            public int window;
            public Matrix4x4 matrix;
            public override string ToString() => kind + " \"" + text + "\" " + rect;
        }

        // What the last Repaint drew, in drawing order.
        public static readonly List<Item> Frame = new List<Item>();

        // The window whose function is running (or the screen itself): where controls are
        // placed, what clips them, and how many controls it has numbered so far.
        sealed class Scope { public int window; public Rect rect; public Vector2 offset; public Rect? clip; public int count; }
        const int NoWindow = int.MinValue;
        static Scope scope = new Scope { window = NoWindow };
        static readonly Dictionary<(int, int), int> ids = new Dictionary<(int, int), int>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static string nextName;
        static int? draggedWindow;
        static Vector2 dragMouse, dragOrigin;
        static GUISkin skinValue, defaultSkin;

        public static GUISkin skin { get => skinValue ?? (defaultSkin = defaultSkin ?? new GUISkin()); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static bool changed { get; set; }
        internal static Vector2 Offset => scope.offset;

        // The host's entry point: delivers one event to the OnGUI code run by onGUI.
        public static void Dispatch(Event e, Action onGUI)
        {
            Event previous = Event.current;
            EventType type = e.type;
            Event.current = e;
            color = Color.white; enabled = true; matrix = Matrix4x4.identity; tooltip = ""; changed = false; skinValue = null;
            scope = new Scope { window = NoWindow }; nextName = null;
            if (type == EventType.Repaint) Frame.Clear();
            try { onGUI(); }
            finally
            {
                scope = new Scope { window = NoWindow };
                Event.current = previous;
                // A released button frees whatever control or window it held.
                if (type == EventType.MouseUp) { GUIUtility.hotControl = 0; draggedWindow = null; }
            }
        }

        static Event Current => Event.current ?? throw new ArgumentException("You can only call GUI functions from inside OnGUI.");

        // Controls are numbered in drawing order within their window, so a control drawn in
        // the same place on every event keeps its id.
        static int NextId()
        {
            (int, int) key = (scope.window, scope.count++);
            if (!ids.TryGetValue(key, out int id)) ids[key] = id = ids.Count + 1;
            if (nextName != null) { names[id] = nextName; nextName = null; }
            return id;
        }

        static bool Over(Rect rect)
        {
            Vector2 mouse = Current.mousePosition;
            return rect.Contains(mouse) && (scope.clip == null || scope.clip.Value.Contains(mouse));
        }

        static void Hover(Rect rect, GUIContent content)
        {
            if (content != null && !string.IsNullOrEmpty(content.tooltip) && Over(rect)) tooltip = content.tooltip;
        }

        static void Record(string kind, Rect rect, GUIContent content, GUIStyle style, float value = 0f)
        {
            if (Current.type != EventType.Repaint) return;
            Frame.Add(new Item
            {
                kind = kind, rect = new Rect(rect.x + scope.offset.x, rect.y + scope.offset.y, rect.width, rect.height),
                text = content?.text ?? "", tooltip = content?.tooltip ?? "", image = content?.image, color = color, enabled = enabled,
                style = style, value = value, window = scope.window, matrix = matrix
            });
        }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Hover(position, content); Record("Label", position, content, style); }

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Hover(position, content); Record("Box", position, content, style); }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        /// <summary>
        /// Scale mode and alpha blending are ignored in this stub: the texture is recorded with the
        /// full rect, while Unity fits, stretches or crops it by the scale mode.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("Texture", position, new GUIContent(image), null);
        /// <summary>
        /// The texture coordinates are ignored here and the whole texture is recorded; Unity draws
        /// only the part of the texture that texCoords selects.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Record("Texture", position, new GUIContent(image), null);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        // Pressed inside, it holds the mouse; released inside while held, it reports a click.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            Event e = Current;
            Hover(position, content);
            Record("Button", position, content, style);
            if (!enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && Over(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return Over(position);
            }
            return false;
        }

        // Pressed inside, the thumb jumps under the pointer and follows it until release.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = NextId();
            Event e = Current;
            if (enabled)
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (e.button == 0 && Over(position)) { GUIUtility.hotControl = id; value = SliderValue(position, leftValue, rightValue, slider, thumb); e.Use(); changed = true; }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id) { value = SliderValue(position, leftValue, rightValue, slider, thumb); e.Use(); changed = true; }
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                        break;
                }
            Record("Slider", position, null, slider, value);
            return value;
        }

        // As Unity does: the thumb's centre sits under the pointer, so the value runs over
        // the track's width less the thumb (thumb.fixedWidth, else its padding) and the track's padding.
        static float SliderValue(Rect position, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            float thumbWidth = thumb == null ? 0f : thumb.fixedWidth != 0f ? thumb.fixedWidth : thumb.padding.horizontal;
            float padding = slider == null ? 0f : slider.padding.left;
            float span = position.width - (slider == null ? 0f : slider.padding.horizontal) - thumbWidth;
            float along = Current.mousePosition.x - position.x - padding - thumbWidth * .5f;
            float t = span > 0f ? Mathf.Clamp01(along / span) : 0f;
            return left + (right - left) * t;
        }

        // A click inside gives it the keyboard; typed characters are appended, Backspace removes the last.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextId();
            Event e = Current;
            text = text ?? "";
            if (enabled)
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (e.button == 0 && Over(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                        break;
                    case EventType.KeyDown:
                        if (GUIUtility.keyboardControl != id) break;
                        // This stub edits only at the end of the text, with no cursor or
                        // selection, and Delete and the arrow keys do nothing; Unity's TextField
                        // edits at the cursor and supports those keys.
                        if (e.keyCode == KeyCode.Backspace)
                        {
                            if (text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                            e.Use();
                        }
                        else if (e.character >= ' ' && e.character != (char)127)
                        {
                            if (maxLength < 0 || text.Length < maxLength) { text += e.character; changed = true; }
                            e.Use();
                        }
                        break;
                }
            Record("TextField", position, new GUIContent(text), style);
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && names.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";
        public static void FocusControl(string name)
        {
            GUIUtility.keyboardControl = 0;
            if (string.IsNullOrEmpty(name)) return;
            foreach (KeyValuePair<int, string> named in names)
                if (named.Value == name) GUIUtility.keyboardControl = named.Key;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        // Runs the window function at once, with positions and the mouse relative to the
        // window and controls clipped to it; returns the rect, moved if the window was dragged.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Event e = Current;
            // The window is recorded in Frame where it is called, so controls drawn later in the
            // same OnGUI follow it in Frame; in Unity windows are drawn above the normal GUI
            // controls.
            Record("Window", clientRect, content, style);
            Scope outer = scope;
            Vector2 mouse = e.mousePosition, offset = outer.offset + clientRect.position;
            scope = new Scope { window = id, rect = clientRect, offset = offset, clip = new Rect(0f, 0f, clientRect.width, clientRect.height) };
            e.mousePosition = mouse - offset;
            tooltip = "";
            try { func(id); return scope.rect; }
            finally { e.mousePosition = mouse; scope = outer; }
        }

        // Pressed inside the drag area, the window follows the mouse until the button is
        // released. The release is left unused: in Unity the window function runs after the
        // OnGUI that declared it, so that OnGUI still sees the MouseUp.
        public static void DragWindow(Rect position)
        {
            Event e = Current;
            if (scope.window == NoWindow) { Debug.LogError("Dragging window needs to be done inside a window function"); return; }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && Over(position))
                    {
                        draggedWindow = scope.window; dragMouse = e.mousePosition + scope.offset; dragOrigin = scope.rect.position; e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (draggedWindow == scope.window) { scope.rect.position = dragOrigin + (e.mousePosition + scope.offset - dragMouse); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (draggedWindow == scope.window) draggedWindow = null;
                    break;
            }
        }
    }

    // Preferences kept in memory for the run.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static T Get<T>(string key, T fallback) => values.TryGetValue(key, out object value) && value is T typed ? typed : fallback;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void DeleteKey(string key) => values.Remove(key);
        /// <summary>
        /// Empty in this stub; Unity's PlayerPrefs.Save writes the preferences to disk.
        /// </summary>
        public static void Save() { }
    }
}
