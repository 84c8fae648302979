/*
 * A one-line text field. Set loads the text, Update applies one frame's typed characters, paste
 * and edit keys, and Draw scrolls the view so the caret stays visible. Text stays within Max
 * characters with no line breaks, and Caret stays between 0 and Text.Length. Version increases on
 * changes so that a caller can notice them.
 */
namespace SoapBox;

/// <summary>
/// A row of editable text with a single caret.
/// </summary>
internal sealed class LineInput
{
    public string Text = "";

    public int Max = 40;

    public int Caret;

    public int Version;

    public void Set(string text)
    {
        // Null becomes empty and line breaks become spaces. The text is then cut to Max and the
        // caret moved to its end.
        Text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
        if(Text.Length > Max) Text = Text.Substring(0, Max);
        Caret = Text.Length;
        Version++;
    }

    public bool Update(EditorInput input)
    {
        var enter = false;
        var pending = input.Text.ToString();
        // Only the clipboard's first line is pasted. A trailing '\r' is dropped by the
        // control-character check below.
        if(input.Paste) pending += (input.Clipboard ?? "").Split('\n')[0];
        foreach(var c in pending)
        {
            // Control characters and DEL are skipped. Once Max is reached, the remaining
            // characters are ignored.
            if(c < 32 || c == 127 || Text.Length >= Max) continue;
            Text = Text.Insert(Caret, c.ToString());
            Caret++;
            Version++;
        }

        foreach(var key in input.Keys)
        {
            // Version is bumped for every key, even one that changes nothing, such as Left with
            // the caret at 0.
            Version++;
            switch(key)
            {
                case EditKey.Backspace:
                    if(Caret > 0) { Text = Text.Remove(Caret - 1, 1); Caret--; }
                    break;
                case EditKey.Delete:
                    if(Caret < Text.Length) Text = Text.Remove(Caret, 1);
                    break;
                case EditKey.Left: Caret = System.Math.Max(0, Caret - 1); break;
                case EditKey.Right: Caret = System.Math.Min(Text.Length, Caret + 1); break;
                case EditKey.Home: Caret = 0; break;
                case EditKey.End: Caret = Text.Length; break;
                case EditKey.Enter: enter = true; break;
            }
        }
        // Enter is reported rather than inserted, and every key in the batch is still applied.
        return enter;
    }

    /// <summary>
    /// Draws the field: a well, the text, and a caret that's there or not.
    /// </summary>
    public void Draw(Surface s, int x, int y, int w, bool caretOn)
    {
        s.RoundRectFill(x, y, w, 12, 3, 11);
        // At least one character is always shown. For example, if 10 fit and the caret is at 15,
        // then from is 5, characters 5 to 14 appear, and the caret is drawn at the right end.
        var show = System.Math.Max(1, (w - 8) / PixelFont.Advance);
        var from = System.Math.Max(0, Caret - show);
        var shown = Text.Substring(from, System.Math.Min(show, Text.Length - from));
        s.Print(shown, x + 4, y + 3, 3);
        if(caretOn) s.RectFill(x + 4 + (Caret - from) * PixelFont.Advance - 1, y + 1, 1, 10, 9);
    }
}
