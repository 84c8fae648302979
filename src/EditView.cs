/*
 * Draws the editor screen into its own surface on each call to Draw. Draw also records where each
 * clickable part landed, so HitTest can map a mouse point back to a Button. HitTest only reflects
 * the most recent Draw, because Draw clears and rebuilds that table every time. The status line
 * shows a timed message from Say while it lasts, and otherwise shows the caret's line and the key
 * bindings. The help card and the cart shelf are painted last, so they sit over the code and the
 * status line.
 */
using System.Collections.Generic;

namespace SoapBox;

/// <summary>
/// The editor's screen: a header with tabs for code, sprites, map and sounds,
/// the cart's name and the run, help, size and close buttons; the code editor;
/// a status line; and the help card.
/// </summary>
internal sealed class EditView
{
    public const int Width = 384;
    public const int Height = 256;

    /// <summary>
    /// The header's height. The code area begins directly below it, at CodeTop.
    /// </summary>
    public const int BarHeight = 14;

    /// <summary>The status line's height, and the height of the header's buttons.</summary>
    public const int StatusHeight = 11;
    public const int CodeTop = BarHeight;

    /// <summary>Down to the status line.</summary>
    public const int CodeHeight = Height - BarHeight - StatusHeight;

    /// <summary>
    /// HitTest returns None for a point outside every box drawn last frame.
    /// </summary>
    public enum Button { None, CodeTab, SpritesTab, MapTab, SoundsTab, Cart, Run, Help, Size, Close }

    /// <summary>
    /// A single 384 by 256 surface, created once, that Draw repaints on every call.
    /// </summary>
    public readonly Surface Canvas = new(Width, Height);

    public readonly CodeEditor Code = new();

    /// <summary>
    /// While set, the help card covers the code, the editor's caret is hidden and the help button's
    /// mark is drawn bright.
    /// </summary>
    public bool ShowHelp;

    /// <summary>
    /// Null until the first Say, and Saying checks for that null.
    /// </summary>
    string _message;
    bool _messageError;
    /// <summary>
    /// An absolute time, in the same units as the now passed to Say, Saying and Draw.
    /// </summary>
    double _messageUntil;

    /// <summary>Bumped on anything the status line shows.</summary>
    public int Version;

    /// <summary>
    /// Replaces any earlier message. For example, now 10 with the default 4 seconds shows the
    /// message while now is below 14.
    /// </summary>
    public void Say(string message, bool error, double now, double seconds = 4)
    {
        _message = message;
        _messageError = error;
        _messageUntil = now + seconds;
        Version++;
    }

    /// <summary>
    /// The comparison is strict, so the message is gone from its expiry time onwards.
    /// </summary>
    public bool Saying(double now) => _message != null && now < _messageUntil;

    /// <summary>
    /// Rectangles include their left and top edges but exclude their right and bottom edges. For
    /// example, Close at x 372 and 11 wide covers x 372 to 382.
    /// </summary>
    public Button HitTest(int x, int y)
    {
        foreach(var box in _boxes)
        {
            var r = box.Value;
            if(x >= r[0] && y >= r[1] && x < r[0] + r[2] && y < r[1] + r[3]) return box.Key;
        }
        return Button.None;
    }

    public void Draw(string cartName, bool readOnly, string sizeLabel, Button hover,
                     bool caretOn, double now, Shelf shelf, string currentPath)
    {
        var s = Canvas;
        s.ResetState();
        // Boxes are cleared before the layout below adds them again, so hit tests match only what
        // this frame drew.
        _boxes.Clear();

        // The header, and the tabs at its left.
        s.RectFill(0, 0, Width, BarHeight, 1);
        // Each tab is 15 wide and the tabs step by 18, at x 3, 21, 39 and 57. Only the code tab is
        // drawn open.
        Tab(s, Button.CodeTab, 3, true, hover);
        Tab(s, Button.SpritesTab, 21, false, hover);
        Tab(s, Button.MapTab, 39, false, hover);
        Tab(s, Button.SoundsTab, 57, false, hover);

        // The cart's name, which opens the shelf of carts.
        var name = string.IsNullOrEmpty(cartName) ? "no cart" : cartName;
        // A name longer than 26 characters is cut to 25 characters plus an ellipsis. For example,
        // a 30-character name shows its first 25 characters and then "…".
        if(name.Length > 26) name = name.Substring(0, 25) + "…";
        // The extra 14 pixels cover 4 of padding before the text, a 4-pixel gap, the 5-pixel arrow
        // and 1 pixel to spare.
        var nameWidth = PixelFont.Width(name) + 14;
        Box(Button.Cart, 77, 2, nameWidth, StatusHeight);
        // The name stays highlighted while the shelf is open (non-null), not only while it is
        // hovered.
        if(hover == Button.Cart || shelf != null)
            s.RoundRectFill(77, 2, nameWidth, StatusHeight, 3, 0);
        s.Print(name, 81, 4, 3);
        DrawDownArrow(s, 81 + PixelFont.Width(name) + 4, 7, 2);
        if(readOnly) s.Print("(comes with soap box)", 77 + nameWidth + 4, 4, 2);

        // The buttons are laid out right to left. Close sits at 372, Size at 360 and Help at 348.
        // The 32-pixel step then puts Run at 316; it is 29 wide, ending at 345 and leaving a gap
        // before Help.
        int right = 372;

        SmallButton(s, Button.Close, right, hover);
        var cross = hover == Button.Close ? 3 : 2;
        s.Line(right + 3, 4, right + 7, 8, cross);
        s.Line(right + 7, 4, right + 3, 8, cross);
        right -= 12;

        SmallButton(s, Button.Size, right, hover);
        s.Print(sizeLabel, right + 3, 4, hover == Button.Size ? 3 : 2);
        right -= 12;

        SmallButton(s, Button.Help, right, hover);
        // The mark is bright while the button is hovered or while the card is open.
        s.Print("?", right + 3, 4, hover == Button.Help || ShowHelp ? 3 : 2);
        right -= 32;

        Box(Button.Run, right, 2, 29, StatusHeight);
        s.RoundRectFill(right, 2, 29, StatusHeight, 3, hover == Button.Run ? 15 : 14);
        DrawPlay(s, right + 5, 4, 3);
        s.Print("run", right + 12, 4, 3);

        // The caret shows only when neither the help card nor the shelf is covering the editor.
        Code.Draw(s, 0, CodeTop, Width, CodeHeight, caretOn && !ShowHelp && shelf == null);

        // This is 14 + 231 = 245, so the status line fills rows 245 to 255.
        int statusTop = BarHeight + CodeHeight;
        s.RectFill(0, statusTop, Width, StatusHeight, 1);

        const string bindings = "ctrl+r: run   esc: back to the game";
        if(Saying(now))
        {
            // A message longer than 58 characters is cut to 57 plus an ellipsis. Errors print in
            // colour 9, other messages in 7.
            var message = _message.Length > 58 ? _message.Substring(0, 57) + "…" : _message;
            s.Print(message, 4, statusTop + 2, _messageError ? 9 : 7);
        }
        else
        {
            s.Print($"line {Code.Line + 1}/{Code.LineCount}", 4, statusTop + 2, 2);
            // The bindings are right-aligned, 4 pixels in from the screen's right edge.
            s.Print(bindings, Width - 4 - PixelFont.Width(bindings), statusTop + 2, 2);
        }

        if(ShowHelp) DrawHelp(s);

        if(shelf != null)
        {
            // The list is 23 pixels plus 11 per item, capped at 232 so it stops at the status line
            // (13 + 232 = 245). For example, 5 items give 78 pixels, and 19 items exactly reach
            // the cap. While renaming, a fixed height of 52 is used instead.
            int listHeight = System.Math.Min(statusTop - (BarHeight - 1), 23 + shelf.Items.Count * StatusHeight);
            shelf.Draw(s, 77, BarHeight - 1, 190, shelf.Renaming ? 52 : listHeight,
                       currentPath, caretOn);
        }
    }

    /// <summary>
    /// Each rectangle is stored as x, y, width and height. Boxes are keyed by button, so boxing the
    /// same button again replaces its rectangle.
    /// </summary>
    readonly Dictionary<Button, int[]> _boxes = new();

    void Box(Button button, int x, int y, int w, int h)
    {
        _boxes[button] = new[] { x, y, w, h };
    }

    void SmallButton(Surface s, Button button, int x, Button hover)
    {
        Box(button, x, 2, StatusHeight, StatusHeight);
        if(hover == button) s.RoundRectFill(x, 2, StatusHeight, StatusHeight, 3, 0);
    }

    void Tab(Surface s, Button button, int x, bool open, Button hover)
    {
        // A tab is 4 pixels wider than a small button. The open tab is filled in colour 9 and its
        // icon drawn in 0; other tabs draw their icon in 2 and fill in 0 only when hovered.
        Box(button, x, 2, StatusHeight + 4, StatusHeight);
        if(open) s.RoundRectFill(x, 2, StatusHeight + 4, StatusHeight, 3, 9);
        else if(hover == button) s.RoundRectFill(x, 2, StatusHeight + 4, StatusHeight, 3, 0);
        var colour = (byte)(open ? 0 : 2);
        switch(button)
        {
            case Button.CodeTab:    s.Print("<>", x + 2, 4, colour); break;
            case Button.SpritesTab: Art(s, Brush, x + 4, 4, colour); break;
            case Button.MapTab:     Art(s, Grid, x + 4, 4, colour); break;
            case Button.SoundsTab:  s.Print("♪", x + 5, 4, colour); break;
        }
    }

    /// <summary>
    /// In the sprites tab, a brush with a fat tip, the sprite tool:
    /// drawing the little pictures of a cart, as opposed to writing its code.
    /// </summary>
    static readonly string[] Brush =
    {
        ".....##",
        "....###",
        "...###.",
        "..###..",
        ".###...",
        "##.....",
        "#......",
    };

    /// <summary>
    /// In the map tab: a grid, the tile map.
    /// </summary>
    static readonly string[] Grid =
    {
        "#######",
        "#..#..#",
        "#..#..#",
        "#######",
        "#..#..#",
        "#..#..#",
        "#######",
    };

    /// <summary>
    /// Only '#' cells are plotted, and every other cell is left as whatever is already underneath.
    /// </summary>
    static void Art(Surface s, string[] art, int x, int y, byte colour)
    {
        for(var r = 0; r < art.Length; r++)
            for(var c = 0; c < art[r].Length; c++)
                if(art[r][c] == '#') s.Pset(x + c, y + r, colour);
    }

    static void DrawPlay(Surface s, int x, int y, int colour)
    {
        for(var row = 0; row < 7; row++)
        {
            // The rows are 1, 2, 3, 4, 3, 2 and 1 wide, which makes a right-pointing triangle 7
            // tall and 4 wide.
            var width = row < 4 ? row + 1 : 7 - row;
            s.RectFill(x, y + row, width, 1, colour);
        }
    }

    /// <summary>
    /// A small downward caret beside the cart's name, its middle row at
    /// <paramref name="y"/>: the name is a drop-down to the carts, and the caret
    /// says as much.
    /// </summary>
    static void DrawDownArrow(Surface s, int x, int y, int colour)
    {
        s.RectFill(x, y - 1, 5, 1, colour);  // #####
        s.RectFill(x + 1, y, 3, 1, colour);  // .###.
        s.Pset(x + 2, y + 1, colour);        // ..#..
    }

    /// <summary>
    /// The help card's lines: a label in the first eight characters, then the
    /// functions it covers.
    /// </summary>
    static readonly string[] HelpLines =
    {
        "draw    cls(c) pset(x,y,c) pget(x,y) line(x0,y0,x1,y1,c)",
        "        rect(x,y,w,h,c) rectf(x,y,w,h,c) color(c)",
        "        rrect(x,y,w,h,r,c) rrectf(x,y,w,h,r,c)",
        "        circ(x,y,r,c) circf(x,y,r,c) print(s,x,y,c,scale)",
        "        camera(x,y) clip(x,y,w,h) pal(c,new) palt(c,on)",
        "sprites spr(n,x,y,w,h,flipx,flipy) map(cx,cy,x,y,w,h)",
        "        sspr(sx,sy,sw,sh,x,y,w,h) mget(x,y) mset(x,y,n)",
        "        sget(x,y) sset(x,y,c) fget(n,f) fset(n,f,on)",
        "input   btn(b) btnp(b), b = \"left\" \"right\" \"up\" \"down\"",
        "        \"a\" (z, space) \"b\" (x)   mouse() mousep()",
        "maths   rnd(n) flr ceil abs sgn min max mid sqrt",
        "        sin cos atan2(y,x) srand(n) time() log(...)",
        "yours   _init() once, _update() 60 times a second,",
        "        _draw() after it.  the screen is 192 x 128.",
    };

    static void DrawHelp(Surface s)
    {
        // The card spans 380 by 227 from (2, 16), ending at row 243, just above the status line at
        // 245.
        const int x = 2, y = 16, w = Width - 4, h = Height - 29;
        Overlay.Box(s, x, y, w, h);
        s.Print("soap box functions", x + 8, y + 6, 9);
        const string close = "any key or click: close";
        s.Print(close, x + w - 8 - PixelFont.Width(close), y + 6, 2);

        const int pad = 8;
        const int lineHeight = StatusHeight;
        const int second = pad + 48;

        // The 14 lines at 11 pixels each run from y 36 to 190, where the colour swatches begin.
        int line = y + 20;
        foreach(var text in HelpLines)
        {
            // Each entry must be at least 8 characters long, or Substring throws. The label is
            // trimmed; the functions are printed at x + 56.
            s.Print(text.Substring(0, 8).TrimEnd(), x + pad, line, 7);
            s.Print(text.Substring(8), x + second, line, 3);
            line += lineHeight;
        }

        s.Print("colours", x + pad, line + 3, 7);
        const int step = 18;
        for(var c = 0; c < Palette.Count; c++)
        {
            // Swatches are 16 pixels wide with 18 between their starts, and each has a colour-1
            // outline.
            int cx = x + second + c * step;
            s.RectFill(cx, line, step - 2, 14, c);
            s.Rect(cx, line, step - 2, 14, 1);
            var n = c.ToString();
            // The listed indices get ink 3 for their number, and all others get ink 0.
            var ink = c == 0 || c == 1 || c == 4 || c == 10 || c == 11 || c == 14 ? 3 : 0;
            // The number is centred in the 16-pixel swatch: (16 − text width) / 2.
            s.Print(n, cx + (step - 2 - PixelFont.Width(n)) / 2, line + 4, ink);
        }
    }
}
