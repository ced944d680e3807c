/*
 * Takes a raw Bgra32 pixel buffer, draws a two-tone crosshair at its centre and an optional
 * caption band along the top, and returns the result as JPEG bytes. It reuses SlicePicture's Text
 * and Jpeg helpers, so its font and encoding match the plan pictures.
 */
#nullable disable

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuateRix.Core;

namespace QuateRix.Core
{
    /// <summary>Crosshair + caption over a lab photo — returns JPEG bytes.</summary>
    public static class PhotoPicture
    {
        public static byte[] Annotate(int[] px, int w, int h, string caption)
        {
            // px must hold w*h pixels row by row, and the stride of w*4 bytes is one row of 4-byte
            // Bgra32 pixels.
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawImage(bmp, new Rect(0, 0, w, h));
                Point p = new Point(w / 2d, h / 2d);
                var white = new Pen(Brushes.White, 4);
                var red = new Pen(Brushes.Red, 2);
                // The 4 px white pass is drawn first and the 2 px red pass on top, which leaves a
                // white rim around the red arms.
                foreach (var pen in new[] { white, red })
                {
                    double gap = 14;
                    // Each arm runs from 5 to 22 px (gap + 8) out from the centre, so the centre
                    // stays uncovered; for a 640×480 image the left arm spans x 298 to 315 at y
                    // 240.
                    dc.DrawLine(pen, new Point(p.X - gap - 8, p.Y), new Point(p.X - 5, p.Y));
                    dc.DrawLine(pen, new Point(p.X + 5, p.Y), new Point(p.X + gap + 8, p.Y));
                    dc.DrawLine(pen, new Point(p.X, p.Y - gap - 8), new Point(p.X, p.Y - 5));
                    dc.DrawLine(pen, new Point(p.X, p.Y + 5), new Point(p.X, p.Y + gap + 8));
                }
                if (!string.IsNullOrEmpty(caption))
                {
                    var f = SlicePicture.Text(caption, Brushes.White, 13);
                    // The band is black at alpha 160 and as tall as the caption plus 8 px, which
                    // leaves 4 px above and below the text drawn at y 4.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), null,
                        new Rect(0, 0, w, f.Height + 8));
                    dc.DrawText(f, new Point(6, 4));
                }
            }
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return SlicePicture.Jpeg(rtb, 88);
        }
    }
}
