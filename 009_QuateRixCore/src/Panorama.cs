/*
 * Decodes the first frame of an image file into Bgra32 pixels, one int per pixel, stored row by
 * row, so PhotoLook.At can read a pixel at row * Width + col.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuateRix.Core
{
    /// <summary>A decoded 360 photo: an equirectangular picture as Bgra32 pixels.</summary>
    public sealed class Panorama
    {
        public int Width, Height;
        public int[] Pixels;

        public static Panorama Load(string path)
        {
            using (var f = File.OpenRead(path))
            {
                // OnLoad decodes the whole image while the stream is still open, so the pixels
                // stay readable after the file is closed.
                var frame = BitmapDecoder.Create(f, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                var p = new Panorama { Width = bgra.PixelWidth, Height = bgra.PixelHeight };
                p.Pixels = new int[p.Width * p.Height];
                // The stride is Width * 4 bytes because each Bgra32 pixel takes four bytes, which
                // is one int per pixel with no padding between rows.
                bgra.CopyPixels(p.Pixels, p.Width * 4, 0);
                return p;
            }
        }
    }
}
