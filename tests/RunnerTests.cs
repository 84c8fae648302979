/*
 * Tests Runner directly, with no window. Each Run builds a Runner over inline code and ticks it,
 * while the cart's log lines gather in _log through the callback. The tests cover call order, time
 * keeping, API results, button repeat, errors, and the guard against loops that never end.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace SoapBox.Tests;

public class RunnerTests
{
    readonly List<string> _log = new();

    /// <summary>
    /// Ticks steps times at 1/60 second; with steps 0 it only builds the runner.
    /// </summary>
    Runner Run(string code, int steps = 1)
    {
        var runner = new Runner(new Cart { Code = code }, _log.Add);
        for (var i = 0; i < steps; i++) runner.Tick(1.0 / 60, 1);
        return runner;
    }

    [Fact]
    public void MainAndInitRunOnceThenUpdatesKeepTimeAndEachDrawIsShownWhole()
    {
        var runner = Run("log('main')\nfunction _init() log('init') end\nn = 0\n" +
                         "function _update() n = n + 1 end\nfunction _draw() cls(n % 16) log(n, time()) end", 60);
        Assert.Equal(new[] { "cart: main", "cart: init" }, _log.GetRange(0, 2));
        // Sixty updates at 1/60 give n 60 and time 1, so cls(60 % 16) fills Shown with 12.
        Assert.Equal("cart: 60 1", _log[^1]);
        Assert.Equal(60 % 16, runner.Shown.Pixels[0]);

        runner.Tick(10, 1);   // a long pause owes no more than a quarter second
        // The capped quarter second adds 15 updates, giving n 75 and time 1.25.
        Assert.Equal("cart: 75 1.25", _log[^1]);
    }

    [Fact]
    public void TheCartApiDrawsReadsAndCountsAsDocumented()
    {
        Run("sset(8, 0, 7) fset(1, 2, true) mset(3, 4, 1)\n" +
            "log(sget(8, 0), fget(1), fget(1, 2), mget(3, 4), mget(200, 0))\n" +
            "camera(1, 1) pset(5, 5, 9) camera() log(pget(4, 4))\n" +
            "pal(9, 5) pset(0, 0, 9) pal() log(pget(0, 0))\n" +
            "cls(1) spr(1, 10, 10) log(pget(10, 10)) palt(7) cls(1) spr(1, 10, 10) palt() log(pget(10, 10))\n" +
            "cls() map(3, 4, 20, 0, 1, 1) log(pget(20, 0))\n" +
            "clip(0, 0, 2, 2) rectf(0, 0, 10, 10, 8) clip() log(pget(1, 1), pget(3, 3))\n" +
            "log(flr(-2.5), mid(5, 1, 3), sgn(-3), rnd({4}), color(6), color(), print('hi', 0, 0), btn('a'))");
        // spr(1) shows the pixel set at sheet (8, 0), and palt(7) lets the cls colour 1 through.
        // mget off the map gives 0. color returns the pen it replaces, so the second call gives
        // back 6, and print returns 12, two glyphs of 6.
        Assert.Equal(new[]
        {
            "cart: 7 4 true 1 0", "cart: 9", "cart: 5", "cart: 7", "cart: 1", "cart: 7",
            "cart: 8 0", "cart: -3 3 -1 4 3 6 12 false",
        }, _log);
    }

    [Fact]
    public void ButtonsPressedBetweenStepsCountOnceThenRepeatWhileHeld()
    {
        var runner = Run("function _update() if btnp('a') then log(time()) end end");
        runner.Controls.SetHeld(1 << Controls.A);
        // A press and release between ticks still counts once.
        runner.Controls.SetHeld(0);
        for (var i = 0; i < 30; i++) runner.Tick(1.0 / 60, 1);
        Assert.Single(_log);
        runner.Controls.SetHeld(1 << Controls.A);
        for (var i = 0; i < 30; i++) runner.Tick(1.0 / 60, 1);
        Assert.Equal(1 + 1 + 4, _log.Count);   // the press, then repeats 15 steps on and every 4
    }

    [Fact]
    public void ErrorsKeepTheCartsLineAndStrayYieldsStopTheCart()
    {
        var runner = Run("x = 1\n\nx = x .. {}");
        Assert.Equal(3, runner.ErrorLine);
        Assert.StartsWith("attempt to concatenate", runner.Error);

        // A yield at the top level becomes the cart's error, not a crash.
        runner = Run("coroutine.yield()");
        Assert.Equal("coroutine.yield() was called outside a coroutine", runner.Error);

        // A syntax error is reported, while a well-formed empty _draw has none.
        runner = Run("function _draw(", 2);
        Assert.NotNull(runner.Error);
        Assert.Null(Run("function _draw() end", 2).Error);
    }

    [Fact]
    public void ALoopThatNeverEndsIsBusyAfterASecondAndStopsAfterTen()
    {
        // With steps 0, no update has run yet.
        var runner = Run("function _update()\n  while true do end\nend", 0);
        var clock = Stopwatch.StartNew();
        var busy = false;
        // The 20-second limit keeps the test from hanging if the guard never fires.
        while (runner.Error == null && clock.Elapsed.TotalSeconds < 20)
        {
            runner.Tick(1.0 / 60, 0.25);
            busy |= runner.Busy;
        }
        Assert.True(busy);
        Assert.Equal(2, runner.ErrorLine);
        Assert.Contains("loop that never ends", runner.Error);
        Assert.InRange(clock.Elapsed.TotalSeconds, 9, 12);
    }
}
