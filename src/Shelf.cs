using System;
using System.Collections.Generic;
using System.IO;

namespace SoapBox;

/// <summary>
/// The list of carts: a new cart, your carts, the ones that come with soap box, rename and the
/// carts folder. Play shows it as a card, the editor as a drop-down under the cart's name.
/// </summary>
internal sealed class Shelf
{
    public enum Kind { NewCart, Cart, Rename, Folder }

    public sealed class Item
    {
        public Kind Kind;
        public CartFiles.Entry Entry;   // only for a cart
    }

    const int RowHeight = 11;

    /// <summary>The first row sits this far below the top; its lifted box starts 2 pixels higher.</summary>
    const int RowsTop = 19;

    public readonly List<Item> Items = new();

    public int Selected;

    public bool Renaming;

    public readonly LineInput Name = new();

    /// <summary>Bumped whenever what the shelf shows changes; the window keys its redraws on it.</summary>
    public int Version;

    /// <summary>The first row in view, and where the last Draw put the rows, for ItemAt.</summary>
    int _top, _x, _y, _w, _rows;

    public Item Current => Selected >= 0 && Selected < Items.Count ? Items[Selected] : null;

    /// <summary>
    /// Lays out the items in order. The open cart is selected, or the first item when it isn't
    /// listed, and any rename ends.
    /// </summary>
    public void Fill(List<CartFiles.Entry> own, List<CartFiles.Entry> bundled, string currentPath, bool canRename)
    {
        Items.Clear();
        Items.Add(new Item { Kind = Kind.NewCart });
        foreach(var e in own) Items.Add(new Item { Kind = Kind.Cart, Entry = e });
        foreach(var e in bundled) Items.Add(new Item { Kind = Kind.Cart, Entry = e });
        if(canRename) Items.Add(new Item { Kind = Kind.Rename });
        Items.Add(new Item { Kind = Kind.Folder });

        Selected = Items.FindIndex(i => i.Kind == Kind.Cart && SamePath(i.Entry.Path, currentPath));
        if(Selected < 0) Selected = 0;
        _top = 0;
        Renaming = false;
        Version++;
    }

    /// <summary>Moves the selection by rows, stopping at the first and the last.</summary>
    public void Move(int by)
    {
        var to = Math.Max(0, Math.Min(Items.Count - 1, Selected + by));
        if(to == Selected) return;
        Selected = to;
        Version++;
    }

    public void Draw(Surface s, int x, int y, int w, int h, string currentPath, bool caretOn)
    {
        Overlay.Box(s, x, y, w, h);
        _x = x;
        _y = y;
        _w = w;
        if(Renaming)
        {
            _rows = 0;
            Title(s, "rename", x, y, w);
            Name.Draw(s, x + 6, y + RowsTop, w - 12, caretOn);
            s.Print("enter: done  esc: back", x + 8, y + RowsTop + 18, 2);
            return;
        }

        Title(s, "carts", x, y, w);
        // The rows that fit under the title: 8 in play's 120 pixels. The view scrolls only as far
        // as it must to keep the selected row on show.
        _rows = Math.Max(1, (h - RowsTop - 4) / RowHeight);
        if(Selected < _top) _top = Selected;
        if(Selected >= _top + _rows) _top = Selected - _rows + 1;
        _top = Math.Max(0, Math.Min(_top, Items.Count - _rows));

        for(var i = 0; i < _rows && _top + i < Items.Count; i++)
        {
            var item = Items[_top + i];
            var ry = y + RowsTop + i * RowHeight;
            var sel = _top + i == Selected;
            if(sel) s.RoundRectFill(x + 6, ry - 2, w - 12, RowHeight, 3, 1);

            var cart = item.Kind == Kind.Cart;
            if(cart && SamePath(item.Entry.Path, currentPath)) s.Print("●", x + 10, ry, 9);
            var tail = cart && item.Entry.Bundled ? " (soap box)" : "";
            // The label starts at x + 20 and keeps 10 pixels clear of the right edge.
            var label = Fit(Label(item), (w - 30 - PixelFont.Width(tail)) / 6);
            var end = s.Print(label, x + 20, ry, sel ? 3 : 2);
            if(tail.Length > 0) s.Print(tail, end, ry, sel ? 2 : 1);
        }
    }

    /// <summary>
    /// Which item's row holds the point, in the surface's pixels of the last Draw. Before any
    /// Draw, while renaming and off the rows it is -1.
    /// </summary>
    public int ItemAt(int x, int y)
    {
        if(Renaming || x < _x + 6 || x >= _x + _w - 6 || y < _y + RowsTop - 2) return -1;
        var i = (y - (_y + RowsTop - 2)) / RowHeight;
        return i < _rows && _top + i < Items.Count ? _top + i : -1;
    }

    /// <summary>
    /// Whether two paths name the same file or folder once made full. Trailing separators don't
    /// count and case counts only where the file system's does. Null, empty or unreadable paths
    /// are never the same.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        if(string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try
        {
            var windows = Path.DirectorySeparatorChar == '\\';
            return string.Equals(Full(a), Full(b), windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch(Exception) { return false; }
    }

    static string Full(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    static void Title(Surface s, string text, int x, int y, int w) =>
        s.Print(text, x + (w - PixelFont.Width(text)) / 2, y + 5, 9);

    static string Label(Item item)
    {
        switch(item.Kind)
        {
            case Kind.NewCart: return "+ new cart";
            case Kind.Cart: return item.Entry.Name ?? "";
            case Kind.Rename: return "rename this cart";
            default: return "open carts folder";
        }
    }

    /// <summary>Cuts text longer than max characters to max - 1 and an ellipsis.</summary>
    static string Fit(string text, int max) =>
        text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 1)) + "…";
}
