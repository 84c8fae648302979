/*
 * Tests the editing and naming rules without the window. CodeEditor takes one EditorInput per
 * Update, and its keys are applied in order. LuaColours carries a state from line to line.
 * LineInput, the hit tests and CartFiles are checked on fixed inputs.
 */
using System.IO;
using Xunit;

namespace SoapBox.Tests;

/// <summary>The rules under the jobs: the editor's edits, colours and hit tests, and cart names.</summary>
public class RulesTests
{
    static EditorInput Keys(params EditKey[] keys)
    {
        var input = new EditorInput();
        input.Keys.AddRange(keys);
        return input;
    }

    /// <summary>
    /// Now stamps the frame's time, which undo merging compares.
    /// </summary>
    static EditorInput Typed(string text, double now = 0)
    {
        var input = new EditorInput { Now = now };
        input.Text.Append(text);
        return input;
    }

    [Fact]
    public void EnterIndentsAfterAnOpeningLineAndBackspaceAndTabKeepToTabStops()
    {
        var code = new CodeEditor();
        code.Load("function f(a) -- go");
        // The trailing comment does not stop the indent after an opening function line.
        code.Update(Keys(EditKey.End, EditKey.Enter));
        Assert.Equal("function f(a) -- go\n  ", code.Text);
        code.Update(Typed("   x"));
        // Typing "   x" after the indent leaves 5 spaces. Home stops before the x, and Backspace
        // deletes back to tab stop 4.
        code.Update(Keys(EditKey.Home, EditKey.Backspace));
        Assert.Equal("function f(a) -- go\n    x", code.Text);
        // Shift+Tab takes the line from 4 spaces back to the stop at 2.
        code.Update(new EditorInput { Shift = true, Keys = { EditKey.Tab } });
        Assert.Equal("function f(a) -- go\n  x", code.Text);
        code.Update(Keys(EditKey.End, EditKey.Enter));
        Assert.Equal("function f(a) -- go\n  x\n  ", code.Text);
    }

    [Fact]
    public void UpAndDownAimAtTheColumnOfTheLastEditOrMove()
    {
        var code = new CodeEditor();
        code.Load("-- edit test here\nfunction _draw()");
        // Deleting " here" leaves the caret at column 12, and Down keeps that column: "function
        // _dr" is 12 characters.
        code.Update(Keys(EditKey.End, EditKey.Backspace, EditKey.Backspace, EditKey.Backspace, EditKey.Backspace,
            EditKey.Backspace, EditKey.Down));
        code.Update(Typed("|"));
        Assert.Equal("-- edit test\nfunction _dr|aw()", code.Text);
    }

    [Fact]
    public void TypingMergesIntoOneUndoStepUntilAPauseOrAMove()
    {
        var code = new CodeEditor();
        code.Load("");
        code.Update(Typed("ab", 0));
        code.Update(Typed("c", 1));
        // "c" comes one second after "ab" and merges; "d" comes after a two-second pause and
        // starts a new step.
        code.Update(Typed("d", 3));
        code.Update(new EditorInput { Undo = true });
        Assert.Equal("abc", code.Text);
        code.Update(new EditorInput { Undo = true });
        Assert.Equal("", code.Text);
        code.Update(new EditorInput { Redo = true });
        code.Update(Keys(EditKey.Left));
        // Only 0.1 after "d", yet the Left move still starts a new step.
        code.Update(Typed("x", 3.1));
        code.Update(new EditorInput { Undo = true });
        Assert.Equal("abc", code.Text);
        code.Update(new EditorInput { Copy = true });
        // Copying with nothing selected takes the whole line with a newline.
        Assert.Equal("abc\n", code.CopyText);
    }

    [Fact]
    public void CtrlArrowsMoveByWordsAndPunctuationRuns()
    {
        var code = new CodeEditor();
        code.Load("foo.bar  = baz");
        code.Update(new EditorInput { Ctrl = true, Keys = { EditKey.End, EditKey.Left } });
        Assert.Equal(11, code.Col);
        // In "foo.bar  = baz", Ctrl+Left goes from 11 to the "=" run at 9 and then to "bar" at 4.
        code.Update(new EditorInput { Ctrl = true, Keys = { EditKey.Left, EditKey.Left } });
        Assert.Equal(4, code.Col);
        code.Update(new EditorInput { Ctrl = true, Keys = { EditKey.Right } });
        // Ctrl+Right skips "bar" and the spaces and stops at the "=" at 9.
        Assert.Equal(9, code.Col);
    }

    [Fact]
    public void LongStringsAndCommentsColourAcrossLines()
    {
        var colours = new byte[64];
        // The returned state carries the open level-2 long bracket to the next line.
        int state = LuaColours.Colour("x = [==[ a", 0, colours);
        Assert.Equal(LuaColours.Text, colours[4]);
        // "]]" does not close level 2. "]==]" at 9..12 does, so index 12 is still Text, 14 is
        // plain, and "--[[" starts a comment at 16.
        state = LuaColours.Colour("]] still ]==] y --[[ c", state, colours);
        Assert.Equal(LuaColours.Text, colours[12]);
        Assert.Equal(LuaColours.Plain, colours[14]);
        Assert.Equal(LuaColours.Comment, colours[16]);
        // "]]" ends the comment and the state goes back to 0. cls after a dot stays Plain at 5,
        // 1e-3 is a Number at 11, and the bare cls at 14 is a Function.
        state = LuaColours.Colour("]] t.cls 1e-3 cls", state, colours);
        Assert.Equal(0, state);
        Assert.Equal(LuaColours.Comment, colours[1]);
        Assert.Equal(LuaColours.Plain, colours[5]);
        Assert.Equal(LuaColours.Number, colours[11]);
        Assert.Equal(LuaColours.Function, colours[14]);
    }

    [Fact]
    public void TheNameFieldKeepsToOneLineAndItsLength()
    {
        var name = new LineInput { Max = 6 };
        // Set turns the line break into a space and cuts the text to Max.
        name.Set("ab\ncdefgh");
        Assert.Equal("ab cde", name.Text);
        name.Update(Keys(EditKey.Home, EditKey.Delete, EditKey.Delete, EditKey.Delete));
        // After three Deletes, "cde" leaves 3 free characters, and only "xyz" of the paste fits.
        // Update returns true on Enter.
        Assert.True(name.Update(new EditorInput { Paste = true, Clipboard = "xyz\r\nw", Keys = { EditKey.Enter } }));
        Assert.Equal("xyzcde", name.Text);
    }

    [Fact]
    public void HitTestsFollowWhatIsDrawn()
    {
        Assert.Equal(Handheld.Buttons.Right, Handheld.ButtonAt(Handheld.PadX + 8, Handheld.PadY));
        Assert.Equal(Handheld.Buttons.None, Handheld.ButtonAt(Handheld.PadX - 8, Handheld.PadY - 8));
        Assert.Equal(Handheld.Buttons.A, Handheld.ButtonAt(Handheld.AX + 4, Handheld.AY + 4));
        Assert.Equal(Handheld.Buttons.Menu, Handheld.ButtonAt(Handheld.MenuX, Handheld.MenuY));
        Assert.Equal(1, Overlay.MenuItemAt(80, 53));
        Assert.Equal(-1, Overlay.MenuItemAt(80, 97));
        Assert.Equal(Header.Button.Edit, Header.HitTest(260, 200, 6));
        Assert.Equal(Header.Button.None, Header.HitTest(260, 200, 12));
        // Wrap breaks at spaces within 8 characters, keeps the blank line, and cuts a longer word
        // at 8.
        Assert.Equal(new[] { "a long", "message", "", "cut-at-e", "ight" }, Overlay.Wrap("a long message\n\ncut-at-eight", 8));
    }

    [Fact]
    public void CartNamesAndFilesStayFreeAndSafe()
    {
        string dir = Directory.CreateTempSubdirectory("soapbox").FullName;
        File.WriteAllText(Path.Combine(dir, "a-b.soap"), "");
        // "a/b.." becomes "a-b"; since a-b.soap already exists, " 2" is added.
        Assert.Equal(Path.Combine(dir, "a-b 2.soap"), CartFiles.FreePath(dir, "a/b.."));
        // A name of only dots and spaces falls back to "cart".
        Assert.Equal("cart", CartFiles.SafeFileName(" .. "));
        // Names compare without case, so the next free number is 3.
        Assert.Equal("Bubble 3", CartFiles.FreeName(new[] { new CartFiles.Entry { Name = "bubble" },
            new CartFiles.Entry { Name = "BUBBLE 2" } }, "Bubble"));
        Directory.Delete(dir, true);
        // Only the info section's name is read, with its spaces trimmed.
        Assert.Equal("bubble pop", Cart.ReadName("== code ==\nname: no\n== info ==\nname:  bubble pop \n== code =="));
    }
}
