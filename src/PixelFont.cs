namespace SoapBox;

/// <summary>
/// The fixed-width font everything is written in. A glyph is 5 pixels wide in a 6-pixel cell:
/// capitals and digits take rows 0 to 6, small letters rows 2 to 6 with ascenders from row 0, and
/// descenders reach row 7.
/// </summary>
internal static class PixelFont
{
    /// <summary>How far one character moves the pen.</summary>
    public const int Advance = 6;

    /// <summary>The characters past ASCII that have glyphs, in the order of the last entries of Glyphs.</summary>
    const string Extras = "…○●←↑→↓♪";

    /// <summary>
    /// One entry a glyph, for ASCII 32 to 126, then Extras, then the box drawn for anything else.
    /// Each character of an entry is a row from the top, a base-32 digit whose 16s bit is the left
    /// pixel; rows left off the end are empty.
    /// </summary>
    static readonly string[] Glyphs = (
        " 4444404 aa aavavaa 4fke5u4 op248j3 cik8lid 44 2488842 8422248 04lel4 044v44 00000048 000v 0000004 11248gg " +
        "ehjlphe 4c4444e eh1248v v2421he 26aiv22 vgu11he 68guhhe v124888 ehhehhe ehhf12c 0004004 00040048 024842 00v0v 084248 eh12404 " +
        "ehnlnge ehhvhhh uhhuhhu ehggghe uhhhhhu vgguggv vgguggg ehgnhhf hhhvhhh e44444e 72222ic hikokih ggggggv hrllhhh hhpljhh ehhhhhe " +
        "uhhuggg ehhhlid uhhukih fgge11u v444444 hhhhhhe hhhhha4 hhhllla hha4ahh hha4444 v1248gv e88888e gg84211 e22222e 4ah 0000000v " +
        "84 00e1fhf gguhhhu 00fgggf 11fhhhf 00ehvge 68u8888 00fhhf1e gguhhhh 40c444e 206222ic ggikoki c44444e 00qllll 00uhhhh 00ehhhe " +
        "00uhhugg 00fhhf11 00mpggg 00fge1u 88u8896 00hhhhf 00hhha4 00hhlla 00ha4ah 00hhhf1e 00v248v 3448443 4444444 o44244o 008l2 " +
        "000000l 0ehhhe 0evvve 048v84 4el4444 042v24 4444le4 46544ss 0vhhhv").Split(' ');

    /// <summary>6 pixels a character of the longest line; lines end at "\n".</summary>
    public static int Width(string text)
    {
        int longest = 0, run = 0;
        foreach(var ch in text ?? "")
        {
            run = ch == '\n' ? 0 : run + 1;
            if(run > longest) longest = run;
        }
        return longest * Advance;
    }

    /// <summary>Draws one glyph with its top left at (x, y), through Pset.</summary>
    public static void DrawChar(Surface s, char c, int x, int y, int colour) => Draw(s, c, x, y, colour, 1);

    /// <summary>Draws one glyph with each pixel a scale by scale square.</summary>
    public static void Draw(Surface s, char c, int x, int y, int colour, int scale)
    {
        var extra = Extras.IndexOf(c);
        var rows = Glyphs[c >= 32 && c <= 126 ? c - 32 : extra >= 0 ? 95 + extra : Glyphs.Length - 1];
        for(var row = 0; row < rows.Length; row++)
        {
            var bits = rows[row] <= '9' ? rows[row] - '0' : rows[row] - 'a' + 10;
            for(var col = 0; col < 5; col++)
            {
                if((bits & (16 >> col)) == 0) continue;
                if(scale == 1) s.Pset(x + col, y + row, colour);
                else s.RectFill(x + col * scale, y + row * scale, scale, scale, colour);
            }
        }
    }
}
