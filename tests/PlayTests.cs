/*
 * Tests play mode through the window harness. It checks that the bundled cart plays by default,
 * that keys, drawn shell buttons and the mouse reach the cart, that the pause menu works, and what
 * a failed cart offers. Logged counts cart log lines over the captured log.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SoapBox.Tests;

public class PlayTests : Session
{
    /// <summary>
    /// Counts lines that read exactly "cart: " plus text; text goes into the pattern unescaped.
    /// </summary>
    int Logged(string text) => Regex.Matches(Log.ToString(), "cart: " + text + "\r?\n").Count;

    [Fact]
    public void TheBundledCartPlaysWhenNoCartWasOpenedBefore()
    {
        Open("wait 30");
        Assert.Equal("bubble pop", Runner.Cart.Name);
        Assert.True(Get<bool>("_power"));
        Assert.Contains((byte)11, Runner.Shown.Pixels);

    }

    [Fact]
    public void KeysDrawnButtonsAndTheMouseReachTheCart()
    {
        Cart("function _update()\n" +
             " for _, b in ipairs({'left', 'right', 'up', 'down', 'a', 'b'}) do if btnp(b) then log(b) end end\n" +
             " if mousep() then local x, y = mouse() log('click', x, y) end\nend");
        // Z, M and W reach the cart as a, b and up.
        Open("key Z", "key M", "key W");
        Assert.Equal(new[] { 1, 1, 1 }, new[] { Logged("a"), Logged("b"), Logged("up") });

        // Holding Space, which also counts as a, logs the press and then repeats.
        Do("down Space", "wait 40", "up Space");
        int held = Logged("a");
        Assert.True(held >= 4);
        // The drawn b button and a point 7 right of the pad's centre press b and right.
        Do(Click(OnShell(Handheld.BX, Handheld.BY)), Click(OnShell(Handheld.PadX + 7, Handheld.PadY)));
        Assert.Equal(2, Logged("b"));
        Assert.Equal(1, Logged("right"));
        // OnScreen gives cart pixel coordinates, which mouse() reports back.
        Do(Click(OnScreen(10, 20)));
        Assert.Equal(1, Logged("click 10 20"));

        // A click outside the window cuts the power, so Z no longer reaches the cart.
        Do("click 300 700", "key Z");
        Assert.Equal(held, Logged("a"));
        Assert.False(Get<bool>("_power"));
        // The click on the screen is not passed to the cart, yet the next X reaches it as b.
        Do(Click(OnScreen(10, 20)), "key X");
        Assert.Equal(1, Logged("click 10 20"));
        Assert.Equal(3, Logged("b"));
    }

    [Fact]
    public void ThePauseMenuWorksByKeysAndByMouse()
    {
        Open("key Escape");
        Assert.Equal("Menu", State("_card"));
        Assert.False(Get<bool>("_power"));
        // Escape opens the menu and cuts the power; the third item opens the editor.
        Do("key DownArrow", "key DownArrow", "key Return");
        Assert.Equal("Edit", State("_mode"));

        Do("key Escape");
        Do(Click(OnShell(Handheld.MenuX, Handheld.MenuY)));
        Assert.Equal("Menu", State("_card"));
        Runner before = Runner;
        // Screen point (80, 56) picks menu item 1, which makes a new Runner and closes the card.
        Do(Click(OnScreen(80, 56)));
        Assert.NotSame(before, Runner);
        Assert.Equal("None", State("_card"));

        Do("key Return", "key X");
        Assert.Equal("None", State("_card"));
        // Going up from the first item and choosing it closes the console.
        Do("key Return", "key UpArrow", "key Z");
        Assert.False(IsOpen);
    }

    [Fact]
    public void AFailedCartShowsItsErrorAndRestartsOrOpensTheEditorAtItsLine()
    {
        Cart("x = 1\nfunction _update()\n  x = x + nil\nend");
        Open("wait 5");
        Assert.Equal(3, Runner.ErrorLine);
        Assert.False(Get<bool>("_power"));
        Runner failed = Runner;
        // After an error, Z makes a new Runner.
        Do("key Z");
        Assert.NotSame(failed, Runner);
        Do(Click(OnShell(Handheld.BX, Handheld.BY)));
        Assert.Equal("Edit", State("_mode"));
        Assert.Equal(3, Edit.Code.ErrorLine);
        // The error line is 3 while the caret line is 2, so ErrorLine counts from 1 and Line from
        // 0.
        Assert.Equal(2, Edit.Code.Line);
        Assert.True(Edit.Saying(UnityEngine.Time.unscaledTimeAsDouble));
    }
}
