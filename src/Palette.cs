/*
 * Defines the sixteen-colour palette as three parallel views indexed by colour number: packed RGB
 * values, display names and named byte constants.
 */
namespace SoapBox
{
    /// <summary>
    /// The 16 palette colours, in index order.
    /// </summary>
    internal static class Palette
    {
        public const int Count = 16;

        /// <summary>
        /// The index order matches Names and the byte constants below, so Rgb[Palette.Red] and
        /// Names[Palette.Red] describe the same colour.
        /// </summary>
        public static readonly uint[] Rgb =
        {
            0x2A2433, 0x57525F, 0x8F8A99, 0xF7F3EA, 0xA86B3C, 0xE05A5A, 0xE8924A, 0xF5D061,
            0xF6CFAE, 0xE98BB5, 0x9A72D6, 0x2F5A9E, 0x4A8FD9, 0x9FD6F5, 0x3F8A4A, 0x74C069
        };

        public static readonly string[] Names =
        {
            "ink", "dark grey", "grey", "white", "brown", "red", "orange", "yellow",
            "peach", "pink", "purple", "dark blue", "blue", "light blue", "dark green", "green"
        };

        public const byte Ink = 0, DarkGrey = 1, Grey = 2, White = 3, Brown = 4, Red = 5,
            Orange = 6, Yellow = 7, Peach = 8, Pink = 9, Purple = 10, DarkBlue = 11, Blue = 12,
            LightBlue = 13, DarkGreen = 14, Green = 15;
    }
}
