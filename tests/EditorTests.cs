/*
 * Tests the code editor view through the Session harness, which plays scripted steps such as keys,
 * clicks and waits against the whole window. The tests cover opening, editing, the clipboard,
 * undo, error marking, running, autosave, and the copy that a bundled cart gets on its first
 * change. Keys splits "|"-joined steps, so a Ctrl chord reads as one argument.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SoapBox.Tests;

public class EditorTests : Session
{
    /// <summary>
    /// Reads the private instance field _message of the Edit view by reflection; it throws if the
    /// field is missing.
    /// </summary>
    static string Message => (string)typeof(EditView).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Edit);
    /// <summary>
    /// Presses and releases LeftControl around the key, as three steps for Keys to split.
    /// </summary>
    static string Ctrl(string key) => "down LeftControl|key " + key + "|up LeftControl";
    static void Keys(params string[] steps) => Do(steps.SelectMany(s => s.Split('|')).ToArray());
    static CodeEditor Code => Edit.Code;

    [Fact]
    public void ThePencilOpensTheEditorAndEscSavesAndGoesBackKeepingTheCaret()
    {
        string path = Cart("x = 1\ny = 2");
        // Header point (202, 6) is the pencil, used throughout to open the editor.
        Open(Click(At(202, 6)));
        Assert.Equal("Edit", State("_mode"));
        Do("key DownArrow", "key End", "type 3");
        Do("key Escape");
        Assert.Equal("Play", State("_mode"));
        Assert.Equal("x = 1\ny = 23", CartFiles.Load(path).Code);
        Do("key Escape", "key DownArrow", "key DownArrow", "key Return");
        Assert.Equal((1, 6), (Code.Line, Code.Col));
    }

    [Fact]
    public void TypingKeysTheClipboardAndUndoEditTheCode()
    {
        Cart("x = 1");
        Open(Click(At(202, 6)));
        // Enter after "if x then" indents the new line by two spaces.
        Keys(Ctrl("End"), "key Return", "type if x then", "key Return", "type y = 2");
        Assert.Equal("x = 1\nif x then\n  y = 2", Code.Text);
        // Undo removes only the typed "y = 2" and keeps the indent.
        Keys(Ctrl("Z"));
        Assert.Equal("x = 1\nif x then\n  ", Code.Text);
        // Shift+Home selects back to the first non-blank, so the cut takes "y = 2" without the
        // indent.
        Keys(Ctrl("Y"), "down LeftShift", "key Home", "up LeftShift", Ctrl("X"));
        Assert.Equal("y = 2", UnityEngine.GUIUtility.systemCopyBuffer);
        // The clipboard step sets the system clipboard before Ctrl+V. Tab pads "  z = 3" from
        // column 7 to 8, so the three Backspaces take that space, the 3 and a space.
        Keys("clipboard z = 3", Ctrl("V"), "key Tab", "key Backspace", "key Backspace", "key Backspace");
        Assert.Equal("x = 1\nif x then\n  z =", Code.Text);

        // The double click selects the word under the pointer, here the first "x", which the typed
        // "w" replaces.
        Do(Click(At(27, 18)), Click(At(27, 18)));
        Keys("type w", Ctrl("A"), Ctrl("C"));
        Assert.Equal("w = 1\nif x then\n  z =", UnityEngine.GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void TheViewMarksTheErrorLineBlinksTheCaretAndTogglesTheHelpCard()
    {
        // The forty extra comment lines give the view room to scroll.
        Cart("x = nil + 1" + string.Concat(Enumerable.Repeat("\n--", 40)));
        // X, which acts as the b button, opens the editor once the cart has failed.
        Open("wait 2", "key X");
        Assert.Equal(Palette.Red, Edit.Canvas.Pget(0, 16));
        // Sampling 60 frames at the caret finds it alternating between 0 and pink.
        var caret = Enumerable.Range(0, 60).Select(_ => { Do("wait 1"); return Edit.Canvas.Pget(25, 16); }).ToHashSet();
        Assert.Equal(new[] { 0, (int)Palette.Pink }, caret.OrderBy(c => c));

        Do(Click(At(352, 7)));
        Assert.True(Edit.ShowHelp);
        Do("key Q");
        Assert.False(Edit.ShowHelp);
        // One scroll step over the code moves Top by 3 lines.
        Do("move " + At(100, 100), "scroll -1");
        Assert.Equal(3, Code.Top);

        // The new error sits on the last line. Scrolling past the end then leaves Top where it is.
        Keys(Ctrl("Home"), "type --", Ctrl("End"), "key Return", "type x = nil + 1", Ctrl("R"), "wait 2", "key X");
        int top = Code.Top;
        Do("scroll -1");
        Assert.Equal(top, Code.Top);
    }

    [Fact]
    public void RunStartsTheEditedCodeFromAFreshStart()
    {
        Cart("function _draw() cls(1) end");
        Open(Click(At(202, 6)));
        Keys(Ctrl("A"), "type function _draw() cls(5) end", Ctrl("R"), "wait 3");
        Assert.Equal("Play", State("_mode"));
        Assert.All(Runner.Shown.Pixels, p => Assert.Equal(5, p));

        Do(Click(At(202, 6)));
        Keys(Ctrl("A"), "type function _draw() cls(7) end");
        // Header point (320, 7) runs the code as Ctrl+R does.
        Do(Click(At(320, 7)), "wait 3");
        Assert.All(Runner.Shown.Pixels, p => Assert.Equal(7, p));
    }

    [Fact]
    public void ABundledCartIsCopiedOnTheFirstChangeAndTypedCodeSavesAfterTwentySeconds()
    {
        string bundled = File.ReadAllText(Path.Combine(Dir, "bubble-pop.soap"));
        // The first typed change writes a copy named from the cart, and the settings now point at
        // that copy.
        Open(Click(At(202, 6)), "type -- mine");
        string copy = Path.Combine(Carts, "bubble pop.soap");
        Assert.StartsWith("-- mine", CartFiles.Load(copy).Code);
        Assert.False(Get<bool>("_cartBundled"));
        Assert.Equal(copy, S.LastCart.Value);

        // Reading 1200 waits as the test name's twenty seconds, the save comes between 1100 and
        // 1200 waits after the typing.
        Do("type !", "wait 1100");
        Assert.StartsWith("-- mine--", CartFiles.Load(copy).Code);
        Do("wait 100");
        Assert.StartsWith("-- mine!", CartFiles.Load(copy).Code);
        Keys(Ctrl("S"));
        Assert.Equal("saved bubble pop", Message);
        // The bundled file itself stays unchanged.
        Assert.Equal(bundled, File.ReadAllText(Path.Combine(Dir, "bubble-pop.soap")));
    }

    [Fact]
    public void AFailedCopyIsNotRetriedForThirtySecondsUnlessAskedFor()
    {
        // A file at the Carts path makes creating that folder fail.
        File.WriteAllText(Carts, "a file where the folder should be");
        Open(Click(At(202, 6)), "type a", "type b");
        // Splitting on the message gives one more piece than there are occurrences.
        int Failures() => Log.ToString().Split("Couldn't save a copy").Length - 1;
        // The second change does not try again.
        Assert.Equal(1, Failures());
        // Ctrl+S tries again at once.
        Keys(Ctrl("S"));
        Assert.Equal(2, Failures());
        // At the same rate, 1800 waits are the thirty seconds, after which a change tries again.
        Do("wait 1800", "type c");
        Assert.Equal(3, Failures());
    }

    [Fact]
    public void TheDrawingTabsSayTheyComeLater()
    {
        Open(Click(At(202, 6)), Click(At(28, 7)));
        Assert.Equal("drawing sprites comes in the next step", Message);
        Do(Click(At(46, 7)));
        Assert.Equal("making maps comes in the next step", Message);
        Do(Click(At(64, 7)));
        Assert.Equal("making sounds comes in a later step", Message);
    }
}
