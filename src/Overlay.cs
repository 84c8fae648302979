/*
 * Draws the full-screen overlays that sit on top of a cart's 192x128 image: click-to-play, pause
 * menu, controls help, runtime error and a busy tag. Each full-screen overlay first dims the
 * existing pixels in place, then draws a rounded box with Box and centred or left-aligned text.
 * MenuItemAt repeats the layout arithmetic of Menu so that a pointer position maps to the same
 * rows Menu highlights, and changing one without the other breaks clicking. Wrap splits the error
 * message into fixed-width lines.
 */
using System.Collections.Generic;

namespace SoapBox
{
    /// <summary>Full screen interface drawn over the cart (click-to-play, menu, help, errors).</summary>
    internal static class Overlay
    {
        /// <summary>
        /// Logical overlay size in pixels, which Centre and the menu layout use to place their
        /// boxes and text.
        /// </summary>
        public const int Width = 192, Height = 128;

        /// <summary>
        /// The order sets both the drawn row and the index MenuItemAt returns, so index 0 is
        /// continue and index 4 is close.
        /// </summary>
        public static readonly string[] MenuItems = { "continue", "restart", "edit code", "carts", "close" };

        // colour -> dimmed colour
        private static readonly byte[] DimColours = {
            0, 0, 1, 1, 0, 4, 4, 4, 1, 1, 11, 0, 11, 11, 0, 14
        };

        public static void Dim(Surface s)
        {
            var px = s.Pixels;
            // Masking with 15 keeps the lookup inside the 16-entry table even if a pixel holds a
            // higher value; white (3), for example, becomes dark grey (1).
            for (int i = 0; i < px.Length; i++) px[i] = DimColours[px[i] & 15];
        }

        /// <summary>Title screen asking for a click before the cart gets the keys.</summary>
        public static void ClickToPlay(Surface s)
        {
            Dim(s);
            Box(s, 24, 48, 144, 30);
            Centre(s, "click to play", 54, 3);
            Centre(s, "the cart gets the keys", 65, 2);
        }

        public static void Menu(Surface s, int selected)
        {
            Dim(s);
            // With five items the box is 22 + 55 = 77 pixels tall and top is (128 - 77) / 2 = 25,
            // so the labels are drawn at y 44, 55, 66, 77 and 88.
            int height = 22 + MenuItems.Length * 11;
            int top = (Height - height) / 2;
            Box(s, 56, top, 80, height);
            Centre(s, "paused", top + 5, 9);
            for (int i = 0; i < MenuItems.Length; i++)
            {
                int y = top + 19 + i * 11;
                bool sel = i == selected;
                if (sel)
                {
                    s.RoundRectFill(62, y - 2, 68, 11, 3, 1);
                    s.Print("●", 66, y, 9, 1);
                }
                s.Print(MenuItems[i], 76, y, sel ? 3 : 2, 1);
            }
        }

        /// <summary>Which menu item, if any, sits under window pixel (x, y).</summary>
        public static int MenuItemAt(int x, int y)
        {
            int height = 22 + MenuItems.Length * 11;
            // Hit rows start two pixels above each label, where the highlight begins: top is 25 +
            // 19 - 2 = 42, so y 60 gives (60 - 42) / 11 = 1 (restart), and y 97 or more gives -1;
            // the x bounds match the 68-pixel highlight starting at 62.
            int top = (Height - height) / 2 + 19 - 2;
            if (x < 62 || x >= 130 || y < top) return -1;
            int i = (y - top) / 11;
            return i < MenuItems.Length ? i : -1;
        }

        public static void Help(Surface s)
        {
            Dim(s);
            Box(s, 8, 6, 176, 116);
            Centre(s, "soap box controls", 11, 9);
            string[,] rows = {
                { "←↑→↓ or wasd", "move" },
                { "z or space", "a button" },
                { "x", "b button" },
                { "esc or enter", "menu" },
                { "mouse", "point, click" },
                { "drawn buttons", "click them" }
            };
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                int y = 27 + i * 11;
                s.Print(rows[i, 0], 16, y, 7, 1);
                s.Print(rows[i, 1], 104, y, 3, 1);
            }
            s.Print("click outside the window", 16, 96, 2, 1);
            s.Print("to give the keys back.", 16, 106, 2, 1);
        }

        public static void Error(Surface s, string message, int line)
        {
            Dim(s);
            Box(s, 8, 14, 176, 100);
            Centre(s, "oops! the cart stopped", 20, 9);
            int y = 36;
            // Line numbers of zero or below are treated as unknown, and the prefix row is skipped.
            if (line > 0)
            {
                s.Print("line " + line + ":", 16, y, 7, 1);
                y += 11;
            }
            foreach (string l in Wrap(message ?? "", 27))
            {
                // Stops before the text would reach the footer at y 100, so long messages are cut
                // short.
                if (y > 88) break;
                s.Print(l, 16, y, 3, 1);
                y += 10;
            }
            Centre(s, "z: start again  x: fix it", 100, 13);
        }

        /// <summary>Small "busy" tag in the corner while the runtime works.</summary>
        public static void Busy(Surface s)
        {
            s.RoundRectFill(154, 115, 35, 11, 3, 0);
            s.Print("busy…", 157, 117, 7, 1);
        }

        public static void Box(Surface s, int x, int y, int w, int h)
        {
            s.RoundRectFill(x, y, w, h, 5, 0);
            s.RoundRect(x, y, w, h, 5, 1);
        }

        public static void Centre(Surface s, string text, int y, int colour)
        {
            // Text wider than 192 pixels gets a negative x.
            s.Print(text, (Width - PixelFont.Width(text)) / 2, y, colour, 1);
        }

        /// <summary>Word-wraps text into lines of at most max characters.</summary>
        public static List<string> Wrap(string text, int max)
        {
            var lines = new List<string>();
            // Carriage returns are stripped so that CRLF text splits the same as plain '\n', and
            // empty paragraphs still produce an empty line.
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string rest = paragraph;
                while (rest.Length > max)
                {
                    // LastIndexOf searches backward from index max, so a space exactly at max
                    // still allows a line of max characters; for "hello world" with max 8 the cut
                    // is 5, giving "hello" and then "world".
                    int cut = rest.LastIndexOf(' ', max);
                    // With no usable space (none at all, or only at position 0), the line is split
                    // hard at max characters.
                    if (cut <= 0) cut = max;
                    lines.Add(rest.Substring(0, cut));
                    // Leading spaces are dropped from the remainder so continuation lines don't
                    // start blank.
                    rest = rest.Substring(cut).TrimStart();
                }
                lines.Add(rest);
            }
            return lines;
        }
    }
}
