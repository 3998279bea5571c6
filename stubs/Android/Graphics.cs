// Stand-in for Android's Android.Graphics: bitmaps decoded as far as their size, colours.
using System;
using System.IO;

namespace Android.Graphics
{
    public partial class Bitmap : Java.Lang.Object
    {
        /// <summary>
        /// The bitmap keeps only its size: unlike Android's Bitmap it has no pixels to read or
        /// draw.
        /// </summary>
        internal Bitmap(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    public static partial class BitmapFactory
    {
        public static Bitmap DecodeFile(string path) => File.Exists(path) ? Decode(File.ReadAllBytes(path)) : null;
        public static Bitmap DecodeStream(Stream s) { var m = new MemoryStream(); s.CopyTo(m); return Decode(m.ToArray()); }

        // Reads the size from a PNG header or a JPEG frame; anything else is not an image (null, as on a device).
        static Bitmap Decode(byte[] b)
        {
            int Be(int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | b[i + k]; return v; }
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                return new Bitmap(Be(16, 4), Be(20, 4));
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
                for (int i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + Be(i + 2, 2))
                    if (b[i + 1] >= 0xC0 && b[i + 1] <= 0xC3) return new Bitmap(Be(i + 7, 2), Be(i + 5, 2));
            if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
                return new Bitmap(b[6] | b[7] << 8, b[8] | b[9] << 8);
            return null;
        }
    }

    public partial struct Color
    {
        public Color(int argb) { A = (byte)(argb >> 24); R = (byte)(argb >> 16); G = (byte)(argb >> 8); B = (byte)argb; }
        public Color(int r, int g, int b, int a = 255) { A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b; }
        public byte A, R, G, B;
        public int ToArgb() => A << 24 | R << 16 | G << 8 | B;
        public static implicit operator int(Color c) => c.ToArgb();
        public static Color Transparent => new Color(0);
        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Blue => new Color(0, 0, 255);
        public static Color Gray => new Color(0x88, 0x88, 0x88);
    }

    public partial class PorterDuff : Java.Lang.Object
    {
        /// <summary>
        /// Only three of Android's PorterDuff modes exist here.
        /// </summary>
        public enum Mode { Src, SrcOver, SrcIn }
    }
}
