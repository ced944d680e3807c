/*
 * Finds a column's plan outline, round or rectangular, in a sampled point cloud and fills a
 * ScanReport with its centre, size, angle and height. FindColumnAtClick gathers points in a ring
 * just below the click, keeps the nearest point in each of 720 directions, fits both a circle and
 * a rectangle and picks one by coverage and error. FitClickedShape builds the outline from three
 * clicks, refits it to nearby points and keeps the fit only if it stays close to the clicked size.
 * Both paths end in BuildReport, which checks the size range, samples points up and down the
 * outline to find the height and fills the report. Every failure goes through Fail, which marks
 * the same report invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Measurements;

namespace BoxFitting {
public static class ColumnFitter {
    // 720 slices of 0.5 deg around it, round
    private const int DirectionCount = 720;

    // The cloud round the click: fit it as a circle or as a rectangle.
    // Works in a view from above with the Section Box cut through the column.
    public static ScanReport FindColumnAtClick(Vector3D click, PointSampler sampler, DetectionThresholds settings)
    {
        ScanReport report = new ScanReport ();
        // Points come back in plan relative to the click, so the click is the origin (0,0) that
        // ContainsPoint tests further down.
        List<Vector2D> ring = GatherRing (click, settings.MaxAngle, sampler, settings, report);
        // double.MaxValue marks a direction that no point reached; the filter loop below skips
        // those bins.
        double[] nearest = Enumerable.Repeat (double.MaxValue, DirectionCount).ToArray ();
        var nearestPoints = new Vector2D [DirectionCount];
        foreach (Vector2D point in ring) {
            double distance = point.Length;
            // Points within NoiseTolerance of the click, or farther than MaxAngle from it, take no
            // part.
            if (!(distance <= settings.NoiseTolerance) && !(distance > settings.MaxAngle)) {
                // Atan2 gives (-π, π], shifted to (0, 2π] and scaled to 0..720; the modulo folds
                // the one case that lands on 720 back to 0. Example: a point at (1, 0) has angle
                // 0, giving (0 + π) / 2π × 720 = bin 360, and a point at (-1, 0) has angle π,
                // giving 720 % 720 = bin 0.
                int bin = (int)((Math.Atan2 (point.Y, point.X) + 3.141592653589793) /
                    6.283185307179586 * (double)DirectionCount) % DirectionCount;
                if (distance < nearest [bin]) {
                    nearest [bin] = distance;
                    nearestPoints [bin] = point;
                }
            }
        }

        var kept = new List<Vector2D> ();
        for (int bin = 0; bin < DirectionCount; bin++)
        {
            if (nearest [bin] != double.MaxValue)
            {
                double neighbourhoodMin = double.MaxValue;
                // The window spans 17 bins (±8, about ±4 degrees), wrapping round past bin 0 and
                // bin 719; it includes the bin itself.
                for (int offset = -8; offset <= 8; offset++)
                    neighbourhoodMin = Math.Min (neighbourhoodMin,
                        nearest [(bin + offset + DirectionCount) % DirectionCount]);
                // Keeps a direction only when its nearest point is not much farther than the
                // nearest in the window, which drops points seen past the outline's inner edge.
                // Example: a window minimum of 0.3 allows max(0.05, 0.045) = 0.05, so the bin is
                // kept up to 0.35.
                if (nearest [bin] <= neighbourhoodMin + Math.Max (0.05, 0.15 * neighbourhoodMin))
                    kept.Add (nearestPoints [bin]);
            }
        }

        // fraction of the 720 directions that meet the cloud
        double coverage = (double)kept.Count / (double)DirectionCount;
        report.Messages.Add (string.Format ("ring: {0} points under the cut within {1:0} mm, {2} of {3} directions meet points ({4:0}%)",
            ring.Count, settings.MaxAngle * 1000.0, kept.Count, DirectionCount, coverage * 100.0));
        // Needs both enough covered directions (compared with settings.MinHeight) and at least 40
        // kept points.
        if (coverage < settings.MinHeight || kept.Count < 40)
            return Fail (report, "No ring of points around the click: click inside a column's outline, in a view from above with the Section Box cut through it.");
        FittedShape circle = FitCircle (kept, settings);
        // The search covers only 0 to 90 degrees: turning a rectangle by 90 degrees gives the same
        // outline with width and depth swapped.
        FittedShape rectangle = FitRectangle (kept, 0.0, 1.5707963267948966, settings);
        report.Messages.Add ("  circle: " + circle + "; rectangle: " + rectangle);
        // The circle wins only if it explains at least 80% of the points and its error is at most
        // 70% of the rectangle's (or there is no rectangle); otherwise the rectangle needs 60%
        // coverage, and failing both leaves no shape.
        FittedShape chosen = circle != null && circle.Coverage >= 0.8 &&
                             (rectangle == null || circle.Tolerance <= 0.7 * rectangle.Tolerance)
            ? circle
            : rectangle != null && rectangle.Coverage >= 0.6
                ? rectangle
                : null;
        if (chosen == null)
            return Fail (report, "The outline around the click is neither round nor rectangular. Use Pick to Column (draw it), or check the click is inside one column.");
        // The origin is the click, so a shape found near the click but leaving it outside or
        // exactly on the edge is rejected.
        if (!chosen.ContainsPoint (new Vector2D (0.0, 0.0)))
        {
            return Fail (report, "The click is not inside the column found: click inside its outline.");
        }
        return BuildReport (report, chosen, click, sampler, settings);
    }

    // The Pick grab: three points clicked on a column's circle, or two opposite corners and one of the other two.
    public static ScanReport FitClickedShape(
        Vector3D origin, Vector3D second, Vector3D third, ProfileMode mode, bool refine, PointSampler sampler, DetectionThresholds settings)
    {
        var report = new ScanReport ();

        // All clicks are made relative to the first, so the first sits at the origin and the
        // second is the diagonal vector to the opposite corner.
        var first = new Vector2D (0.0, 0.0);
        var opposite = new Vector2D (second.X - origin.X, second.Y - origin.Y);
        var corner = new Vector2D (third.X - origin.X, third.Y - origin.Y);
        FittedShape clicked;
        if (mode == ProfileMode.Alternate)
        {
            Circle circle;
            // Fails when the three points give no circle or when the diameter exceeds MaxRange.
            if (!CircleFitter.TryCircleFromThreePoints (first, corner, opposite, out circle) ||
                circle.Radius * 2.0 > settings.MaxRange)
            {
                return Fail (report,
                    "The three clicks do not make a column's circle: click three points spread round its edge.");
            }

            // Clicked shapes carry coverage 1 and tolerance 0, which BuildReport reports as "as
            // drawn".
            clicked = FittedShape.FromCircle (circle, 1.0, 0.0);
        }
        else
        {
            // From the third click, toFirst and toOpposite run along the two sides that meet at
            // that corner.
            Vector2D toFirst = first - corner;
            Vector2D toOpposite = opposite - corner;
            // Requires a diagonal of at least ProbeDistance and each side at least half of it.
            if (opposite.Length < settings.ProbeDistance || toFirst.Length < settings.ProbeDistance / 2.0 ||
                toOpposite.Length < settings.ProbeDistance / 2.0)
            {
                return Fail (report,
                    "The clicks are too close: click two opposite corners, then one of the other two corners.");
            }

            double angleFirst = Math.Atan2 (toFirst.Y, toFirst.X);
            double angleOpposite = Math.Atan2 (toOpposite.Y, toOpposite.X);
            // errorLeft and errorRight are how far the angle between the two sides misses +90 or
            // -90 degrees; the smaller one is used. Example: first (0,0), opposite (0.4,0.3),
            // corner (0.4,0): angleFirst = π, angleOpposite = π/2, errorRight = 0, so the corner
            // is square.
            double errorLeft = NormalizeAngle (angleOpposite - 1.5707963267948966 - angleFirst);
            double errorRight = NormalizeAngle (angleOpposite + 1.5707963267948966 - angleFirst);
            double error = Math.Abs (errorLeft) < Math.Abs (errorRight) ? errorLeft : errorRight;
            // Taking half the error spreads the out-of-square angle between both sides rather than
            // trusting either click.
            double angle = angleFirst + error / 2.0;
            var axis = new Vector2D (Math.Cos (angle), Math.Sin (angle));
            var normal = new Vector2D (-axis.Y, axis.X);
            // The sides are projected onto the averaged axis and its normal; in the example above,
            // axis (-1,0) gives width 0.4 and depth 0.3, and FromRectangle folds the angle π to 0.
            double width = Math.Abs (toFirst.X * axis.X + toFirst.Y * axis.Y);
            double depth = Math.Abs (toOpposite.X * normal.X + toOpposite.Y * normal.Y);
            // The centre is halfway along the diagonal from the first click to the opposite
            // corner, (0.2, 0.15) in the example.
            clicked = FittedShape.FromRectangle (opposite * 0.5, angle, width, depth, 1.0, 0.0);
            report.Messages.Add (string.Format (
                "three clicks: the corner clicked is {0:0.0} deg off square",
                Math.Abs (error) * 180.0 / 3.141592653589793));
        }

        report.Messages.Add ("  clicked: " + clicked.Describe ());

        Vector2D offset = clicked.Center;
        // The ring is gathered round the clicked centre with 0.12 added to the shape's radius,
        // then shifted by offset so the points share the first click's frame with the clicked
        // shape.
        List<Vector2D> points = GatherRing (
                new Vector3D (origin.X + offset.X, origin.Y + offset.Y, origin.Z), clicked.Radius + 0.12,
                sampler, settings, report)
            .Select (p => p + offset).ToList ();
        FittedShape fitted = null;
        if (mode == ProfileMode.Alternate)
        {
            // Keeps points within EdgeMargin of the clicked circle on either side, inside or out.
            List<Vector2D> near = points.Where (p => Math.Abs (clicked.DistanceTo (p)) <= settings.EdgeMargin).ToList ();
            if (near.Count >= 40)
                fitted = refine
                    ? RefineClickedShape (near, clicked, true, 10.0)
                    : FitCircle (near, settings);
            report.Messages.Add (string.Format (
                "  {0} points within {1:0} mm of the clicked circle",
                near.Count, settings.EdgeMargin * 1000.0));
        }
        else
        {
            // A copy larger by EdgeMargin per side takes in points that lie slightly outside the
            // clicked corners.
            FittedShape grown = FittedShape.FromRectangle (clicked.Center, clicked.Angle, clicked.Width + 2.0 * settings.EdgeMargin, clicked.Depth + 2.0 * settings.EdgeMargin, 1.0, 0.0);
            // DistanceTo is at most zero inside or on the grown outline, so boundary points are
            // kept.
            List<Vector2D> inside = points.Where (p => grown.DistanceTo (p) <= 0.0).ToList ();
            report.Messages.Add ("  " + inside.Count +
                " points inside the clicked rectangle (" + (settings.EdgeMargin * 1000.0).ToString ("0") + " mm wider)");
            if (inside.Count >= 40) {
                fitted = refine
                    ? RefineClickedShape (inside, clicked, false, 3.0)
                    : FitRectangle (inside,
                        clicked.Angle - 0.05235987755982988,
                        clicked.Angle + 0.05235987755982988,
                        settings);
            }
        }

        // The fit replaces the clicks only if it covers half the points, is at least ProbeDistance
        // wide and each side is within max(0.1, 25%) of the clicked one. Example: a clicked width
        // of 0.3 allows max(0.1, 0.075) = 0.1.
        bool accepted = fitted != null && fitted.Coverage >= 0.5 && fitted.Width >= settings.ProbeDistance &&
            Math.Abs (fitted.Width - clicked.Width) <= Math.Max (0.1, 0.25 * clicked.Width) &&
            Math.Abs (fitted.Depth - clicked.Depth) <= Math.Max (0.1, 0.25 * clicked.Depth);
        report.Messages.Add ("  " + (!accepted ? "kept as clicked" + (fitted == null ? " (too few points)" : " (fit " + fitted + " too far)") : "fitted on the points: " + fitted));
        // Sections hold the gathered points in absolute plan coordinates.
        report.Sections = points.Select (p => new Vector2D (origin.X + p.X, origin.Y + p.Y)).ToList ();
        return BuildReport (report, accepted ? fitted : clicked, new Vector3D (origin.X, origin.Y, origin.Z), sampler, settings);
    }

    /// <summary>
    /// Brings an angle into (-π, π] by whole turns; -π maps to π.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        for (; angle > 3.141592653589793; angle -= 6.283185307179586) { }
        for (; angle <= -3.141592653589793; angle += 6.283185307179586) { }
        return angle;
    }

    /// <summary>
    /// Fits within the clicked shape's own frame: a circle keeps the clicked centre, and a
    /// rectangle searches angles only near the clicked one.
    /// </summary>
    private static FittedShape RefineClickedShape(
        List<Vector2D> points, FittedShape clicked, bool round,
        double searchDegrees = 10.0)
    {
        if (round) {
            List<double> distances = points
                .Select (p => (p - clicked.Center).Length)
                .OrderBy (d => d)
                .ToList ();
            // Takes the 99th-percentile distance as the radius, so the few farthest points are
            // ignored; with 101 points the index is (int)(0.99 × 100) = 99.
            double radius = distances [(int)(0.99 * (double)(distances.Count - 1))];
            return FittedShape.FromCircle (new Circle (clicked.Center.X, clicked.Center.Y, radius), 1.0, 0.0);
        }

        double bestArea = double.MaxValue;
        double bestAngle = clicked.Angle;
        // Sweeps ±searchDegrees in 0.1-degree steps and keeps the angle whose 1–99 percentile box
        // has the smallest area.
        for (double angle = clicked.Angle - searchDegrees * 3.141592653589793 / 180.0;
             angle <= clicked.Angle + searchDegrees * 3.141592653589793 / 180.0;
             angle += 0.0017453292519943296)
        {
            double minAlong, maxAlong, minAcross, maxAcross;
            PercentileBounds (points, angle, 1.0, out minAlong, out maxAlong, out minAcross, out maxAcross);
            double area = (maxAlong - minAlong) * (maxAcross - minAcross);
            if (area < bestArea)
            {
                bestArea = area;
                bestAngle = angle;
            }
        }

        // The bounds are recomputed at the best angle, and the box's mid-point is rotated from the
        // box's axes back into plan coordinates.
        PercentileBounds (points, bestAngle, 1.0, out var lowAlong, out var highAlong,
            out var lowAcross, out var highAcross);
        double cos = Math.Cos (bestAngle);
        double sin = Math.Sin (bestAngle);
        double midAlong = (lowAlong + highAlong) / 2.0;
        double midAcross = (lowAcross + highAcross) / 2.0;
        return FittedShape.FromRectangle (
            new Vector2D (midAlong * cos - midAcross * sin, midAlong * sin + midAcross * cos),
            bestAngle, highAlong - lowAlong, highAcross - lowAcross, 1.0, 0.0);
    }

    /// <summary>
    /// Projects the points onto the direction at angle and onto its normal, sorts both, and reads
    /// the percent and 100 − percent percentiles as the box's sides.
    /// </summary>
    private static void PercentileBounds(
        List<Vector2D> points, double angle, double percent,
        out double minAlong, out double maxAlong,
        out double minAcross, out double maxAcross)
    {
        double cos = Math.Cos (angle);
        double sin = Math.Sin (angle);
        double[] along = points.Select (p => p.X * cos + p.Y * sin).OrderBy (v => v).ToArray ();
        double[] across = points.Select (p => -p.X * sin + p.Y * cos).OrderBy (v => v).ToArray ();
        minAlong = Percentiles.Percentile (along, percent);
        maxAlong = Percentiles.Percentile (along, 100.0 - percent);
        minAcross = Percentiles.Percentile (across, percent);
        maxAcross = Percentiles.Percentile (across, 100.0 - percent);
    }

    /// <summary>
    /// Samples from MinWidth below the centre up to 0.02 below it, then keeps points within radius
    /// in plan, returned relative to the centre.
    /// </summary>
    private static List<Vector2D> GatherRing(
        Vector3D center, double radius, PointSampler sampler, DetectionThresholds settings, ScanReport report)
    {
        IReadOnlyList<Vector3D> found = sampler (
            center - Vector3D.UnitZ * settings.MinWidth,
            center - Vector3D.UnitZ * 0.02,
            radius);
        // The count includes points that the radius filter drops next.
        report.Count += found.Count;
        return found
            .Select (p => new Vector2D (p.X - center.X, p.Y - center.Y))
            .Where (p => p.Length <= radius)
            .ToList ();
    }

    /// <summary>
    /// Turns a shape in coordinates relative to origin into the final report, or fails if its size
    /// is out of range.
    /// </summary>
    private static ScanReport BuildReport(
        ScanReport report, FittedShape fit, Vector3D origin, PointSampler sampler, DetectionThresholds settings)
    {
        double size = fit.IsRound ? fit.Width : Math.Max (fit.Width, fit.Depth);
        // The smaller side must reach ProbeDistance and the larger one (the diameter for a circle)
        // must not exceed MaxRange.
        if (Math.Min (fit.Width, fit.Depth) < settings.ProbeDistance || size > settings.MaxRange)
        {
            return Fail (report, string.Format ("The column found is {0}: outside {1:0}-{2:0} mm.",
                fit.Describe (), settings.ProbeDistance * 1000.0, settings.MaxRange * 1000.0));
        }

        var center = new Vector3D (origin.X + fit.Center.X, origin.Y + fit.Center.Y, origin.Z);
        // Heights are searched 5 above and 5 below a level 0.3 under origin.Z; for a rectangle
        // Radius is half the diagonal, so the sample cylinder covers its corners.
        double level = origin.Z - 0.3;
        IReadOnlyList<Vector3D> column = sampler (
            new Vector3D (center.X, center.Y, level - 5.0),
            new Vector3D (center.X, center.Y, level + 5.0),
            fit.Radius + 0.1);
        report.Count += column.Count;
        // Only points within twice StepSize of the outline, on either side, count as the column's
        // surface.
        List<double> heights = column
            .Where (p => Math.Abs (fit.DistanceTo (new Vector2D (p.X - origin.X, p.Y - origin.Y))) <= 2.0 * settings.StepSize)
            .Select (p => p.Z)
            .OrderBy (z => z)
            .ToList ();
        double bottom, top;
        // The height is the gap-free run of surface points through level, with MinDepth as the
        // largest allowed gap, and it must be at least 0.3 tall.
        if (FindContiguousRun (heights, level, settings.MinDepth, out bottom, out top) && top - bottom >= 0.3)
        {
            report.Bottom = bottom;
            report.Height = top;
        }
        else
        {
            // Without a usable run the report is marked incomplete and given a placeholder span of
            // 1 upward from level.
            report.Complete = false;
            report.Bottom = level;
            report.Height = level + 1.0;
        }

        report.Spec = fit.IsRound ? ProfileMode.Alternate : ProfileMode.Standard;
        report.Origin = new Vector3D (center.X, center.Y, report.Bottom);
        report.Rotation = fit.Width;
        report.Width = fit.Depth;
        report.Depth = fit.IsRound ? fit.Width : 0.0;
        report.Top = fit.Angle;
        // "as drawn" appears only for coverage 1 and tolerance 0, as set for clicked or refined
        // shapes; fitted shapes report their RMS error in millimetres.
        report.Status = fit.Coverage >= 1.0 && fit.Tolerance == 0.0
            ? "as drawn"
            : string.Format ("outline ±{0:0.0} mm", fit.Tolerance * 1000.0);
        report.IsValid = true;
        report.Messages.Add (string.Format (
            "column: {0}, centre ({1:0.000}, {2:0.000}), {3}, {4} outline points up and down, {5}, {6} points read",
            fit.Describe (), center.X, center.Y,
            report.Complete
                ? string.Format ("{0:0.000} .. {1:0.000} m high", report.Bottom, report.Height)
                : "height NOT measured",
            heights.Count, report.Status, report.Count));
        return report;
    }

    /// <summary>
    /// Returns null below 10 points or 10 inliers; coverage is the inlier fraction and tolerance
    /// the RMS error from the RANSAC fit.
    /// </summary>
    private static FittedShape FitCircle(List<Vector2D> points, DetectionThresholds settings)
    {
        if (points.Count < 10) return null;
        CircleFitResult result = CircleFitter.FitCircleRansac (points, settings.StepSize * 2.0, 500, 1, settings.MaxRange);
        if (result == null || result.Inliers.Count < 10) return null;
        return FittedShape.FromCircle (result.Circle,
            (double)result.Inliers.Count / (double)points.Count,
            result.RmsError);
    }

    /// <summary>
    /// Finds the angle whose 2–98 percentile box best matches the points, then sets each side to
    /// the median of the points that snap to it.
    /// </summary>
    private static FittedShape FitRectangle(
        List<Vector2D> points, double fromAngle,
        double toAngle, DetectionThresholds settings)
    {
        if (points.Count < 12) return null;
        double bestAngle = fromAngle;
        double bestResidual = double.MaxValue;
        double step = 0.008726646259971648; // 0.5 deg
        // The first pass steps 0.5 degrees across the range; the second steps 0.05 degrees within
        // one coarse step either side of the best angle.
        for (int pass = 0; pass < 2; pass++)
        {
            double start = pass == 0 ? fromAngle : bestAngle - step;
            double end = pass == 0 ? toAngle : bestAngle + step;
            double increment = pass == 0 ? step : step / 10.0;
            // The 1E-09 slack keeps the last angle from being skipped after rounding in the
            // repeated additions.
            for (double angle = start; angle <= end + 1E-09; angle += increment)
            {
                // Each point's error is capped at three StepSizes, so points far from every side
                // cannot outweigh the rest.
                double residual = RectangleResidual (points, angle, settings.StepSize * 3.0,
                    out _, out _, out _, out _);
                if (residual < bestResidual)
                {
                    bestResidual = residual;
                    bestAngle = angle;
                }
            }
        }

        double minAlong;
        double maxAlong;
        double minAcross;
        double maxAcross;
        // Only the bounds at the best angle are used here; the returned residual is discarded.
        RectangleResidual (points, bestAngle, settings.StepSize * 2.0,
            out minAlong, out maxAlong, out minAcross, out maxAcross);
        double cos = Math.Cos (bestAngle);
        double sin = Math.Sin (bestAngle);
        var lowAlongSide = new List<double> ();
        var highAlongSide = new List<double> ();
        var lowAcrossSide = new List<double> ();
        var highAcrossSide = new List<double> ();
        double snapDistance = settings.StepSize * 3.0;
        foreach (Vector2D point in points)
        {
            double along = point.X * cos + point.Y * sin;
            double across = -point.X * sin + point.Y * cos;
            double[] gaps =
            {
                Math.Abs (along - minAlong),
                Math.Abs (along - maxAlong),
                Math.Abs (across - minAcross),
                Math.Abs (across - maxAcross)
            };
            // Each point goes to its nearest side, and only if it lies within snapDistance of it.
            int side = Array.IndexOf (gaps, gaps.Min ());
            if (!(gaps [side] > snapDistance))
                switch (side)
                {
                    case 0:
                        lowAlongSide.Add (along);
                        break;
                    case 1:
                        highAlongSide.Add (along);
                        break;
                    case 2:
                        lowAcrossSide.Add (across);
                        break;
                    default:
                        highAcrossSide.Add (across);
                        break;
                }
        }

        // A side is moved to the median of its points only when more than 3 snapped to it;
        // otherwise the percentile bound stays.
        if (lowAlongSide.Count > 3) minAlong = Median (lowAlongSide);
        if (highAlongSide.Count > 3) maxAlong = Median (highAlongSide);
        if (lowAcrossSide.Count > 3) minAcross = Median (lowAcrossSide);
        if (highAcrossSide.Count > 3) maxAcross = Median (highAcrossSide);
        double midAlong = (minAlong + maxAlong) / 2.0;
        double midAcross = (minAcross + maxAcross) / 2.0;
        var center = new Vector2D (midAlong * cos - midAcross * sin,
            midAlong * sin + midAcross * cos);
        FittedShape outline = FittedShape.FromRectangle (center, bestAngle,
            maxAlong - minAlong, maxAcross - minAcross, 0.0, 0.0);
        // Coverage is the fraction of points within twice StepSize of the final outline, and
        // tolerance the RMS of those distances, or 1.0 when none are close.
        List<double> residuals = points
            .Select (p => Math.Abs (outline.DistanceTo (p)))
            .ToList ()
            .Where (d => d <= settings.StepSize * 2.0)
            .ToList ();
        return FittedShape.FromRectangle (center,
            bestAngle,
            maxAlong - minAlong,
            maxAcross - minAcross,
            (double)residuals.Count / (double)points.Count,
            residuals.Count == 0
                ? 1.0
                : Math.Sqrt (residuals.Sum (d => d * d) / (double)residuals.Count));
    }

    /// <summary>
    /// Sum of squared distances from each point to its nearest side of the 2–98 percentile box at
    /// angle, each distance capped at cap; the bounds are returned too.
    /// </summary>
    private static double RectangleResidual(
        List<Vector2D> points, double angle, double cap,
        out double minAlong, out double maxAlong,
        out double minAcross, out double maxAcross)
    {
        double cos = Math.Cos (angle);
        double sin = Math.Sin (angle);
        var along = new double [points.Count];
        var across = new double [points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            along [i] = points [i].X * cos + points [i].Y * sin;
            across [i] = -points [i].X * sin + points [i].Y * cos;
        }

        var sortedAlong = (double[])along.Clone ();
        var sortedAcross = (double[])across.Clone ();
        Array.Sort (sortedAlong);
        Array.Sort (sortedAcross);
        minAlong = Percentiles.Percentile (sortedAlong, 2.0);
        maxAlong = Percentiles.Percentile (sortedAlong, 98.0);
        minAcross = Percentiles.Percentile (sortedAcross, 2.0);
        maxAcross = Percentiles.Percentile (sortedAcross, 98.0);
        double sum = 0.0;
        for (int i = 0; i < along.Length; i++)
        {
            double gap = Math.Min (
                Math.Min (Math.Abs (along [i] - minAlong), Math.Abs (along [i] - maxAlong)),
                Math.Min (Math.Abs (across [i] - minAcross), Math.Abs (across [i] - maxAcross)));
            gap = Math.Min (cap, gap);
            sum += gap * gap;
        }

        return sum;
    }

    /// <summary>
    /// Starts at the height closest to level and extends down and up while consecutive sorted
    /// heights are no more than maxGap apart.
    /// </summary>
    private static bool FindContiguousRun(
        List<double> heights, double level, double maxGap,
        out double bottom, out double top)
    {
        bottom = top = 0.0;
        // Fewer than 10 heights give no run.
        if (heights.Count < 10) return false;
        int nearest = 0;
        for (int i = 1; i < heights.Count; i++)
        {
            if (Math.Abs (heights [i] - level) < Math.Abs (heights [nearest] - level))
                nearest = i;
        }

        int low = nearest;
        int high = nearest;
        // Example: with sorted neighbours 0.05, 0.10 and 0.60, nearest at 0.10 and maxGap 0.1, the
        // walk goes down past 0.05 but stops below 0.60, so top is 0.10.
        while (low > 0 && heights [low] - heights [low - 1] <= maxGap)
            low--;
        while (high < heights.Count - 1 && heights [high + 1] - heights [high] <= maxGap)
            high++;
        bottom = heights [low];
        top = heights [high];
        return true;
    }

    /// <summary>
    /// Sorts the caller's list in place and returns the upper middle value for an even count: index
    /// 2 of 4 values.
    /// </summary>
    private static double Median(List<double> values)
    {
        values.Sort ();
        return values [values.Count / 2];
    }

    /// <summary>
    /// Marks the same report invalid, stores the reason in Label and logs it, so callers can return
    /// its result directly.
    /// </summary>
    private static ScanReport Fail(ScanReport report, string reason)
    {
        report.IsValid = false;
        report.Label = reason;
        report.Messages.Add ("no column: "
            + reason);
        return report;
    }

    /// <summary>
    /// Plan outline relative to the point it was measured from; for a circle Width and Depth both
    /// hold the diameter.
    /// </summary>
    private sealed class FittedShape
    {
        public bool IsRound;
        public Vector2D Center;
        public double Angle;
        public double Width;
        public double Depth;
        public double Coverage;
        public double Tolerance;

        public static FittedShape FromCircle(Circle circle, double coverage, double tolerance)
        {
            var shape = new FittedShape ();
            shape.IsRound = true;
            shape.Center = new Vector2D (circle.CenterX, circle.CenterY);
            shape.Width = 2.0 * circle.Radius;
            shape.Depth = 2.0 * circle.Radius;
            shape.Coverage = coverage;
            shape.Tolerance = tolerance;
            return shape;
        }

        public static FittedShape FromRectangle(
            Vector2D center, double angle, double width, double depth, double coverage, double tolerance)
        {
            // Folds the angle into [0, π), since a rectangle turned by half a turn is the same
            // outline.
            for (; angle < 0.0; angle += 3.141592653589793) { }
            for (; angle >= 3.141592653589793; angle -= 3.141592653589793) { }
            var shape = new FittedShape ();
            shape.Center = center;
            shape.Angle = angle;
            shape.Width = width;
            shape.Depth = depth;
            shape.Coverage = coverage;
            shape.Tolerance = tolerance;
            return shape;
        }

        /// <summary>
        /// For a rectangle, half the diagonal: the radius of the smallest circle round it.
        /// </summary>
        public double Radius
        {
            get
            {
                if (!IsRound)
                    return Math.Sqrt (Width * Width + Depth * Depth) / 2.0;
                return Width / 2.0;
            }
        }

        /// <summary>
        /// Signed distance to the outline: negative inside, zero on the edge, positive outside.
        /// </summary>
        public double DistanceTo(Vector2D point)
        {
            Vector2D local = point - Center;
            if (IsRound)
                return local.Length - Width / 2.0;
            double cos = Math.Cos (Angle);
            double sin = Math.Sin (Angle);
            double alongGap = Math.Abs (local.X * cos + local.Y * sin) - Width / 2.0;
            double acrossGap = Math.Abs (-local.X * sin + local.Y * cos) - Depth / 2.0;
            // Inside, the larger of the two negative gaps is the distance to the nearest side.
            if (!(alongGap > 0.0) && !(acrossGap > 0.0))
                return Math.Max (alongGap, acrossGap);
            // Outside, the distance to the nearest edge or corner. Example: a 0.4 × 0.3 box and a
            // local point (0.3, 0.25) give gaps 0.1 and 0.1, so √0.02 ≈ 0.141.
            return Math.Sqrt (Math.Max (alongGap, 0.0) * Math.Max (alongGap, 0.0) +
                              Math.Max (acrossGap, 0.0) * Math.Max (acrossGap, 0.0));
        }

        public bool ContainsPoint(Vector2D point)
        {
            // Strict: a point exactly on the outline is not contained.
            return DistanceTo (point) < 0.0;
        }

        public string Describe()
        {
            if (!IsRound)
                return string.Format ("{0:0} x {1:0} mm at {2:0.0} deg",
                    Width * 1000.0, Depth * 1000.0, Angle * 180.0 / 3.141592653589793);
            return string.Format ("round Ø{0:0} mm", Width * 1000.0);
        }

        public override string ToString()
        {
            return string.Format ("{0}, {1:0}% of the points within tolerance, ±{2:0.0} mm",
                Describe (), Coverage * 100.0, Tolerance * 1000.0);
        }
    }
}
}
