/*
 * Binds each player setting to a section and key of the loader's config file once, at
 * construction. An entry keeps the default given here until the file holds a readable value, and
 * setting its Value writes the file back. Folder names the carts folder inside the mod's folder.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace SoapBox
{
    /// <summary>
    /// Saved by member name, so renaming a member leaves a saved size unreadable and the default
    /// comes back.
    /// </summary>
    internal enum WindowSize { Small, Medium, Large }

    /// <summary>What the player sets, kept in the loader's config file.</summary>
    internal sealed class Settings
    {
        public readonly ConfigEntry<string> LastCart;
        public readonly ConfigEntry<KeyCode> WindowKey;
        /// <summary>Where the window was dragged to, in points; -1 keeps it in the panel stack.</summary>
        public readonly ConfigEntry<float> WindowX, WindowY;
        public readonly ConfigEntry<Handheld.Shell> Shell;
        public readonly ConfigEntry<WindowSize> Size;
        public readonly ConfigEntry<bool> PauseWithoutKeys;
        public readonly ConfigEntry<bool> ControlsSeen;
        public readonly ConfigEntry<bool> SitDown;
        public readonly ConfigEntry<bool> ShowIcon;

        /// <summary>
        /// Binding a section and key that is already bound returns the same entry, so a second
        /// Settings on the same file shares these values.
        /// </summary>
        public Settings(ConfigFile config)
        {
            LastCart = config.Bind("Carts", "LastCart", "", "The cart opened last, played on the next open.");
            WindowKey = config.Bind("Window", "WindowKey", KeyCode.F8, "Opens and closes the console.");
            WindowX = config.Bind("Window", "WindowX", -1f, "Left edge of the window in points; -1 stacks it with the panels.");
            WindowY = config.Bind("Window", "WindowY", -1f, "Top edge of the window in points.");
            Shell = config.Bind("Window", "Shell", Handheld.Shell.Pink, "The handheld's colour.");
            Size = config.Bind("Window", "Size", WindowSize.Medium, "How big the window is drawn.");
            PauseWithoutKeys = config.Bind("Play", "PauseWithoutKeys", true, "The cart waits while the console lacks the keys.");
            ControlsSeen = config.Bind("Play", "ControlsSeen", false, "The controls card has been shown once.");
            SitDown = config.Bind("Play", "SitDown", true, "Opening the console sits the avatar down.");
            ShowIcon = config.Bind("Window", "ShowIcon", true, "Shows the console's icon in the icon bar.");
        }

        /// <summary>The player's own carts: carts/ in the mod's folder.</summary>
        public string Folder() => Path.Combine(Plugin.ModFolder ?? "", "carts");
    }
}
