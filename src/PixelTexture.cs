using UnityEngine;

namespace SoapBox;

/// <summary>A point-filtered texture that shows a Surface of the same size through a colour table.</summary>
internal sealed class PixelTexture
{
    public Texture2D Texture { get; private set; }

    readonly int _width, _height;

    /// <summary>Kept between uploads, so one is not made every frame.</summary>
    readonly Color32[] _buffer;

    public PixelTexture(int width, int height)
    {
        _width = width;
        _height = height;
        _buffer = new Color32[width * height];
        Texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
    }

    /// <summary>Turns each pixel into its colour from the table and hands the picture to the texture.</summary>
    public void Upload(Surface s, Color32[] colours)
    {
        // The texture keeps its first row at the bottom, so the rows go in turned over.
        for(var y = 0; y < _height; y++)
        {
            int from = y * s.Width, to = (_height - 1 - y) * _width;
            for(var x = 0; x < _width; x++) _buffer[to + x] = colours[s.Pixels[from + x]];
        }
        Texture.SetPixels32(_buffer);
        Texture.Apply();
    }

    public void Destroy()
    {
        if(Texture != null) UnityEngine.Object.Destroy(Texture);
        Texture = null;
    }

    /// <summary>
    /// A 256-entry table. With opaque each value is 0xRRGGBB and gets full alpha; without it the
    /// top byte is the alpha. Entries past the values stay see-through.
    /// </summary>
    public static Color32[] Colours(uint[] values, bool opaque)
    {
        var table = new Color32[256];
        for(var i = 0; i < values.Length && i < table.Length; i++)
        {
            var v = values[i];
            table[i] = new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, opaque ? (byte)255 : (byte)(v >> 24));
        }
        return table;
    }
}
