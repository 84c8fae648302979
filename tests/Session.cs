using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoapBox.Tests;

/// <summary>
/// A game as a player has it: the host example started with the mod loaded, its settings, carts and
/// bundled cart in a folder of the test's own, and what it logs kept.
/// </summary>
public abstract class Session : IDisposable
{
    private protected readonly string Dir = Directory.CreateTempSubdirectory("soapbox").FullName;
    private protected readonly StringWriter Log = new();
    readonly TextWriter _console = Console.Out;

    protected Session()
    {
        Console.SetOut(Log);
        Paths.GameRootPath = Dir;
        Host.Start();
        File.Copy(Path.Combine(Plugin.ModFolder, "bubble-pop.soap"), Path.Combine(Dir, "bubble-pop.soap"));
        Plugin.ModFolder = Dir;
    }

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(_console);
        Directory.Delete(Dir, true);
    }

    private protected static Settings S => Plugin.Settings;
    private protected string Carts => Path.Combine(Dir, "carts");

    /// <summary>Runs steps; a point given by At is placed on the window as it is laid out at that step.</summary>
    private protected static void Do(params string[] steps)
    {
        foreach (string step in steps)
            Host.Step(Regex.Replace(step, @"@(-?\d+),(-?\d+)", m =>
            {
                Rect panel = Get<Rect>("_panel");
                int scale = Get<int>("_scale");
                return $"{panel.x + int.Parse(m.Groups[1].Value) * scale + scale / 2} " +
                       $"{panel.y + int.Parse(m.Groups[2].Value) * scale + scale / 2}";
            }));
    }

    /// <summary>Opens the console with the controls card already seen.</summary>
    private protected static void Open(params string[] then)
    {
        S.ControlsSeen.Value = true;
        Do("key F8", "wait 2");
        Do(then);
    }

    /// <summary>Writes a cart of the player's own and makes it the one the console opens.</summary>
    private protected string Cart(string code, string name = "test")
    {
        string path = Path.Combine(Carts, name + ".soap");
        Directory.CreateDirectory(Carts);
        File.WriteAllText(path, "== info ==\nname: " + name + "\n== code ==\n" + code + "\n");
        S.LastCart.Value = path;
        return path;
    }

    private protected static ConsoleWindow Window =>
        (ConsoleWindow)typeof(ConsoleWindow).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>One of the window's own fields.</summary>
    private protected static T Get<T>(string field) =>
        (T)typeof(ConsoleWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);

    private protected static string State(string field) => Get<object>(field).ToString();
    private protected static bool IsOpen => Get<bool>("_open");
    private protected static Runner Runner => Get<Runner>("_runner");
    private protected static EditView Edit => Get<EditView>("_edit");

    /// <summary>An art pixel of the window, placed when its step runs.</summary>
    private protected static string At(int x, int y) => $"@{x},{y}";

    /// <summary>A point of the handheld's shell, below the header and the gap.</summary>
    private protected static string OnShell(int x, int y) => At(x, y + Header.Height + 2);

    /// <summary>A point of the cart's screen.</summary>
    private protected static string OnScreen(int x, int y) => OnShell(Runner.Left + x, Runner.Top + y);

    private protected static string Click(string at) => "click " + at;
}
