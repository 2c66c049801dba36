// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin): nothing is drawn; the text of
// each label, box, button, toggle and text field of the last frame is kept (stand-in only: GUI.ScreenText),
// and a queued click (stand-in only: GUI.QueueClick) presses the next button or toggle with that caption.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        static List<string> drawing = new List<string>();
        static string[] shown = new string[0];
        static readonly List<string> clicks = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // Stand-in only: the lines drawn by the last completed frame's OnGUI calls.
        public static IReadOnlyList<string> ScreenText { get { lock (clicks) return shown; } }

        // Stand-in only: the next Button/Toggle drawn with exactly this caption returns pressed.
        public static void QueueClick(string caption) { lock (clicks) clicks.Add(caption); }

        internal static void BeginFrame() => drawing = new List<string>();
        internal static void ResetState() { color = Color.white; enabled = true; }
        internal static void EndFrame() { lock (clicks) shown = drawing.ToArray(); }

        internal static void Text(string text) { if (!string.IsNullOrEmpty(text)) drawing.Add(text); }

        internal static bool Press(string caption)
        {
            lock (clicks) return enabled && clicks.Remove(caption);
        }

        public static void Label(Rect position, string text) => Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Text(text);
        public static void Box(Rect position, string text) => Text(text);
        public static void Box(Rect position, string text, GUIStyle style) => Text(text);
        /// <summary>
        /// Draws nothing, unlike Unity, which renders the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Text(text);
        /// <summary>
        /// Nothing is drawn, and the button counts as pressed only when a queued click with exactly
        /// this caption is waiting and GUI.enabled is true, unlike Unity, which returns true when
        /// the user clicks the drawn button.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Text("[" + text + "]"); return GUI.Press(text); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.Press(text)) value = !value;
            GUI.Text((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        /// <summary>
        /// Returns the text it was given, so it is never edited, unlike Unity, whose text field
        /// returns the string as the user has changed it.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) { GUI.Text("> " + text); return text; }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }
}
