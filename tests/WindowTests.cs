/*
 * Tests ConsoleWindow inside the game through the Session harness. It covers settings, keeping one
 * window across scenes, toggling, the first-open controls card, header buttons, and dragging and
 * resetting the position. It also covers when the console holds the game's keys and mouse. "game"
 * steps set the game's state, which is read back from PlayerMovement and CameraZoom.
 */
using System.IO;
using OnTogetherMods.Shared;
using UnityEngine;
using Xunit;

namespace SoapBox.Tests;

public class WindowTests : Session
{
    [Fact]
    public void LoadBindsTheSettingsAndKeepsOneWindowAcrossScenes()
    {
        Assert.Contains("Soap Box is loaded.", Log.ToString());
        Assert.Equal(KeyCode.F8, S.WindowKey.Value);
        ConsoleWindow window = Window;
        // The same window survives two scene changes, and F8 still opens it.
        Do("scene 1", "scene 2", "key F8");
        Assert.Same(window, Window);
        Assert.True(IsOpen);
    }

    [Fact]
    public void TheHotkeyTheIconAndTheCloseButtonToggleTheConsole()
    {
        Open();
        Assert.True(IsOpen);
        // Opening the console sits the player down.
        Assert.True(PlayerMovement.I.IsSitting);
        Do("key F8");
        Assert.False(IsOpen);

        // While the game is typing, F8 does nothing. The icon at (22, 22) then opens the console,
        // and header point (250, 6) closes it.
        Do("game typing", "key F8");
        Assert.False(IsOpen);
        Do("game free", "click 22 22");
        Assert.True(IsOpen);
        Do(Click(At(250, 6)));
        Assert.False(IsOpen);

        // A scene change closes the open console.
        Do("key F8", "scene 1", "wait 1");
        Assert.False(IsOpen);
    }

    [Fact]
    public void TheControlsCardShowsOnTheFirstOpenOnlyAndTheHelpButtonTogglesIt()
    {
        Do("key F8");
        Assert.Equal("Help", State("_card"));
        // The first open shows the Help card and writes ControlsSeen to the config file.
        Assert.True(S.ControlsSeen.Value);
        Assert.Contains("ControlsSeen = true", File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "SoapBox.cfg")));
        Do("key Z");
        Assert.Equal("None", State("_card"));

        Do("key F8", "key F8");
        Assert.Equal("None", State("_card"));
        Do(Click(At(226, 6)));
        Assert.Equal("Help", State("_card"));
        Do(Click(At(226, 6)));
        Assert.Equal("None", State("_card"));
        Do(Click(At(226, 6)));
        Assert.Equal("Help", State("_card"));
        // Header point (226, 6) toggles the card, and a click on the screen closes it.
        Do(Click(OnScreen(90, 60)));
        Assert.Equal("None", State("_card"));
    }

    [Fact]
    public void HeaderButtonsCycleTheSizeAndShellAndOpenTheShelfAndEditor()
    {
        Open();
        // Header point (238, 6) steps the size: one click gives Large, and two more come back to
        // Medium. Point (214, 6) changes the shell.
        Do(Click(At(238, 6)));
        Assert.Equal(WindowSize.Large, S.Size.Value);
        Do(Click(At(238, 6)));
        Do(Click(At(238, 6)));
        Assert.Equal(WindowSize.Medium, S.Size.Value);
        Do(Click(At(214, 6)));
        Assert.Equal(Handheld.Shell.Aqua, S.Shell.Value);

        Do("move " + At(250, 6));
        Assert.Equal(Header.Button.Close, Get<Header.Button>("_hover"));
        // Hovering the close button turns header pixel (251, 1) to 1.
        Assert.Equal(1, Get<Surface>("_header").Pget(251, 1));
        Do(Click(At(20, 6)));
        Assert.Equal("Shelf", State("_card"));
        Do(Click(At(202, 6)));
        Assert.Equal("Edit", State("_mode"));
    }

    [Fact]
    public void DraggingTheTitleRowMovesTheWindowAndADoubleClickPutsItBack()
    {
        Open();
        Do("move " + At(150, 6), "press", "move 600 300", "release");
        // The panel keeps the grab offset: 150 header pixels at scale 3 plus 1, so x = 600-451 =
        // 149.
        Assert.Equal(new Rect(600 - 150 * 3 - 1, 300 - 6 * 3 - 1, 780, 519), Get<Rect>("_panel"));
        Assert.Equal(600 - 150 * 3 - 1, S.WindowX.Value);

        // The 30 waits keep the earlier press from counting toward the double click, which stores
        // -1; the next frame puts the panel back at x 1120.
        Do("wait 30", Click(At(150, 6)), Click(At(150, 6)));
        Assert.Equal(-1f, S.WindowX.Value);
        Do("wait 1");
        Assert.Equal(1120, Get<Rect>("_panel").x);

        S.Size.Value = WindowSize.Large;
        Do("screen 1000 1080", "wait 1");
        // Large on a 1000-pixel-wide screen settles on scale 3.
        Assert.Equal(3, Get<int>("_scale"));
    }

    [Fact]
    public void TheConsoleHoldsTheGamesKeysAndMouseOnlyWhileItShouldAndBlocksClicksOverIt()
    {
        Open("down RightArrow", "wait 30");
        // While the console holds the keys, the arrow key does not move the player, and the
        // blocker covers the panel.
        Assert.Equal(0, PlayerMovement.I.Position.x);
        Assert.True(Get<ClickBlocker>("_blocker").Shown);
        Assert.Equal(Get<Rect>("_panel"), Get<ClickBlocker>("_blocker").Rect);

        Do("move " + OnScreen(90, 60), "scroll 1");
        // Scrolling over the panel leaves the game's zoom at 10; after a click outside, the keys
        // and the scroll reach the game again.
        Assert.Equal(10f, CameraZoom.I.Zoom);
        Do("click 300 700", "scroll 1", "wait 30");
        Assert.False(ConsoleWindow.HoldsKeys);
        Assert.True(PlayerMovement.I.Position.x > 0);
        Assert.Equal(9f, CameraZoom.I.Zoom);

        foreach (string game in new[] { "game typing", "game menu", "game hide" })
        {
            Do("game free", "game show", Click(OnScreen(90, 60)));
            Assert.True(ConsoleWindow.HoldsKeys);
            // Typing, a game menu or hiding each releases the hold.
            Do(game, "wait 1");
            Assert.False(ConsoleWindow.HoldsKeys);
        }
        Do("game free", "game show", Click(OnScreen(90, 60)), "game store", "wait 1");
        Assert.True(ConsoleWindow.HoldsKeys);
        // The store leaves the hold on, but ConsoleTyping releases it.
        ShellLink.ConsoleTyping = true;
        Do("wait 1");
        Assert.False(ConsoleWindow.HoldsKeys);
    }
}
