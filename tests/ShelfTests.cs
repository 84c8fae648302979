/*
 * Tests Shelf, the list of carts. Fill orders the items and picks the selection, and Move clamps
 * it. ItemAt maps points to rows using the scroll of the last Draw. SamePath compares paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SoapBox.Tests;

public class ShelfTests
{
    /// <summary>
    /// Builds entries with paths under the temp folder; no files are created.
    /// </summary>
    static List<CartFiles.Entry> Carts(string prefix, int count, bool bundled) =>
        Enumerable.Range(0, count).Select(i => new CartFiles.Entry
            { Name = prefix + i, Path = Path.Combine(Path.GetTempPath(), prefix + i + ".soap"), Bundled = bundled }).ToList();

    [Fact]
    public void FillOrdersItemsAndSelectsTheOpenCart()
    {
        var own = Carts("own", 2, false);
        var bundled = Carts("bundled", 1, true);
        var shelf = new Shelf { Renaming = true };

        // The open path, with a trailing separator, still matches own[1] and selects it. Fill also
        // clears Renaming.
        shelf.Fill(own, bundled, own[1].Path + Path.DirectorySeparatorChar, true);
        Assert.Equal(new[] { Shelf.Kind.NewCart, Shelf.Kind.Cart, Shelf.Kind.Cart, Shelf.Kind.Cart, Shelf.Kind.Rename, Shelf.Kind.Folder },
            shelf.Items.Select(i => i.Kind));
        Assert.Equal(new[] { own[0], own[1], bundled[0] }, shelf.Items.Skip(1).Take(3).Select(i => i.Entry));
        Assert.Same(own[1], shelf.Current.Entry);
        Assert.False(shelf.Renaming);

        // When no entry matches and the last argument is false, there is no Rename item and the
        // selection is 0.
        shelf.Fill(own, bundled, Path.Combine(Path.GetTempPath(), "elsewhere.soap"), false);
        Assert.DoesNotContain(shelf.Items, i => i.Kind == Shelf.Kind.Rename);
        Assert.Equal(0, shelf.Selected);
    }

    [Fact]
    public void MoveStopsAtTheEnds()
    {
        var shelf = new Shelf();
        shelf.Fill(Carts("own", 1, false), new List<CartFiles.Entry>(), null, false);
        shelf.Move(-1);
        Assert.Equal(0, shelf.Selected);
        // With three items, a move of 5 stops at the last, 2.
        shelf.Move(5);
        Assert.Equal(2, shelf.Selected);
        Assert.Equal(Shelf.Kind.Folder, shelf.Current.Kind);
    }

    [Fact]
    public void ItemAtFollowsTheScrolledRowsOfTheLastDraw()
    {
        var s = new Surface(192, 128);
        var shelf = new Shelf();
        // The 12 carts plus NewCart and Folder make 14 items.
        shelf.Fill(Carts("own", 12, false), new List<CartFiles.Entry>(), null, false);   // 14 items
        Assert.Equal(-1, shelf.ItemAt(20, 30));   // nothing drawn yet

        // Play's 120 pixels hold 8 rows, the first lifted from y 4 + 17.
        shelf.Draw(s, 6, 4, 180, 120, null, false);
        Assert.Equal(0, shelf.ItemAt(20, 21));
        // Rows are 11 high from y 21, so 21+7*11+10 is the last pixel of row 7, and 21+8*11 is
        // past the eighth row.
        Assert.Equal(7, shelf.ItemAt(20, 21 + 7 * 11 + 10));
        Assert.Equal(-1, shelf.ItemAt(20, 21 + 8 * 11));
        // x 3 is left of the area, which starts at 6.
        Assert.Equal(-1, shelf.ItemAt(3, 21));

        shelf.Selected = 13;
        shelf.Draw(s, 6, 4, 180, 120, null, false);
        // Selecting 13 scrolls it onto the last of the 8 rows, so the top row is 13-7 = 6.
        Assert.Equal(6, shelf.ItemAt(20, 21));
        Assert.Equal(13, shelf.ItemAt(20, 21 + 7 * 11));

        shelf.Selected = 2;
        shelf.Draw(s, 6, 4, 180, 120, null, false);
        // Selecting above the view scrolls the selection to the top row.
        Assert.Equal(2, shelf.ItemAt(20, 21));

        shelf.Renaming = true;
        shelf.Draw(s, 6, 4, 180, 52, null, true);
        Assert.Equal(-1, shelf.ItemAt(20, 21));
    }

    [Fact]
    public void SamePathComparesFullPaths()
    {
        var dir = Path.GetTempPath();
        // A "." segment and a trailing separator do not stop a match.
        Assert.True(Shelf.SamePath(Path.Combine(dir, "a", ".", "b"), Path.Combine(dir, "a", "b") + Path.DirectorySeparatorChar));
        Assert.False(Shelf.SamePath(Path.Combine(dir, "a"), Path.Combine(dir, "b")));
        // A null path, an empty path or one holding \0 gives false instead of throwing.
        Assert.False(Shelf.SamePath(null, dir));
        Assert.False(Shelf.SamePath(dir, ""));
        Assert.False(Shelf.SamePath("a\0b", "a\0b"));
    }
}
