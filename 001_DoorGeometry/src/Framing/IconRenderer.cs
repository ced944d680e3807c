/*
 * Builds a frozen WPF DrawingImage icon for a model. It first picks a layout size, then resolves
 * the connection and operator against that size, gets the shape list from
 * ValveLibrary.BuildShapes, measures the shapes and draws them. ChooseCandidate ranks sizes by
 * their distance from a target size and returns the first size that is available and honours any
 * requested connection and operator. Shape coordinates use y-up and are negated into WPF's y-down
 * space. GetBounds and Draw repeat the same per-kind formulas, so the two switches must change
 * together. Brushes, pens and geometries are frozen so the finished image can be shared and used
 * off the creating thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WindowGeometry;
using Media = System.Windows.Media;

namespace Framing;
internal static class IconRenderer
{
    /// <summary>
    /// Outline colour used by every pen that CreatePen makes.
    /// </summary>
    private static readonly Media.Color RingColor = Media.Color.FromRgb(55, 71, 79);
    /// <summary>
    /// Frozen once when the type initializes and shared by every icon this class renders.
    /// </summary>
    private static readonly Media.Brush WhiteElementBrush = Freeze(new Media.SolidColorBrush(Media.Colors.White));
    private static readonly Media.Brush HidElementBrush = Freeze(new Media.SolidColorBrush(Media.Color.FromRgb(236, 239, 241)));
    private static readonly Media.Brush ExtremeElementBrush = Freeze(new Media.SolidColorBrush(Media.Color.FromRgb(255, 227, 222)));
    private static readonly Media.Brush ArrowBrush = Freeze(new Media.SolidColorBrush(Media.Color.FromRgb(46, 157, 79)));

    /// <summary>
    /// The chosen layout can differ from what the caller asked for, so connection and operator are
    /// resolved again against its Style before shapes are built. Passing the raw arguments through
    /// could pair them with a size that does not support them.
    /// </summary>
    public static Media.ImageSource RenderIcon(
        ExportRequest model,
        LabelStyle position,
        EndConnection direction,
        OperatorType hidDirection,
        int logicalResolution = 80)
    {
        LabelFormatter normalizedLayout = ChooseCandidate(model, position, direction, hidDirection, logicalResolution);
        EndConnection normalizedDirection = ValveLibrary.ResolveConnection(model, position, direction, normalizedLayout.Style);
        OperatorType normalizedHidDirection = ValveLibrary.ResolveOperator(model, hidDirection, normalizedLayout.Style);

        List<Orientation> items = ValveLibrary.BuildShapes(model, position, normalizedDirection, normalizedHidDirection, normalizedLayout, true);

        // Starting from Rect.Empty means the first Union simply takes that shape's rectangle.
        Rect bounds = Rect.Empty;
        foreach (Orientation item in items)
        {
            bounds.Union(GetBounds(item));
        }

        // Pads by 6% of the larger side and makes the horizontal extent symmetric about x = 0 so
        // the centre line stays centred. Example: Left -10, Right 30, Height 20 gives padX 2.4 and
        // maxAbsX 32.4, so the icon spans x -32.4 to 32.4 and is 24.4 tall.
        double padX = Math.Max(bounds.Width, bounds.Height) * 0.06;
        double maxAbsX = Math.Max(-bounds.Left, bounds.Right) + padX;
        Rect iconBounds = new(-maxAbsX, bounds.Top - padX, maxAbsX * 2, bounds.Height + padX * 2);
        
        // Outline thickness scales with the icon at 1.8% of its larger side, for example 64.8
        // gives about 1.17.
        Media.Pen framePen = CreatePen(Math.Max(iconBounds.Width, iconBounds.Height) * 0.018);

        var drawingGroup = new Media.DrawingGroup();
        using (Media.DrawingContext context = drawingGroup.Open())
        {
            // A DrawingGroup's extent comes from its content, so this invisible rectangle fixes
            // the image to iconBounds. Without it the padding and left/right symmetry would be
            // lost.
            context.DrawRectangle(Media.Brushes.Transparent, null, iconBounds);
            // OrderBy is stable, so shapes on the same layer keep BuildShapes order, and higher
            // LayerOrder values are painted on top.
            foreach (Orientation item in items.OrderBy(LayerOrder))
            {
                Draw(context, item, framePen);
            }
        }

        drawingGroup.Freeze();
        var image = new Media.DrawingImage(drawingGroup);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The target size is the nearest size to the larger of logicalResolution and the Number of the
    /// size at model.Priority, so the model sets a minimum. Candidates are then ordered by distance
    /// in Style from the target, and ties go to the larger Style. Example: target 80 with sizes 64,
    /// 96 and 112 orders them 96, 64, 112.
    /// </summary>
    public static LabelFormatter ChooseCandidate(
        ExportRequest model,
        LabelStyle position,
        EndConnection direction,
        OperatorType hidDirection,
        int logicalResolution = 80)
    {
        LabelFormatter targetLayout = ValveLibrary.NearestSize(
            Math.Max(logicalResolution, ValveLibrary.Sizes[model.Priority].Number));
        IOrderedEnumerable<LabelFormatter> orderedLayouts = ValveLibrary.Sizes
            .OrderBy(item => Math.Abs(item.Style - targetLayout.Style))
            .ThenByDescending(item => item.Style);

        foreach (LabelFormatter layout in orderedLayouts)
        {
            EndConnection visual = ValveLibrary.ResolveConnection(model, position, direction, layout.Style);
            if (!ValveLibrary.IsAvailable(model, position, visual, layout))
            {
                continue;
            }

            // None means the caller accepts whatever connection this size resolves to; otherwise
            // the resolved value must equal the request.
            if (direction != EndConnection.None && visual != direction)
            {
                continue;
            }

            if (hidDirection != OperatorType.None && ValveLibrary.ResolveOperator(model, hidDirection, layout.Style) != hidDirection)
            {
                continue;
            }

            return layout;
        }

        // If no size honours the requested connection and operator, the first available size is
        // returned without that check, and the target size is returned when none is available. The
        // LINQ ordering is deferred, so this enumerates and sorts again.
        return orderedLayouts.FirstOrDefault(layout => ValveLibrary.IsAvailable(
                   model,
                   position,
                   ValveLibrary.ResolveConnection(model, position, direction, layout.Style),
                   layout))
               ?? targetLayout;
    }

    /// <summary>
    /// Bottom-to-top order is: other axes (0), Component (1), Copper ResistorCap (2), other Copper
    /// (3) and Hid (4).
    /// </summary>
    private static int LayerOrder(Orientation item)
    {
        return item.Direction switch
        {
            Axis.Hid => 4,
            Axis.Copper => item.Kind != ShapeKind.ResistorCap ? 3 : 2,
            Axis.Component => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Negates y to turn y-up values into WPF screen space. Rect normalizes its two corners, so the
    /// argument order never yields a negative size.
    /// </summary>
    private static Rect GetBounds(double leftX, double rightX, double topY, double bottomY)
    {
        return new Rect(new Point(leftX, -bottomY), new Point(rightX, -topY));
    }

    /// <summary>
    /// Each kind stores its extents in different fields. The formulas here must match the matching
    /// cases in Draw.
    /// </summary>
    private static Rect GetBounds(Orientation item)
    {
        switch (item.Kind)
        {
            case ShapeKind.Resistor:
            case ShapeKind.Diode:
                return GetBounds(item.X, item.X + item.Y, -item.Length, item.Length);
            case ShapeKind.Hole:
                return GetBounds(item.Angle - item.Length, item.Angle + item.Length, item.X, item.Y);
            case ShapeKind.Solder:
                return GetBounds(item.X, item.Y, item.Depth, item.Elevation);
            // Adds 0.28 × Length of vertical margin above and below the cap's Y..Y+Depth span.
            case ShapeKind.ResistorCap:
                return GetBounds(
                    item.X - item.Length,
                    item.X + item.Length,
                    item.Y - item.Length * 0.28,
                    item.Y + item.Depth + item.Length * 0.28);
            case ShapeKind.Via:
                return GetBounds(
                    item.X - item.Length,
                    item.X + item.Length,
                    item.Y - item.Length,
                    item.Y + item.Length);
            // Like the Fiducial case in Draw, this works directly in drawing coordinates with no y
            // negation. It spans radius Y to radius Length along Angle degrees, inflated by the
            // half-width X.
            case ShapeKind.Fiducial:
                double fiducialRadians = item.Angle * Math.PI / 180;
                double fiducialCosine = Math.Cos(fiducialRadians);
                double fiducialSine = Math.Sin(fiducialRadians);
                var fiducialBounds = new Rect(
                    new Point(item.Y * fiducialCosine, item.Y * fiducialSine),
                    new Point(item.Length * fiducialCosine, item.Length * fiducialSine));
                fiducialBounds.Inflate(item.X, item.X);
                return fiducialBounds;
            // The horizontal span runs between X and Y in either order. The vertical extent is
            // ±Depth around Length, twice the arrowhead half-height that Draw uses.
            default:
                return GetBounds(
                    Math.Min(item.X, item.Y),
                    Math.Max(item.X, item.Y),
                    item.Length - item.Depth,
                    item.Length + item.Depth);
        }
    }

    private static void Draw(Media.DrawingContext context, Orientation item, Media.Pen outlinePen)
    {
        Media.Brush fill = GetFill(item.Direction);

        switch (item.Kind)
        {
            case ShapeKind.Resistor:
                Rect body = GetBounds(item.X, item.X + item.Y, -item.Length, item.Length);
                // Corner radius is capped at 20% of the shorter side and at three pen widths, so
                // large bodies do not become overly rounded.
                double radius = Math.Min(Math.Min(body.Width, body.Height) * 0.2, outlinePen.Thickness * 3);
                context.DrawRoundedRectangle(fill, outlinePen, body, radius, radius);
                break;
            case ShapeKind.Diode:
                Rect diodeBody = GetBounds(item.X, item.X + item.Y, -item.Length, item.Length);
                context.DrawRectangle(fill, outlinePen, diodeBody);
                // Thinner pen at 60% thickness for the two inner lines, drawn at one quarter and
                // three quarters of the body height.
                Media.Pen internalLinePen = CreatePen(outlinePen.Thickness * 0.6);
                context.DrawLine(internalLinePen, new Point(diodeBody.Left, diodeBody.Top + diodeBody.Height / 4), new Point(diodeBody.Right, diodeBody.Top + diodeBody.Height / 4));
                context.DrawLine(internalLinePen, new Point(diodeBody.Left, diodeBody.Bottom - diodeBody.Height / 4), new Point(diodeBody.Right, diodeBody.Bottom - diodeBody.Height / 4));
                break;
            case ShapeKind.Hole:
                context.DrawRectangle(fill, outlinePen, GetBounds(item.Angle - item.Length, item.Angle + item.Length, item.X, item.Y));
                break;
            case ShapeKind.Solder:
                Rect pad = GetBounds(item.X, item.Y, item.Depth, item.Elevation);
                double padRadius = Math.Min(pad.Width, pad.Height) * 0.3;
                context.DrawRoundedRectangle(fill, outlinePen, pad, padRadius, padRadius);
                break;
            case ShapeKind.ResistorCap:
                double capRadius = item.Length;
                // Cap height is at least 3.2 pen widths so a thin cap still shows as a pill shape.
                // Example: Y 2, Depth 0.5 and thickness 1 give top -2.5 and height 3.2, centred at
                // -2.25.
                double capTop = -(item.Y + item.Depth);
                double capBottom = -item.Y;
                double capHeight = Math.Max(capBottom - capTop, outlinePen.Thickness * 3.2);
                double capY = (capTop + capBottom) / 2;
                var capBody = new Rect(item.X - capRadius, capY - capHeight / 2, capRadius * 2, capHeight);
                context.DrawRoundedRectangle(fill, outlinePen, capBody, capHeight / 2, capHeight / 2);
                break;
            case ShapeKind.Via:
                var center = new Point(item.X, -item.Y);
                context.DrawEllipse(fill, outlinePen, center, item.Length, item.Length);
                // Draws an inner white disc of radius Angle, never thinner than the pen, then
                // three spokes at 90°, 210° and 330° running from 0.35 × Angle to Angle, then a
                // hub of radius 0.3 × Angle.
                context.DrawEllipse(Media.Brushes.White, outlinePen, center, Math.Max(item.Angle, outlinePen.Thickness), Math.Max(item.Angle, outlinePen.Thickness));
                for (var spokeIndex = 0; spokeIndex < 3; spokeIndex++)
                {
                    double spokeAngle = Math.PI / 2 + spokeIndex * 2 * Math.PI / 3;
                    var spokeDirection = new Vector(Math.Cos(spokeAngle), Math.Sin(spokeAngle));
                    context.DrawLine(outlinePen, center + spokeDirection * item.Angle * 0.35, center + spokeDirection * item.Angle);
                }
                context.DrawEllipse(fill, outlinePen, center, item.Angle * 0.3, item.Angle * 0.3);
                break;
            case ShapeKind.Fiducial:
                // Builds a bar of half-width X along the Angle direction from radius Y to radius
                // Length, closed by CreateGeometry.
                double fiducialRadians = item.Angle * Math.PI / 180;
                var fiducialAxis = new Vector(Math.Cos(fiducialRadians), Math.Sin(fiducialRadians));
                var fiducialTangent = new Vector(-fiducialAxis.Y, fiducialAxis.X) * item.X;
                var arrowStart = new Point(0, 0) + fiducialAxis * item.Y;
                var arrowTip = new Point(0, 0) + fiducialAxis * item.Length;
                context.DrawGeometry(
                    fill,
                    outlinePen,
                    CreateGeometry(
                        arrowStart - fiducialTangent,
                        arrowTip - fiducialTangent,
                        arrowTip + fiducialTangent,
                        arrowStart + fiducialTangent));
                break;
            default:
                // The head length is 40% of the span, capped at 2.5 × the half-height, and its
                // sign points the head at Y whether Y is left or right of X. Example: X 0, Y 10,
                // Depth 4 gives width 2 and gap 4, so the head runs from x 6 to 10. The fill is
                // ArrowBrush with no outline.
                double width = item.Depth / 2;
                double gap = Math.Sign(item.Y - item.X) * Math.Min(Math.Abs(item.Y - item.X) * 0.4, width * 2.5);
                double y = -item.Length;
                var arrows = CreateGeometry(new Point(item.X, y - width * 0.35), new Point(item.Y - gap, y - width * 0.35), new Point(item.Y - gap, y - width), new Point(item.Y, y), new Point(item.Y - gap, y + width), new Point(item.Y - gap, y + width * 0.35), new Point(item.X, y + width * 0.35));
                context.DrawGeometry(ArrowBrush, null, arrows);
                break;
        }
    }

    /// <summary>
    /// Fill depends only on the axis: Copper and Component get tinted fills, and every other axis
    /// is white.
    /// </summary>
    private static Media.Brush GetFill(Axis kind)
    {
        return kind switch
        {
            Axis.Copper => ExtremeElementBrush,
            Axis.Component => HidElementBrush,
            _ => WhiteElementBrush,
        };
    }

    private static Media.Brush Freeze(Media.Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Each call makes a new frozen brush and pen, with round joins and caps so corners and line
    /// ends look soft at small sizes.
    /// </summary>
    private static Media.Pen CreatePen(double thickness)
    {
        var pen = new Media.Pen(Freeze(new Media.SolidColorBrush(RingColor)), thickness)
        {
            LineJoin = Media.PenLineJoin.Round,
            StartLineCap = Media.PenLineCap.Round,
            EndLineCap = Media.PenLineCap.Round
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Requires at least one point. The first point starts a filled, closed figure, so the last
    /// point joins back to it.
    /// </summary>
    private static Media.Geometry CreateGeometry(params Point[] points)
    {
        var geometry = new Media.StreamGeometry();
        using (Media.StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(points[0], isFilled: true, isClosed: true);
            context.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }

        geometry.Freeze();
        return geometry;
    }
}
