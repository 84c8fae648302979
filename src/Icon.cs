namespace SoapBox;

/// <summary>The mod's icon in the icon bar: a handheld with its screen, d pad and two buttons.</summary>
internal static class Icon
{
    /// <summary>16 by 12, a row a string: '#' is drawn, '.' is not.</summary>
    public static readonly string[] Pixels =
    {
        ".##############.",
        "#..............#",
        "#.############.#",
        "#.#..........#.#",
        "#.#..........#.#",
        "#.#..........#.#",
        "#.############.#",
        "#..............#",
        "#..#........#..#",
        "#.###.....#....#",
        "#..#...........#",
        ".##############.",
    };
}
