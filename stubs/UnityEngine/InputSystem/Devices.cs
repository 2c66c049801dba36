// Stand-in for Unity Input System devices and controls (Keyboard, Mouse, Key): state fed by the start program.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's Key also has Equals between Minus and A, and more keys later, so from A onward these
    /// numeric values differ from Unity's.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        internal virtual void Advance() { }
    }

    public class ButtonControl : InputControl
    {
        bool target, latched, current, previous;
        public bool isPressed => current;
        internal bool wasPressedLastFrame => previous;
        public bool wasPressedThisFrame => current && !previous;

        // A press made and released between two frames still shows for one frame.
        internal void Set(bool down) { target = down; latched |= down; }
        internal override void Advance() { previous = current; current = target || latched; latched = false; }
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value, previous, pending;
        internal override void Advance() { previous = value; value = pending; pending = Vector2.zero; }
    }

    public abstract class InputDevice : InputControl
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();
        internal readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        internal static event Action AfterAdvance;

        static InputDevice() { PlayerLoop.InputUpdate += AdvanceAll; }

        protected InputDevice(string deviceName) { name = displayName = deviceName; devices.Add(this); }

        protected T Add<T>(T control, string controlName, string display) where T : InputControl
        {
            control.name = controlName;
            control.displayName = display;
            controls[controlName] = control;
            return control;
        }

        static void AdvanceAll()
        {
            foreach (InputDevice d in devices)
                foreach (InputControl c in d.controls.Values) c.Advance();
            AfterAdvance?.Invoke();
        }

        // Resolves "<Keyboard>/v" or "/Keyboard/v" to a control of a current device.
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/', 1);
            if (slash < 0) return null;
            string deviceName = path.Substring(0, slash).Trim('<', '>', '/');
            _ = Keyboard.current; _ = Mouse.current;
            foreach (InputDevice d in devices)
                if (string.Equals(d.name, deviceName, StringComparison.OrdinalIgnoreCase)
                    && d.controls.TryGetValue(path.Substring(slash + 1), out InputControl c)) return c;
            // Only a plain device name and one control name match here, so usages, wildcards or
            // controls this stub lacks, such as mouse buttons, give null.
            return null;
        }
    }

    public class Keyboard : InputDevice
    {
        readonly ButtonControl[] keys = new ButtonControl[Enum.GetValues(typeof(Key)).Length];

        /// <summary>
        /// Never null here; Unity gives null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        Keyboard() : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                string controlName = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                string display = n.Length == 1 || n.StartsWith("Digit") ? controlName.ToUpperInvariant()
                    : System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z0-9])", " ");
                keys[(int)k] = Add(new ButtonControl(), controlName, display);
            }
        }

        public ButtonControl this[Key key] => keys[(int)key];
        internal IEnumerable<ButtonControl> allKeys { get { for (int i = 1; i < keys.Length; i++) yield return keys[i]; } }

        // Stand-in only: the start program holds keys down and lets them go.
        public void SetKeyDown(Key key, bool down) => keys[(int)key].Set(down);

        public ButtonControl hKey => this[Key.H];
        public ButtonControl enterKey => this[Key.Enter];
        public ButtonControl backquoteKey => this[Key.Backquote];
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Never null here, unlike Unity when no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control delta { get; }

        Mouse() : base("Mouse") { delta = Add(new Vector2Control(), "delta", "Delta"); }

        // Stand-in only: motion for the next frame.
        public void AddDelta(Vector2 d) => delta.pending += d;
    }
}
