// Stand-in for UnityEngine's input and screen (the engine is not rebuilt): just what Soap Box and the host
// example call. The host sets what is held through Engine; each frame works out what went down and up.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, LeftCommand = 310, AltGr = 313
    }

    public static class Input
    {
        // What shift makes of the keys a US keyboard has.
        const string Plain = "1234567890-=[]\\;',./`", Shifted = "!@#$%^&*()_+{}|:\"<>?~";

        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Was = new HashSet<KeyCode>();
        internal static readonly bool[] buttons = new bool[3];
        static readonly bool[] WasButtons = new bool[3];
        internal static Vector2 mouse;
        internal static float scroll;
        internal static string typed = "";
        static float _frameScroll;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Was.Contains(key);
        public static bool GetMouseButton(int button) => buttons[button];
        public static bool GetMouseButtonDown(int button) => buttons[button] && !WasButtons[button];
        public static bool GetMouseButtonUp(int button) => !buttons[button] && WasButtons[button];

        /// <summary>Y counts up from the bottom of the screen.</summary>
        public static Vector3 mousePosition => new Vector3(mouse.x, Screen.height - mouse.y, 0);
        public static Vector2 mouseScrollDelta => new Vector2(0, _frameScroll);
        public static string inputString { get; private set; } = "";

        public static bool anyKeyDown
        {
            get
            {
                foreach (KeyCode k in Held) if (!Was.Contains(k)) return true;
                for (int b = 0; b < 3; b++) if (GetMouseButtonDown(b)) return true;
                return false;
            }
        }

        internal static void Set(KeyCode key, bool held)
        {
            if (held) Held.Add(key); else Held.Remove(key);
        }

        internal static void Reset()
        {
            Held.Clear();
            Was.Clear();
            for (int b = 0; b < 3; b++) buttons[b] = WasButtons[b] = false;
            mouse = default;
            scroll = _frameScroll = 0;
            typed = inputString = "";
        }

        /// <summary>The frame's wheel and typed characters: a key that types adds its character on its down frame.</summary>
        internal static void BeginFrame()
        {
            _frameScroll = scroll;
            scroll = 0;
            bool shift = GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
            string text = "";
            // Characters come only from keys newly down this frame, with no repeat while held, and
            // in the set's order rather than the order pressed; Unity fills inputString from the
            // system's text input.
            foreach (KeyCode k in Held)
            {
                if (Was.Contains(k)) continue;
                if (k == KeyCode.Backspace) text += "\b";
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) text += "\n";
                else if (k >= KeyCode.Space && k <= KeyCode.Tilde)
                {
                    char c = (char)k;
                    int i = Plain.IndexOf(c);
                    if (shift && c >= 'a' && c <= 'z') c = char.ToUpperInvariant(c);
                    else if (shift && i >= 0) c = Shifted[i];
                    text += c;
                }
            }
            inputString = text + typed;
            typed = "";
        }

        internal static void EndFrame()
        {
            Was.Clear();
            Was.UnionWith(Held);
            for (int b = 0; b < 3; b++) WasButtons[b] = buttons[b];
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;

        /// <summary>
        /// The new size applies at once and fullscreen is ignored; Unity applies a resolution
        /// change when the frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
