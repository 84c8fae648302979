/*
 * Draws the cartridge's top bar and maps points back to its parts. The buttons sit from the right
 * edge leftwards, 12 pixels apart, in the order of the Buttons array. The title's clickable width
 * comes from _titleEnd, a static that Draw recomputes from the title it last drew. HitTest
 * therefore follows the most recent Draw, and it uses 60 before any Draw has happened.
 */
namespace SoapBox;

/// <summary>
/// The bar along the top of the cartridge: its title with a drop-down arrow, a
/// hint where it fits, and the close, size, help, shell and edit buttons.
/// </summary>
internal static class Header
{
    public const int Height = 13;

    public enum Button { None, Close, Size, Help, Shell, Edit, Title }

    const int ButtonSize = 11;
    const int TitleX = 13;

    static readonly Button[] Buttons =
    {
        Button.Close, Button.Size, Button.Help, Button.Shell, Button.Edit,
    };

    /// <summary>Seven pixels square, drawn in the edit button.</summary>
    static readonly string[] Pencil =
    {
        ".....##",
        "....###",
        "...###.",
        "..###..",
        ".###...",
        "#.#....",
        "##.....",
    };

    static int _titleEnd = 60;

    /// <summary>
    /// Index 0, Close, sits furthest right. For example, with a width of 200, Close is at 186 and
    /// Size at 174.
    /// </summary>
    static int ButtonX(int width, int index) => width - 2 - (index + 1) * 12;

    public static Button HitTest(int width, int x, int y)
    {
        // Only rows 1 to 11 are live.
        if(y < 1 || y >= 12) return Button.None;
        // The title is tested before the buttons, so it wins wherever the two overlap.
        if(x >= 2 && x < _titleEnd + 3) return Button.Title;
        for(var i = 0; i < Buttons.Length; i++)
        {
            var bx = ButtonX(width, i);
            if(x >= bx && x < bx + ButtonSize) return Buttons[i];
        }
        return Button.None;
    }

    public static void Draw(Surface s, string title, string hint, string sizeLabel, Button hover)
    {
        s.ResetState();
        s.Clear(Handheld.Clear);
        s.RoundRectFill(0, 0, s.Width, Height, 4, 0);
        // A title longer than 22 characters is cut to 21 plus an ellipsis.
        if(title.Length > 22) title = title.Substring(0, 21) + "…";
        // The extra 7 pixels cover the arrow that is drawn after the text.
        _titleEnd = TitleX + PixelFont.Width(title) + 7;
        if(hover == Button.Title) s.RoundRectFill(2, 1, _titleEnd + 1, ButtonSize, 3, 1);
        s.Print("○", 5, 3, 13);
        var end = s.Print(title, TitleX, 3, 3);
        // The arrow is placed from the x that Print returns for the title.
        s.RectFill(end + 1, 6, 5, 1, 2);
        s.RectFill(end + 2, 7, 3, 1, 2);
        s.Pset(end + 3, 8, 2);

        var hintX = _titleEnd + 6;
        // The hint is drawn only if it ends at least 4 pixels left of the leftmost button, Edit.
        // Otherwise it is skipped entirely rather than cut.
        var hintLimit = ButtonX(s.Width, Buttons.Length - 1) - 4;
        if(!string.IsNullOrEmpty(hint) && hintX + PixelFont.Width(hint) <= hintLimit)
            s.Print(hint, hintX, 3, 2);

        for(var i = 0; i < Buttons.Length; i++)
        {
            var b = Buttons[i];
            var x = ButtonX(s.Width, i);
            var lifted = b == hover;
            if(lifted) s.RoundRectFill(x, 1, ButtonSize, ButtonSize, 3, 1);

            var ink = lifted ? 3 : 2;
            switch(b)
            {
                case Button.Close:
                    s.Line(x + 3, 3, x + 7, 7, ink);
                    s.Line(x + 7, 3, x + 3, 7, ink);
                    break;
                case Button.Size:
                    s.Print(sizeLabel, x + 3, 3, ink);
                    break;
                case Button.Help:
                    s.Print("?", x + 3, 3, ink);
                    break;
                case Button.Shell:
                    s.CircFill(x + 5, 6, 3, Handheld.Deep);
                    s.CircFill(x + 5, 6, 2, Handheld.Body);
                    s.Pset(x + 4, 5, Handheld.Light);
                    break;
                case Button.Edit:
                    // Unlike the other buttons' 2, the pencil rests in colour 9 and turns to 3
                    // when hovered.
                    DrawPencil(s, x + 2, 2, lifted ? 3 : 9);
                    break;
            }
        }
    }

    static void DrawPencil(Surface s, int x, int y, int colour)
    {
        for(var row = 0; row < Pencil.Length; row++)
            for(var col = 0; col < Pencil[row].Length; col++)
                if(Pencil[row][col] == '#') s.Pset(x + col, y + row, colour);
    }
}
