/*
 * Fits a vertical wall to scan points in one of three ways: from a click on one face, from a click
 * in the gap between the two faces, or from two clicks at the gap's two ends. Each entry point
 * finds a horizontal normal and the two face offsets along it, with the far face at the near
 * face's offset minus the thickness. The click and gap entry points then walk along the wall both
 * ways in TraceWall to find its ends. Every successful fit ends in FinishWall, which measures the
 * height in five columns and refits the wall on its full height. Points come only through the
 * PointSampler delegate, each read adds to report.count, each step appends to report.messages, and
 * a failure ends through Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Measurements;

namespace Geometry
{
    /// <summary>
    /// Finds a wall in a point cloud from clicks in a view: its direction, its two faces,
    /// its thickness, how far it runs either way and how high it stands. Every decision is
    /// written into the report's messages.
    /// </summary>
    public static class WallFitter
    {
        /// <summary>
        /// Reads the wall under a point clicked on one of its faces. The near face is the
        /// vertical plane through the click, the far face is looked for behind it; when
        /// none is found the default thickness is taken.
        /// </summary>
        public static FitReport FitWallAtClick(Vector3D click, Vector3D viewDirection, PointSampler sampler, Tolerances settings)
        {
            // The report is filled in as the fit goes on and is returned both on success and on
            // failure; report.count sums every point returned by every sampler call.
            FitReport report = new FitReport();
            Vector3D up = Vector3D.UnitZ;
            // The read runs from 0.8 m below the click to 0.8 m above it. Its radius is at least
            // 0.9 m and at least 0.2 m more than the thickest allowed wall, so the far face can
            // fall in the same read as the near face.
            IReadOnlyList<Vector3D> points = sampler.Invoke(click - up * 0.8, click + up * 0.8, Math.Max(settings.maxThickness + 0.2, 0.9));
            report.count += points.Count;
            // The seed is the ball of radius settings.seedRadius around the click. Only the seed is
            // searched for the plane, so nearby objects and other walls don't take part.
            List<Vector3D> seed = points.Where(p => (p - click).Length() <= settings.seedRadius).ToList();
            report.messages.Add(string.Format("seed: {0} points read, {1} within {2:0} mm of the click", points.Count, seed.Count, settings.seedRadius * 1000));
            // 30 points is the floor for the random plane search; with fewer the fit ends with no
            // wall.
            if (seed.Count < 30)
                return Fail(report, "Too few points at the click: click on the wall's points.");

            // The sampled plane only has to pass within 30 mm of the click and hold enough seed
            // points. It is replaced below by the axis refit when that refit stays near vertical.
            Vector3D? found = FindVerticalPlaneNormal(seed, click, settings);
            if (!found.HasValue)
                return Fail(report, "No vertical surface at the click: this does not look like a wall.");
            Vector3D normal = found.Value;

            // The axes are refitted on every read point within twice faceTolerance of the plane,
            // not just the seed. The shortest axis is then the direction across the face.
            AxisFrame frame = AxisAnalyzer.Analyze(points.Where(p => Math.Abs((p - click).Dot(normal)) <= settings.faceTolerance * 2).ToList());
            // Axes are matched to Lengths by index, so the index of the smallest length picks the
            // axis of least spread, which across a flat face is its normal.
            int thinnest = Array.IndexOf(frame.Lengths, frame.Lengths.Min());
            Vector3D fitted = frame.Axes[thinnest];
            // tilt is the fitted normal's angle above the horizontal, asin|Z|; Z is clamped at 1
            // so rounding past 1 cannot give NaN. For example, Z = 0.05 gives about 2.9°, and when
            // that exceeds maxTiltDegrees the sampled plane's normal is kept instead.
            double tilt = Math.Asin(Math.Min(1, Math.Abs(fitted.Z))) * 180 / Math.PI;
            if (tilt <= settings.maxTiltDegrees)
                normal = fitted;
            // Dropping Z and renormalising makes the wall exactly vertical, whichever normal was
            // kept.
            normal = new Vector3D(normal.X, normal.Y, 0).Normalized();
            // The normal is turned to point against the view direction, back toward the viewer.
            // The far face, behind the near one, then lies at the smaller offset: nearFace minus
            // the thickness.
            if (normal.Dot(viewDirection) > 0)
                normal = -normal;
            // tangent runs along the wall, horizontal and at right angles to the normal; up ×
            // normal fixes which way along the wall is positive.
            Vector3D tangent = up.Cross(normal).Normalized();

            List<Vector3D> face = points.Where(p => Math.Abs((p - click).Dot(normal)) <= settings.faceTolerance * 2).ToList();
            // The near face's offset is the median of the band's offsets, so a few stray points in
            // the band move it little.
            double nearFace = Median(face.Select(p => p.Dot(normal)));
            // These values are provisional; TraceWall and FinishWall set probePoint and alignPoint
            // again from the final normal and direction.
            report.probePoint = normal;
            report.alignPoint = tangent;
            report.messages.Add(string.Format("near face: {0} points, normal ({1:0.000}, {2:0.000}), tilt {3:0.0} deg before levelling, click {4:0.0} mm off it",
                face.Count, normal.X, normal.Y, tilt, (click.Dot(normal) - nearFace) * 1000));

            // Only points within 0.5 m of the click along the wall go to the far-face search, so
            // the far face is looked for behind the click. nearCount, the near face's points in
            // that column, sets the far face's minimum in FindFarFace: 10% of it, and at least 25.
            List<Vector3D> column = points.Where(p => Math.Abs((p - click).Dot(tangent)) <= 0.5).ToList();
            int nearCount = column.Count(p => Math.Abs(p.Dot(normal) - nearFace) <= settings.faceTolerance);
            double thickness;
            // thickness is written only when a far face is found. It becomes report.threshold,
            // which TraceWall and later steps read as the wall's thickness.
            if (FindFarFace(column, normal, nearFace, nearCount, settings, out thickness, report.messages))
            {
                report.threshold = thickness;
            }
            else
            {
                // Only one face was seen. The wall is flagged one-sided and takes the default
                // thickness from settings.defaultThickness.
                report.isFlagged = true;
                report.threshold = settings.defaultThickness;
            }
            // For example, a near face at offset 2.40 and a thickness of 0.12 m put the far face
            // at 2.28.
            double farFace = nearFace - report.threshold;
            // The click's own height is the base level for the walk and for the height search in
            // FinishWall.
            return TraceWall(report, click, normal, nearFace, farFace, click.Z, sampler, settings);
        }

        /// <summary>
        /// Reads the wall around a point clicked in the empty gap between its two faces,
        /// in a view from above cut through the walls.
        /// </summary>
        public static FitReport FitWallInGap(Vector3D click, PointSampler sampler, Tolerances settings)
        {
            FitReport report = new FitReport();
            Vector3D up = Vector3D.UnitZ;
            // radius is the farthest a face can lie from a click in the middle of a wall, plus 0.1
            // m; it is both the read radius and the horizontal cut-off below.
            double radius = settings.maxThickness + 0.1;
            // A thin slab from settings.gapReadDepth below the click up to 20 mm below it. The view
            // is cut at the click's height, so the points just under the cut are the walls'
            // cross-sections.
            IReadOnlyList<Vector3D> points = sampler.Invoke(click - up * settings.gapReadDepth, click - up * 0.02, radius);
            report.count += points.Count;
            // Distances here ignore height, so every point of the slab within the radius, seen
            // from above, counts, however low in the slab it lies.
            List<Vector3D> near = points.Where(p => Flatten(p - click).Length() <= radius).ToList();
            report.messages.Add(string.Format("gap seed: {0} points read, {1} within {2:0} mm of the click (seen from above), {3:0.000} .. {4:0.000} m high",
                points.Count, near.Count, radius * 1000, click.Z - settings.gapReadDepth, click.Z - 0.02));
            if (near.Count < 30)
                return Fail(report, "Too few points around the click: click between the two layers of points of a wall, in a view from above cut through the walls.");

            // best keeps the highest-scoring candidate over all line directions. rejection keeps
            // only the first two-faced pair whose width fell outside the allowed range, for the
            // failure message.
            FaceCandidate best = null;
            string rejection = null;
            // Each line direction is tried as the wall's run: its horizontal normal is the across
            // direction, and faces are searched on both sides of the click along that normal.
            foreach (Vector3D direction in FindLineDirections(near, settings, report.messages))
            {
                Vector3D normal = up.Cross(direction).Normalized();
                // Only points within 0.5 m of the click along the candidate line are searched, so
                // faces further along do not count.
                List<Vector3D> band = near.Where(p => Math.Abs((p - click).Dot(direction)) <= 0.5).ToList();
                double front, back;
                int frontCount, backCount;
                bool hasFront = FindFace(band, click, normal, 1, settings, out front, out frontCount);
                bool hasBack = FindFace(band, click, normal, -1, settings, out back, out backCount);
                // front and back are distances from the click, so their sum is the full width
                // between the faces; for example, 60 mm and 55 mm give 115 mm.
                double width = front + back;
                report.messages.Add(string.Format("  direction ({0:0.000}, {1:0.000}): face {2} / face {3}{4}",
                    direction.X, direction.Y,
                    hasFront ? string.Format("{0:0.0} mm ({1} points)", front * 1000, frontCount) : "none",
                    hasBack ? string.Format("{0:0.0} mm ({1} points)", back * 1000, backCount) : "none",
                    hasFront && hasBack ? string.Format(" -> {0:0.0} mm thick", width * 1000) : ""));

                FaceCandidate candidate = null;
                if (hasFront && hasBack)
                {
                    // The 100000 added to a two-faced score puts any pair of faces above any
                    // single face. Among pairs, the one whose weaker face has more points wins.
                    // Thickness holds the back distance here, not the width.
                    if (width >= settings.minThickness && width <= settings.maxThickness)
                        candidate = new FaceCandidate { Normal = normal, Offset = front, Thickness = back, Score = Math.Min(frontCount, backCount) + 100000 };
                    else
                        rejection = rejection ?? string.Format("the two layers around the click are {0:0} mm apart: not a wall ({1:0}-{2:0} mm)",
                            width * 1000, settings.minThickness * 1000, settings.maxThickness * 1000);
                }
                else if (hasFront || hasBack)
                {
                    // A single face gives a one-sided candidate. Normal is turned toward that face
                    // so that Offset is positive along it, and NaN in Thickness marks the
                    // candidate as one-sided for the code below.
                    candidate = new FaceCandidate
                    {
                        Normal = hasFront ? normal : -normal,
                        Offset = hasFront ? front : back,
                        Thickness = double.NaN,
                        Score = Math.Max(frontCount, backCount)
                    };
                }
                // The strict greater-than keeps the earlier direction on a tie.
                if (candidate != null && (best == null || candidate.Score > best.Score))
                    best = candidate;
            }
            if (best == null)
                return Fail(report, rejection != null
                    ? "No wall here: " + rejection + ". Click in the middle of the empty gap between a wall's two layers of points."
                    : "No wall faces on either side of the click. Click in the middle of the empty gap between a wall's two layers of points.");

            // nearFace is the face's offset along best.Normal. For a two-faced candidate, farFace
            // lies the back distance the other way from the click, so the click sits between the
            // two faces.
            double nearFace = click.Dot(best.Normal) + best.Offset;
            double farFace;
            if (double.IsNaN(best.Thickness))
            {
                // With one face, the far face is placed the default thickness from it toward the
                // click, and the wall is flagged one-sided.
                report.isFlagged = true;
                report.threshold = settings.defaultThickness;
                farFace = nearFace - report.threshold;
                report.messages.Add("one face only: default thickness on the click's side of it");
            }
            else
            {
                farFace = click.Dot(best.Normal) - best.Thickness;
                // The line's direction is only as good as the best pair of points, so it is refitted
                // on both faces' points, as between two clicks; the walk then stays on a long wall.
                Vector3D along = up.Cross(best.Normal).Normalized();
                // Each face's points are taken within 1.5 × faceTolerance of its offset.
                // RefitFaces leaves everything unchanged if either side has fewer than 30 points
                // or if the refit turns by more than 3°.
                RefitFaces(near.Where(p => Math.Abs(p.Dot(best.Normal) - nearFace) <= settings.faceTolerance * 1.5).ToList(),
                    near.Where(p => Math.Abs(p.Dot(best.Normal) - farFace) <= settings.faceTolerance * 1.5).ToList(),
                    ref along, ref best.Normal, ref nearFace, ref farFace, report.messages);
                // threshold is recomputed from the offsets, which the refit may have moved.
                report.threshold = nearFace - farFace;
            }
            // centre is the click moved along the normal onto the plane halfway between the faces,
            // so the walk runs down the middle of the wall.
            double middle = (nearFace + farFace) / 2;
            Vector3D centre = click - best.Normal * (click.Dot(best.Normal) - middle);
            // The base level is 0.3 m below the cut height.
            return TraceWall(report, centre, best.Normal, nearFace, farFace, click.Z - 0.3, sampler, settings);
        }

        /// <summary>The strongest straight lines in a horizontal slice, up to three, each at least 10° off the others.</summary>
        private static List<Vector3D> FindLineDirections(List<Vector3D> points, Tolerances settings, List<string> messages)
        {
            // The fixed seed makes the random trials, and so the directions found, the same on
            // every run over the same points.
            Random random = new Random(3);
            List<Vector3D> directions = new List<Vector3D>();
            List<Vector3D> remaining = points;
            // There are at most three passes, and each needs at least 30 points left after earlier
            // lines were removed.
            for (int pass = 0; pass < 3 && remaining.Count >= 30; pass++)
            {
                Vector3D best = default(Vector3D);
                int bestCount = 0;
                for (int trial = 0; trial < 300; trial++)
                {
                    Vector3D anchor = remaining[random.Next(remaining.Count)];
                    Vector3D direction = Flatten(remaining[random.Next(remaining.Count)] - anchor);
                    // Pairs closer than 0.1 m seen from above give an unsteady direction and are
                    // skipped; this also skips a point drawn twice.
                    if (direction.Length() < 0.1)
                        continue;
                    direction = direction.Normalized();
                    Vector3D across = new Vector3D(-direction.Y, direction.X, 0);
                    // The score is the number of points within faceTolerance of the line through
                    // anchor, measured across the line in the horizontal plane.
                    int count = remaining.Count(p => Math.Abs((p - anchor).Dot(across)) <= settings.faceTolerance);
                    if (count > bestCount)
                    {
                        bestCount = count;
                        best = direction;
                    }
                }
                // A best line with fewer than 20 points ends the search, and the directions found
                // so far are kept.
                if (bestCount < 20)
                    break;
                // A direction within 10° of one already found is not added again. Its message is
                // still logged and its points still removed, so the next pass looks for another
                // line.
                if (directions.All(d => Vector3D.AngleBetween(d, best) > 0.17453292519943295))
                    directions.Add(best);
                messages.Add(string.Format("  line direction {0}: ({1:0.000}, {2:0.000}), {3} points on its strongest line", pass + 1, best.X, best.Y, bestCount));
                // Each pass works only on the points that earlier passes left.
                remaining = RemoveLinePoints(remaining, best, settings);
            }
            return directions;
        }

        /// <summary>Drops the points in the dense bands across a direction, so the next line can be found.</summary>
        private static List<Vector3D> RemoveLinePoints(List<Vector3D> points, Vector3D direction, Tolerances settings)
        {
            // across is direction turned by 90° in the horizontal plane, so point · across is the
            // point's position across the line.
            Vector3D across = new Vector3D(-direction.Y, direction.X, 0);
            Dictionary<int, int> counts = new Dictionary<int, int>();
            // Bins across the line are twice faceTolerance wide, so a face a single tolerance
            // thick falls in about one or two bins.
            double binSize = settings.faceTolerance * 2;
            foreach (Vector3D point in points)
            {
                // Math.Floor keeps negative positions in their own bins: −0.001 goes to bin −1,
                // not bin 0.
                int bin = (int)Math.Floor(point.Dot(across) / binSize);
                int count;
                counts[bin] = counts.TryGetValue(bin, out count) ? count + 1 : 1;
            }
            // The density floor grows with the slice: 2000 points give max(20, 40) = 40, and 500
            // points give 20.
            int minCount = Math.Max(20, points.Count / 50);
            // A point is kept only when its bin and the two bins beside it hold fewer than
            // minCount points together. Every dense band parallel to the direction is dropped, so
            // both faces of a wall go in one pass, not only the line that was found.
            return points.Where(p =>
            {
                int bin = (int)Math.Floor(p.Dot(across) / binSize);
                int below, above;
                return counts[bin] + (counts.TryGetValue(bin - 1, out below) ? below : 0) + (counts.TryGetValue(bin + 1, out above) ? above : 0) < minCount;
            }).ToList();
        }

        /// <summary>The first layer of points on one side of a point that is tall, wide and dense enough to be a wall face.</summary>
        private static bool FindFace(List<Vector3D> points, Vector3D origin, Vector3D normal, int sign, Tolerances settings, out double offset, out int count)
        {
            // offset and count stay 0 when no face is found.
            offset = 0;
            count = 0;
            // 5 mm bins from 0 up to maxThickness. The extra bin keeps
            // distance == maxThickness inside the array.
            int binCount = (int)Math.Ceiling(settings.maxThickness / 0.005) + 1;
            int[] bins = new int[binCount];
            foreach (Vector3D point in points)
            {
                // sign picks the side: 1 measures along the normal and −1 against it, so distance
                // is positive on the side being searched.
                double distance = sign * (point - origin).Dot(normal);
                // Points nearer than clickClearance are ignored, so stray points in the gap right
                // at the click aren't taken as a face.
                if (distance > settings.clickClearance && distance <= settings.maxThickness)
                    bins[(int)(distance / 0.005)]++;
            }
            Vector3D along = Vector3D.UnitZ.Cross(normal).Normalized();
            // The scan runs from near to far and returns the first layer that passes, so the face
            // nearest the click on that side wins over a denser one further off. A step starts
            // only when a bin and its two neighbours hold at least 15 points together.
            for (int i = 1; i < binCount - 1; i++)
            {
                if (bins[i - 1] + bins[i] + bins[i + 1] < 15)
                    continue;
                // From the bin that starts a dense run, the peak is the fullest of that bin and
                // the next five, so the layer is centred on its densest 5 mm rather than on its
                // leading edge.
                int peak = i;
                for (int j = i + 1; j < Math.Min(binCount, i + 6); j++)
                    if (bins[j] > bins[peak])
                        peak = j;
                // level is the middle of the peak bin; for example, peak 24 gives 0.1225 m.
                double level = (peak + 0.5) * 0.005;
                List<Vector3D> layer = points.Where(p => Math.Abs(sign * (p - origin).Dot(normal) - level) <= 0.01).ToList();
                double height = layer.Count > 0 ? layer.Max(p => p.Z) - layer.Min(p => p.Z) : 0;
                // columns counts the distinct 100 mm steps along the wall that the layer reaches,
                // so the layer must reach into at least five of them.
                int columns = layer.Select(p => (int)Math.Floor((p - origin).Dot(along) / 0.1)).Distinct().Count();
                if (layer.Count < settings.faceMinPoints || height < settings.minFaceHeight || columns < 5)
                {
                    // A failed layer is passed over; after the loop's own increment the scan
                    // resumes at peak + 3, past the bins the layer was built from.
                    i = peak + 2;
                    continue;
                }
                // The offset is the median distance of the layer's points, not the bin's centre.
                offset = Median(layer.Select(p => sign * (p - origin).Dot(normal)));
                count = layer.Count;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops the height so that distances and directions are taken as seen from above.
        /// </summary>
        private static Vector3D Flatten(Vector3D vector)
        {
            return new Vector3D(vector.X, vector.Y, 0);
        }

        /// <summary>Follows the wall both ways from the click, refits its direction on the face points found, and finishes it.</summary>
        private static FitReport TraceWall(FitReport report, Vector3D click, Vector3D normal, double nearFace, double farFace, double baseHeight, PointSampler sampler, Tolerances settings)
        {
            Vector3D up = Vector3D.UnitZ;
            // start keeps the centre's X and Y but sits at the base level, so every read along the
            // wall is centred at that height.
            Vector3D start = new Vector3D(click.X, click.Y, baseHeight);
            Vector3D direction = up.Cross(normal).Normalized();
            report.probePoint = normal;
            report.alignPoint = direction;
            // The read radius is at least searchWindow and at least the thickness plus 0.3 m, so
            // both faces fit in the read with room to spare.
            double width = Math.Max(settings.searchWindow, report.threshold + 0.3);
            double[] ends = new double[2];
            List<Vector3D> nearPoints = new List<Vector3D>();
            List<Vector3D> farPoints = new List<Vector3D>();
            // Side 0 walks against direction and side 1 along it. WalkAlong returns a distance of
            // at least 0, so ends[0] ≤ 0 ≤ ends[1]; both walks add to the same nearPoints and
            // farPoints lists.
            for (int side = 0; side < 2; side++)
            {
                int sign = side == 0 ? -1 : 1;
                string reason;
                ends[side] = sign * WalkAlong(start, direction * (double)sign, normal, nearFace, farFace, !report.isFlagged, width, sampler, settings, report, nearPoints, farPoints, out reason);
                // Each walk's stop reason goes into notes or description, which the closing
                // message shows.
                if (side == 0)
                    report.notes = reason;
                else
                    report.description = reason;
            }
            // For example, reaches of 0.08 m back and 0.10 m forward give 0.18 m, which is under
            // 0.2, so the fit ends.
            if (ends[1] - ends[0] < 0.2)
                return Fail(report, "The wall's points around the click are too few to follow it.");

            // The refit needs 50 near-face points and, on a two-sided wall, 50 far-face points as
            // well.
            if (nearPoints.Count >= 50 && (report.isFlagged || farPoints.Count >= 50))
            {
                Vector3D nearCentre = Vector3D.Centroid(nearPoints);
                Vector3D farCentre = report.isFlagged ? nearCentre : Vector3D.Centroid(farPoints);
                // Each face is centred on its own centroid before the axis fit, so the gap between
                // the faces adds no spread across the wall and the longest axis follows the wall's
                // run.
                AxisFrame frame = AxisAnalyzer.Analyze(nearPoints.Select(p => Flatten(p - nearCentre))
                    .Concat(report.isFlagged ? Enumerable.Empty<Vector3D>() : farPoints.Select(p => Flatten(p - farCentre))).ToList());
                Vector3D along = Flatten(frame.Axes[Array.IndexOf(frame.Lengths, frame.Lengths.Max())]).Normalized();
                // Axes have no fixed sign, so along and its normal are turned to agree with the
                // walk's direction and normal, and the near face keeps its side.
                if (along.Dot(direction) < 0)
                    along = -along;
                Vector3D refitNormal = up.Cross(along).Normalized();
                if (refitNormal.Dot(normal) < 0)
                    refitNormal = -refitNormal;
                double turned = Vector3D.AngleBetween(direction, along) * 180 / Math.PI;
                // A turn of more than 3° is logged and the walk's fit is kept. Otherwise the
                // offsets are remeasured along the new normal, and a one-sided wall keeps its
                // default thickness behind the new near face.
                if (turned <= 3)
                {
                    double refitNear = Median(nearPoints.Select(p => p.Dot(refitNormal)));
                    double refitFar = report.isFlagged ? refitNear - report.threshold : Median(farPoints.Select(p => p.Dot(refitNormal)));
                    report.messages.Add(string.Format("refit on {0} + {1} face points: direction turned {2:0.000} deg, thickness {3:0.0} -> {4:0.0} mm",
                        nearPoints.Count, farPoints.Count, turned, (nearFace - farFace) * 1000, (refitNear - refitFar) * 1000));
                    normal = refitNormal;
                    direction = along;
                    nearFace = refitNear;
                    farFace = refitFar;
                    report.threshold = nearFace - farFace;
                    report.probePoint = normal;
                    report.alignPoint = direction;
                }
                else
                {
                    report.messages.Add(string.Format("refit turned {0:0.0} deg: not used", turned));
                }
            }
            // twoSided is the opposite of isFlagged, and the two walks' ends become the wall's
            // range along direction, measured from start.
            return FinishWall(report, start, direction, normal, nearFace, farFace, !report.isFlagged, ends[0], ends[1], baseHeight, sampler, settings);
        }

        /// <summary>
        /// Reads the wall between two clicks placed in the gap at its two ends, in a view
        /// from above cut through the walls. Both faces must be scanned.
        /// </summary>
        public static FitReport FitWallBetweenClicks(Vector3D firstClick, Vector3D secondClick, PointSampler sampler, Tolerances settings)
        {
            FitReport report = new FitReport();
            // Only the horizontal distance between the clicks counts; any difference in their
            // heights is ignored.
            Vector3D span = Flatten(secondClick - firstClick);
            double length = span.Length();
            if (length < 0.2)
                return Fail(report, "The two clicks are under 200 mm apart: click the wall's two ends.");
            Vector3D direction = span / length;
            // The base level and the slab both come from the first click's height; the second
            // click only sets the end.
            double baseHeight = firstClick.Z - 0.3;
            // A half-width of maxThickness + 0.1 keeps both faces inside the corridor, on
            // whichever side of the first click they lie.
            List<Vector3D> points = CollectCorridor(firstClick, direction, length, firstClick.Z - settings.gapReadDepth, firstClick.Z - 0.02, settings.maxThickness + 0.1, sampler, report);
            report.messages.Add(string.Format("between the clicks: {0:0.000} m, {1} points just under the cut", length, points.Count));
            // 60 points is the floor for this entry point.
            if (points.Count < 60)
                return Fail(report, "Too few points between the clicks: click in the gap at the wall's two ends, in a view from above cut through the walls.");

            // Each line direction is turned to point from the first click toward the second. The
            // first one within 0.2618 rad of the clicks' line is used; if there is none, the
            // clicks' own direction is used.
            Vector3D along = FindLineDirections(points, settings, report.messages)
                .Select(d => d.Dot(direction) < 0 ? -d : d)
                .Where(d => Vector3D.AngleBetween(d, direction) <= 0.2617993877991494)
                .DefaultIfEmpty(direction)
                .First();
            Vector3D normal = Vector3D.UnitZ.Cross(along).Normalized();
            double front, back;
            int frontCount, backCount;
            // Faces are searched from the first click only, so that click must sit between the two
            // faces.
            bool hasFront = FindFace(points, firstClick, normal, 1, settings, out front, out frontCount);
            bool hasBack = FindFace(points, firstClick, normal, -1, settings, out back, out backCount);
            report.messages.Add(string.Format("  faces from the first click: {0} / {1}",
                hasFront ? string.Format("{0:0.0} mm ({1} points)", front * 1000, frontCount) : "none",
                hasBack ? string.Format("{0:0.0} mm ({1} points)", back * 1000, backCount) : "none"));
            if (!hasFront || !hasBack)
                return Fail(report, "Only one layer of points was found between the clicks (or none): for a wall scanned on one side, use Fast Wall (it takes the default thickness).");

            // firstFace is the face on the normal's side, at the larger offset; secondFace lies on
            // the other side, so their difference is the thickness. For example, front 0.06 and
            // back 0.05 give 110 mm.
            double firstFace = firstClick.Dot(normal) + front;
            double secondFace = firstClick.Dot(normal) - back;
            if (firstFace - secondFace < settings.minThickness || firstFace - secondFace > settings.maxThickness)
                return Fail(report, string.Format("The two layers between the clicks are {0:0} mm apart: not a wall ({1:0}-{2:0} mm).",
                    (firstFace - secondFace) * 1000, settings.minThickness * 1000, settings.maxThickness * 1000));

            List<Vector3D> firstPoints = points.Where(p => Math.Abs(p.Dot(normal) - firstFace) <= settings.faceTolerance * 1.5).ToList();
            List<Vector3D> secondPoints = points.Where(p => Math.Abs(p.Dot(normal) - secondFace) <= settings.faceTolerance * 1.5).ToList();
            RefitFaces(firstPoints, secondPoints, ref along, ref normal, ref firstFace, ref secondFace, report.messages);
            report.threshold = firstFace - secondFace;
            // end is the second click's distance from the first along the refitted direction.
            // There is no walk here: the wall runs exactly from 0 to end.
            double end = Flatten(secondClick - firstClick).Dot(along);
            report.notes = "first click";
            report.description = "second click";
            return FinishWall(report, new Vector3D(firstClick.X, firstClick.Y, baseHeight), along, normal, firstFace, secondFace, true, 0, end, baseHeight, sampler, settings);
        }

        /// <summary>The points in a horizontal slab along a straight corridor, read in 2 m pieces.</summary>
        private static List<Vector3D> CollectCorridor(Vector3D start, Vector3D direction, double length, double low, double high, double halfWidth, PointSampler sampler, FitReport report)
        {
            List<Vector3D> result = new List<Vector3D>();
            // The corridor is read along a line at the slab's mid-height, and the radius must
            // reach at least the slab's top and bottom, with 10 mm to spare.
            double middle = (low + high) / 2;
            Vector3D centre = new Vector3D(start.X, start.Y, middle);
            double radius = Math.Max(halfWidth, (high - low) / 2 + 0.01);
            // Pieces are 2 m long and the last one is shorter; for example, a length of 4.5 gives
            // 0–2, 2–4 and 4–4.5.
            for (double from = 0; from < length; from += 2)
            {
                double to = Math.Min(length, from + 2);
                IReadOnlyList<Vector3D> piece = sampler.Invoke(centre + direction * from, centre + direction * to, radius);
                report.count += piece.Count;
                foreach (Vector3D point in piece)
                {
                    double along = (point - centre).Dot(direction);
                    // A point is kept only by the piece whose half-open range [from, to) holds its
                    // position along the corridor, so a point returned by two neighbouring reads
                    // is added once. Points outside the slab's heights are dropped.
                    if (point.Z >= low && point.Z <= high && along >= from && along < to)
                    {
                        // up × direction is the horizontal across direction, and points farther
                        // than halfWidth from the corridor's centre line are dropped.
                        if (Math.Abs(Flatten(point - centre).Dot(Vector3D.UnitZ.Cross(direction))) <= halfWidth)
                            result.Add(point);
                    }
                }
            }
            return result;
        }

        /// <summary>Refits the direction on both faces' points; a turn over 3° is not used.</summary>
        private static void RefitFaces(List<Vector3D> firstPoints, List<Vector3D> secondPoints, ref Vector3D direction, ref Vector3D normal, ref double firstFace, ref double secondFace, List<string> messages)
        {
            // Fewer than 30 points on either face leaves every ref argument as it was, with no
            // message.
            if (firstPoints.Count < 30 || secondPoints.Count < 30)
                return;
            Vector3D firstCentre = Vector3D.Centroid(firstPoints);
            Vector3D secondCentre = Vector3D.Centroid(secondPoints);
            // Both faces are flattened and centred separately, as in TraceWall, so the longest
            // axis of their joint spread runs along the wall.
            AxisFrame frame = AxisAnalyzer.Analyze(firstPoints.Select(p => Flatten(p - firstCentre))
                .Concat(secondPoints.Select(p => Flatten(p - secondCentre))).ToList());
            Vector3D along = Flatten(frame.Axes[Array.IndexOf(frame.Lengths, frame.Lengths.Max())]).Normalized();
            if (along.Dot(direction) < 0)
                along = -along;
            // turned is in degrees; above 3, the ref arguments keep their values and only a
            // message is added.
            double turned = Vector3D.AngleBetween(direction, along) * 180 / Math.PI;
            if (turned > 3)
            {
                messages.Add(string.Format("  refit turned {0:0.0} deg: not used", turned));
                return;
            }
            // The new normal is made to agree with the old one, so the first and second faces keep
            // their sides and firstFace stays the larger offset.
            Vector3D refitNormal = Vector3D.UnitZ.Cross(along).Normalized();
            if (refitNormal.Dot(normal) < 0)
                refitNormal = -refitNormal;
            double refitFirst = Median(firstPoints.Select(p => p.Dot(refitNormal)));
            double refitSecond = Median(secondPoints.Select(p => p.Dot(refitNormal)));
            messages.Add(string.Format("  refit on {0} + {1} face points: turned {2:0.000} deg, thickness {3:0.0} -> {4:0.0} mm",
                firstPoints.Count, secondPoints.Count, turned, (firstFace - secondFace) * 1000, (refitFirst - refitSecond) * 1000));
            // All four ref values change together, so direction, normal and both offsets always
            // describe the same fit.
            direction = along;
            normal = refitNormal;
            firstFace = refitFirst;
            secondFace = refitSecond;
        }

        /// <summary>Measures the wall's height in five columns along it, refits it on the full height and fills in the report.</summary>
        private static FitReport FinishWall(FitReport report, Vector3D origin, Vector3D direction, Vector3D normal, double firstFace, double secondFace, bool twoSided,
            double start, double end, double level, PointSampler sampler, Tolerances settings)
        {
            Vector3D up = Vector3D.UnitZ;
            report.probePoint = normal;
            report.alignPoint = direction;
            // range puts the two ends in order, and reversed records whether end lay before start,
            // so origin and target keep the caller's order.
            double[] range = { Math.Min(start, end), Math.Max(start, end) };
            bool reversed = end < start;
            List<double> lows = new List<double>();
            List<double> highs = new List<double>();
            List<Vector3D> facePoints = new List<Vector3D>();
            for (int column = 0; column < 5; column++)
            {
                // The columns are evenly spaced from 0.15 m inside one end to 0.15 m inside the
                // other; for example, a range of 0–3.3 m gives columns at 0.15, 0.90, 1.65, 2.40
                // and 3.15 m.
                double at = range[0] + 0.15 + (range[1] - range[0] - 0.3) * column / 4.0;
                Vector3D centre = origin + direction * at;
                // Each column reads from 5 m below its centre to 5 m above it, with a radius of at
                // least 0.25 m and at least the thickness plus 0.1 m.
                IReadOnlyList<Vector3D> points = sampler.Invoke(centre - up * 5, centre + up * 5, Math.Max(0.25, firstFace - secondFace + 0.1));
                report.count += points.Count;
                foreach (Vector3D point in points)
                {
                    double offset = point.Dot(normal);
                    // Points within 0.2 m of the column's centre along the wall count. facePoints
                    // gathers them with a band of 3 × faceTolerance, wider than the 1.5 × used for
                    // the heights, so the full-height fit can narrow the band itself.
                    if (Math.Abs((point - centre).Dot(direction)) <= 0.2)
                    {
                        if (Math.Abs(offset - firstFace) <= settings.faceTolerance * 3 || twoSided && Math.Abs(offset - secondFace) <= settings.faceTolerance * 3)
                            facePoints.Add(point);
                    }
                }
                List<double> heights = points
                    .Where(p => Math.Abs((p - centre).Dot(direction)) <= 0.2 && IsOnFace(p, normal, firstFace, secondFace, twoSided, settings))
                    .Select(p => p.Z)
                    .OrderBy(z => z)
                    .ToList();
                double low, high;
                // The height run is the one around the point nearest the base level, and it breaks
                // at gaps over settings.verticalGap. Separate floors or objects above a gap are then
                // left out.
                bool found = FindContinuousRange(heights, level, settings.verticalGap, out low, out high);
                // A column with fewer than ten face heights gives no run and is left out of the
                // medians.
                if (found)
                {
                    lows.Add(low);
                    highs.Add(high);
                }
                report.messages.Add(string.Format("column {0} at {1:0.00} m: {2} face points, {3}", column + 1, at, heights.Count,
                    found ? string.Format("{0:0.000} .. {1:0.000} m", low, high) : "none"));
            }
            // With no column found, the height falls back to level through level + 1 and isValid
            // is cleared, so the 300 mm check below is skipped and the wall is still returned.
            if (lows.Count == 0)
            {
                report.isValid = false;
                lows.Add(level);
                highs.Add(level + 1);
                report.messages.Add("height: no face points in the columns: level to level");
            }
            // These are the medians of the columns' bottoms and tops, so a single column that
            // stops short or runs into another storey moves them little.
            report.minValue = Median(lows);
            report.maxValue = Median(highs);
            if (report.isValid && report.Span < 0.3)
                return Fail(report, "The wall found is under 300 mm tall.");

            // The full-height fit may change the direction, the normal and both faces. For
            // one-sided walls it keeps the thickness, which is why only twoSided resets threshold.
            FitFullHeight(report, facePoints, ref direction, ref normal, ref firstFace, ref secondFace, twoSided, settings);
            if (twoSided)
                report.threshold = firstFace - secondFace;
            report.probePoint = normal;
            report.alignPoint = direction;
            double middle = (firstFace + secondFace) / 2;
            // pointAt moves a point along the wall onto the plane halfway between the faces and
            // sets its height to the wall's bottom; origin and target are the wall's two ends on
            // that line.
            Func<double, Vector3D> pointAt = distance =>
            {
                Vector3D point = origin + direction * distance;
                point -= normal * (point.Dot(normal) - middle);
                return new Vector3D(point.X, point.Y, report.minValue);
            };
            report.origin = pointAt(reversed ? range[1] : range[0]);
            report.target = pointAt(reversed ? range[0] : range[1]);
            report.isSelected = true;
            report.messages.Add(string.Format("wall: {0:0} mm thick{1}, {2:0.000} m long ({3}; {4}), {5:0.000} .. {6:0.000} m high, {7}, {8} points read",
                report.threshold * 1000, report.isFlagged ? " (one face only: default)" : "", report.Length, report.notes, report.description,
                report.minValue, report.maxValue, report.code, report.count));
            return report;
        }

        /// <summary>Refits direction and faces on the face points of the full height, in three passes that narrow to each face's own spread.</summary>
        private static void FitFullHeight(FitReport report, List<Vector3D> points, ref Vector3D direction, ref Vector3D normal, ref double firstFace, ref double secondFace, bool twoSided, Tolerances settings)
        {
            // Both bands start at 3 × faceTolerance, the same width facePoints was gathered with.
            double firstTolerance = settings.faceTolerance * 3;
            double secondTolerance = settings.faceTolerance * 3;
            Vector3D fitDirection = direction;
            Vector3D fitNormal = normal;
            double fitFirst = firstFace;
            double fitSecond = secondFace;
            List<Vector3D> firstPoints = null;
            List<Vector3D> secondPoints = null;
            // Each pass reselects the face points with the current normal, offsets and bands, fits
            // a new direction as the walk did and remeasures the offsets; the bands then shrink
            // toward each face's own spread.
            for (int pass = 0; pass < 3; pass++)
            {
                firstPoints = points.Where(p => Math.Abs(p.Dot(fitNormal) - fitFirst) <= firstTolerance).ToList();
                secondPoints = twoSided ? points.Where(p => Math.Abs(p.Dot(fitNormal) - fitSecond) <= secondTolerance).ToList() : new List<Vector3D>();
                // Fewer than 50 points on a face in any pass leaves the direction, normal and
                // faces unchanged, and report.code is then not set.
                if (firstPoints.Count < 50 || twoSided && secondPoints.Count < 50)
                {
                    report.messages.Add(string.Format("full-height fit: too few face points ({0} / {1}), the walk's fit is kept", firstPoints.Count, secondPoints.Count));
                    return;
                }
                Vector3D firstCentre = Vector3D.Centroid(firstPoints);
                Vector3D secondCentre = twoSided ? Vector3D.Centroid(secondPoints) : firstCentre;
                AxisFrame frame = AxisAnalyzer.Analyze(firstPoints.Select(p => Flatten(p - firstCentre))
                    .Concat(secondPoints.Select(p => Flatten(p - secondCentre))).ToList());
                Vector3D along = Flatten(frame.Axes[Array.IndexOf(frame.Lengths, frame.Lengths.Max())]).Normalized();
                if (along.Dot(fitDirection) < 0)
                    along = -along;
                fitDirection = along;
                fitNormal = Vector3D.UnitZ.Cross(fitDirection).Normalized();
                if (fitNormal.Dot(normal) < 0)
                    fitNormal = -fitNormal;
                fitFirst = Median(firstPoints.Select(p => p.Dot(fitNormal)));
                if (twoSided)
                    fitSecond = Median(secondPoints.Select(p => p.Dot(fitNormal)));
                // 4.4478 × median absolute deviation is about 3σ for normal noise (1.4826 × 3).
                // The band never gets narrower than faceTolerance.
                firstTolerance = Math.Max(settings.faceTolerance, 4.4478 * Median(firstPoints.Select(p => Math.Abs(p.Dot(fitNormal) - fitFirst))));
                if (twoSided)
                    secondTolerance = Math.Max(settings.faceTolerance, 4.4478 * Median(secondPoints.Select(p => Math.Abs(p.Dot(fitNormal) - fitSecond))));
            }

            // turned compares the final refit with the direction passed in, not with the previous
            // pass.
            double turned = Vector3D.AngleBetween(direction, fitDirection) * 180 / Math.PI;
            double thicknessChange = twoSided ? Math.Abs(fitFirst - fitSecond - (firstFace - secondFace)) : 0;
            double firstLevel = Median(firstPoints.Select(p => p.Dot(fitNormal)));
            double secondLevel = twoSided ? Median(secondPoints.Select(p => p.Dot(fitNormal))) : 0;
            // The spreads are root mean squares of the offsets from each face's median, taken
            // along the final normal.
            double firstSpread = RootMeanSquare(firstPoints.Select(p => p.Dot(fitNormal) - firstLevel));
            double secondSpread = twoSided ? RootMeanSquare(secondPoints.Select(p => p.Dot(fitNormal) - secondLevel)) : 0;
            Vector3D faceCentre = Vector3D.Centroid(firstPoints);
            // The lean comes from a 3D axis fit of the near face's points: the axis of least
            // spread is the face's normal, and asin|Z| is that normal's angle from horizontal,
            // which is the face's angle from vertical.
            AxisFrame faceFrame = AxisAnalyzer.Analyze(firstPoints.Select(p => p - faceCentre).ToList());
            Vector3D faceNormal = faceFrame.Axes[Array.IndexOf(faceFrame.Lengths, faceFrame.Lengths.Min())];
            double lean = Math.Asin(Math.Min(1, Math.Abs(faceNormal.Z))) * 180 / Math.PI;
            double faceShift = Math.Abs(fitFirst - firstFace);
            // The refit is used only when it stays close to the walk's fit: at most 2° of turn and
            // 20 mm of thickness change. For one-sided walls the face may shift by at most
            // faceTolerance.
            bool accepted = turned <= 2 && thicknessChange <= 0.02 && (twoSided || faceShift <= settings.faceTolerance);
            report.messages.Add(string.Format("full-height fit on {0} + {1} face points: turned {2:0.000} deg, {3}, faces' spread {4:0.0} / {5:0.0} mm, near face leans {6:0.00} deg{7}",
                firstPoints.Count, secondPoints.Count, turned,
                twoSided
                    ? string.Format("thickness {0:0.0} -> {1:0.0} mm", (firstFace - secondFace) * 1000, (fitFirst - fitSecond) * 1000)
                    : string.Format("face moved {0:0.0} mm (thickness kept)", faceShift * 1000),
                firstSpread * 1000, secondSpread * 1000, lean,
                accepted ? "" : ": NOT used (too far from the walk's fit)"));
            if (!accepted)
                return;
            direction = fitDirection;
            normal = fitNormal;
            double thickness = firstFace - secondFace;
            firstFace = fitFirst;
            // A one-sided wall moves its far face together with the near face, so the thickness
            // stays the default.
            secondFace = twoSided ? fitSecond : fitFirst - thickness;
            // report.code is set only when the refit is accepted, and it notes a lean only when
            // the lean exceeds 1°.
            report.code = (twoSided
                    ? string.Format("faces ±{0:0.0} / {1:0.0} mm", firstSpread * 1000, secondSpread * 1000)
                    : string.Format("face ±{0:0.0} mm", firstSpread * 1000))
                + (lean > 1 ? string.Format(", leans {0:0.0}°", lean) : "");
        }

        /// <summary>
        /// Returns 0 for an empty sequence instead of dividing by zero.
        /// </summary>
        private static double RootMeanSquare(IEnumerable<double> values)
        {
            double sum = 0;
            int count = 0;
            foreach (double value in values)
            {
                sum += value * value;
                count++;
            }
            if (count != 0)
                return Math.Sqrt(sum / count);
            return 0;
        }

        /// <summary>The normal of the near-vertical plane through the click that the most points lie on, or null when it holds too few.</summary>
        private static Vector3D? FindVerticalPlaneNormal(List<Vector3D> points, Vector3D click, Tolerances settings)
        {
            // The fixed seed makes the sampled planes, and so the normal, repeat for the same seed
            // points.
            Random random = new Random(1);
            // A horizontal plane has |Z| = 0; maxTiltDegrees is applied here as its sine.
            double maxTilt = Math.Sin(settings.maxTiltDegrees * Math.PI / 180);
            Vector3D? best = null;
            int bestCount = 0;
            // Each trial builds a plane from three random points; repeated or collinear picks give
            // a near-zero cross product and are skipped.
            for (int trial = 0; trial < 400; trial++)
            {
                Vector3D origin = points[random.Next(points.Count)];
                Vector3D second = points[random.Next(points.Count)];
                Vector3D third = points[random.Next(points.Count)];
                Vector3D candidate = (second - origin).Cross(third - origin);
                if (candidate.Length() < 1e-9)
                    continue;
                candidate = candidate.Normalized();
                if (Math.Abs(candidate.Z) > maxTilt)
                    continue;
                // The plane must pass within 30 mm of the click, so a surface beside the click
                // cannot win.
                if (Math.Abs((click - origin).Dot(candidate)) > 0.03)
                    continue;
                // The score is the number of seed points within faceTolerance of the plane.
                int count = points.Count(p => Math.Abs((p - origin).Dot(candidate)) <= settings.faceTolerance);
                if (count > bestCount)
                {
                    bestCount = count;
                    best = candidate;
                }
            }
            // The winning plane must hold at least 30 points and at least 30% of the seed; for
            // example, 200 seed points need 60.
            if (bestCount < Math.Max(30, points.Count * 0.3))
                return null;
            return best;
        }

        /// <summary>The first layer behind the near face that stands tall enough to be the wall's far face.</summary>
        private static bool FindFarFace(List<Vector3D> points, Vector3D normal, double nearFace, int nearCount, Tolerances settings, out double thickness, List<string> messages)
        {
            // thickness stays 0 when no far face is found.
            thickness = 0;
            // Bins start at minThickness, so depth is shifted by it
            // before binning.
            int binCount = (int)Math.Ceiling((settings.maxThickness - settings.minThickness) / 0.005) + 1;
            int[] bins = new int[binCount];
            foreach (Vector3D point in points)
            {
                // depth is how far behind the near face a point lies. Only depths from
                // minThickness to maxThickness are binned, so the near face itself and any points
                // in front of it are left out.
                double depth = nearFace - point.Dot(normal);
                if (depth >= settings.minThickness && depth <= settings.maxThickness)
                    bins[(int)((depth - settings.minThickness) / 0.005)]++;
            }
            // For example, 600 near-face points set the minimum at max(25, 60) = 60 points across
            // three neighbouring bins.
            int minimum = Math.Max(25, (int)(nearCount * 0.1));
            // Scanning from thin to thick returns the first layer tall enough, which is the one
            // nearest behind the near face.
            for (int i = 1; i < binCount - 1; i++)
            {
                if (bins[i - 1] + bins[i] + bins[i + 1] < minimum)
                    continue;
                int peak = i;
                for (int j = i + 1; j < Math.Min(binCount, i + 6); j++)
                    if (bins[j] > bins[peak])
                        peak = j;
                // level is the centre depth of the peak bin; for example, with minThickness 0.05,
                // peak 10 gives 0.1025 m.
                double level = settings.minThickness + (peak + 0.5) * 0.005;
                List<Vector3D> layer = points.Where(p => Math.Abs(nearFace - p.Dot(normal) - level) <= 0.01).ToList();
                double height = layer.Count > 0 ? layer.Max(p => p.Z) - layer.Min(p => p.Z) : 0;
                // A layer shorter than minFaceHeight is logged and passed over, and the scan
                // resumes at peak + 3.
                if (height < settings.minFaceHeight)
                {
                    messages.Add(string.Format("far face: a layer {0:0} mm behind only {1:0} mm tall (an object, skipped)", level * 1000, height * 1000));
                    i = peak + 2;
                    continue;
                }
                // The thickness is the layer's median depth, not the bin's centre.
                thickness = Median(layer.Select(p => nearFace - p.Dot(normal)));
                messages.Add(string.Format("far face: {0} points {1:0.0} mm behind ({2:0} mm tall; near face {3} points)", layer.Count, thickness * 1000, height * 1000, nearCount));
                return true;
            }
            messages.Add(string.Format("far face: none within {0:0}-{1:0} mm behind (one face scanned)", settings.minThickness * 1000, settings.maxThickness * 1000));
            return false;
        }

        /// <summary>
        /// Walks along the wall in pieces until the face points stop, a wall stands across it
        /// (inside corner), or the distance limit is reached; returns how far the wall reaches.
        /// </summary>
        private static double WalkAlong(Vector3D start, Vector3D direction, Vector3D normal, double nearFace, double farFace, bool twoSided, double width,
            PointSampler sampler, Tolerances settings, FitReport report, List<Vector3D> nearPoints, List<Vector3D> farPoints, out string reason)
        {
            // lastWall is the end of the last bin that held a tall enough run of face points, and
            // reach is the farthest such point along the walk. The corner check runs only once
            // lastWall has been set.
            double lastWall = 0;
            double reach = 0;
            List<int> farCounts = new List<int>();
            List<int> nearCounts = new List<int>();
            double thickness = nearFace - farFace;
            reason = "";
            double from = 0;
            while (true)
            {
                // The walk stops at maxLength.
                if (from >= settings.maxLength)
                {
                    reason = string.Format("{0:0} m limit", settings.maxLength);
                    return reach;
                }
                // Each read covers readLength along the walk, starting at from, with radius width.
                IReadOnlyList<Vector3D> points = sampler.Invoke(start + direction * from, start + direction * (from + settings.readLength), width);
                report.count += points.Count;
                // Each read of length readLength is split into bins binLength long.
                int binCount = (int)Math.Round(settings.readLength / settings.binLength);
                List<Vector3D>[] wall = new List<Vector3D>[binCount];
                List<Vector3D>[] near = new List<Vector3D>[binCount];
                List<Vector3D>[] far = new List<Vector3D>[binCount];
                List<Vector3D>[] front = new List<Vector3D>[binCount];
                List<Vector3D>[] behind = new List<Vector3D>[binCount];
                for (int bin = 0; bin < binCount; bin++)
                {
                    wall[bin] = new List<Vector3D>();
                    near[bin] = new List<Vector3D>();
                    far[bin] = new List<Vector3D>();
                    front[bin] = new List<Vector3D>();
                    behind[bin] = new List<Vector3D>();
                }
                foreach (Vector3D point in points)
                {
                    // along is measured within this read, and points outside it are skipped.
                    // Math.Min puts any point past the last full bin into the last bin.
                    double along = (point - start).Dot(direction) - from;
                    if (along < 0 || along >= settings.readLength)
                        continue;
                    int bin = Math.Min(binCount - 1, (int)(along / settings.binLength));
                    double depth = nearFace - point.Dot(normal);
                    // Each point falls into at most one class: on a face, in the front band or in
                    // the behind band. On a two-sided wall, a face point within 1.5 ×
                    // faceTolerance of the far face counts as far, and every other face point
                    // counts as near.
                    if (IsOnFace(point, normal, nearFace, farFace, twoSided, settings))
                    {
                        wall[bin].Add(point);
                        if (twoSided && Math.Abs(point.Dot(normal) - farFace) <= settings.faceTolerance * 1.5)
                            far[bin].Add(point);
                        else
                            near[bin].Add(point);
                    }
                    else if (depth < -0.08 && depth > -0.6)
                    {
                        // The front band runs from 80 mm to 600 mm in front of the near face,
                        // where a wall standing across this one would show.
                        front[bin].Add(point);
                    }
                    else if (twoSided && depth > thickness + 0.08 && depth < thickness + 0.6)
                    {
                        // The behind band runs from 80 mm to 600 mm beyond the far face and is
                        // filled only on two-sided walls.
                        behind[bin].Add(point);
                    }
                }
                for (int bin = 0; bin < binCount; bin++)
                {
                    double binEnd = from + (bin + 1) * settings.binLength;
                    foreach (bool inFront in new[] { true, false })
                    {
                        List<Vector3D> across = inFront ? front[bin] : behind[bin];
                        // A crossing wall is considered only on a two-sided wall after face points
                        // have been found, and only when its band holds at least 40 points
                        // spanning 1.2 m of height.
                        if (twoSided && lastWall > 0 && SpansHeight(across, 1.2) && across.Count >= 40)
                        {
                            List<Vector3D> sideFace = inFront ? near[bin] : far[bin];
                            List<Vector3D> otherFace = inFront ? far[bin] : near[bin];
                            List<int> sideCounts = inFront ? nearCounts : farCounts;
                            List<int> otherCounts = inFront ? farCounts : nearCounts;
                            // Typical counts are the upper medians of the per-bin counts of
                            // earlier wall bins; with no history they are 0, and the face counts
                            // as not continuing.
                            int sideTypical = sideCounts.Count == 0 ? 0 : sideCounts.OrderBy(c => c).ElementAt(sideCounts.Count / 2);
                            int otherTypical = otherCounts.Count == 0 ? 0 : otherCounts.OrderBy(c => c).ElementAt(otherCounts.Count / 2);
                            // The face on the crossing's side must keep a third of its typical
                            // count and the other face half of its own; if either still stands
                            // tall enough, the walk goes on past the crossing. For example, a
                            // typical count of 90 near points needs 30 in this bin.
                            bool sideContinues = sideTypical > 0 && sideFace.Count >= Math.Max(10, sideTypical / 3) && SpansHeight(sideFace, settings.minFaceHeight);
                            bool otherContinues = otherTypical > 0 && otherFace.Count >= Math.Max(10, otherTypical / 2) && SpansHeight(otherFace, settings.minFaceHeight);
                            if (!sideContinues && !otherContinues)
                            {
                                // The corner is the median position of the crossing points along
                                // the walk; the walk ends there, or at reach if reach is farther.
                                double corner = across.Select(p => (p - start).Dot(direction)).OrderBy(v => v).ElementAt(across.Count / 2);
                                reason = string.Format("a wall across {0} at {1:0.00} m (inside corner)", inFront ? "in front" : "behind", corner);
                                return Math.Max(reach, corner);
                            }
                        }
                    }
                    // A bin counts as wall when it holds at least 10 face points that span
                    // minFaceHeight; only then do its points join the refit lists and its counts
                    // the typical counts.
                    if (SpansHeight(wall[bin], settings.minFaceHeight) && wall[bin].Count >= 10)
                    {
                        lastWall = binEnd;
                        reach = Math.Max(reach, wall[bin].Max(p => (p - start).Dot(direction)));
                        if (twoSided)
                        {
                            farCounts.Add(far[bin].Count);
                            nearCounts.Add(near[bin].Count);
                        }
                        nearPoints.AddRange(near[bin]);
                        farPoints.AddRange(far[bin]);
                    }
                    // The walk ends after maxGap of bins without a tall enough wall bin.
                    if (binEnd - lastWall > settings.maxGap)
                    {
                        // For example, with maxGap 1 and lastWall 3.25, the walk ends at the first
                        // bin that ends past 4.25. Before any wall bin, lastWall is 0, so the walk
                        // stops once maxGap is passed from the start and returns a reach of 0.
                        reason = string.Format("no wall points for {0:0.0} m after {1:0.00} m", settings.maxGap, lastWall);
                        return reach;
                    }
                }
                from += settings.readLength;
            }
        }

        private static bool IsOnFace(Vector3D point, Vector3D normal, double nearFace, double farFace, bool twoSided, Tolerances settings)
        {
            double offset = point.Dot(normal);
            // On a one-sided wall only the near face counts, and the band is 1.5 × faceTolerance
            // wide on each face.
            return Math.Abs(offset - nearFace) <= settings.faceTolerance * 1.5 || twoSided && Math.Abs(offset - farFace) <= settings.faceTolerance * 1.5;
        }

        private static bool SpansHeight(List<Vector3D> points, double minHeight)
        {
            // Fewer than two points never span a height.
            if (points.Count < 2)
                return false;
            double low = double.MaxValue;
            double high = double.MinValue;
            foreach (Vector3D point in points)
            {
                low = Math.Min(low, point.Z);
                high = Math.Max(high, point.Z);
            }
            return high - low >= minHeight;
        }

        /// <summary>In sorted heights, the unbroken run (no gap over the given size) around the height nearest the target.</summary>
        private static bool FindContinuousRange(List<double> values, double target, double gap, out double low, out double high)
        {
            // low and high stay 0 when fewer than 10 heights are given.
            low = high = 0;
            if (values.Count < 10)
                return false;
            int nearest = 0;
            // The height nearest the target is found first; on a tie, the lower index wins.
            for (int i = 1; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - target) < Math.Abs(values[nearest] - target))
                    nearest = i;
            }
            int first = nearest;
            int last = nearest;
            // The run then grows down and up while neighbouring heights are no more than gap
            // apart. For example, with heights in small steps from 0.0 to 2.6 m, then 3.2 m, a gap
            // of 0.3 and a target of 0, the run stops at 2.6 because 3.2 − 2.6 > 0.3.
            while (first > 0 && values[first] - values[first - 1] <= gap)
                first--;
            while (last < values.Count - 1 && values[last + 1] - values[last] <= gap)
                last++;
            low = values[first];
            high = values[last];
            return true;
        }

        private static double Median(IEnumerable<double> values)
        {
            // For an even count this returns the upper of the two middle values, so {1, 2, 3, 4}
            // gives 3; an empty input gives 0.
            double[] sorted = values.OrderBy(v => v).ToArray();
            if (sorted.Length != 0)
                return sorted[sorted.Length / 2];
            return 0;
        }

        private static FitReport Fail(FitReport report, string reason)
        {
            // Clearing isSelected marks the report as holding no wall; label carries the reason
            // for display, and messages keeps it with the trace.
            report.isSelected = false;
            report.label = reason;
            report.messages.Add("no wall: " + reason);
            return report;
        }

        /// <summary>
        /// One candidate wall from the gap search, ranked by Score in FitWallInGap.
        /// </summary>
        private sealed class FaceCandidate
        {
            /// <summary>
            /// Points toward the face found in front of the click, or toward the only face found.
            /// </summary>
            public Vector3D Normal;
            /// <summary>
            /// The distance from the click to that face along Normal.
            /// </summary>
            public double Offset;
            /// <summary>
            /// The distance from the click to the other face, or NaN when only one face was found.
            /// </summary>
            public double Thickness;
            /// <summary>
            /// The weaker face's point count plus 100000 for two faces, or the single face's point
            /// count.
            /// </summary>
            public double Score;
        }
    }
}
