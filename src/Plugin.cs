using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoapBox
{
    /// <summary>The plug-in the loader starts: settings, the game's input hooks and the console window.</summary>
    [BepInPlugin(Guid, "Soap Box", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SoapBox";

        internal static ManualLogSource Log;
        /// <summary>The folder SoapBox.dll sits in; the bundled carts sit beside it.</summary>
        internal static string ModFolder;
        internal static Settings Settings;

        void Awake()
        {
            Log = Logger;
            ModFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            Settings = new Settings(Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // One window for the whole session, kept when the game changes scenes.
            GameObject host = new GameObject("SoapBox");
            DontDestroyOnLoad(host);
            host.AddComponent<ConsoleWindow>();
            Log.LogInfo("Soap Box is loaded.");
        }
    }
}
