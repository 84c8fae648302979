using System;

namespace SoapBox;

/// <summary>
/// A width by height picture of colour indices, row by row, and the state it is drawn with: the
/// camera, the clip, the palette and the see-through colours. A colour below 16 is one of the
/// game's and goes through DrawColours; 16 and up are the handheld's own and are written as they
/// are.
/// </summary>
internal sealed class Surface
{
    public readonly int Width, Height;
    public readonly byte[] Pixels;

    /// <summary>Taken off every drawing position.</summary>
    public int CameraX, CameraY;

    /// <summary>Colour c below 16 is drawn as DrawColours[c].</summary>
    public readonly byte[] DrawColours = new byte[16];

    /// <summary>The source colours Blit and BlitScaled leave out.</summary>
    public readonly bool[] SeeThrough = new bool[16];

    /// <summary>The clip, in the surface's own pixels: the first column and row in, the first out.</summary>
    int _left, _top, _right, _bottom;

    public Surface(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new byte[width * height];
        ResetState();
    }

    /// <summary>No camera, no clip, every colour drawn as itself and only colour 0 see-through.</summary>
    public void ResetState()
    {
        CameraX = CameraY = 0;
        ClipOff();
        for(var i = 0; i < 16; i++)
        {
            DrawColours[i] = (byte)i;
            SeeThrough[i] = i == 0;
        }
    }

    /// <summary>Drawing stays inside x, y, w, h. The clip is in the surface's pixels, not moved by the camera.</summary>
    public void Clip(int x, int y, int w, int h)
    {
        _left = (int)Math.Clamp(x, 0, Width);
        _top = (int)Math.Clamp(y, 0, Height);
        _right = (int)Math.Clamp((long)x + Math.Max(0, w), _left, Width);
        _bottom = (int)Math.Clamp((long)y + Math.Max(0, h), _top, Height);
    }

    public void ClipOff()
    {
        _left = _top = 0;
        _right = Width;
        _bottom = Height;
    }

    /// <summary>Fills every pixel with c, past the clip and the palette.</summary>
    public void Clear(int c) => Array.Fill(Pixels, (byte)c);

    public void Pset(int x, int y, int c) => Plot((long)x - CameraX, (long)y - CameraY, Ink(c));

    /// <summary>The pixel Pset with the same arguments would write, or 0 off the surface.</summary>
    public int Pget(int x, int y)
    {
        long px = (long)x - CameraX, py = (long)y - CameraY;
        return px >= 0 && py >= 0 && px < Width && py < Height ? Pixels[py * Width + px] : 0;
    }

    /// <summary>A line with both ends drawn.</summary>
    public void Line(int x0, int y0, int x1, int y1, int c)
    {
        var ink = Ink(c);
        long ax = (long)x0 - CameraX, ay = (long)y0 - CameraY, bx = (long)x1 - CameraX, by = (long)y1 - CameraY;
        // The line is walked along its longer axis, one pixel a step, and only where that axis
        // crosses the clip.
        var steep = Math.Abs(by - ay) > Math.Abs(bx - ax);
        if(steep) { (ax, ay) = (ay, ax); (bx, by) = (by, bx); }
        if(ax > bx) { (ax, bx) = (bx, ax); (ay, by) = (by, ay); }
        long from = Math.Max(ax, steep ? _top : _left), to = Math.Min(bx, (steep ? _bottom : _right) - 1);
        double run = bx - ax, rise = by - ay;
        for(var a = from; a <= to; a++)
        {
            var b = run == 0 ? ay : ay + (long)Math.Floor((a - ax) * rise / run + 0.5);
            if(steep) Plot(b, a, ink);
            else Plot(a, b, ink);
        }
    }

    public void Rect(int x, int y, int w, int h, int c) => RoundRect(x, y, w, h, 0, c);

    public void RectFill(int x, int y, int w, int h, int c)
    {
        if(w <= 0 || h <= 0) return;
        long px = (long)x - CameraX, py = (long)y - CameraY;
        Fill(px, py, px + w, py + h, Ink(c));
    }

    /// <summary>A rectangle with corners of radius r, kept within half the shorter side.</summary>
    public void RoundRect(int x, int y, int w, int h, int r, int c) =>
        Round((long)x - CameraX, (long)y - CameraY, w, h, r, Ink(c), false);

    public void RoundRectFill(int x, int y, int w, int h, int r, int c) =>
        Round((long)x - CameraX, (long)y - CameraY, w, h, r, Ink(c), true);

    /// <summary>A ring round (x, y); a radius of 0 is one pixel.</summary>
    public void Circ(int x, int y, int r, int c) =>
        Round((long)x - r - CameraX, (long)y - r - CameraY, 2L * r + 1, 2L * r + 1, r, Ink(c), false);

    public void CircFill(int x, int y, int r, int c) =>
        Round((long)x - r - CameraX, (long)y - r - CameraY, 2L * r + 1, 2L * r + 1, r, Ink(c), true);

    /// <summary>
    /// Draws text in PixelFont glyphs at scale, a new line 10 x scale lower at x for each "\n".
    /// Gives the x just past the text of the last line.
    /// </summary>
    public int Print(string text, int x, int y, int colour, int scale = 1)
    {
        scale = Math.Max(1, scale);
        var at = x;
        foreach(var ch in text ?? "")
        {
            if(ch == '\n')
            {
                at = x;
                y += 10 * scale;
                continue;
            }
            PixelFont.Draw(this, ch, at, y, colour, scale);
            at += PixelFont.Advance * scale;
        }
        return at;
    }

    /// <summary>Copies w by h pixels from (sx, sy) of source to (dx, dy), for spr and map.</summary>
    public void Blit(Surface source, int sx, int sy, int w, int h, int dx, int dy, bool flipX, bool flipY) =>
        BlitScaled(source, sx, sy, w, h, dx, dy, w, h, flipX, flipY);

    /// <summary>
    /// Stretches sw by sh pixels of source over dw by dh here, nearest pixel, for sspr. Source
    /// colours below 16 that are SeeThrough here are left out, the rest go through DrawColours.
    /// </summary>
    public void BlitScaled(Surface source, int sx, int sy, int sw, int sh, int dx, int dy, int dw, int dh, bool flipX, bool flipY)
    {
        if(sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0) return;
        long ox = (long)dx - CameraX, oy = (long)dy - CameraY;
        long firstRow = Math.Max(0, _top - oy), lastRow = Math.Min(dh, _bottom - oy);
        long firstCol = Math.Max(0, _left - ox), lastCol = Math.Min(dw, _right - ox);
        for(var j = firstRow; j < lastRow; j++)
        {
            var v = sy + (flipY ? dh - 1 - j : j) * sh / dh;
            if(v < 0 || v >= source.Height) continue;
            for(var i = firstCol; i < lastCol; i++)
            {
                var u = sx + (flipX ? dw - 1 - i : i) * sw / dw;
                if(u < 0 || u >= source.Width) continue;
                var c = source.Pixels[v * source.Width + u];
                if(c < 16 && SeeThrough[c]) continue;
                Plot(ox + i, oy + j, Ink(c));
            }
        }
    }

    byte Ink(int c) => (uint)c < 16 ? DrawColours[c] : (byte)c;

    /// <summary>The one pixel write: in the surface's own pixels, kept to the clip.</summary>
    void Plot(long x, long y, byte c)
    {
        if(x >= _left && y >= _top && x < _right && y < _bottom) Pixels[y * Width + x] = c;
    }

    /// <summary>Fills from (x0, y0) up to but not including (x1, y1); the loops stay inside the clip.</summary>
    void Fill(long x0, long y0, long x1, long y1, byte c)
    {
        long left = Math.Max(x0, _left), right = Math.Min(x1, _right);
        long top = Math.Max(y0, _top), bottom = Math.Min(y1, _bottom);
        for(var y = top; y < bottom; y++)
            for(var x = left; x < right; x++) Plot(x, y, c);
    }

    /// <summary>
    /// A rounded rectangle, a row at a time. Each row is inset from the sides by the corner's
    /// curve; an outline keeps the pixels that have a side outside the shape.
    /// </summary>
    void Round(long x, long y, long w, long h, long r, byte c, bool fill)
    {
        if(w <= 0 || h <= 0) return;
        r = Math.Clamp(r, 0, (Math.Min(w, h) - 1) / 2);
        long first = Math.Max(0, _top - y), last = Math.Min(h - 1, _bottom - 1 - y);
        for(var i = first; i <= last; i++)
        {
            var inset = Inset(i, h, r);
            var edge = fill || i == 0 || i == h - 1 ? w : Math.Max(inset + 1, Math.Max(Inset(i - 1, h, r), Inset(i + 1, h, r)));
            if(2 * edge >= w) Fill(x + inset, y + i, x + w - inset, y + i + 1, c);
            else
            {
                Fill(x + inset, y + i, x + edge, y + i + 1, c);
                Fill(x + w - edge, y + i, x + w - inset, y + i + 1, c);
            }
        }
    }

    /// <summary>
    /// How far row i of a rounded rectangle h rows tall starts in from its side. Corners are
    /// quarters of a circle holding the pixels with dx² + dy² &lt; r² + r.
    /// </summary>
    static long Inset(long i, long h, long r)
    {
        if(r == 0) return 0;
        var dy = i < r ? r - i : i > h - 1 - r ? i - (h - 1 - r) : 0;
        var room = r * r + r - 1 - dy * dy;
        var dx = (long)Math.Sqrt(room);
        while(dx * dx > room) dx--;
        while((dx + 1) * (dx + 1) <= room) dx++;
        return r - dx;
    }
}
