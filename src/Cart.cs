using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SoapBox
{
    /// <summary>
    /// One cart, in memory: its name, its author, its code, its sprite sheet, its sprite flags and
    /// its map. On disk it is a plain text file with those pages written out in hex, so a cart is
    /// something you can read, edit in any text editor, and diff.
    /// </summary>
    internal sealed class Cart
    {
        public const string Extension = ".soap";
        /// <summary>
        /// Parse skips every line before the first mark, so this header is never checked when a
        /// cart is read.
        /// </summary>
        const string Header = "soap box cart 1";

        const string InfoMark = "== info ==";
        const string CodeMark = "== code ==";
        const string SpritesMark = "== sprites ==";
        const string FlagsMark = "== flags ==";
        const string MapMark = "== map ==";

        public const string StarterCode = "-- my new cart\n-- the arrows move the bubble, z changes its colour.\n-- ctrl+r runs it, esc goes back to the game.\n\nx, y = 96, 64\nc = 9\n\nfunction _update()\n  if btn(\"left\") then x = x - 1 end\n  if btn(\"right\") then x = x + 1 end\n  if btn(\"up\") then y = y - 1 end\n  if btn(\"down\") then y = y + 1 end\n  if btnp(\"a\") then c = c % 15 + 1 end\nend\n\nfunction _draw()\n  cls(13)\n  circf(x, y, 10, c)\n  circ(x, y, 10, 3)\n  pset(x - 4, y - 4, 3)\n  print(\"hello from soap box!\", 4, 4, 3)\nend";

        public const int SheetSize = 128;
        public const int SpriteCount = 256;
        public const int MapWidth = 128;
        public const int MapHeight = 64;
        const int FlagsPerRow = 64;

        public string Name = "";
        public string Author = "";
        public string Code = "";

        public readonly Surface Sprites = new Surface(SheetSize, SheetSize);
        public readonly byte[] Flags = new byte[SpriteCount];
        public readonly byte[] Map = new byte[MapWidth * MapHeight];

        /// <summary>
        /// Sections this build does not know, kept as they were so a newer cart still runs in an
        /// older game instead of losing whatever it had that the old one never heard of.
        /// </summary>
        readonly List<KeyValuePair<string, List<string>>> _unknown = new List<KeyValuePair<string, List<string>>>();

        public Cart Clone()
        {
            Cart copy = new Cart { Name = Name, Author = Author, Code = Code };
            Buffer.BlockCopy(Sprites.Pixels, 0, copy.Sprites.Pixels, 0, Sprites.Pixels.Length);
            Buffer.BlockCopy(Flags, 0, copy.Flags, 0, Flags.Length);
            Buffer.BlockCopy(Map, 0, copy.Map, 0, Map.Length);
            // The copy shares the line lists of the unknown sections rather than duplicating them.
            copy._unknown.AddRange(_unknown);
            return copy;
        }

        /// <summary>
        /// Just the name, read line by line and stopped at the end of the info section, so the
        /// cart list can show every cart without loading every one of them.
        /// </summary>
        public static string ReadName(string text)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            bool info = false;
            foreach (string line in lines)
            {
                // The search ends at the first mark after the info section. A mark before it only
                // keeps the search looking.
                if (IsMark(line)) { if (info) break; info = line == InfoMark; continue; }
                if (!info) continue;
                if (line.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(5).Trim();
            }
            return "";
        }

        /// <summary>
        /// Reads a cart file into a new cart. A line that will not parse is read as far as it
        /// goes and the rest of the cart still loads, because losing two rows of a sprite is a
        /// better outcome than refusing to open a game at all.
        /// </summary>
        public static Cart Parse(string text)
        {
            Cart cart = new Cart();
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            string section = null;
            List<string> body = new List<string>();

            foreach (string line in lines)
            {
                // Each mark hands the lines gathered so far to the section before it. A repeated
                // section is taken again, so the later copy wins.
                if (IsMark(line)) { cart.Take(section, body); section = line; body = new List<string>(); continue; }
                if (section != null) body.Add(line);
            }
            // The last section has no mark after it to end it, so it is taken here, less the empty
            // line that the file's final line break leaves.
            if (body.Count > 0 && body[body.Count - 1].Length == 0) body.RemoveAt(body.Count - 1);
            cart.Take(section, body);
            return cart;
        }

        static bool IsMark(string line)
        {
            // "== " and " ==": text written between them: lowercase letters, so a code line that
            // happens to start with "==" is not one.
            if (line.Length < 7 || !line.StartsWith("== ", StringComparison.Ordinal)
                || !line.EndsWith(" ==", StringComparison.Ordinal)) return false;
            // Every character between the ends must be a lowercase letter, so "== my map ==" is
            // not a mark because of its inner space.
            for (int i = 3; i < line.Length - 3; i++)
                if (line[i] < 'a' || line[i] > 'z') return false;
            return true;
        }

        void Take(string section, List<string> body)
        {
            if (section == null) return;

            switch (section)
            {
                case InfoMark:
                    foreach (string line in body)
                    {
                        int colon = line.IndexOf(':');
                        if (colon < 0) continue;
                        // The line splits at the first colon only, so "name: a:b" gives the name
                        // "a:b".
                        string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                        string value = line.Substring(colon + 1).Trim();
                        // Any other key is dropped. It is not kept with the unknown sections and
                        // is lost on the next save.
                        if (key == "name") Name = value;
                        else if (key == "by") Author = value;
                    }
                    break;
                case CodeMark:
                    // Trailing blank lines are not code.
                    while (body.Count > 0 && body[body.Count - 1].Length == 0) body.RemoveAt(body.Count - 1);
                    Code = string.Join("\n", body);
                    break;
                case SpritesMark:
                    for (int row = 0; row < SheetSize && row < body.Count; row++)
                    {
                        string line = body[row];
                        for (int col = 0; col < SheetSize && col < line.Length; col++)
                            Sprites.Pixels[row * SheetSize + col] = (byte)Hex(line[col]);
                    }
                    break;
                case FlagsMark:
                    // Flags use 64 to a row, so 256 flags are 4 lines of 128 hex characters.
                    ReadBytes(body, Flags, FlagsPerRow);
                    break;
                case MapMark:
                    // A map row is 128 bytes, or 256 hex characters, and there are up to 64 rows.
                    ReadBytes(body, Map, MapWidth);
                    break;
                default:
                    _unknown.Add(new KeyValuePair<string, List<string>>(section, body));
                    break;
            }
        }

        static void ReadBytes(List<string> rows, byte[] into, int perRow)
        {
            // This bound relies on the array length being a whole number of rows (256 / 64 and
            // 8192 / 128).
            for (int r = 0; r < rows.Count && r * perRow < into.Length; r++)
            {
                string line = rows[r];
                // A lone last character without a partner is ignored.
                for (int c = 0; c < perRow && 2 * c + 1 < line.Length; c++)
                    into[r * perRow + c] = (byte)(Hex(line[2 * c]) * 16 + Hex(line[2 * c + 1]));
            }
        }

        /// <summary>
        /// A bad character gives 0 instead of an error, which lets a damaged line still load.
        /// </summary>
        static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return 0;
        }

        // ------------------------------------------------------------------ writing

        public string Write()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append('\n');

            sb.Append(InfoMark).Append('\n');
            // OneLine keeps a line break in the name from starting a line that could read as a
            // mark.
            sb.Append("name: ").Append(OneLine(Name)).Append('\n');
            sb.Append("by: ").Append(OneLine(Author)).Append('\n');

            sb.Append(CodeMark).Append('\n');
            // Parse drops trailing blank lines, so any newlines at the end of the code do not
            // survive a save and load.
            if (Code.Length > 0)
                foreach (string line in Code.Replace("\r\n", "\n").Split('\n'))
                    // A source line that reads as a mark would end the section early, so it is
                    // written one space deeper.
                    sb.Append(IsMark(line) ? " " + line : line).Append('\n');

            // Only as many rows as the page actually uses: an empty sheet costs nothing.
            int sheetRows = SheetSize;
            while (sheetRows > 0 && AllZero(Sprites.Pixels, (sheetRows - 1) * SheetSize, SheetSize)) sheetRows--;
            // If only the top 8 rows hold pixels, 8 lines are written. The rest read back as zero.
            if (sheetRows > 0)
            {
                sb.Append(SpritesMark).Append('\n');
                for (int y = 0; y < sheetRows; y++)
                {
                    for (int x = 0; x < SheetSize; x++)
                        sb.Append("0123456789abcdef"[Sprites.Pixels[y * SheetSize + x] & 0x0F]);
                    sb.Append('\n');
                }
            }

            if (!AllZero(Flags, 0, Flags.Length))
            {
                sb.Append(FlagsMark).Append('\n');
                // This is always all 4 rows (256 / 64) or no section at all.
                WriteBytes(sb, Flags, FlagsPerRow, Flags.Length / FlagsPerRow);
            }

            // Trailing empty map rows are dropped, so a small level costs what it weighs.
            int mapRows = MapHeight;
            while (mapRows > 0 && AllZero(Map, (mapRows - 1) * MapWidth, MapWidth)) mapRows--;
            if (mapRows > 0)
            {
                sb.Append(MapMark).Append('\n');
                WriteBytes(sb, Map, MapWidth, mapRows);
            }

            // Sections this build does not know, put back as they were read: a cart from a newer
            // build keeps them when saved by this one.
            foreach (KeyValuePair<string, List<string>> section in _unknown)
            {
                // Unknown sections come back after the known ones, whatever their place in the
                // file was.
                sb.Append(section.Key).Append('\n');
                foreach (string line in section.Value) sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }

        static void WriteBytes(StringBuilder sb, byte[] bytes, int perRow, int rows)
        {
            for (int r = 0; r < rows; r++)
            {
                // Each byte is written as two lowercase hex digits, the pairs ReadBytes expects.
                for (int c = 0; c < perRow; c++) sb.Append(bytes[r * perRow + c].ToString("x2", CultureInfo.InvariantCulture));
                sb.Append('\n');
            }
        }

        static bool AllZero(byte[] bytes, int start, int count)
        {
            for (int i = start; i < start + count; i++) if (bytes[i] != 0) return false;
            return true;
        }

        static string OneLine(string text) => (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
