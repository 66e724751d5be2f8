// Plain stand-in for the Unity engine (not rebuilt): input and immediate-mode GUI. Nothing is drawn; the host
// queues key presses, mouse clicks and wheel turns for the next frame, and GUI button/toggle presses and typed
// text that the next GUI pass consumes; GUI.Window and GUILayout.Window call the window function.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, E = 101, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; private set; }
        /// Host side: the key goes down on the next frame.
        public static void Press(KeyCode k) { down.Add(k); held.Add(k); }
        public static void Scroll(float y) { mouseScrollDelta = new Vector2(0, y); }
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
        internal static void EndFrame() { down.Clear(); held.Clear(); mouseScrollDelta = Vector2.zero; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public sealed class GUIStyle { public string name; }
    public sealed class GUISkin { public GUIStyle box = new GUIStyle { name = "box" }, label = new GUIStyle(), button = new GUIStyle(); }
    public sealed class GUILayoutOption { internal float w, h; }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;
        private static readonly List<string> presses = new List<string>(), typed = new List<string>();
        /// Every window title and label text of the last GUI pass, for the host to print.
        public static readonly List<string> Shown = new List<string>();
        private static readonly List<string> current = new List<string>();
        private static string window = "";

        /// Host side: a press of the control whose text starts with `label`; "Window title|label" limits it to a window.
        public static void QueuePress(string label) { presses.Add(label); }
        /// Host side: text typed into the next text field drawn (of the window whose title starts with the part before '|').
        public static void QueueText(string text) { typed.Add(text); }
        /// A press or typed text that no control of the pass took is dropped, like a click on nothing.
        internal static void EndPass() { Shown.Clear(); Shown.AddRange(current); current.Clear(); presses.Clear(); typed.Clear(); }

        internal static void Show(string s) { current.Add(s); }
        internal static bool Take(string text)
        {
            if (!enabled || text == null) return false;
            for (int i = 0; i < presses.Count; i++)
            {
                string p = presses[i], w = null;
                int bar = p.IndexOf('|');
                if (bar >= 0) { w = p.Substring(0, bar); p = p.Substring(bar + 1); }
                if ((w == null || window.StartsWith(w, StringComparison.Ordinal)) && text.StartsWith(p, StringComparison.Ordinal)) { presses.RemoveAt(i); return true; }
            }
            return false;
        }
        internal static string Type(string value)
        {
            for (int i = 0; i < typed.Count; i++)
            {
                string t = typed[i], w = null;
                int bar = t.IndexOf('|');
                if (bar >= 0) { w = t.Substring(0, bar); t = t.Substring(bar + 1); }
                if (w == null || window.StartsWith(w, StringComparison.Ordinal)) { typed.RemoveAt(i); return t; }
            }
            return value;
        }
        public static Rect Window(int id, Rect r, WindowFunction f, string title)
        {
            string outer = window;
            window = title;
            Show("[window] " + title);
            f(id);
            window = outer;
            return r;
        }
        public static void Label(Rect r, string text) { Show(text); }
        public static void DragWindow(Rect r) { }
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, string title, params GUILayoutOption[] o) => GUI.Window(id, r, f, title);
        public static GUILayoutOption Width(float w) => new GUILayoutOption { w = w };
        public static GUILayoutOption Height(float h) => new GUILayoutOption { h = h };
        public static void Label(string text, params GUILayoutOption[] o) { GUI.Show(text); }
        public static bool Button(string text, params GUILayoutOption[] o) { GUI.Show("[" + text + "]"); return GUI.Take(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o)
        {
            GUI.Show((value ? "[x] " : "[ ] ") + text);
            return GUI.Take(text) ? !value : value;
        }
        public static string TextField(string text, params GUILayoutOption[] o) => GUI.Type(text);
        public static float HorizontalSlider(float v, float min, float max, params GUILayoutOption[] o) => v;
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) => pos;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        public static void Space(float px) { }
    }
}
