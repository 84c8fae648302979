using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SoapBox
{
    /// <summary>Where carts live on disk and how one is written.</summary>
    internal static class CartFiles
    {
        public sealed class Entry
        {
            public string Name;   // shown in the list
            public string Path;
            public bool Bundled;
        }

        /// <summary>
        /// The file is written without a byte order mark, so it starts with the header text.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static Cart Load(string path) => Cart.Parse(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>
        /// Writes to a temporary file first and only then replaces the real one, so a failure
        /// while writing leaves the old cart whole.
        /// </summary>
        public static void Save(Cart cart, string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            string temp = path + ".tmp";
            File.WriteAllText(temp, cart.Write(), Utf8);
            // File.Move will not replace an existing file, so the old one is deleted first. From
            // then until the move, the cart exists only as the .tmp file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        /// <summary>
        /// Every .soap in a folder, carts that fail to read left out rather than thrown: one
        /// mangled file must not stop the others from showing.
        /// </summary>
        public static List<Entry> List(string folder, bool bundled)
        {
            List<Entry> entries = new List<Entry>();
            // A missing folder gives an empty list rather than an exception.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return entries;

            foreach (string file in Directory.GetFiles(folder, "*" + Cart.Extension))
            {
                try
                {
                    string name = Cart.ReadName(File.ReadAllText(file, Encoding.UTF8));
                    // A cart with a blank name is listed under its file name.
                    if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(file);
                    entries.Add(new Entry { Name = name, Path = file, Bundled = bundled });
                }
                catch (Exception) { }  // a cart that will not read is just not listed
            }
            // Two carts with the same name are both kept.
            return entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>A path for a named cart that no file takes yet, free of anything a file system refuses.</summary>
        public static string FreePath(string folder, string name)
        {
            string baseName = SafeFileName(name);
            string path = Path.Combine(folder, baseName + Cart.Extension);
            // If "Bubble.soap" is taken, this tries "Bubble 2.soap", then "Bubble 3.soap". Files
            // are only checked as they stand at this moment.
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, baseName + " " + n + Cart.Extension);
            return path;
        }

        /// <summary>A name nothing in the list already carries, for cart 2, 3, ...</summary>
        public static string FreeName(IEnumerable<Entry> carts, string name)
        {
            HashSet<string> taken = new HashSet<string>(carts.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            string candidate = name;
            // The names compare without case, so an existing "bubble" turns "Bubble" into "Bubble
            // 2".
            for (int n = 2; taken.Contains(candidate); n++) candidate = name + " " + n;
            return candidate;
        }

        public static string SafeFileName(string name)
        {
            StringBuilder sb = new StringBuilder();
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char c in (name ?? "").Trim())
                sb.Append(Array.IndexOf(bad, c) >= 0 || c < ' ' ? '-' : c);
            // Trailing dots are removed, since Windows drops them from file names.
            string result = sb.ToString().Trim().TrimEnd('.');
            // A name with nothing usable left becomes "cart". A longer one keeps only its first 60
            // characters.
            return result.Length == 0 ? "cart" : (result.Length > 60 ? result.Substring(0, 60) : result);
        }
    }
}
