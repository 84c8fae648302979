// Stand-in for UnityEngine's immediate GUI, textures and screenshots (the engine is not rebuilt): just what
// Soap Box and the host example call. Drawing composes pixels only on a frame whose screenshot is pending.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        /// <summary>Screen pixels counted from the top left.</summary>
        public Vector2 mousePosition { get; set; }

        internal Event(EventType type, int button)
        {
            this.type = type;
            this.button = button;
            mousePosition = Input.mouse;
        }

        public void Use() => type = EventType.Used;
    }

    public sealed class ExitGUIException : Exception { }

    /// <summary>
    /// GUI.matrix here is only stored, so scaled GUI draws unscaled, while in Unity it transforms
    /// every later GUI call.
    /// </summary>
    public static class GUI
    {
        /// <summary>Kept for whoever reads it back; drawing here ignores it.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The texture scaled nearest-pixel into the rect, blended over the screen.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            // Draws on whatever event is current, and only when a screenshot buffer exists, always
            // sampling the nearest pixel whatever filterMode says; Unity draws only on Repaint and
            // filters by filterMode.
            Color32[] screen = Engine.screen, pixels = image?.shown;
            if (screen == null || pixels == null || position.width <= 0 || position.height <= 0) return;
            int w = Screen.width, h = Screen.height, tw = image.width, th = image.height;
            int x0 = Math.Max(0, (int)Math.Floor(position.x)), x1 = Math.Min(w, (int)Math.Ceiling(position.x + position.width));
            int y0 = Math.Max(0, (int)Math.Floor(position.y)), y1 = Math.Min(h, (int)Math.Ceiling(position.y + position.height));
            for (int y = y0; y < y1; y++)
            {
                float v = (y + 0.5f - position.y) / position.height;
                if (v < 0 || v >= 1) continue;
                int row = th - 1 - Math.Min(th - 1, (int)(v * th));      // the texture's first row is its bottom
                for (int x = x0; x < x1; x++)
                {
                    float u = (x + 0.5f - position.x) / position.width;
                    if (u < 0 || u >= 1) continue;
                    Color32 s = pixels[row * tw + Math.Min(tw - 1, (int)(u * tw))];
                    ref Color32 d = ref screen[y * w + x];
                    d = new Color32(Mix(s.r, d.r, s.a), Mix(s.g, d.g, s.a), Mix(s.b, d.b, s.a), 255);
                }
            }
        }

        static byte Mix(byte s, byte d, byte a) => (byte)((s * a + d * (255 - a) + 127) / 255);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only a string in memory here; in Unity it reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class ScreenCapture
    {
        /// <summary>The next frame's screen, written as a PNG at its end.</summary>
        public static void CaptureScreenshot(string filename) => Engine.shotNext = filename;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        internal Color32[] shown;     // what Apply last handed over, bottom row first

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>Bottom row first, as Unity keeps them.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply() => shown = (Color32[])_pixels.Clone();
    }

    /// <summary>The screenshot's file: 8-bit RGB rows in one zlib stream.</summary>
    static class Png
    {
        static readonly uint[] Crcs = new uint[256];

        static Png()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                Crcs[n] = c;
            }
        }

        internal static void Write(string path, Color32[] screen, int width, int height)
        {
            byte[] raw = new byte[height * (width * 3 + 1)];
            int i = 0;
            for (int y = 0; y < height; y++)
            {
                raw[i++] = 0;                                 // no filter
                for (int x = 0; x < width; x++)
                {
                    Color32 c = screen[y * width + x];
                    raw[i++] = c.r; raw[i++] = c.g; raw[i++] = c.b;
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Fastest, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            WriteBig(zlib, b << 16 | a);

            var header = new MemoryStream();
            WriteBig(header, (uint)width);
            WriteBig(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            using (FileStream file = File.Create(path))
            {
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                Chunk(file, "IHDR", header.ToArray());
                Chunk(file, "IDAT", zlib.ToArray());
                Chunk(file, "IEND", new byte[0]);
            }
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBig(s, (uint)data.Length);
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte v in body) crc = Crcs[(crc ^ v) & 0xFF] ^ (crc >> 8);
            WriteBig(s, ~crc);
        }

        static void WriteBig(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
    }
}
