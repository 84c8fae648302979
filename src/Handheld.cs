using System;

namespace SoapBox;

static class Handheld
{
    /// <summary>
    /// The order matches the rows of Shells, which is indexed by (int)shell.
    /// </summary>
    public enum Shell { Pink, Aqua, Lilac, Cream }
    [Flags] public enum Buttons { None = 0, Left = 1, Right = 2, Up = 4, Down = 8, A = 16, B = 32, Menu = 64 }

    public const int Width = 260;
    public const int Height = 158;

    public const int ScreenX = 34;
    public const int ScreenY = 10;

    /// <summary>
    /// Colours gives index 255 an alpha of 0, so clearing to it leaves the corners outside the
    /// rounded shell see-through.
    /// </summary>
    public const byte Clear = 255;
    /// <summary>
    /// The shell's indices start at 16, above the 16 game colours that Colours copies into 0 to 15.
    /// </summary>
    public const byte Light = 16;
    public const byte Body = 17;
    public const byte Shade = 18;
    public const byte Deep = 19;
    const byte Bezel = 20;
    const byte BezelEdge = 21;
    const byte Pad = 22;
    const byte PadLight = 23;
    const byte Lit = 24;
    const byte LedOn = 25;
    const byte LedGlow = 26;
    const byte PadDeep = 27;

    /// <summary>The middle of the d pad, and of the buttons.</summary>
    public const int PadX = 15;
    public const int PadY = 78;
    public const int AX = 249;
    public const int AY = 70;
    public const int BX = 238;
    public const int BY = 84;
    public const int MenuX = 239;
    public const int MenuY = 102;
    public const int ButtonRadius = 5;

    /// <summary>
    /// Builds a 256-entry ARGB palette. Shells and the fixed colours are plain RGB and get full
    /// alpha here. Every index left unset stays 0, which is fully transparent.
    /// </summary>
    public static uint[] Colours(Shell shell)
    {
        var body = Shells[(int)shell];
        var pal = new uint[256];
        for(var c = 0; c < Palette.Count; c++) pal[c] = 0xFF000000 | Palette.Rgb[c];
        pal[Light] = 0xFF000000 | body[0];
        pal[Body] = 0xFF000000 | body[1];
        pal[Shade] = 0xFF000000 | body[2];
        pal[Deep] = 0xFF000000 | body[3];
        pal[Lit] = 0xFF000000 | body[4];
        pal[Bezel] = 0xFF2C2536;
        pal[BezelEdge] = 0xFF453B52;
        pal[Pad] = 0xFF4A3D58;
        pal[PadLight] = 0xFF76658C;
        pal[PadDeep] = 0xFF2E2538;
        pal[LedOn] = 0xFFFF6A96;
        pal[LedGlow] = 0xFFFFB0CB;
        pal[Clear] = 0;
        return pal;
    }

    public static void Draw(Surface s, Buttons held, bool power)
    {
        s.ResetState();
        s.Clear(Clear);

        s.RoundRectFill(0, 0, Width, Height, 14, Deep);
        // These layers leave a 1-pixel Light edge along the top and left and 2 rows of Shade along
        // the bottom, all inside a Deep outline.
        s.RoundRectFill(1, 1, Width - 2, Height - 2, 13, Shade);
        s.RoundRectFill(1, 1, Width - 2, Height - 4, 13, Light);
        s.RoundRectFill(2, 2, Width - 3, Height - 5, 12, Body);

        // The bezel with its edge, and a dark frame just round the screen.
        s.RoundRectFill(29, 5, 202, 138, 4, Bezel);
        s.RoundRect(29, 5, 202, 138, 4, BezelEdge);
        // The frame sits one pixel outside the 192 by 128 screen at (34, 10): 33 to 226 across and
        // 9 to 138 down.
        s.Rect(33, 9, 194, 130, PadDeep);

        // A light at the top left: lit when the power is on, the shell's shade
        // when not.
        const int led = 13;
        const int ledY = 24;
        if(power)
        {
            // A plus-shaped glow surrounds a 3 by 3 core.
            s.RectFill(led - 1, ledY, 5, 3, LedGlow);
            s.RectFill(led, ledY - 1, 3, 5, LedGlow);
            s.RectFill(led, ledY, 3, 3, LedOn);
        }
        else
        {
            s.RectFill(led, ledY, 3, 3, Shade);
        }

        DrawPad(s, held);

        // A shadow under each button, then the buttons.
        s.CircFill(BX + 1, BY + 1, 5, Shade);
        // This shadow sits one pixel down and right of A and is drawn first, so A covers all but
        // its edge.
        s.CircFill(AX + 1, AY + 1, 5, Shade);
        DrawButton(s, BX, BY, "B", (held & Buttons.B) != 0);
        DrawButton(s, AX, AY, "A", (held & Buttons.A) != 0);

        // The menu button, below the others.
        var menuHeld = (held & Buttons.Menu) != 0;
        // The button is drawn over 233 to 245 across and 100 to 104 down; ButtonAt takes one more
        // pixel on each side.
        s.RoundRectFill(233, 100, 13, 5, 2, Deep);
        s.RoundRectFill(234, 101, 11, 3, 1, menuHeld ? Lit : Pad);

        // Vent slots on the right, and bubbles on the left.
        for(var i = 0; i < 4; i++)
        {
            var x = 236 + i * 5;
            s.Line(x, 132, x + 5, 127, Shade);
            s.Line(x + 1, 132, x + 5, 128, Deep);
        }
        DrawBubble(s, 9, 128, 3);
        DrawBubble(s, 19, 118, 2);
        DrawBubble(s, 11, 109, 1);

        // The name, centred under the screen, with a light edge below it so it
        // looks pressed into the plastic.
        const string mark = "soap box";
        // The name is centred on the 192-wide screen, not on the whole shell.
        var at = ScreenX + (Runner.Width - PixelFont.Width(mark)) / 2;
        var line = 145;
        // The light copy goes one row lower first and Deep is printed over it, so only the bottom
        // edge stays light.
        s.Print(mark, at, line + 1, Light);
        s.Print(mark, at, line, Deep);
    }

    /// <summary>
    /// Where the buttons are, in the surface's own coordinates.
    /// </summary>
    public static Buttons ButtonAt(int x, int y)
    {
        // DPad is 19 by 19 with its middle at index 9, so it spans 6 to 24 across and 69 to 87
        // down.
        const int padX = PadX - 9, padY = PadY - 9;   // top left of the d pad
        var row = y - padY;
        var col = x - padX;
        // Only pad cells count, outline included; the dotted corners miss.
        if(row >= 0 && row < DPad.Length && col >= 0 && col < DPad[row].Length && DPad[row][col] != '.')
        {
            // Rows 0–5 are up, rows 13–18 down, columns 0–5 left and columns 13–18 right. The
            // middle, 6 to 12 both ways, is no direction. IsHeld must use the same bands.
            if(row < 6) return Buttons.Up;
            if(row > 12) return Buttons.Down;
            if(col < 6) return Buttons.Left;
            if(col > 12) return Buttons.Right;
            return Buttons.None;
        }

        // This is a radius of 6, squared, one pixel beyond the drawn radius of 5.
        const int r2 = 6 * 6;
        if((x - BX) * (x - BX) + (y - BY) * (y - BY) <= r2) return Buttons.B;
        if((x - AX) * (x - AX) + (y - AY) * (y - AY) <= r2) return Buttons.A;
        if(x >= 232 && x <= 246 && y >= 99 && y <= 105) return Buttons.Menu;
        return Buttons.None;
    }

    /// <summary>
    /// Whether a point in the surface's own coordinates falls where the game is
    /// drawn.
    /// </summary>
    public static bool OnScreen(int x, int y)
    {
        // The game's 192 by 128 picture covers 34 to 225 across and 10 to 137 down.
        return x >= ScreenX && y >= ScreenY && x < ScreenX + Runner.Width && y < ScreenY + Runner.Height;
    }

    /// <summary>
    /// The d pad, a row a string: o the outline, h a highlight, s a shadow, a an
    /// arrow, p the face, and a dot where there is no pad.
    /// </summary>
    static readonly string[] DPad =
    {
        "......ooooooo......",
        "......ohhhhho......",
        "......ohpapso......",
        "......ohaaaso......",
        "......ohpppso......",
        "......ohpppso......",
        "ooooooohpppsooooooo",
        "ohhhhhhppppphhhhhho",
        "ohpapppppppppppapso",
        "ohaapppppppppppaaso",
        "ohpapppppppppppapso",
        "osssssspppppsssssso",
        "ooooooohpppsooooooo",
        "......ohpppso......",
        "......ohpppso......",
        "......ohaaaso......",
        "......ohpapso......",
        "......ossssso......",
        "......ooooooo......",
    };

    static void DrawPad(Surface s, Buttons held)
    {
        // The whole pad shape is drawn first in Shade, one pixel down and right, as a drop shadow;
        // the pad then goes over it.
        const int x = PadX - 9, y = PadY - 9;
        for(var row = 0; row < DPad.Length; row++)
            for(var col = 0; col < DPad[row].Length; col++)
                if(DPad[row][col] != '.')
                    s.Pset(x + col + 1, y + row + 1, Shade);

        for(var row = 0; row < DPad.Length; row++)
            for(var col = 0; col < DPad[row].Length; col++)
            {
                var c = DPad[row][col];
                if(c == '.') continue;
                var on = IsHeld(held, col, row);
                s.Pset(x + col, y + row, c switch
                {
                    'o' => Deep,
                    'h' => on ? Lit : PadLight,
                    'a' => Pad,                                     // an arrow
                    's' => on ? Light : PadDeep,                    // a shadow
                    _ => on ? Lit : Pad,                            // the face
                });
            }
    }

    static bool IsHeld(Buttons held, int x, int y)
    {
        if(y < 6) return (held & Buttons.Up) != 0;
        if(y > 12) return (held & Buttons.Down) != 0;
        if(x < 6) return (held & Buttons.Left) != 0;
        // The middle square reaches this line with x from 6 to 12, so it is never held.
        return x > 12 && (held & Buttons.Right) != 0;
    }

    static void DrawButton(Surface s, int cx, int cy, string letter, bool lit)
    {
        s.CircFill(cx, cy, 5, Deep);
        s.CircFill(cx, cy, 4, lit ? Lit : Pad);
        // The glint shows only while the button is up.
        if(!lit) { s.Pset(cx - 2, cy - 3, PadLight); s.Pset(cx - 3, cy - 2, PadLight); s.Pset(cx - 1, cy - 3, PadLight); }
        s.Print(letter, cx - 2, cy - 3, lit ? Deep : Light);
    }

    /// <summary>
    /// A bubble: a ring with a glint at its top left and, if it is big enough, a
    /// shade at its bottom right.
    /// </summary>
    static void DrawBubble(Surface s, int cx, int cy, int radius)
    {
        s.Circ(cx, cy, radius, Light);
        // With radius 1 the glint lands on the centre, since 1 / 2 is 0.
        s.Pset(cx - radius / 2, cy - radius / 2, Lit);
        // Radius 2 puts the shade at (+1, +1) and radius 3 at (+2, +1).
        if(radius >= 2) s.Pset(cx + radius / 2 + (radius > 2 ? 1 : 0), cy + radius / 2, Shade);
    }

    /// <summary>
    /// There is one row per Shell, in the same order. Each row gives Light, Body, Shade, Deep and
    /// Lit as RGB without alpha.
    /// </summary>
    static readonly uint[][] Shells =
    {
        new uint[] { 0xFFDEEC, 0xF7B8D4, 0xDE8CB6, 0x964E78, 0xFFF3F9 },
        new uint[] { 0xD6FAF4, 0x8FE3D9, 0x60B8B2, 0x2E7072, 0xF0FFFC },
        new uint[] { 0xEAE0FC, 0xCAB4F2, 0xA488DE, 0x62489C, 0xF8F3FF },
        new uint[] { 0xFFFDF6, 0xF1EBDE, 0xD2C8BA, 0x786C74, 0xFFFFFF },
    };
}
