/*
 * Runs the mod inside a scripted game. Start resets the engine and screen, enters the world scene
 * (which adds the game's objects) and adds the SoapBox plug-in to an object kept across scene
 * loads. Step splits one text line into a verb, the raw rest and space-split arguments. Do maps
 * the verb onto Engine input calls, most followed by one Engine.Frame, so every step advances at
 * least one frame. Start must come before steps that touch the game, since they need its objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game and its loader around the mod: a world scene with the game's objects, the plug-in loaded
/// as the loader would, and steps a player would take, one a line.
/// </summary>
public static class Host
{
    const int WorldScene = 2;

    /// <summary>A fresh engine and screen, the world scene with the game's objects, and the plug-in loaded.</summary>
    public static void Start(int width = 1920, int height = 1080)
    {
        // Reset comes first so no keys, buttons or typing carry over from an earlier run; the two
        // static flags below are cleared for the same reason.
        Engine.Reset();
        Screen.SetResolution(width, height, false);
        PanelStack.Hidden = false;
        ShellLink.ConsoleTyping = false;
        Enter(WorldScene);
        // The plug-in is the first type in the SoapBox assembly that carries BepInPlugin; with
        // none, First throws.
        Type plugin = Assembly.Load("SoapBox").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var manager = new GameObject("BepInEx_Manager");
        // Kept across LoadScene so the scene step doesn't destroy the plug-in.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent(plugin);
    }

    public static void Run(IEnumerable<string> lines)
    {
        foreach (string line in lines) Step(line);
    }

    /// <summary>One step; blank lines and lines starting with # do nothing.</summary>
    public static void Step(string line)
    {
        string text = line.Trim();
        if (text.Length == 0 || text.StartsWith("#")) return;
        int space = text.IndexOf(' ');
        string verb = space < 0 ? text : text.Substring(0, space);
        // Rest is cut from the line with only its leading spaces removed, so trailing spaces reach
        // type: "type my " types three characters. The index found in the trimmed text still fits,
        // because TrimStart removes the same leading spaces as Trim.
        string rest = space < 0 ? "" : line.TrimStart().Substring(space + 1);
        string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (!Do(verb, rest, args)) throw new FormatException("no such step");
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
        {
            throw new ArgumentException($"Bad step \"{line}\": {e.Message}", e);
        }
    }

    static bool Do(string verb, string rest, string[] args)
    {
        switch (verb)
        {
            case "wait": for (int i = Int(args, 0); i > 0; i--) Engine.Frame(); break;
            case "key":
                // Held for one frame and released on the next, so the mod sees the key go down and
                // then up.
                Engine.SetKey(Key(args), true); Engine.Frame();
                Engine.SetKey(Key(args), false); Engine.Frame();
                break;
            case "down": Engine.SetKey(Key(args), true); Engine.Frame(); break;
            case "up": Engine.SetKey(Key(args), false); Engine.Frame(); break;
            case "type": Engine.Type(rest); Engine.Frame(); break;
            case "move": Engine.MoveMouse(Int(args, 0), Int(args, 1)); Engine.Frame(); break;
            case "press":
            case "release":
                // No argument means the left button, 0, and "right" means button 1; any other
                // argument is not a step.
                if (args.Length > 0 && args[0] != "right") return false;
                Engine.SetMouseButton(args.Length > 0 ? 1 : 0, verb == "press"); Engine.Frame();
                break;
            case "click":
                Do("move", rest, args);
                Do("press", "", new string[0]);
                Do("release", "", new string[0]);
                break;
            case "scroll":
                Engine.Scroll(float.Parse(args[0], CultureInfo.InvariantCulture)); Engine.Frame();
                break;
            case "clipboard": GUIUtility.systemCopyBuffer = rest; break;
            // Exactly one argument is taken, else Game gets an empty word, which ends as a bad
            // step either way.
            case "game": return Game(args.Length == 1 ? args[0] : "");
            case "scene": Enter(Int(args, 0)); break;
            case "screen": Screen.SetResolution(Int(args, 0), Int(args, 1), false); break;
            case "shot":
                if (args.Length == 0) return false;
                // The file name is the whole rest, so it may hold spaces; the frame run here is
                // the one captured.
                ScreenCapture.CaptureScreenshot(rest.Trim()); Engine.Frame(); break;
            default: return false;
        }
        return true;
    }

    /// <summary>Typing, a menu and the store add up; free clears them all.</summary>
    static bool Game(string what)
    {
        // Hiding and showing the panels works in any scene, so it is handled before the game's
        // objects are needed.
        if (what == "hide" || what == "show") { PanelStack.Hidden = what == "hide"; return true; }
        TaskManager game = TaskManager.I;
        if (game == null) throw new FormatException("the game's objects are not in this scene");
        switch (what)
        {
            case "typing": game.IsWriting = true; break;
            case "menu": game.LockState = LockState.Menu; break;
            case "store": game.LockState = LockState.Store; break;
            case "free": game.IsWriting = false; game.LockState = LockState.Inactive; break;
            default: return false;
        }
        return true;
    }

    /// <summary>Loads the scene; the world's objects come back in the world scene.</summary>
    static void Enter(int scene)
    {
        SceneManager.LoadScene(scene);
        if (scene != WorldScene) return;
        new GameObject("TaskManager").AddComponent<TaskManager>();
        new GameObject("Player").AddComponent<PlayerMovement>();
        new GameObject("Main Camera").AddComponent<CameraZoom>();
    }

    static int Int(string[] args, int i) => int.Parse(args[i], CultureInfo.InvariantCulture);

    static KeyCode Key(string[] args)
    {
        // Needs exactly one argument that is a defined name. IsDefined drops numbers outside the
        // enum, and the digit check drops numbers inside it, so "97" is refused though it equals
        // A; TryParse here is case-sensitive.
        if (args.Length != 1 || !Enum.TryParse(args[0], out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) ||
            char.IsDigit(args[0][0]))
            throw new FormatException("not a key name");
        return key;
    }
}
