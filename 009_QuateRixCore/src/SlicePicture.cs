/*
 * Builds a plan-view picture from data the caller sets first: the U/V bounds, width, point cloud,
 * toolpath segments, legend and title. RenderPng draws it in layers. Points are written straight
 * into a white pixel buffer, and WPF drawing then adds the grid, the segments, per-element labels,
 * the scale bar and the legend before the result is encoded as PNG. The pixel scale comes from
 * Width and the U span, and Height follows from the V span at that scale. The static text, colour
 * and encoder helpers are shared with PhotoPicture.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuateRix.Core;

namespace QuateRix.Core
{
    /// <summary>
    /// Rasterises a plan-view machine picture: toolpath segments coloured by
    /// extruded element, a coordinate grid, and a point cloud laid over it.
    /// </summary>
    public sealed class SlicePicture
    {
        /// <summary>
        /// Plan bounds in millimetres; the V axis is flipped on output, so VMax is the top edge of
        /// the image.
        /// </summary>
        public double UMin, UMax, VMin, VMax;
        public string Title;
        public int Width = 1200;
        /// <summary>Axis names and the mapping from a coordinate to the value
        /// printed on the grid labels.</summary>
        public string ULabel = "X", VLabel = "Y";
        /// <summary>
        /// Both default to identity. Solve inverts them by linear interpolation across the bounds,
        /// so grid lines are only placed exactly when the mapping is linear.
        /// </summary>
        public Func<double, double> UValue = u => u, VValue = v => v;
        /// <summary>
        /// The 1e-6 floor keeps a zero or negative U span from dividing by zero. For example, Width
        /// 1200 over a 3000 mm span gives 0.4 px/mm.
        /// </summary>
        public double PxPerMm => Width / Math.Max(1e-6, UMax - UMin);
        /// <summary>
        /// At 0.4 px/mm a 2000 mm V span gives 800 px; the result never drops below 50 px.
        /// </summary>
        public int Height => Math.Max(50, (int)Math.Round((VMax - VMin) * PxPerMm));

        /// <summary>Point cloud: flat u,v pairs with parallel RGB colours.</summary>
        public readonly List<double> PointsUV = new List<double>();
        /// <summary>
        /// Holds one colour per point while PointsUV holds two values per point. RenderPng loops
        /// over PointColors.Count, so both lists must grow together, as AddPoint does.
        /// </summary>
        public readonly List<int> PointColors = new List<int>();

        public void AddPoint(double u, double v, int rgb) { PointsUV.Add(u); PointsUV.Add(v); PointColors.Add(rgb); }
        public readonly List<Segment> Segments = new List<Segment>();
        public readonly List<(string Text, int Rgb)> Legend = new List<(string, int)>();
        /// <summary>
        /// When false, the per-element number labels are skipped.
        /// </summary>
        public bool Labels = true;

        public byte[] RenderPng()
        {
            int w = Width, h = Height;
            double kx = PxPerMm;
            // white background, drawn directly into the buffer
            var px = new int[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = unchecked((int)0xFFFFFFFF);
            // point cloud: plot directly into the buffer so points sit beneath the
            // toolpath overlay
            int ps = kx >= 0.6 ? 2 : 1;
            // Each point is a ps×ps square anchored at its top-left pixel, and later points
            // overwrite earlier ones. ps is 2 px at 0.6 px/mm or more and 1 px below that.
            for (int i = 0, n = PointColors.Count; i < n; i++)
            {
                int ix = (int)((PointsUV[2 * i] - UMin) * kx);
                // Truncating casts place points on pixels. At 0.4 px/mm with UMin 0 and VMax 2000,
                // the point (1000, 500) lands at pixel (400, 600).
                int iv = (int)((VMax - PointsUV[2 * i + 1]) * kx);
                // Forces full alpha and keeps the low 24 bits as 0xRRGGBB. On a little-endian int
                // these lie in memory as the B, G, R, A byte order that Bgra32 expects.
                int col = unchecked((int)0xFF000000) | (PointColors[i] & 0xFFFFFF);
                for (int dy = 0; dy < ps; dy++) for (int dx = 0; dx < ps; dx++)
                    { int X = ix + dx, Y = iv + dy; if (X >= 0 && Y >= 0 && X < w && Y < h) px[Y * w + X] = col; }
            }
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawImage(bmp, new Rect(0, 0, w, h));

                // The grid is drawn over the points but under the segments.
                DrawGrid(dc, w, h, kx);
                // faint segments first, solid ones drawn over them
                var wins = new Dictionary<long, (double U, double V, int N, int Rgb)>();
                // Pens are cached per (colour, faint) pair and frozen, so a pen is created once
                // per combination rather than once per segment.
                var pens = new Dictionary<(int, bool), Pen>();
                // OrderBy is a stable sort, so faint segments are drawn first while each group
                // keeps its insertion order.
                foreach (var s in Segments.OrderBy(b => b.Faint ? 0 : 1))
                {
                    if (!pens.TryGetValue((s.Color, s.Faint), out var pen))
                    {
                        var c = Color(s.Color);
                        pen = s.Faint
                            ? new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(190, c.R, c.G, c.B)), 1.2)
                            : new Pen(new SolidColorBrush(c), 2.0);
                        pen.Freeze();
                        pens[(s.Color, s.Faint)] = pen;
                    }
                    dc.DrawLine(pen, P(s.U1, s.V1, kx), P(s.U2, s.V2, kx));
                    if (!s.Faint)
                    {
                        var key = (long)s.Element;
                        wins.TryGetValue(key, out var acc);
                        // Only solid segments add to their element's running midpoint sum. A
                        // missing key starts from the all-zero default tuple. Midpoints (100, 0)
                        // and (300, 200) average to a label at (200, 100), coloured with the last
                        // segment's colour.
                        wins[key] = (acc.U + (s.U1 + s.U2) / 2, acc.V + (s.V1 + s.V2) / 2, acc.N + 1, s.Color);
                    }
                }
                if (Labels)
                    foreach (var kv in wins.Where(e => e.Key > 0))
                    {
                        var p = P(kv.Value.U / kv.Value.N, kv.Value.V / kv.Value.N, kx);
                        // Labels whose centre falls outside the image are dropped rather than
                        // clipped.
                        if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h) continue;
                        DrawLabel(dc, kv.Key.ToString(CultureInfo.InvariantCulture), p, Color(kv.Value.Rgb), 11);
                    }
                // The scale bar and legend are drawn last, so they sit on top of the segments and
                // labels.
                DrawScaleBar(dc, h, kx);
                DrawLegend(dc, w);
            }
            // Rendering at 96 dpi makes one device-independent unit equal one pixel, so the output
            // matches w×h exactly.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return Png(rtb);
        }

        // plan coordinates to pixels, V pointing up
        Point P(double u, double v, double kx) => new Point((u - UMin) * kx, (VMax - v) * kx);

        void DrawGrid(DrawingContext dc, int w, int h, double kx)
        {
            double span = Math.Max(UMax - UMin, VMax - VMin);
            // The step follows the larger span: for example, 5000 mm gives lines every 1000 label
            // units.
            double step = span <= 3000 ? 250 : span <= 8000 ? 1000 : span <= 25000 ? 2000 : 5000;
            var grid = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(70, 0, 90, 200)), 1);
            var ink = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 70, 170));
            // Starts at the first multiple of step at or above the label value at UMin, and stops
            // when the mapping is flat (NaN) or the solved coordinate passes UMax. With identity
            // and UMin 120, the first line is at 250.
            for (double u = Math.Ceiling(UValue(UMin) / step) * step; ; u += step)
            {
                double X = Solve(UValue, u, UMin, UMax);
                if (double.IsNaN(X) || X > UMax + 1e-6) break;
                double sx = (X - UMin) * kx;
                dc.DrawLine(grid, new Point(sx, 0), new Point(sx, h));
                // U labels sit near the bottom edge, and V labels sit just above their line at the
                // left.
                DrawLabel(dc, $"{ULabel} {u:0}", new Point(sx + 2, h - 16), ink, 10);
            }
            for (double v = Math.Ceiling(VValue(VMin) / step) * step; ; v += step)
            {
                double Y = Solve(VValue, v, VMin, VMax);
                if (double.IsNaN(Y) || Y > VMax + 1e-6) break;
                double sy = (VMax - Y) * kx;
                dc.DrawLine(grid, new Point(0, sy), new Point(w, sy));
                DrawLabel(dc, $"{VLabel} {v:0}", new Point(2, sy - 14), ink, 10);
            }
        }

        static double Solve(Func<double, double> f, double target, double lo, double hi)
        {
            double f0 = f(lo), f1 = f(hi);
            if (Math.Abs(f1 - f0) < 1e-9) return double.NaN;
            // This is linear interpolation between the endpoints. For f(u) = u + 500 on 0 to 1000,
            // target 1000 gives 0 + 500/1500-500 × 1000 = 500.
            return lo + (target - f0) / (f1 - f0) * (hi - lo);
        }

        void DrawScaleBar(DrawingContext dc, int h, double kx)
        {
            double m = UMax - UMin;
            // The bar length is chosen from the U span, so a 3000 mm span gives a 500 mm bar,
            // which is 200 px long at 0.4 px/mm.
            double mm = m > 20000 ? 5000 : m > 6000 ? 1000 : m > 2000 ? 500 : 100;
            double x0 = 12, y0 = h - 34, x1 = x0 + mm * kx;
            // The white backing box reaches 70 px past the bar's end to hold the "mm" label.
            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 255, 255, 255)), null,
                new Rect(x0 - 6, y0 - 18, x1 - x0 + 70, 28));
            var pen = new Pen(Brushes.Black, 3);
            dc.DrawLine(pen, new Point(x0, y0), new Point(x1, y0));
            dc.DrawLine(new Pen(Brushes.Black, 1), new Point(x0, y0 - 5), new Point(x0, y0 + 5));
            dc.DrawLine(new Pen(Brushes.Black, 1), new Point(x1, y0 - 5), new Point(x1, y0 + 5));
            DrawLabel(dc, $"{mm:0} mm", new Point(x1 + 6, y0 - 9), Brushes.Black, 11);
        }

        void DrawLegend(DrawingContext dc, int w)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(Title)) lines.Add(Title);
            if (Legend.Count > 0) lines.Add(string.Join("   ", Legend.Select(l => "■ " + l.Text)));
            if (lines.Count == 0) return;
            double y0 = 4;
            // The backing band's height is 6 px plus 17 px per text row.
            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(225, 255, 255, 255)), null, new Rect(0, 0, w, 6 + 17 * lines.Count));
            DrawLabel(dc, lines[0], new Point(6, y0), Brushes.Black, 12);
            if (Legend.Count > 0)
            {
                double x = 6;
                foreach (var l in Legend)
                {
                    var f = Text("■ " + l.Text, new SolidColorBrush(Color(l.Rgb)), 12);
                    dc.DrawText(f, new Point(x, y0 + 17));
                    // Coloured entries advance by each entry's measured width plus 14 px.
                    x += f.Width + 14;
                }
            }
        }

        static void DrawLabel(DrawingContext dc, string s, Point c, System.Windows.Media.Color col, double size)
        {
            var f = Text(s, new SolidColorBrush(col), size);
            // Centres the text on c inside a box padded 2 px on each side, with a translucent
            // white fill and an outline in the text colour.
            var r = new Rect(c.X - f.Width / 2 - 2, c.Y - f.Height / 2, f.Width + 4, f.Height);
            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(215, 255, 255, 255)), new Pen(new SolidColorBrush(col), 1), r);
            dc.DrawText(f, new Point(r.X + 2, r.Y));
        }
        static void DrawLabel(DrawingContext dc, string s, Point c, System.Windows.Media.Brush brush, double size)
            => dc.DrawText(Text(s, brush, size), c);

        internal static FormattedText Text(string s, System.Windows.Media.Brush b, double size)
            => new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, b);

        /// <summary>
        /// The byte casts keep only the low 8 bits of each shift, so 0x3366CC gives R 0x33, G 0x66,
        /// B 0xCC, and any top byte is ignored.
        /// </summary>
        internal static System.Windows.Media.Color Color(int rgb) => System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        public static byte[] Png(BitmapSource bmp)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            // The whole single-frame image is buffered in memory and returned as a new array.
            return ms.ToArray();
        }

        /// <summary>Encodes a bitmap as JPEG (q88 by default).</summary>
        public static byte[] Jpeg(BitmapSource bmp, int quality = 88)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>Depth 0..1 → matplotlib-style jet colour (0xRRGGBB).</summary>
        public static int DepthColor(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // Each channel is a clamped tent function centred at 0.75 for red, 0.5 for green and
            // 0.25 for blue. At t = 0.5 this gives r 0.5, g 1 and b 0.5, which is 0x7FFF7F.
            double r = Math.Min(1, Math.Max(0, 1.5 - Math.Abs(4 * t - 3)));
            double g = Math.Min(1, Math.Max(0, 1.5 - Math.Abs(4 * t - 2)));
            double b = Math.Min(1, Math.Max(0, 1.5 - Math.Abs(4 * t - 1)));
            // Truncating to int maps 0.5 to 127, so t = 0 returns 0x00007F.
            return ((int)(r * 255) << 16) | ((int)(g * 255) << 8) | (int)(b * 255);
        }
    }
}
