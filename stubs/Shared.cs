// Stand-in for the maker's shared mod library (not to be had here): a small working replacement of what Soap
// Box calls - the icon bar, the panel stack, the click blocker and the links to the game and other mods.
using System.Collections.Generic;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>The mods' icons in a row at the top left of the screen.</summary>
    public static class IconBar
    {
        public enum State { Off, Open }
        public enum Click { None, Left }

        static readonly Dictionary<string, int> Orders = new Dictionary<string, int>();
        static readonly Dictionary<string, (string[] pixels, Texture2D texture)> Icons =
            new Dictionary<string, (string[], Texture2D)>();
        static readonly Texture2D Back = Plain(new Color32(24, 26, 32, 200)),
            OpenBack = Plain(new Color32(96, 100, 118, 230)), TipBack = Plain(new Color32(16, 16, 20, 230));

        /// <summary>The mouse is over one of the bar's icons now.</summary>
        public static bool MouseOver
        {
            get
            {
                Vector3 m = Input.mousePosition;
                var mouse = new Vector2(m.x, Screen.height - m.y);
                foreach (string id in Orders.Keys) if (Place(id, false).Contains(mouse)) return true;
                return false;
            }
        }

        /// <summary>Draws one icon (rows of '#' and '.') on repaint; answers Left for a left press on it.</summary>
        public static Click Draw(string id, int order, string[] pixels, State state, string tooltip, KeyCode hotkey,
            string detail)
        {
            Orders[id] = order;
            Rect rect = Place(id, state == State.Open);
            Event e = Event.current;
            bool hover = rect.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                float unit = Screen.height / 1080f;
                GUI.DrawTexture(rect, state == State.Open ? OpenBack : Back);
                // The icon's pixels stay square, centred in the box.
                Texture2D icon = Texture(id, pixels);
                float size = 18 * unit / Mathf.Max(icon.width, icon.height);
                GUI.DrawTexture(new Rect(rect.x + (rect.width - icon.width * size) / 2,
                    rect.y + (rect.height - icon.height * size) / 2, icon.width * size, icon.height * size), icon);
                if (hover)
                {
                    // No text renderer here: the box is as wide as its text would be.
                    string tip = tooltip + (hotkey != KeyCode.None ? " (" + hotkey + ")" : "") +
                                 (detail != null ? " " + detail : "");
                    GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height + 4 * unit, (tip.Length * 7 + 12) * unit,
                        20 * unit), TipBack);
                }
            }
            if (e.type == EventType.MouseDown && e.button == 0 && hover)
            {
                e.Use();
                return Click.Left;
            }
            return Click.None;
        }

        /// <summary>24 points square, 28 apart in order from (10, 10); lifted a little while open.</summary>
        static Rect Place(string id, bool lifted)
        {
            int slot = 0;
            foreach (KeyValuePair<string, int> other in Orders)
                if (other.Value < Orders[id] || other.Value == Orders[id] && string.CompareOrdinal(other.Key, id) < 0)
                    slot++;
            float unit = Screen.height / 1080f;
            return new Rect((10 + 28 * slot) * unit, (lifted ? 7 : 10) * unit, 24 * unit, 24 * unit);
        }

        static Texture2D Texture(string id, string[] pixels)
        {
            if (Icons.TryGetValue(id, out var made) && made.pixels == pixels) return made.texture;
            int h = pixels.Length, w = h == 0 ? 1 : pixels[0].Length;
            var colours = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w && x < pixels[y].Length; x++)
                    if (pixels[y][x] == '#') colours[(h - 1 - y) * w + x] = new Color32(240, 240, 236, 255);
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            texture.SetPixels32(colours);
            texture.Apply();
            Icons[id] = (pixels, texture);
            return texture;
        }

        static Texture2D Plain(Color32 colour)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixels32(new[] { colour });
            texture.Apply();
            return texture;
        }
    }

    /// <summary>The mods' panels, stacked down the right edge of the screen by their order.</summary>
    public static class PanelStack
    {
        /// <summary>The panels' hide switch.</summary>
        public static bool Hidden;

        static readonly Dictionary<string, (int order, Vector2 size)> Panels = new Dictionary<string, (int, Vector2)>();

        /// <summary>Where the panel goes, in points: 20 from the right and top edges, 10 below the ones before it.</summary>
        public static Rect Place(string id, int order, Vector2 size)
        {
            Panels[id] = (order, size);
            float y = 20;
            foreach (KeyValuePair<string, (int order, Vector2 size)> other in Panels)
                if (other.Value.order < order || other.Value.order == order && string.CompareOrdinal(other.Key, id) < 0)
                    y += other.Value.size.y + 10;
            return new Rect(Screen.width / (Screen.height / 1080f) - 20 - size.x, y, size.x, size.y);
        }
    }

    /// <summary>Stands for the object that catches the game's clicks over a panel while it shows.</summary>
    public sealed class ClickBlocker
    {
        public bool Shown { get; private set; }
        public Rect Rect { get; private set; }

        public ClickBlocker(string name) { }

        public void Update(bool shown, Rect rect)
        {
            Shown = shown;
            Rect = shown ? rect : default;
        }

        public void Destroy() => Update(false, default);

        /// <summary>Whether the mouse is in the rect, in screen pixels from the top left.</summary>
        public static bool MouseIn(Rect rect)
        {
            Vector3 m = Input.mousePosition;
            return rect.Contains(new Vector2(m.x, Screen.height - m.y));
        }
    }

    /// <summary>The shell mod's link; that mod is not here.</summary>
    public static class ShellLink
    {
        public static bool ConsoleTyping;
    }

    /// <summary>What the game's avatar can be asked to do.</summary>
    public static class Gaming
    {
        /// <summary>Null when the avatar sat down, else why not.</summary>
        public static string TrySitDown()
        {
            PlayerMovement player = PlayerMovement.I;
            if (player == null) return "no avatar";
            if (player.IsSitting) return "already sitting";
            player.SitDown();
            return null;
        }
    }
}
