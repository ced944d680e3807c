/*
 * Draws a scaled cross-section of the Section onto a white WPF element and labels its dimensions.
 * OnRender paints the background, fits the shape into the control with margins left for labels,
 * and draws either a circle or a closed polygon built from the section's outline points. It then
 * passes each label text and centre point to the nested LabelPainter, which centres the text on
 * that point. The Section field is read on each render, and assigning it here does not request a
 * redraw.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Framing;
using WindowGeometry;

namespace Accounts
{
    internal sealed class SectionView : FrameworkElement
    {
        public Section Section;

        protected override void OnRender(DrawingContext drawingContext)
        {
            LabelPainter painter = new LabelPainter();
            painter.Drawing = drawingContext;
            painter.Drawing.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, base.ActualWidth, base.ActualHeight));
            Section section = Section;
            // Only the background is drawn when no section is set or the control is under 60 units
            // in either direction.
            if (section != null && !(base.ActualWidth < 60.0) && !(base.ActualHeight < 60.0))
            {
                double width = section.Width;
                double height = section.IsRound() ? section.Width : section.Height;
                // Horizontally 130 units and vertically 44 units are kept free for labels. For
                // example, a 400 by 200 section in a 530 by 244 control gives min(400/400,
                // 200/200) = 1.
                double scale = Math.Min((base.ActualWidth - 130.0) / width, (base.ActualHeight - 44.0) / height);
                Point center = new Point(base.ActualWidth / 2.0, base.ActualHeight / 2.0);
                Brush fill = new SolidColorBrush(Color.FromRgb(158, 167, 179));
                Pen outline = new Pen(new SolidColorBrush(Color.FromRgb(69, 79, 92)), 1.2);
                if (section.IsRound())
                {
                    painter.Drawing.DrawEllipse(fill, outline, center, width / 2.0 * scale, width / 2.0 * scale);
                }
                else
                {
                    StreamGeometry streamGeometry = new StreamGeometry();
                    using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
                    {
                        var points = section.GetOutline();
                        // Outline points are offsets from the section centre, and Y is subtracted
                        // because screen Y grows downward. This needs at least one point.
                        streamGeometryContext.BeginFigure(new Point(center.X + points[0].Item1 * scale, center.Y - points[0].Item2 * scale), isFilled: true, isClosed: true);
                        foreach (var point in points.Skip(1))
                            streamGeometryContext.LineTo(new Point(center.X + point.Item1 * scale, center.Y - point.Item2 * scale), isStroked: true, isSmoothJoin: false);
                    }
                    streamGeometry.Freeze();
                    painter.Drawing.DrawGeometry(fill, outline, streamGeometry);
                }
                painter.LabelTypeface = new Typeface("Segoe UI");
                painter.PixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                Action<string, Point> action = painter.DrawLabel;
                // Round sections get a diameter label and rectangular ones a width label, placed
                // 12 units below the shape's lower edge.
                action((section.IsRound() ? "Ø " : "W ") + LengthUnits.FormatMillimetres(width, "0"), new Point(center.X, center.Y + height / 2.0 * scale + 12.0));
                if (!section.IsRound())
                    action("D " + LengthUnits.FormatMillimetres(height, "0"), new Point(center.X + width / 2.0 * scale + 40.0, center.Y));
                // The flange label sits left of the shape, held at x 50 or more so it stays inside
                // the control.
                if (section.HasFlanges())
                    action("tf " + LengthUnits.FormatMillimetres(section.FlangeThickness, "0") + ", tw " + LengthUnits.FormatMillimetres(section.WebThickness, "0"), new Point(Math.Max(50.0, center.X - width / 2.0 * scale - 55.0), center.Y));
                // This is held at least 8 units from the top edge.
                action("outside", new Point(center.X, Math.Max(8.0, center.Y - height / 2.0 * scale - 12.0)));
            }
        }

        private sealed class LabelPainter
        {
            public Typeface LabelTypeface;
            public double PixelsPerDip;
            public DrawingContext Drawing;

            /// <summary>
            /// The text is centred on the given position by subtracting half its measured width and
            /// height. Drawing, LabelTypeface and PixelsPerDip must be set before the first call.
            /// </summary>
            internal void DrawLabel(string text, Point position)
            {
                FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelTypeface, 11.0, Brushes.DimGray, PixelsPerDip);
                Drawing.DrawText(formattedText, new Point(position.X - formattedText.Width / 2.0, position.Y - formattedText.Height / 2.0));
            }
        }
    }
}
