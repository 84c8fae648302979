/*
 * Holds source text as a list of lines, with a caret and an anchor whose span is the selection,
 * and applies one frame of input at a time through Update, which hands key presses on to Key and
 * the editing helpers. Each editing path other than undo and redo calls Checkpoint before touching
 * the text, so the undo stack holds the text as it was before the edit, and each ends in Edited,
 * which marks the buffer changed, dirties the colouring states and scrolls to the caret. Draw
 * records the area rectangle, the row count and the column count, and the next Update uses them to
 * place clicks and page moves. Version rises whenever the text, caret, selection or view changes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SoapBox
{
    /// <summary>The source buffer of the code editor: its lines, the caret and
    /// selection, the undo and redo stacks, and the drawing of the editor area.</summary>
    internal sealed class CodeEditor
    {
        /// <summary>A tab is two columns.</summary>
        public const int TabSize = 2;

        /// <summary>
        /// Upper bound on the count that Length returns, each line break counting as one; Insert
        /// cuts incoming text to fit, while SetText does not apply it.
        /// </summary>
        private const int MaxLength = 200000;
        /// <summary>
        /// Each snapshot holds the whole text; once more than 300 are stacked, the oldest is
        /// dropped.
        /// </summary>
        private const int MaxUndo = 300;
        /// <summary>
        /// Typing or deleting of the same kind less than 1.5 seconds after the previous edit shares
        /// one undo step; the gap is measured from the last edit, so keys at 0.0, 1.0 and 2.0 make
        /// one step, and a key at 4.0 starts another.
        /// </summary>
        private const double MergeSeconds = 1.5;
        /// <summary>
        /// Never empty and never holding '\n': SetText, RemoveLine and Insert keep one string per
        /// line.
        /// </summary>
        private readonly List<string> _lines = new List<string> { "" };
        /// <summary>
        /// The lexer state each line starts in, indexed like _lines and rebuilt by ColourStates.
        /// </summary>
        private readonly List<int> _states = new List<int>();
        private bool _statesDirty = true;
        /// <summary>
        /// Scratch colour per character of one line, grown to twice the line's length when too
        /// short.
        /// </summary>
        private byte[] _colours = new byte[256];
        /// <summary>
        /// Layout guesses used until the first Draw replaces them.
        /// </summary>
        private int _textX = 26;
        private int _textY = 16;
        private int _rows = 20;
        private int _cols = 58;

        // Where the editor area was last drawn, for telling where a click lands.
        private int _areaX, _areaY, _areaW, _areaH;
        /// <summary>
        /// Set by a click inside the area and cleared once the button is up, so a drag keeps
        /// tracking the mouse outside the area.
        /// </summary>
        private bool _dragging;

        /// <summary>
        /// Undo holds states from before each edit; Step moves states between the two stacks, and
        /// any new checkpoint clears redo.
        /// </summary>
        private readonly List<Snapshot> _undo = new List<Snapshot>();
        private readonly List<Snapshot> _redo = new List<Snapshot>();
        // Snapshot of one text edit: the text, the caret and the selection end.
        private struct Snapshot { public string Text; public int Line, Col, AnchorLine, AnchorCol; }
        /// <summary>
        /// Typing and Deleting runs merge into one undo step; Other always takes a new one; None,
        /// set after caret moves, breaks a run.
        /// </summary>
        private enum Kind { None, Typing, Deleting, Other }
        private Kind _lastKind;
        private double _lastEdit;
        /// <summary>
        /// Caret, 0-based; Col may equal the line's length, which puts it after the last character.
        /// </summary>
        public int Line, Col;
        /// <summary>
        /// When the anchor equals the caret there is no selection.
        /// </summary>
        private int _anchorLine, _anchorCol;
        /// <summary>
        /// Column that vertical moves aim for: from column 10, Down onto a 4-character line lands
        /// at 4, and Down again onto a long line returns to 10.
        /// </summary>
        private int _wantCol;
        public int Top, Left;
        /// <summary>
        /// Set by every edit, cleared only by Load and MarkSaved.
        /// </summary>
        public bool Changed;
        public int Version;
        // 1-based line the area marks as errored.
        public int ErrorLine;
        public string CopyText;

        public int LineCount { get { return _lines.Count; } }
        public int Rows { get { return _rows; } }
        /// <summary>
        /// Joined with '\n' and no trailing break, the same form SetText splits, so a snapshot of
        /// Text restores the same lines.
        /// </summary>
        public string Text { get { return string.Join("\n", _lines); } }
        public bool HasSelection { get { return Line != _anchorLine || Col != _anchorCol; } }

        public void Load(string text)
        {
            // Loading clears the undo and redo history, so an earlier buffer cannot be undone back
            // into.
            SetText(text ?? "");
            Line = Col = _anchorLine = _anchorCol = _wantCol = 0;
            Top = Left = 0;
            _undo.Clear();
            _redo.Clear();
            _lastKind = Kind.None;
            Changed = false;
            Version++;
        }

        public void MarkSaved() { Changed = false; }

        /// <summary>Put the caret at a 1-based line, on its first column of text.</summary>
        public void GoTo(int line)
        {
            Line = Clamp(line - 1, 0, _lines.Count - 1);
            Col = Indent(_lines[Line]);
            _wantCol = Col;
            Deselect();
            // Puts the line about a third of the way down: with 20 rows, line index 50 gives Top
            // 44.
            Top = Math.Max(0, Line - _rows / 3);
            Left = 0;
            ScrollToCaret();
            Version++;
        }

        /// <summary>Take one frame of input. CopyText carries what copy and cut
        /// asked for.</summary>
        public void Update(EditorInput input)
        {
            // Reset every frame, so a non-null value means copy or cut happened in this very
            // frame.
            CopyText = null;
            double now = input.Now;

            // The wheel moves the view, not the caret.
            if (input.Wheel != 0f)
            {
                // The view scrolls no further than a full last page, or than where it already is.
                int top = Math.Max(Top, Math.Max(0, _lines.Count - _rows));
                // Up is positive, so a turn up lowers Top by three lines. With 100 lines and 20
                // rows the limit is 80, but a Top already past 80 may stay there.
                Top = Clamp(Top - Math.Sign(input.Wheel) * 3, 0, top);
                Version++;
            }

            // A click lands the caret under the mouse. Two clicks on a word take
            // the word.
            if (input.MouseDown && InArea(input.MouseX, input.MouseY))
            {
                // Uses the geometry from the last Draw.
                PositionAt(input.MouseX, input.MouseY, out int line, out int col);
                // Shift keeps the anchor, so a shifted click extends the selection instead of
                // moving it.
                if (input.Clicks >= 2) SelectWord(line, col);
                else { Line = line; Col = col; if (!input.Shift) Deselect(); _dragging = true; }
                _wantCol = Col;
                // A click ends any typing run, so the next keystroke starts a new undo step.
                _lastKind = Kind.None;
                Version++;
            }
            // Dragging with the button held moves the caret and extends the selection.
            if (_dragging && input.MouseHeld && !input.MouseDown)
            {
                // No area check here: rows above or below the area give lines outside the view,
                // and ScrollToCaret then scrolls toward them.
                PositionAt(input.MouseX, input.MouseY, out int line, out int col);
                if (line != Line || col != Col)
                {
                    Line = line;
                    Col = col;
                    _wantCol = Col;
                    ScrollToCaret();
                    Version++;
                }
            }
            if (input.MouseUp || !input.MouseHeld) _dragging = false;
            if (input.SelectAll)
            {
                _anchorLine = 0;
                _anchorCol = 0;
                Line = _lines.Count - 1;
                Col = _lines[Line].Length;
                Version++;
            }
            // With no selection the whole current line and a line break are copied.
            if (input.Copy) CopyText = SelectedOrLine();
            if (input.Cut)
            {
                CopyText = SelectedOrLine();
                Checkpoint(Kind.Other, now);
                if (HasSelection) DeleteSelection();
                else RemoveLine();
                Edited();
            }
            if (input.Paste && !string.IsNullOrEmpty(input.Clipboard))
            {
                Checkpoint(Kind.Other, now);
                Insert(Clean(input.Clipboard));
            }
            if (input.Undo) Step(_undo, _redo);
            if (input.Redo) Step(_redo, _undo);

            // Replacing a selection is an Other step, so it never merges into a typing run.
            if (input.Text.Length > 0)
            {
                Checkpoint(HasSelection ? Kind.Other : Kind.Typing, now);
                Insert(Clean(input.Text.ToString()));
            }
            // All of the frame's text goes in before any key is handled, whatever order they came
            // in.
            foreach (EditKey key in input.Keys) Key(key, input.Shift, input.Ctrl, now);
        }

        private void Key(EditKey key, bool shift, bool ctrl, double now)
        {
            switch (key)
            {
                case EditKey.Left:
                    // Left without shift collapses a selection to its start rather than moving one
                    // step.
                    if (HasSelection && !shift)
                    {
                        Order(out int sl, out int sc, out int _, out int _);
                        Line = sl;
                        Col = sc;
                    }
                    else if (ctrl) WordLeft();
                    else if (Col > 0) Col--;
                    else if (Line > 0) { Line--; Col = _lines[Line].Length; }
                    _wantCol = Col;
                    Moved(shift);
                    return;
                case EditKey.Right:
                    // Right without shift collapses a selection to its end.
                    if (HasSelection && !shift)
                    {
                        Order(out int _, out int _, out int el, out int ec);
                        Line = el;
                        Col = ec;
                    }
                    else if (ctrl) WordRight();
                    else if (Col < _lines[Line].Length) Col++;
                    else if (Line < _lines.Count - 1) { Line++; Col = 0; }
                    _wantCol = Col;
                    Moved(shift);
                    return;
                case EditKey.Up: MoveLines(-1, shift); return;
                case EditKey.Down: MoveLines(1, shift); return;
                // A page moves one row less than the view, so one line stays in sight, and always
                // at least one line.
                case EditKey.PageUp: MoveLines(-Math.Max(1, _rows - 1), shift); return;
                case EditKey.PageDown: MoveLines(Math.Max(1, _rows - 1), shift); return;
                case EditKey.Home:
                    // The first non-blank column comes first, then the line's.
                    if (ctrl) { Line = 0; Col = 0; }
                    else { int indent = Indent(_lines[Line]); Col = Col == indent ? 0 : indent; }
                    _wantCol = Col;
                    Moved(shift);
                    return;
                case EditKey.End:
                    if (ctrl) Line = _lines.Count - 1;
                    Col = _lines[Line].Length;
                    _wantCol = Col;
                    Moved(shift);
                    return;
                case EditKey.Backspace:
                    Checkpoint(Kind.Deleting, now);
                    if (HasSelection) DeleteSelection();
                    else if (Col > 0)
                    {
                        // Inside the indent, backspace goes back to the previous tab stop.
                        string line = _lines[Line];
                        int width = 1;
                        // Width to the previous tab stop: at Col 4 inside the indent, (4-1)%2+1 =
                        // 2 spaces go; at Col 3 only 1. Col 1 removes one character.
                        if (Col <= Indent(line) && Col >= TabSize) width = (Col - 1) % TabSize + 1;
                        _lines[Line] = line.Remove(Col - width, width);
                        Col -= width;
                    }
                    else if (Line > 0)
                    {
                        // At column 0 the line joins the previous one, and the caret sits at the
                        // join.
                        Col = _lines[Line - 1].Length;
                        _lines[Line - 1] += _lines[Line];
                        _lines.RemoveAt(Line);
                        Line--;
                    }
                    _wantCol = Col;
                    Deselect();
                    Edited();
                    return;
                case EditKey.Delete:
                    Checkpoint(Kind.Deleting, now);
                    if (HasSelection) DeleteSelection();
                    else if (Col < _lines[Line].Length) _lines[Line] = _lines[Line].Remove(Col, 1);
                    else if (Line < _lines.Count - 1) { _lines[Line] += _lines[Line + 1]; _lines.RemoveAt(Line + 1); }
                    Deselect();
                    Edited();
                    return;
                case EditKey.Enter:
                    Checkpoint(Kind.Other, now);
                    // The break is followed by the indent NewLineIndent works out from the text
                    // left of the caret.
                    Insert("\n" + new string(' ', NewLineIndent()));
                    return;
                case EditKey.Tab:
                    Checkpoint(Kind.Other, now);
                    // Only the selection's start and end lines matter here; their columns are
                    // dropped.
                    Order(out int sel, out int _, out int selEnd, out int _);
                    if (shift || sel != selEnd) IndentLines(sel, selEnd, !shift);
                    else Insert(new string(' ', TabSize - Col % TabSize));
                    return;
            }
        }

        private void MoveLines(int by, bool shift)
        {
            // Past the first or last line the caret stops there, and the column comes from
            // _wantCol, not the current Col.
            Line = Clamp(Line + by, 0, _lines.Count - 1);
            Col = Math.Min(_wantCol, _lines[Line].Length);
            Moved(shift);
        }

        private void Moved(bool shift)
        {
            // With shift the anchor stays put, so the move extends the selection.
            if (!shift) Deselect();
            _lastKind = Kind.None;
            ScrollToCaret();
            Version++;
        }

        private void WordLeft()
        {
            if (Col == 0)
            {
                if (Line > 0) { Line--; Col = _lines[Line].Length; }
                return;
            }
            string text = _lines[Line];
            int i = Col;
            while (i > 0 && char.IsWhiteSpace(text[i - 1])) i--;
            bool word = i > 0 && IsWord(text[i - 1]);
            while (i > 0 && !char.IsWhiteSpace(text[i - 1]) && IsWord(text[i - 1]) == word) i--;
            Col = i;
        }

        private void WordRight()
        {
            string text = _lines[Line];
            if (Col >= text.Length)
            {
                if (Line < _lines.Count - 1) { Line++; Col = 0; }
                return;
            }
            int i = Col;
            // Passes a run of word or non-word characters, then the blanks after it, so the caret
            // lands on the start of the next run.
            bool word = IsWord(text[i]);
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && IsWord(text[i]) == word) i++;
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            Col = i;
        }

        private static bool IsWord(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

        private void SelectWord(int line, int col)
        {
            string text = _lines[line];
            int start = Math.Min(col, text.Length);
            int a = start, b = start;
            // A click past the end of a line still takes its last word.
            if ((start < text.Length && IsWord(text[start])) || (start > 0 && IsWord(text[start - 1])))
            {
                while (a > 0 && IsWord(text[a - 1])) a--;
                while (b < text.Length && IsWord(text[b])) b++;
            }
            // Off a word, the character under the click is taken.
            else if (b < text.Length) b++;
            Line = line;
            _anchorLine = line;
            _anchorCol = a;
            Col = b;
        }

        private void Insert(string text)
        {
            if (HasSelection) DeleteSelection();
            // Room is MaxLength minus the current length; when full nothing goes in, and longer
            // text is cut to fit.
            int room = MaxLength - Length();
            if (room <= 0) return;
            if (text.Length > room) text = text.Substring(0, room);

            string line = _lines[Line];
            string head = line.Substring(0, Col), tail = line.Substring(Col);
            string[] parts = text.Split('\n');
            // No break: the text goes into the current line and the caret moves past it.
            if (parts.Length == 1)
            {
                _lines[Line] = head + text + tail;
                Col += text.Length;
            }
            else
            {
                // The first part ends the current line, middle parts become new lines, and the old
                // tail is appended to the last part, where the caret stops.
                _lines[Line] = head + parts[0];
                for (int i = 1; i < parts.Length; i++) _lines.Insert(Line + i, parts[i]);
                Line += parts.Length - 1;
                Col = parts[parts.Length - 1].Length;
                _lines[Line] += tail;
            }
            _wantCol = Col;
            Deselect();
            Edited();
        }

        /// <summary>
        /// Does not call Edited; each caller does so after it.
        /// </summary>
        private void DeleteSelection()
        {
            Order(out int sl, out int sc, out int el, out int ec);
            if (sl == el) _lines[sl] = _lines[sl].Remove(sc, ec - sc);
            else
            {
                _lines[sl] = _lines[sl].Substring(0, sc) + _lines[el].Substring(ec);
                _lines.RemoveRange(sl + 1, el - sl);
            }
            Line = sl;
            Col = sc;
            _wantCol = Col;
            Deselect();
        }

        private void RemoveLine()
        {
            // The last remaining line is emptied, not removed, so the buffer keeps one line.
            if (_lines.Count == 1) _lines[0] = "";
            else _lines.RemoveAt(Line);
            Line = Math.Min(Line, _lines.Count - 1);
            Col = Math.Min(Col, _lines[Line].Length);
            Deselect();
        }

        /// <summary>
        /// Covers lines from through to inclusive. Indenting skips empty lines and adds TabSize
        /// spaces; unindenting removes up to TabSize leading spaces. The caret's and anchor's
        /// columns move by their own line's change, so the selection survives.
        /// </summary>
        private void IndentLines(int from, int to, bool more)
        {
            int lineCol = 0, anchorCol = 0;
            for (int i = from; i <= to; i++)
            {
                string line = _lines[i];
                int change = 0;
                if (more)
                {
                    if (line.Length == 0) continue;
                    _lines[i] = new string(' ', TabSize) + line;
                    change = TabSize;
                }
                else
                {
                    int cut = Math.Min(TabSize, Indent(line));
                    _lines[i] = line.Substring(cut);
                    change = -cut;
                }
                if (i == Line) lineCol = change;
                if (i == _anchorLine) anchorCol = change;
            }
            Col = Clamp(Col + lineCol, 0, _lines[Line].Length);
            _anchorCol = Clamp(_anchorCol + anchorCol, 0, _lines[_anchorLine].Length);
            _wantCol = Col;
            Edited();
        }

        // A line ending in then, do, else, repeat, { or the ) of a function
        // takes the next one two columns in. Only whole words count, and a
        // trailing comment is left out.
        private int NewLineIndent()
        {
            string line = _lines[Line];
            // The new indent never exceeds the caret column, so Enter pressed inside the indent
            // keeps only what lies left of the caret.
            int indent = Math.Min(Indent(line), Col);
            string rest = line.Substring(0, Col).Trim();
            int comment = rest.IndexOf("--", StringComparison.Ordinal);
            // "if x then -- go" with the caret at the end trims to "if x then", which opens a
            // block, adding 2 to the indent.
            if (comment >= 0) rest = rest.Substring(0, comment).TrimEnd();
            bool opens = EndsWithWord(rest, "then") || EndsWithWord(rest, "do")
                || EndsWithWord(rest, "else") || EndsWithWord(rest, "repeat")
                || rest.EndsWith("{", StringComparison.Ordinal)
                || (rest.EndsWith(")", StringComparison.Ordinal) && ContainsWord(rest, "function"));
            return indent + (opens ? TabSize : 0);
        }

        private static bool EndsWithWord(string text, string word)
        {
            // "xthen" does not count, since the character before "then" is a word character.
            return text.EndsWith(word, StringComparison.Ordinal)
                && (text.Length == word.Length || !IsWord(text[text.Length - word.Length - 1]));
        }

        private static bool ContainsWord(string text, string word)
        {
            // Every occurrence is tried, so "functions(function)" still finds the standalone word.
            for (int i = text.IndexOf(word, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
            {
                bool before = i == 0 || !IsWord(text[i - 1]);
                bool after = i + word.Length >= text.Length || !IsWord(text[i + word.Length]);
                if (before && after) return true;
            }
            return false;
        }

        private void Edited()
        {
            Changed = true;
            _statesDirty = true;
            ScrollToCaret();
            Version++;
        }

        private void Checkpoint(Kind kind, double now)
        {
            // A same-kind edit 1.0 s after the last one merges; 2.0 s after, or any Other, stores
            // a snapshot. Redo is cleared either way.
            if (kind == Kind.Other || kind != _lastKind || now - _lastEdit >= MergeSeconds)
            {
                _undo.Add(Take());
                if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
            }
            _redo.Clear();
            _lastKind = kind;
            _lastEdit = now;
        }

        private Snapshot Take()
        {
            return new Snapshot { Text = Text, Line = Line, Col = Col, AnchorLine = _anchorLine, AnchorCol = _anchorCol };
        }

        private void Step(List<Snapshot> from, List<Snapshot> to)
        {
            if (from.Count == 0) return;
            // The present state goes on the other stack first, so this step can be reversed.
            to.Add(Take());
            Snapshot s = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            SetText(s.Text);
            // Positions are clamped to the restored text.
            Line = Clamp(s.Line, 0, _lines.Count - 1);
            Col = Clamp(s.Col, 0, _lines[Line].Length);
            _anchorLine = Clamp(s.AnchorLine, 0, _lines.Count - 1);
            _anchorCol = Clamp(s.AnchorCol, 0, _lines[_anchorLine].Length);
            _wantCol = Col;
            _lastKind = Kind.None;
            Edited();
        }

        private void SetText(string text)
        {
            _lines.Clear();
            // Line ends are made one kind and tabs become spaces on the way in.
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n')
                .Replace("\t", new string(' ', TabSize)).Split('\n')) _lines.Add(line);
            if (_lines.Count == 0) _lines.Add("");
            _statesDirty = true;
        }

        // Control characters are dropped and tabs become spaces.
        private static string Clean(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            string flat = text.Replace("\r\n", "\n").Replace('\r', '\n');
            for (int i = 0; i < flat.Length; i++)
            {
                char c = flat[i];
                if (c == '\t') sb.Append(' ', TabSize);
                else if (c == '\n' || (c >= 32 && c != 127)) sb.Append(c);
            }
            return sb.ToString();
        }

        private int Length()
        {
            // Counts one per line break: ["ab","c"] gives 1 + 2 + 1 = 4, the length of Text.
            int n = _lines.Count - 1;
            foreach (string l in _lines) n += l.Length;
            return n;
        }

        private string SelectedOrLine()
        {
            if (!HasSelection) return _lines[Line] + "\n";
            Order(out int sl, out int sc, out int el, out int ec);
            if (sl == el) return _lines[sl].Substring(sc, ec - sc);
            StringBuilder sb = new StringBuilder();
            sb.Append(_lines[sl].Substring(sc)).Append('\n');
            for (int i = sl + 1; i < el; i++) sb.Append(_lines[i]).Append('\n');
            // Middle lines are copied whole with their breaks, the end line up to the end column.
            sb.Append(_lines[el].Substring(0, ec));
            return sb.ToString();
        }

        private void Order(out int sl, out int sc, out int el, out int ec)
        {
            // Orders caret and anchor so sl, sc is the start and el, ec the end, whichever way the
            // selection was made.
            bool normal = Line < _anchorLine || (Line == _anchorLine && Col < _anchorCol);
            sl = normal ? Line : _anchorLine;
            sc = normal ? Col : _anchorCol;
            el = normal ? _anchorLine : Line;
            ec = normal ? _anchorCol : Col;
        }

        private void Deselect() { _anchorLine = Line; _anchorCol = Col; }

        private static int Indent(string line)
        {
            int i = 0;
            while (i < line.Length && line[i] == ' ') i++;
            return i;
        }

        private void ScrollToCaret()
        {
            if (Line < Top) Top = Line;
            else if (Line >= Top + _rows) Top = Line - _rows + 1;
            Top = Clamp(Top, 0, Math.Max(0, _lines.Count - 1));
            // A margin of four columns: with 58 columns, Left 0 and Col 60, Left becomes 7,
            // leaving the caret 53 columns in.
            if (Col < Left) Left = Math.Max(0, Col - 4);
            else if (Col >= Left + _cols) Left = Col - _cols + 5;
        }

        private bool InArea(int x, int y)
        {
            // Before the first Draw the area is empty, so no click lands.
            return x >= _areaX && x < _areaX + _areaW && y >= _areaY && y < _areaY + _areaH;
        }

        /// <summary>Which line and column a point in the area lands on, the
        /// column being the nearest gap between glyphs.</summary>
        private void PositionAt(int x, int y, out int line, out int col)
        {
            // The 2 pixels above each row's text belong to it: with _textY 19, y = 29 gives
            // (29-19+2)/10 = 1.2, row 1.
            double row = Math.Floor((y - _textY + 2) / (double)LinePitch);
            line = Clamp(Top + (int)row, 0, _lines.Count - 1);
            // Half a cell is added before flooring, so x = _textX+2 gives column 0 and _textX+3
            // column 1.
            col = Clamp((int)Math.Floor((x - _textX + SpaceWidth / 2) / (double)SpaceWidth) + Left, 0, _lines[line].Length);
        }

        private static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }

        // Size of one glyph cell in pixels.
        private const int SpaceWidth = 6;
        private const int LinePitch = 10;

        /// <summary>Draw the editor area: line numbers, the coloured source, the
        /// selection, the caret, the errored line and a scrollbar.</summary>
        public void Draw(Surface s, int x, int y, int w, int h, bool caretOn)
        {
            // The tallest line number sets how far the text sits from the gutter.
            int gutter = Math.Max(3, _lines.Count.ToString().Length) * SpaceWidth + 4;
            _areaX = x;
            _areaY = y;
            _areaW = w;
            _areaH = h;
            _textX = x + gutter + 4;
            _textY = y + 3;
            // Rows and columns fixed here are what paging, scrolling and clicks use until the next
            // Draw.
            _rows = Math.Max(1, (h - 3) / LinePitch);
            _cols = Math.Max(1, (w - gutter - 8) / SpaceWidth);
            if (Top > Math.Max(0, _lines.Count - 1)) Top = Math.Max(0, _lines.Count - 1);

            s.RectFill(x, y, w, h, 0);
            // Must precede the loop, which reads _states for every drawn line.
            ColourStates();
            Order(out int sl, out int sc, out int el, out int ec);
            bool selected = HasSelection;
            for (int r = 0; r < _rows; r++)
            {
                int line = Top + r;
                if (line >= _lines.Count) break;
                int py = _textY + r * LinePitch;
                string number = (line + 1).ToString();
                bool errored = line == ErrorLine - 1;
                int shade = errored ? 5 : (line == Line) ? 3 : 1;
                if (errored) s.RectFill(x, py - 2, 2, 10, 5);
                s.Print(number, x + gutter - 2 - PixelFont.Width(number), py, shade, 1);

                string text = _lines[line];
                if (selected && line >= sl && line <= el)
                {
                    // Lines before the end line are shaded one column past their text, showing the
                    // break as selected.
                    int from = line == sl ? sc : 0, to = line == el ? ec : text.Length + 1;
                    // Clipped to the visible columns.
                    from = Math.Max(from, Left);
                    to = Math.Min(to, Left + _cols);
                    if (to > from) s.RectFill(_textX + (from - Left) * SpaceWidth - 1, py - 2, (to - from) * SpaceWidth, 10, 11);
                }
                // Underlines the errored line's visible text.
                if (errored && text.Length > Left) s.Line(_textX, py + 8, _textX + Math.Min(text.Length - Left, _cols) * SpaceWidth - 2, py + 8, 5);
                if (_colours.Length < text.Length) _colours = new byte[text.Length * 2];
                // Each line is coloured from the state it starts in, as worked out by
                // ColourStates.
                LuaColours.Colour(text, _states[line], _colours);
                int last = Math.Min(text.Length, Left + _cols);
                for (int i = Left; i < last; i++) PixelFont.DrawChar(s, text[i], _textX + (i - Left) * SpaceWidth, py, _colours[i]);
                // A dot at the right edge marks a line running past the view.
                if (text.Length > Left + _cols) s.Pset(x + w - 6, py + 3, 2);
            }
            // Col may equal Left + _cols, so a caret just past the last visible column is still
            // drawn.
            if (caretOn && Line >= Top && Line < Top + _rows && Col >= Left && Col <= Left + _cols)
                s.RectFill(_textX + (Col - Left) * SpaceWidth - 1, _textY + (Line - Top) * LinePitch - 2, 1, 10, 9);
            if (_lines.Count > _rows)
            {
                // With h 200, 100 lines and 20 rows: track 196, thumb 39, and Top 40 places it
                // 157*40/80 = 78 down.
                int track = h - 4, thumb = Math.Max(6, track * _rows / _lines.Count);
                int place = (track - thumb) * Top / Math.Max(1, _lines.Count - _rows);
                s.RectFill(x + w - 3, y + 2, 2, track, 1);
                s.RectFill(x + w - 3, y + 2 + Math.Min(place, track - thumb), 2, thumb, 2);
            }
        }

        // Comments and strings can run across lines, so the state each line
        // starts in is worked out again from the top once the text changed.
        private void ColourStates()
        {
            // Rebuilt only when the text changed or the line count differs from the cached one.
            if (!_statesDirty && _states.Count == _lines.Count) return;
            _states.Clear();
            int state = 0;
            foreach (string line in _lines)
            {
                _states.Add(state);
                if (_colours.Length < line.Length) _colours = new byte[line.Length * 2];
                state = LuaColours.Colour(line, state, _colours);
            }
            _statesDirty = false;
        }
    }
}
