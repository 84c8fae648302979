/*
 * Tests the cart shelf and cart files by driving the console as a player would. Carts are written
 * to disk first, the console is opened with host steps such as clicks at console points and key
 * presses, and results are read from private fields by name, from the carts folder and from the
 * log. The tests cover opening and closing the shelf, new carts, opening, renaming, the folder
 * item, and saving a cart that has extra sections.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SoapBox.Tests;

public class CartTests : Session
{
    /// <summary>The middle of a shelf row on the play card.</summary>
    static string Row(int i) => Click(OnScreen(90, 26 + i * 11));

    /// <summary>
    /// Private fields are read by name, so renaming _shelf, _cart or _card in the mod breaks these
    /// tests.
    /// </summary>
    Shelf Shelf => Get<Shelf>("_shelf");
    string Title => Get<Cart>("_cart").Name;

    [Fact]
    public void TheShelfOpensFromTheTitleOrTheCartsNameAndClosesByKeysOrAClickElsewhere()
    {
        Open();
        Do(Click(At(20, 6)));
        Assert.Equal("Shelf", State("_card"));
        // The shelf opens with item 1 selected; one DownArrow from there reaches the folder item.
        Assert.Equal(1, Shelf.Selected);
        Do("key DownArrow");
        Assert.Equal(Shelf.Kind.Folder, Shelf.Current.Kind);
        Do("key Escape");
        Assert.Equal("None", State("_card"));
        Do(Click(At(20, 6)));
        Do(Click(OnScreen(90, 120)));
        Assert.Equal("None", State("_card"));

        Do(Click(At(202, 6)));
        Do(Click(At(90, 7)));
        Assert.True(Get<bool>("_editShelf"));
        Do(Click(At(300, 200)));
        Assert.False(Get<bool>("_editShelf"));
    }

    [Fact]
    public void NewCartsAreNamedFreshlyWithTheStarterCodeAndOpenInTheEditor()
    {
        Open(Click(At(20, 6)), "key UpArrow", "key Return");
        Assert.Equal("Edit", State("_mode"));
        Assert.Equal(SoapBox.Cart.StarterCode, CartFiles.Load(Path.Combine(Carts, "my cart.soap")).Code);
        Do("key Escape");
        Do(Click(At(20, 6)));
        // Row 0 is the item UpArrow reached above; "my cart" is already taken, so the second new
        // cart is numbered "my cart 2".
        Do(Row(0));
        Assert.Equal("my cart 2", Title);
        Assert.True(File.Exists(Path.Combine(Carts, "my cart 2.soap")));
    }

    [Fact]
    public void OpeningACartRunsItAndOneThatWontOpenLeavesTheCurrentCart()
    {
        string first = Cart("function _draw() cls(4) end", "first");
        Cart("function _draw() cls(6) end", "second");
        S.LastCart.Value = first;
        Open(Click(At(20, 6)));
        Do(Row(2), "wait 5");
        Assert.Equal("second", Title);
        // Five frames let the cart draw; a first pixel of 6 shows that the second cart's cls ran,
        // not the first's 4.
        Assert.Equal(6, Runner.Shown.Pixels[0]);

        Do(Click(At(20, 6)));
        // The file goes only after the shelf is open, so its row is still listed but the cart
        // fails to load and the second cart stays open.
        File.Delete(first);
        Do(Row(1));
        Assert.Equal("second", Title);
        Assert.Contains("Couldn't open " + first, Log.ToString());
    }

    [Fact]
    public void RenamingMovesTheFileToAFreeNameAndAnEmptyNameChangesNothing()
    {
        Cart("", "other");
        string path = Cart("function _draw() cls(4) end", "test");
        Open(Click(At(202, 6)));
        StartRename();
        Assert.True(Shelf.Renaming);
        // Starting from "test": Backspace gives "tes", LeftArrow and Delete remove the s to give
        // "te", Home then "my " gives "my te", and End then "!" gives "my te!".
        Do("key Backspace", "key LeftArrow", "key Delete", "key Home", "type my ", "key End", "type !", "key Return");
        Assert.Equal("my te!", Title);
        Assert.False(File.Exists(path));
        Assert.Equal("my te!", CartFiles.Load(Path.Combine(Carts, "my te!.soap")).Name);

        StartRename();
        // Home and six Deletes clear the six characters of "my te!", then Ctrl+V pastes "other".
        // The file other.soap already belongs to the cart made first, so this cart is saved as
        // other 2.soap yet keeps the name other.
        Do("key Home", "key Delete", "key Delete", "key Delete", "key Delete", "key Delete", "key Delete",
           "clipboard other", "down LeftControl", "key V", "up LeftControl", "key Return");
        Assert.Equal("other", Title);
        Assert.True(File.Exists(Path.Combine(Carts, "other 2.soap")));
        Assert.Equal("other", CartFiles.Load(Path.Combine(Carts, "other.soap")).Name);

        StartRename();
        // Five Backspaces clear "other"; an empty name is refused, so the title and the two files
        // stay as they were.
        Do("key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Return");
        Assert.Equal("other", Title);
        Assert.Equal(2, Directory.GetFiles(Carts).Length);
    }

    /// <summary>The editor's drop-down, then down to its rename item.</summary>
    void StartRename()
    {
        Do(Click(At(90, 7)));
        while (Shelf.Current.Kind != Shelf.Kind.Rename) Do("key DownArrow");
        Do("key Return");
    }

    [Fact]
    public void TheFolderItemOpensTheCartsFolder()
    {
        Open(Click(At(20, 6)), "key DownArrow", "key Return");
        Assert.True(Directory.Exists(Carts));
        Assert.Contains("Application.OpenURL: file://" + Carts, Log.ToString());
    }

    [Fact]
    public void CartFilesKeepEveryPageAndUnknownSectionsAndUnreadableOnesAreLeftOut()
    {
        string path = Cart("x = 1", "pages");
        File.AppendAllText(path, "== sprites ==\n0123\n== map ==\n0001ff\n== flags ==\n02\n== later ==\nkeep me\n");
        File.CreateSymbolicLink(Path.Combine(Carts, "gone.soap"), Path.Combine(Dir, "nowhere.soap"));
        Open(Click(At(202, 6)), "down LeftControl", "key End", "up LeftControl", "key Return", "type == map ==",
            "down LeftControl", "key S", "up LeftControl");

        string text = File.ReadAllText(path);
        Cart cart = SoapBox.Cart.Parse(text);
        Assert.Equal("x = 1\n == map ==", cart.Code);
        // One hex digit per sprite pixel and two per map cell, so "0123" gives 0, 1, 2, 3 and
        // "0001ff" gives 0, 1, 255.
        Assert.Equal(new byte[] { 0, 1, 2, 3 }, cart.Sprites.Pixels.Take(4));
        Assert.Equal(new byte[] { 0, 1, 255 }, cart.Map.Take(3));
        Assert.Equal(2, cart.Flags[0]);
        Assert.EndsWith("== later ==\nkeep me\n", text);
        Assert.False(File.Exists(path + ".tmp"));
        // The link to a missing file is left out of the list.
        Assert.Equal(new[] { "pages" }, CartFiles.List(Carts, false).Select(e => e.Name));
    }
}
