using System.Collections.Generic;

namespace SoapBox;

/// <summary>
/// Which colour each character of a line of Lua source is in.
///
/// A line is coloured on its own, given only whether it starts inside a long
/// string or comment, and it hands the same on to the next line.
/// </summary>
internal static class LuaColours
{
    public const byte Plain = 3;
    public const byte Keyword = 9;
    public const byte Function = 13;
    public const byte Number = 6;
    public const byte Text = 7;
    public const byte Comment = 2;
    public const byte Symbol = 8;

    static readonly HashSet<string> Keywords = new()
    {
        "and", "break", "do", "else", "elseif", "end", "false", "for", "function",
        "goto", "if", "in", "local", "nil", "not", "or", "repeat", "return", "then",
        "true", "until", "while",
    };

    static readonly HashSet<string> Functions = new()
    {
        "cls", "color", "pset", "pget", "line", "rect", "rectf", "rrect", "rrectf",
        "circ", "circf", "print", "spr", "sspr", "map", "camera", "clip", "pal", "palt",
        "sget", "sset", "fget", "fset", "mget", "mset", "btn", "btnp", "mouse", "mousep",
        "sfx", "music", "rnd", "srand", "flr", "ceil", "abs", "sgn", "min", "max", "mid",
        "sqrt", "sin", "cos", "atan2", "time", "log", "_init", "_update", "_draw",
        "ipairs", "pairs", "next", "select", "type", "tostring", "tonumber",
        "error", "assert", "pcall", "xpcall", "setmetatable", "getmetatable",
        "rawget", "rawset", "rawequal", "rawlen", "unpack",
        "table", "string", "math", "coroutine", "os", "self",
    };

    // 0 means not inside anything; otherwise (level * 2 + kind) + 1, where kind
    // 0 is a string and 1 is a comment. So only the start of a line needs
    // knowing what it continues; the rest follows from the text.
    static int Pack(int level, bool comment) => 1 + level * 2 + (comment ? 1 : 0);

    /// <summary>
    /// Colours a line, returns the state the next one starts as.
    /// </summary>
    public static int Colour(string line, int state, byte[] colours)
    {
        var i = 0;
        var n = line.Length;

        if(state != 0)
        {
            var level = (state - 1) / 2;
            var colour = (state - 1) % 2 == 1 ? Comment : Text;
            // The search for the closing bracket starts at column 0. The index just past it comes
            // back, so the bracket takes the colour too.
            var close = FindClose(line, 0, level);
            var until = close < 0 ? n : close;
            for(; i < until; i++) colours[i] = colour;
            // If it is still open, the whole line takes the colour and the same state is passed
            // on.
            if(close < 0) return state;
        }

        while(i < n)
        {
            var c = line[i];
            var from = i;

            // A comment: to the end of the line, or to a bracket that closes one
            // that's opened like a string.
            if(c == '-' && i + 1 < n && line[i + 1] == '-')
            {
                // --[[ or --[=[ opens a long comment; --[ without a second bracket is a line
                // comment.
                var level = LongOpen(line, i + 2);
                if(level >= 0)
                {
                    // This skips the two dashes, the two [ and the equals signs: --[==[ at 0 has
                    // its content starting at 6.
                    var content = i + 2 + level + 2;
                    var close = FindClose(line, content, level);
                    var until = close < 0 ? n : close;
                    Fill(colours, from, until, Comment);
                    if(close < 0) return Pack(level, true);
                    i = close;
                }
                else
                {
                    Fill(colours, from, n, Comment);
                    return 0;
                }
                continue;
            }

            // A string.
            if(c == '[')
            {
                // A [ that opens no long bracket, as in t[1], falls through and becomes a symbol.
                var level = LongOpen(line, i);
                if(level >= 0)
                {
                    var content = i + level + 2;
                    var close = FindClose(line, content, level);
                    var until = close < 0 ? n : close;
                    Fill(colours, from, until, Text);
                    if(close < 0) return Pack(level, false);
                    i = close;
                    continue;
                }
            }
            if(c == '"' || c == '\'')
            {
                i++;
                while(i < n && line[i] != c) i += line[i] == '\\' ? 2 : 1;
                i = i < n ? i + 1 : n;
                Fill(colours, from, i, Text);
                continue;
            }

            // Letters, dots and a sign after e or E keep a number going, so 0x1F and 1e-3 are
            // coloured whole.
            if(char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(line[i + 1]))
            {
                i++;
                while(i < n && (char.IsLetterOrDigit(line[i]) || line[i] == '.' ||
                      ((line[i] == '+' || line[i] == '-') && (line[i - 1] == 'e' || line[i - 1] == 'E')))) i++;
                Fill(colours, from, i, Number);
                continue;
            }

            if(char.IsLetter(c) || c == '_')
            {
                while(i < n && (char.IsLetterOrDigit(line[i]) || line[i] == '_')) i++;
                var word = line.Substring(from, i - from);
                // A name after . or : is a field and is not coloured as a function, unless the
                // dots are .., the concatenation.
                var fieldAccess = from > 0 && (line[from - 1] == '.' || line[from - 1] == ':') && (from < 2 || line[from - 2] != '.');
                var colour = Keywords.Contains(word) ? Keyword :
                    !fieldAccess && Functions.Contains(word) ? Function : Plain;
                Fill(colours, from, i, colour);
                continue;
            }

            // A symbol, an operator or a bracket.
            colours[i] = char.IsWhiteSpace(c) ? Plain : Symbol;
            i++;
        }

        return 0;
    }

    // A long bracket is [ followed by any number of equals signs and another [;
    // its level is the number of equals signs, and only ] with as many equals
    // and another ] closes it. Returns the level, or -1 where there is none.
    static int LongOpen(string line, int i)
    {
        // [[ gives 0, [==[ gives 2 and [=x gives -1.
        if(i >= line.Length || line[i] != '[') return -1;
        var n = i + 1;
        while(n < line.Length && line[n] == '=') n++;
        return n < line.Length && line[n] == '[' ? n - i - 1 : -1;
    }

    /// <summary>
    /// Returns the index just past the closing bracket, or -1. A bracket with a different count of
    /// equals signs is skipped: at level 1, ]] and ]==] don't close but ]=] does.
    /// </summary>
    static int FindClose(string line, int i, int level)
    {
        for(var at = i; at < line.Length; at++)
        {
            if(line[at] != ']') continue;
            var n = at + 1;
            var equals = 0;
            while(n < line.Length && line[n] == '=') { n++; equals++; }
            if(equals == level && n < line.Length && line[n] == ']') return n + 1;
        }
        return -1;
    }

    static void Fill(byte[] colours, int from, int to, byte c)
    {
        for(var i = from; i < to; i++) colours[i] = c;
    }
}
