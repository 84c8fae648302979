/*
 * Tests Surface, the canvas of one byte per pixel. It covers clipping under a camera offset,
 * palette remaps and see-through colours in blits, flipped and scaled blits, text layout and
 * width, and drawing with extreme coordinates. The tests check that such drawing neither throws
 * nor writes outside the pixel array. Sheet and Row let each assertion compare literal bytes
 * rather than single pixels.
 */
using Xunit;

namespace SoapBox.Tests;

public class DrawingTests
{
    /// <summary>
    /// Copies the bytes row by row into a new surface; CopyTo throws if more than w*h bytes are
    /// given.
    /// </summary>
    static Surface Sheet(int w, int h, params byte[] pixels)
    {
        var s = new Surface(w, h);
        pixels.CopyTo(s.Pixels, 0);
        return s;
    }

    /// <summary>
    /// Slices count bytes from (from, y) at index y*Width+from; on a 64-wide surface, Row(s, 26, 0,
    /// 15) is Pixels[1664..1679].
    /// </summary>
    static byte[] Row(Surface s, int y, int from, int count) => s.Pixels[(y * s.Width + from)..(y * s.Width + from + count)];

    [Fact]
    public void ClipStaysPutWhileTheCameraMovesTheDrawing()
    {
        var s = new Surface(16, 16);
        s.CameraX = 4;
        s.CameraY = 4;
        // The clip is in screen pixels, so the camera-shifted fill only lands at x and y 2..5.
        s.Clip(2, 2, 4, 4);
        s.RectFill(0, 0, 16, 16, 7);
        for(var y = 0; y < 16; y++)
            for(var x = 0; x < 16; x++)
                Assert.Equal(x >= 2 && x < 6 && y >= 2 && y < 6 ? 7 : 0, s.Pixels[y * 16 + x]);

        // Pget reads where Pset writes, and 0 off the surface.
        s.ClipOff();
        s.Pset(10, 11, 5);
        // With the camera at 4,4, Pset(10, 11) lands on screen pixel (6, 7), index 7*16+6 = 118;
        // Pget applies the same offset, so (2, 2) reads (-2, -2), which is off the surface.
        Assert.Equal(5, s.Pixels[7 * 16 + 6]);
        Assert.Equal(5, s.Pget(10, 11));
        Assert.Equal(0, s.Pget(2, 2));
    }

    [Fact]
    public void PaletteAndSeeThroughApplyToBlitButNotToClear()
    {
        var source = Sheet(4, 1, 0, 1, 2, 20);
        var s = new Surface(4, 1);
        s.DrawColours[1] = 9;
        s.DrawColours[6] = 9;
        s.SeeThrough[2] = true;
        // Clear writes 6 even though DrawColours[6] is 9, so the draw palette does not touch it.
        s.Clear(6);
        s.Blit(source, 0, 0, 4, 1, 0, 0, false, false);
        // 0 and 2 are left out, 1 is drawn as 9 and the handheld's 20 as it is.
        Assert.Equal(new byte[] { 6, 9, 6, 20 }, s.Pixels);

        // After ResetState, 1 and 2 pass through unchanged, but 0 is still skipped, so 0 is
        // see-through by default.
        s.ResetState();
        s.Blit(source, 0, 0, 4, 1, 0, 0, false, false);
        Assert.Equal(new byte[] { 6, 1, 2, 20 }, s.Pixels);
    }

    [Fact]
    public void FlipsMirrorBlitAndBlitScaled()
    {
        var source = Sheet(2, 2, 1, 2, 3, 4);
        var s = new Surface(4, 2);
        s.Blit(source, 0, 0, 2, 2, 0, 0, true, false);
        // The x-flip puts rows [2,1] and [4,3] at x 0, and the y-flip puts [3,4] and [1,2] at x 2.
        s.Blit(source, 0, 0, 2, 2, 2, 0, false, true);
        Assert.Equal(new byte[] { 2, 1, 3, 4, 4, 3, 1, 2 }, s.Pixels);

        // The 2x1 source [1,2] is flipped to [2,1] and each pixel is stretched to 2x2.
        s.BlitScaled(source, 0, 0, 2, 1, 0, 0, 4, 2, true, false);
        Assert.Equal(new byte[] { 2, 2, 1, 1, 2, 2, 1, 1 }, s.Pixels);
        s.BlitScaled(source, 0, 0, 1, 2, 0, 0, 4, 2, false, true);
        Assert.Equal(new byte[] { 3, 3, 3, 3, 1, 1, 1, 1 }, s.Pixels);
    }

    [Fact]
    public void PrintReturnsTheEndOfItsLastLineAndStepsLinesByScale()
    {
        var s = new Surface(64, 40);
        Assert.Equal(5 + 3 * 6, s.Print("abc", 5, 0, 7));

        s.Clear(0);
        // At scale 2 the second line starts 20 lower, back at x; the minus is its row 3, doubled.
        Assert.Equal(2 + 2 * 12, s.Print("abcd\n--", 2, 0, 7, 2));
        Assert.Equal(7, s.Pget(4, 4));
        // Line two starts at y 20, and its minus fills glyph row 3, so it covers y 26 and 27. Each
        // minus is 10 pixels wide, and glyphs step 12, hence the gap at x 12 and 13. The return
        // value, 26, counts only the last line.
        Assert.Equal(new byte[] { 0, 0, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 0, 0, 7 }, Row(s, 26, 0, 15));
        Assert.Equal(new byte[15], Row(s, 25, 0, 15));
    }

    [Fact]
    public void FontWidthIsTheLongestLine()
    {
        Assert.Equal(0, PixelFont.Width(""));
        // Glyphs are 6 wide and the widest line wins: "cdef" is 4*6 = 24.
        Assert.Equal(24, PixelFont.Width("ab\ncdef\nxyz"));
        // Each of the two symbols counts as one glyph, and the empty line after \n adds nothing.
        Assert.Equal(12, PixelFont.Width("←…\n"));
    }

    [Fact]
    public void DrawingFarOffOrHugeStaysOnTheSurface()
    {
        var s = new Surface(8, 8);
        // Radius int.MaxValue fills all 8x8 pixels without overflowing.
        s.CircFill(4, 4, int.MaxValue, 3);
        Assert.All(s.Pixels, p => Assert.Equal(3, p));
        s.BlitScaled(Sheet(1, 1, 7), 0, 0, 1, 1, -4, -4, int.MaxValue, int.MaxValue, true, true);
        Assert.All(s.Pixels, p => Assert.Equal(7, p));

        s.Clear(0);
        s.Line(int.MinValue, 2, int.MaxValue, 2, 5);
        Assert.Equal(new byte[] { 5, 5, 5, 5, 5, 5, 5, 5 }, Row(s, 2, 0, 8));
        Assert.Equal(new byte[8], Row(s, 3, 0, 8));

        // None of these reaches the surface.
        s.Clear(0);
        s.RectFill(2, 2, -5, 3, 7);
        s.Rect(2, 2, 0, 0, 7);
        s.Circ(4, 4, -1, 7);
        // A width of int.MaxValue from int.MinValue ends at -1, left of the surface.
        s.RectFill(int.MinValue, int.MinValue, int.MaxValue, int.MaxValue, 7);
        s.RoundRect(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue, 7);
        s.Circ(int.MinValue, 0, int.MaxValue, 7);
        s.Print("far", int.MaxValue, int.MinValue, 7, 8);
        // The camera offset pushes Pset(0, 0) far off the surface.
        s.CameraX = int.MaxValue;
        s.Pset(0, 0, 7);
        s.Line(int.MinValue, int.MinValue, 0, int.MaxValue, 7);
        s.BlitScaled(Sheet(1, 1, 7), 0, 0, 1, 1, 0, 0, int.MaxValue, int.MaxValue, false, false);
        Assert.All(s.Pixels, p => Assert.Equal(0, p));
    }
}
