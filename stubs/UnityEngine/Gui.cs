// Stand-in for the engine's immediate-mode GUI (IMGUI): nothing is rendered; each frame records the
// controls drawn (GUIRecorder.Drawn), hands the requested click to the matching button or toggle and
// the requested text to the matching text field. The overloads that the plug-in patches keep the
// engine's parameter types and name their string parameter "text".
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What the last frame drew, and the input handed to the next frame.</summary>
    public static class GUIRecorder
    {
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>The Nth (from 1) button or toggle drawn with this text is clicked in the next frame.</summary>
        public static string ClickText;
        public static int ClickIndex = 1;
        /// <summary>The Nth (from 1) text field drawn in the next frame holds TypeText.</summary>
        public static int TypeIndex;
        public static string TypeText;

        internal static int Clickables, Fields;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color contentColor { get; set; } = Color.white;

        internal static void BeginFrame()
        {
            GUIRecorder.Drawn.Clear();
            GUIRecorder.Clickables = 0;
            GUIRecorder.Fields = 0;
            enabled = true;
        }

        internal static void EndFrame()
        {
            GUIRecorder.ClickText = null;
            GUIRecorder.ClickIndex = 1;
            GUIRecorder.TypeIndex = 0;
            GUIRecorder.TypeText = null;
        }

        internal static string Escape(string s) { return (s ?? "").Replace("\r", "\\r").Replace("\n", "\\n"); }

        internal static void Record(string kind, string text)
        {
            GUIRecorder.Drawn.Add(kind + ": " + Escape(text));
        }

        /// <summary>Records a button or toggle and tells whether it is the one clicked this frame.</summary>
        internal static bool Clickable(string kind, string text)
        {
            Record(enabled ? kind : kind + " (disabled)", text);
            if (GUIRecorder.ClickText == null || GUIRecorder.ClickText != text) return false;
            return ++GUIRecorder.Clickables == GUIRecorder.ClickIndex && enabled;
        }

        internal static string Field(string text)
        {
            if (++GUIRecorder.Fields == GUIRecorder.TypeIndex && GUIRecorder.TypeText != null) text = GUIRecorder.TypeText;
            Record("textfield", text);
            return text;
        }

        public static void Box(Rect position, string text, GUIStyle style) { Record("box", text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text); }
        public static void Label(Rect position, string text) { Record("label", text); }
        /// <summary>
        /// Empty here: Unity lets the user drag the window by it, but no window ever moves in this
        /// stub.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("label", text); }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("label", text); }
        /// <summary>
        /// Unity returns true when the mouse is released over the button; here true comes only from
        /// a ClickText and ClickIndex match, and only while GUI.enabled.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Clickable("button", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Clickable("button", text); }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Clickable(value ? "toggle [x]" : "toggle [ ]", text) ? !value : value;
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Field(text); }

        /// <summary>The window's contents are drawn at once, inside this call.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // Unity calls the window function later, in its own layout and repaint passes, and
            // returns the rect as dragged; this stub calls it once, right away, and returns
            // screenRect as given.
            GUI.Record("window", text);
            func(id);
            return screenRect;
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Unity returns the position as scrolled by the user; this stub hands back the given one,
        /// and EndScrollView does nothing.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        /// <summary>
        /// Width and Height ignore their argument; no layout is computed here.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
    }

    public sealed class GUILayoutOption { }

    public sealed class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(), window = new GUIStyle(),
            toggle = new GUIStyle(), textField = new GUIStyle(), textArea = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText = true, wordWrap;
        public TextClipping clipping;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(),
            hover = new GUIStyleState(), active = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap; clipping = other.clipping; alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal); onNormal = Copy(other.onNormal); hover = Copy(other.hover); active = Copy(other.active);
        }

        private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }
    }

    public sealed class Font : Object
    {
        public string[] fontNames;
        public int fontSize;

        /// <summary>No fonts are rendered here: the font keeps the names asked for, the first as its name.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            if (fontnames == null || fontnames.Length == 0) throw new ArgumentException("no font names");
            return new Font { name = fontnames[0], fontNames = fontnames, fontSize = size };
        }
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { _pixels[y * width + x] = color; }
        /// <summary>
        /// Unity uploads the set pixels to the graphics card here; this stub does nothing.
        /// </summary>
        public void Apply() { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
}
