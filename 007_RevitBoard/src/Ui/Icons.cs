/*
 * Draws a set of small vector icons with WPF drawing calls on a 32-unit design grid and rasterises
 * each one to a frozen bitmap at whatever pixel size is asked for. Each icon method hands a
 * drawing lambda to Render, which scales the 32x32 grid to the target size, and builds its shapes
 * from the frozen-brush, polygon and dot helpers. ByName maps a string to one of those icons, and
 * Sheet calls it for every icon at three sizes to build a preview image on a light band and a dark
 * band. ViewerImage pairs a title with a delegate that produces a bitmap later.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitBoard.Ui
{
    public static class Icons
    {
        // Colour
        static readonly Color NavyDeep  = Color.FromRgb(0x14, 0x40, 0x8A);
        static readonly Color NavyDark  = Color.FromRgb(0x0A, 0x1A, 0x33);
        static readonly Color Cyan      = Color.FromRgb(0x08, 0x91, 0xB2);
        static readonly Color CyanLight = Color.FromRgb(0xA5, 0xF3, 0xFC);
        static readonly Color Amber     = Color.FromRgb(0xF5, 0x9E, 0x0B);
        static readonly Color AmberLight= Color.FromRgb(0xFD, 0xE6, 0x8A);
        static readonly Color Grey      = Color.FromRgb(0x94, 0xA3, 0xB8);
        static readonly Color GreyLight = Color.FromRgb(0xE2, 0xE8, 0xF0);
        static readonly Color GreyDark  = Color.FromRgb(0x64, 0x74, 0x8B);
        static readonly Color SilverMid = Color.FromRgb(0x8A, 0x94, 0xA0);
        static readonly Color Red       = Color.FromRgb(0xE5, 0x39, 0x35);
        static readonly Color Green     = Color.FromRgb(0x22, 0xB0, 0x4A);
        static readonly Color White     = Color.FromRgb(0xFA, 0xFA, 0xFA);
        static readonly Color DarkText  = Color.FromRgb(0x33, 0x41, 0x55);

        static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        /// <summary>
        /// Frozen brushes are immutable, so WPF skips change tracking and the same brush can be
        /// used from other threads.
        /// </summary>
        static Brush Br(Color c)
        {
            var b = new SolidColorBrush(c); b.Freeze(); return b;
        }
        /// <summary>
        /// At 90 degrees the gradient runs from a at the top to b at the bottom of the shape's
        /// bounds; HGrad below uses 0 degrees, which runs left to right.
        /// </summary>
        static Brush Grad(Color a, Color b)
        {
            var g = new LinearGradientBrush(a, b, 90.0); g.Freeze(); return g;
        }
        static Brush HGrad(Color a, Color b)
        {
            var g = new LinearGradientBrush(a, b, 0.0); g.Freeze(); return g;
        }

        /// <summary>
        /// Reads xy as flat x,y pairs: the first pair starts a filled, closed figure and each later
        /// pair adds a straight edge, with the last point joined back to the first. For example,
        /// G(25, 29, 25, 25, 29, 25) is a triangle. An empty array or an odd count throws
        /// IndexOutOfRangeException.
        /// </summary>
        static Geometry G(params double[] xy)
        {
            var sg = new StreamGeometry();
            using (var ctx = sg.Open())
            {
                ctx.BeginFigure(new System.Windows.Point(xy[0], xy[1]), true, true);
                for (int i = 2; i < xy.Length; i += 2)
                    ctx.LineTo(new System.Windows.Point(xy[i], xy[i + 1]), true, false);
            }
            sg.Freeze();
            return sg;
        }

        /// <summary>
        /// Draws one circle of radius r at each x,y pair in xy, all sharing a single brush; an odd
        /// count throws on the missing y.
        /// </summary>
        static void Dot(DrawingContext dc, Color col, double r, params double[] xy)
        {
            Brush b = Br(col);
            for (int i = 0; i < xy.Length; i += 2)
                dc.DrawEllipse(b, null, new System.Windows.Point(xy[i], xy[i + 1]), r, r);
        }

        /// <summary>Renders a vector icon to a square BitmapSource.</summary>
        public static BitmapSource Render(int size, Action<DrawingContext> draw)
        {
            // The scale maps design units to pixels: at size 16 the factor is 0.5, so design x 29
            // lands at pixel 14.5. Pop has to match the push before the context is disposed.
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                draw(dc);
                dc.Pop();
            }
            // At 96 dpi, one device-independent unit equals one pixel, so the scaled drawing fills
            // exactly size by size pixels.
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        // Each icon is drawn on a 32x32 design grid.
        public static BitmapSource Board(int size) => Render(size, dc =>
        {
            // Draws a back sheet, then a front sheet with a curve and an amber polygon whose
            // lower-right corner is cut away.
            dc.DrawRoundedRectangle(Br(GreyLight), new Pen(Br(Grey), 1), new System.Windows.Rect(7, 3.5, 21, 17), 2, 2);
            dc.DrawRoundedRectangle(Grad(White, GreyLight), new Pen(Br(GreyDark), 1.1), new System.Windows.Rect(3, 8, 22, 18), 2, 2);
            var chart = new StreamGeometry();
            using (var c = chart.Open())
            {
                c.BeginFigure(new System.Windows.Point(6, 19), false, false);
                c.BezierTo(new System.Windows.Point(9, 12), new System.Windows.Point(12, 23), new System.Windows.Point(16, 15), true, true);
            }
            dc.DrawGeometry(null, new Pen(Br(Cyan), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, chart);
            dc.DrawGeometry(Grad(AmberLight, Amber), null, G(17, 17, 29, 17, 29, 25, 25, 29, 17, 29));
            // This darker triangle fills the cut corner as a fold; it must come after the amber
            // polygon so that it sits on top.
            dc.DrawGeometry(Br(C(0xD9, 0x77, 0x06)), null, G(25, 29, 25, 25, 29, 25));
        });

        public static BitmapSource Tracker(int size) => Render(size, dc =>
        {
            dc.DrawRoundedRectangle(Grad(CyanLight, Cyan), new Pen(Br(NavyDeep), 1.2), new System.Windows.Rect(2.5, 5, 22, 17), 2.5, 2.5);
            dc.DrawGeometry(Grad(GreyLight, Grey), null, G(3.2, 21.3, 9, 13, 13, 17, 17, 11, 23.8, 21.3));
            dc.DrawEllipse(Br(White), null, new System.Windows.Point(19.5, 9.5), 1.8, 1.8);
            // The arc runs from (18.5,19.5) to (29.5,19.5) with radius 5.5 and both flags set,
            // giving the round head of a pin whose two curves meet at its point (24,30).
            dc.DrawGeometry(Br(Red), new Pen(Br(White), 1.2),
                System.Windows.Media.Geometry.Parse("M 24,30 C 20,24 18.5,22 18.5,19.5 A 5.5,5.5 0 1 1 29.5,19.5 C 29.5,22 28,24 24,30 Z"));
            // Drawn after the pin so that the white dot shows as a hole in it.
            dc.DrawEllipse(Br(White), null, new System.Windows.Point(24, 19.5), 2.1, 2.1);
        });

        public static BitmapSource CeilingGaps(int size) => Render(size, dc =>
        {
            // A vertical strip on the right from x 23 to 29; the grey bar ends at x 19.5, and the
            // amber block fills the 3.5-unit gap between them.
            dc.DrawRectangle(HGrad(Grey, GreyDark), null, new System.Windows.Rect(23, 3, 6, 26));
            dc.DrawRoundedRectangle(Grad(GreyLight, Grey), null, new System.Windows.Rect(2, 9, 17.5, 5), 1, 1);
            dc.DrawRectangle(Grad(AmberLight, Amber), null, new System.Windows.Rect(19.5, 9, 3.5, 5));
            var p = new Pen(Br(Amber), 1.4);
            // A dimension line with end ticks spans the same gap, from x 19.5 to 23, below the
            // bar.
            dc.DrawLine(p, new System.Windows.Point(19.5, 19), new System.Windows.Point(23, 19));
            dc.DrawLine(p, new System.Windows.Point(19.5, 16.5), new System.Windows.Point(19.5, 21.5));
            dc.DrawLine(p, new System.Windows.Point(23, 16.5), new System.Windows.Point(23, 21.5));
            Dot(dc, SilverMid, 0.95, 4, 4, 9, 3.5, 14, 4.5, 6, 22, 11, 25, 16, 23);
        });

        public static BitmapSource Clash(int size) => Render(size, dc =>
        {
            dc.DrawRectangle(HGrad(GreyLight, Grey), new Pen(Br(GreyDark), 0.8), new System.Windows.Rect(12, 2.5, 8, 27));
            dc.DrawRoundedRectangle(Grad(CyanLight, Cyan), null, new System.Windows.Rect(2, 12.5, 28, 8), 4, 4);
            dc.DrawEllipse(Br(CyanLight), new Pen(Br(Cyan), 1), new System.Windows.Point(3.5, 16.5), 2.5, 4);
            // Alpha 0x55 makes a translucent red halo behind the solid red disc, both centred
            // where the horizontal bar crosses the vertical member.
            dc.DrawEllipse(Br(Color.FromArgb(0x55, 0xE5, 0x39, 0x35)), null, new System.Windows.Point(16, 16.5), 7, 7);
            dc.DrawEllipse(Br(Red), new Pen(Br(White), 1.3), new System.Windows.Point(16, 16.5), 4, 4);
        });

        public static BitmapSource Deviation(int size) => Render(size, dc =>
        {
            // A quadrilateral with dots on it; the dot radius grows with the colour, from 1.25 for
            // green through 1.35 for amber to 1.5 for red.
            dc.DrawGeometry(Grad(GreyLight, Grey), new Pen(Br(GreyDark), 0.9), G(4, 8, 22, 4, 28, 24, 10, 28));
            Dot(dc, Green, 1.25, 9, 10, 13, 9, 17, 8, 11, 14, 15, 13, 19, 12, 13, 19, 17, 18, 12, 24);
            Dot(dc, Amber, 1.35, 21, 11, 21, 17, 16, 23);
            Dot(dc, Red, 1.5, 24, 16, 22, 22, 25.5, 21);
        });

        public static BitmapSource CloudColours(int size) => Render(size, dc =>
        {
            // Five rows of dots with the same radius, each row a different colour from top to
            // bottom.
            Dot(dc, Amber, 1.35, 9, 6, 14, 5, 19, 6, 24, 7.5);
            Dot(dc, C(0xF9, 0x73, 0x16), 1.35, 6, 11, 11, 10.5, 16, 10, 21, 11, 26, 12);
            Dot(dc, Cyan, 1.35, 4, 16, 9, 15.5, 14, 15, 19, 15.5, 24, 16.5, 28.5, 17);
            Dot(dc, C(0x3B, 0x82, 0xF6), 1.35, 6, 21, 11, 20.5, 16, 20, 21, 21, 26, 22);
            Dot(dc, NavyDeep, 1.35, 9, 26, 14, 25.5, 19, 26, 24, 26.5);
        });

        public static BitmapSource CloudFilter(int size) => Render(size, dc =>
        {
            Dot(dc, SilverMid, 1.0, 5, 3, 10, 2.5, 15, 3.5, 20, 2.5, 25, 3, 8, 6.5, 13, 6, 18, 6.5, 23, 6);
            dc.DrawGeometry(Grad(NavyDeep, Cyan), null, G(3, 9.5, 29, 9.5, 19, 19, 19, 26, 13, 23.5, 13, 19));
            // G closes even a two-point figure, so with no fill this draws only a straight
            // highlight line across the top of the funnel.
            dc.DrawGeometry(null, new Pen(Br(CyanLight), 1), G(5.5, 10.8, 26.5, 10.8));
            dc.DrawEllipse(Br(Amber), new Pen(Br(White), 0.8), new System.Windows.Point(7, 26), 2.6, 2.6);
            dc.DrawRoundedRectangle(Br(Red), new Pen(Br(White), 0.8), new System.Windows.Rect(22, 23.5, 6, 5), 1, 1);
        });

        public static BitmapSource Settings(int size) => Render(size, dc =>
        {
            var c = new System.Windows.Point(16, 16);
            var tooth = Grad(GreyLight, Grey);
            // The same tooth rectangle is turned by i*45 degrees about the centre, so i = 2 puts
            // it at the right side. Its inner end (y 8.5) reaches inside the body circle (edge at
            // y 7), so the body, drawn next, covers the join.
            for (int i = 0; i < 8; i++)
                dc.DrawGeometry(tooth, null,
                    new RectangleGeometry(new System.Windows.Rect(13.5, 2.5, 5, 6), 1, 1,
                        new RotateTransform(i * 45, c.X, c.Y)));
            dc.DrawEllipse(tooth, new Pen(Br(GreyDark), 1), c, 9, 9);
            dc.DrawEllipse(Grad(CyanLight, Cyan), new Pen(Br(NavyDeep), 1), c, 4, 4);
        });

        public static BitmapSource Pano360(int size) => Render(size, dc =>
        {
            var c = new System.Windows.Point(16, 16);
            dc.DrawEllipse(Grad(CyanLight, Cyan), new Pen(Br(NavyDeep), 1.2), c, 13, 13);
            var p = new Pen(Br(NavyDeep), 0.9);
            // A flattened and a narrowed ellipse inside the circle form globe lines; the small
            // rounded rectangle and dot drawn after them sit on top at the centre.
            dc.DrawEllipse(null, p, c, 13, 4.5);
            dc.DrawEllipse(null, p, c, 4.5, 13);
            dc.DrawRoundedRectangle(Br(Amber), new Pen(Br(White), 0.9), new System.Windows.Rect(11.5, 13, 9, 6.5), 1.2, 1.2);
            dc.DrawEllipse(Br(NavyDeep), null, new System.Windows.Point(16, 16.2), 1.7, 1.7);
        });

        /// <summary>
        /// Matching is exact and case-sensitive; any other string, null included, falls to the
        /// discard and yields the Settings icon.
        /// </summary>
        public static BitmapSource ByName(string name, int size) => name switch
        {
            "Board"        => Board(size),
            "Tracker"      => Tracker(size),
            "CeilingGaps"  => CeilingGaps(size),
            "Clash"        => Clash(size),
            "Deviation"    => Deviation(size),
            "CloudColours" => CloudColours(size),
            "CloudFilter"  => CloudFilter(size),
            "Pano360"      => Pano360(size),
            _              => Settings(size),
        };

        /// <summary>A preview sheet with every icon at three sizes, on a light band
        /// on top and a dark band below.</summary>
        public static BitmapSource Sheet()
        {
            // The order of names sets the column order; with 9 names and 120-pixel cells the sheet
            // is 1080 wide and 280 high.
            string[] names = { "Board", "Tracker", "CeilingGaps", "Clash", "Deviation", "Pano360", "CloudColours", "CloudFilter", "Settings" };
            const int cell = 120;
            int w = cell * names.Length;
            const int big = 64, th = 32, sm = 16;
            const int band = 140;
            int h = band * 2;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                for (int band_i = 0; band_i < 2; band_i++)
                {
                    // Band 0 is light with dark labels and band 1 is dark with white labels; y
                    // below shifts every item down by 0 or 140.
                    Brush ground = band_i == 0 ? Br(C(0xF3, 0xF4, 0xF6)) : Br(C(0x2B, 0x2D, 0x31));
                    dc.DrawRectangle(ground, null, new System.Windows.Rect(0, band_i * band, w, band));
                    for (int i = 0; i < names.Length; i++)
                    {
                        double x = i * cell, y = band_i * band;
                        // The 64-pixel icon is centred in its cell: (120 - 64) / 2 = 28, and it
                        // spans y + 12 to y + 76. The 32 and 16-pixel icons sit side by side under
                        // it, at x + 30 and x + 74.
                        dc.DrawImage(ByName(names[i], big), new System.Windows.Rect(x + (cell - big) / 2.0, y + 12, big, big));
                        dc.DrawImage(ByName(names[i], th), new System.Windows.Rect(x + 30, y + 86, th, th));
                        dc.DrawImage(ByName(names[i], sm), new System.Windows.Rect(x + 74, y + 94, sm, sm));
                        // A pixelsPerDip of 1.0 matches the 96-dpi bitmap below.
                        var label = new FormattedText(names[i], System.Globalization.CultureInfo.InvariantCulture,
                            System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11,
                            band_i == 0 ? Br(DarkText) : Br(White), 1.0);
                        // The label is centred from its measured width and placed at y + 122,
                        // below the smaller icons, which end at y + 118.
                        dc.DrawText(label, new System.Windows.Point(x + (cell - label.Width) / 2.0, y + 122));
                    }
                }
            }
            // Rasterised like Render, but with no scaling: one drawing unit is one pixel.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
    }

    /// <summary>
    /// Holds a title and a delegate that builds the bitmap only when called, so an entry can exist
    /// before its image is rendered; both fields are public and can be left null.
    /// </summary>
    public sealed class ViewerImage
    {
        public string Title;
        public Func<BitmapSource> Load;
    }
}
