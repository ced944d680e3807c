/*
 * Draws small line-art symbols for the section kinds used by SupportDiagram. The symbols can
 * appear as a fixed-size element in other layouts or through the static Draw method, which
 * SupportDiagram calls for its panel. Draw maps each shape's fractional coordinates into the given
 * bounds with ToPoint and strokes them with a pen built for that call, sending open outlines
 * through DrawPolyline.
 */
using System.Windows;
using System.Windows.Media;

namespace Framing
{
    /// <summary>
    /// The kind is set at construction, and only that stored value is ever drawn.
    /// </summary>
    internal sealed class SymbolIcon : FrameworkElement
    {
        private static readonly Brush MutedBrush = SupportDiagram.FreezeResource(new SolidColorBrush(
            Color.FromRgb(175, 182, 192)));

        private readonly int iconKind;

        /// <summary>
        /// Fixed 22 by 20 size with a 6-unit right margin, vertically centred in its row.
        /// </summary>
        public SymbolIcon(int kind)
        {
            iconKind = kind;
            Width = 22;
            Height = 20;
            Margin = new Thickness(0, 0, 6, 0);
            VerticalAlignment = VerticalAlignment.Center;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The icon is inset to an 18-unit square at (2, 1) inside the element.
            Draw(drawingContext, iconKind, new Rect(2, 1, 18, 18), 1.6);
        }

        /// <summary>
        /// Kinds 0 through 6 each have a shape, and any other value draws nothing. Kind 0 reuses
        /// the kind 1 outline in muted grey, while every other kind uses the outline colour.
        /// Thickness changes the stroke width, not the shape.
        /// </summary>
        public static void Draw(DrawingContext context, int kind, Rect bounds, double thickness)
        {
            var state = new IconState();
            state.Bounds = bounds;
            state.Context = context;
            // Mitered joins keep the polyline corners sharp.
            state.Stroke = new Pen(kind == 0 ? MutedBrush : SupportDiagram.OutlinePen.Brush, thickness)
                {LineJoin = PenLineJoin.Miter};

            switch (kind) {
                case 0:
                case 1:
                    // A channel open at the top, with lips that turn down inward. In an 18-unit
                    // square at (2, 1), the left lip starts at (7.4, 6.4).
                    DrawPolyline(new[] {
                        ToPoint(0.30, 0.30, ref state),
                        ToPoint(0.30, 0.12, ref state),
                        ToPoint(0.10, 0.12, ref state),
                        ToPoint(0.10, 0.90, ref state),
                        ToPoint(0.90, 0.90, ref state),
                        ToPoint(0.90, 0.12, ref state),
                        ToPoint(0.70, 0.12, ref state),
                        ToPoint(0.70, 0.30, ref state)
                    }, ref state);
                    break;
                case 2:
                    // An L shape: a vertical leg on the left and a base along the bottom.
                    DrawPolyline(new[] {
                        ToPoint(0.15, 0.10, ref state),
                        ToPoint(0.15, 0.88, ref state),
                        ToPoint(0.90, 0.88, ref state)
                    }, ref state);
                    break;
                case 3:
                    // A C shape opening to the right, with short returns at both ends.
                    DrawPolyline(new[] {
                        ToPoint(0.85, 0.28, ref state),
                        ToPoint(0.85, 0.08, ref state),
                        ToPoint(0.25, 0.08, ref state),
                        ToPoint(0.25, 0.92, ref state),
                        ToPoint(0.85, 0.92, ref state),
                        ToPoint(0.85, 0.72, ref state)
                    }, ref state);
                    break;
                case 4:
                    // Two concentric circles: a grey-filled outer circle at 30 percent of the
                    // bounds and an inner ring at 18 percent, drawn with 60 percent of the stroke
                    // width.
                    state.Context.DrawEllipse(SupportDiagram.GrayBrush, state.Stroke, ToPoint(0.5, 0.5, ref state),
                        state.Bounds.Width * 0.30, state.Bounds.Height * 0.30);
                    state.Context.DrawEllipse(null, new Pen(state.Stroke.Brush, thickness * 0.6),
                        ToPoint(0.5, 0.5, ref state), state.Bounds.Width * 0.18,
                        state.Bounds.Height * 0.18);
                    break;
                case 5:
                    // A grey square inset 10 percent on each side, with a white hole at its
                    // centre.
                    state.Context.DrawRectangle(SupportDiagram.GrayBrush, state.Stroke,
                        new Rect(ToPoint(0.1, 0.1, ref state), ToPoint(0.9, 0.9, ref state)));
                    state.Context.DrawEllipse(Brushes.White, state.Stroke,
                        ToPoint(0.5, 0.5, ref state), state.Bounds.Width * 0.12,
                        state.Bounds.Height * 0.12);
                    break;
                case 6:
                    // An arch: two legs rise from near the bottom and are joined by a clockwise
                    // half-circle over the top, spanning from 20 to 80 percent across.
                    var geometry = new StreamGeometry();
                    using (var geometryContext = geometry.Open()) {
                        geometryContext.BeginFigure(ToPoint(0.2, 0.95, ref state), false, false);
                        geometryContext.LineTo(ToPoint(0.2, 0.50, ref state), true, true);
                        geometryContext.ArcTo(ToPoint(0.8, 0.50, ref state),
                            new Size(state.Bounds.Width * 0.3, state.Bounds.Height * 0.3), 0,
                            false, SweepDirection.Clockwise, true, true);
                        geometryContext.LineTo(ToPoint(0.8, 0.95, ref state), true, true);
                    }

                    state.Context.DrawGeometry(null, state.Stroke, geometry);
                    break;
            }
        }

        /// <summary>
        /// Maps fractions of the bounds to a point; for bounds (2, 1, 18, 18), (0.5, 0.5) gives
        /// (11, 10).
        /// </summary>
        private static Point ToPoint(double fractionX, double fractionY, ref IconState state)
        {
            return new Point(
                state.Bounds.X + fractionX * state.Bounds.Width, state.Bounds.Y + fractionY * state.Bounds.Height);
        }

        /// <summary>
        /// Builds one open, unfilled figure through the points in order; the array must contain at
        /// least one point.
        /// </summary>
        private static void DrawPolyline(Point[] points, ref IconState state)
        {
            var geometry = new StreamGeometry();
            using (var geometryContext = geometry.Open()) {
                geometryContext.BeginFigure(points[0], false, false);
                for (var index = 1; index < points.Length; index++) {
                    geometryContext.LineTo(points[index], true, true);
                }
            }

            state.Context.DrawGeometry(null, state.Stroke, geometry);
        }

        /// <summary>
        /// Passed by ref to the helpers so they share a single copy for each Draw call.
        /// </summary>
        private struct IconState
        {
            public Rect Bounds;
            public DrawingContext Context;
            public Pen Stroke;
        }
    }
}
