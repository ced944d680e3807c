using System;
using System.Collections.Generic;
using System.Linq;
using TormeTia.Revit.Services;

namespace DoorGeometry
{
    /// <summary>
    /// The kit that turns <see cref="DoorSizes"/> into a door: the leaves, their sweeps,
    /// the slide track, the pockets and the glazing.
    /// </summary>
    public static class DoorLayout
    {
        public const double CompactGap = 10, NoOffset = 0, MinPanelSpan = 50, BaseGap = 10, LargeTrackHeight = 80, ShortGap = 10, LongGap = 20;
        public const double LegLength = 300;
        /// <summary>Track height used when <see cref="DoorSizes.TrackHeight"/> is not set.</summary>
        public const double DefaultTrackHeight = 80;
        public const double DefaultHandleOffset = 60;
        /// <summary>A coordinate as factors of the width and the small leaf plus millimetres -
        /// see <see cref="EvaluateCoordinate"/>.</summary>
        private static double[] Coefficients(double widthFactor, double smallLeafFactor, double millimetres) => new double[] { widthFactor, smallLeafFactor, millimetres };
        /// <summary>The leaves of each operation, their two edges given as <see cref="Coefficients"/>.</summary>
        public static List<LeafSpec> CreateLeaves(DoorSizes sizes)
        {
            // Sliding leaves run 50 mm past the opening edge they close against. Pocket and
            // SL2/SL4 leaves use half that, so the two leaves overlap at the meeting point.
            double slideOffset = 50;
            switch (sizes.Code)
            {
                case "OPN": return new List<LeafSpec>();
                case "SW2": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(-0.5, 0, 0), Coefficients(0, 0, -0), false, 0, placement:"Wall"),
                    new LeafSpec(Coefficients(0.5, 0, 0), Coefficients(0, 0, 0), false, 0, placement:"Wall"),
                };
                case "SWU":
                    return new List<LeafSpec>
                    {
                        new LeafSpec(Coefficients(-0.5, 0, 0), Coefficients(0.5, -1, 0), false, 0, placement: "Wall"),
                        new LeafSpec(Coefficients(0.5, 0, 0), Coefficients(0.5, -1, 0), false, 0, placement: "Wall") { Reversed = true },
                    };
                case "SL1": case "SLO": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(0.5, 0, slideOffset), Coefficients(-0.5, 0, -slideOffset), true, 0, placement:"Out"),
                };
                case "SO2": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(-0.5, 0, -slideOffset), Coefficients(0, 0, 0), true, 0, placement:"Out"),
                    new LeafSpec(Coefficients(0.5, 0, slideOffset), Coefficients(0, 0, 0), true, 0, placement:"Out"),
                };
                case "SLP": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(0.5, 0, slideOffset / 2), Coefficients(-0.5, 0, 0), true, 0, placement: "Middle"),
                };
                case "SP2":
                    return new List<LeafSpec>
                    {
                        new LeafSpec(Coefficients(-0.5, 0, -slideOffset / 2), Coefficients(0, 0, 0), true, 0, placement: "Middle"),
                        new LeafSpec(Coefficients(0.5, 0, slideOffset / 2), Coefficients(0, 0, 0), true, 0, placement: "Middle"),
                    };
                case "FD2": case "FDM":
                {
                    // a folding door: N leaves, each hinged to its neighbour, the whole chain off one jamb.
                    int count = sizes.Code == "FDM" ? 4 : 2;
                    var leaves = new List<LeafSpec>();
                    // Each leaf takes an equal share of the width. For FDM at 1200 the edges are
                    // -600, -300, 0, 300 and 600. Only the last leaf in the chain is marked
                    // terminal.
                    for (int index = 0; index < count; index++)
                        leaves.Add(new LeafSpec(Coefficients(-0.5 + index / (double)count, 0, 0), Coefficients(-0.5 + (index + 1) / (double)count, 0, 0), false, 0, placement: "Wall") { OpenMode = "Fold", IsTerminal = index == count - 1 });
                    return leaves;
                }
                case "PVO": case "PVC": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(-0.5, 0, 0), Coefficients(0.5, 0, 0), false, 0, placement: "Wall") { OpenMode = "Pivot", Pivot = sizes.Code == "PVC" ? Coefficients(0, 0, 0) : Coefficients(-0.5, 0, 100) },
                };
                case "RV3": case "RV4":
                    // three (RV3) or four (RV4) wings about a central axle.
                    return (sizes.Code == "RV3" ? new double[] { 90, 210, 330 } : new double[] { 45, 135, 225, 315 }).Select(angle => new LeafSpec(Coefficients(0, 0, 0), Coefficients(.5, 0, -15), false, 0, placement: "Middle") { OpenMode = "Wing", SweepAngle = angle, IsTerminal = false }).ToList();
                case "RLS":
                {
                    var list = new List<LeafSpec>();
                    var leaf = new LeafSpec(Coefficients(-0.5, 0, -slideOffset), Coefficients(0.5, 0, slideOffset), false, 0, placement:"Out") { OpenMode = "Roll", IsTerminal = false };
                    list.Add(leaf);
                    return list;
                }
                case "SL2": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(0, 0, slideOffset / 2), Coefficients(-0.5, 0, 0), true, 0, placement:"Wall"),
                    new LeafSpec(Coefficients(0, 0, -slideOffset / 2), Coefficients(0.5, 0, 0), true, 1, placement:"Wall"),
                };
                case "SL4": return new List<LeafSpec>
                {
                    new LeafSpec(Coefficients(-0.25, 0, slideOffset / 2), Coefficients(-0.5, 0, 0), true, 1, placement:"Wall"),
                    new LeafSpec(Coefficients(-0.25, 0, -slideOffset / 2), Coefficients(0, 0, 0), true, 0, placement:"Wall"),
                    new LeafSpec(Coefficients(0.25, 0, slideOffset / 2), Coefficients(0, 0, 0), true, 0, placement:"Wall"),
                    new LeafSpec(Coefficients(0.25, 0, -slideOffset / 2), Coefficients(0.5, 0, 0), true, 1, placement:"Wall"),
                };
                // Any code not listed here, SW1 included, gets one leaf across the full width.
                default: return new List<LeafSpec> { new LeafSpec(Coefficients(-0.5, 0, 0), Coefficients(0.5, 0, 0), false, 0, placement:"Wall") };
            }
        }
        /// <summary>How far in front of the wall face the frame's architrave reaches.</summary>
        public static double ArchitraveOffset(DoorSizes sizes) => 10 + (sizes.ArchitraveFront ? sizes.ArchitraveThickness : 0);
        /// <summary>How far the door reaches from the wall's centre line: the wall's half thickness,
        /// the architrave, the slide track, a rolling leaf and every leaf hung out in front.</summary>
        public static double ComputeWallExtent(DoorSizes sizes, double wallThickness)
        {
            double half = wallThickness / 2;
            double extent = half;
            if (sizes.ArchitraveFront) extent = Math.Max(extent, half + sizes.ArchitraveThickness);
            // Only SLO and SO2 have a track, so only they take the track depth into account.
            if (SlideTrackBounds(sizes) != null) extent = Math.Max(extent, half + TrackDepthOf(sizes));
            if (sizes.Code == "RLS") extent = Math.Max(extent, half + ArchitraveOffset(sizes) + sizes.LeafThickness + 20);
            // Only leaves placed "Out" reach past the wall, so only they can push the extent
            // further.
            foreach (var sweep in BuildSweeps(sizes).Where(s => s.Source.Placement == "Out"))
                extent = Math.Max(extent, ResolveLeafPosition(sizes, sweep.Source, wallThickness, sizes.LeafThickness));
            return extent;
        }
        /// <summary>The slide track's length - twice the door's width plus 200, or
        /// <see cref="DoorSizes.TrackLength"/> if set.</summary>
        public static double TrackLengthOf(DoorSizes sizes) => sizes.TrackLength > 0 ? sizes.TrackLength : 2 * sizes.Width + 200;
        /// <summary>The slide track's depth in front of the wall, or <see cref="DoorSizes.TrackDepth"/> if set.</summary>
        public static double TrackDepthOf(DoorSizes sizes) => sizes.TrackDepth > 0 ? sizes.TrackDepth : ArchitraveOffset(sizes) + sizes.LeafThickness + 20;
        /// <summary>The slide track as start, end, bottom and top;
        /// null unless <see cref="DoorSizes.Code"/> is SLO or SO2.</summary>
        public static double[] SlideTrackBounds(DoorSizes sizes)
        {
            if (sizes.Code != "SLO" && sizes.Code != "SO2") return null;
            double length = TrackLengthOf(sizes);
            // SO2 centres the track on the opening. SLO starts it 50 mm beyond the left jamb. Both
            // run TrackLengthOf from there, so the default for width 900 is 2000 long.
            double start = sizes.Code == "SO2" ? -length / 2 : -sizes.Width / 2 - 50;
            // A TrackHeight of zero or less falls back to 80 above the head.
            return new double[] { start, start + length, sizes.Height, sizes.Height + (sizes.TrackHeight > 0 ? sizes.TrackHeight : DefaultTrackHeight) };
        }
        /// <summary>Each pocket door's pocket, from the opening's edge to past the slid leaf.</summary>
        public static List<double[]> PocketBounds(DoorSizes sizes)
        {
            var pockets = new List<double[]>();
            if (!sizes.Pocket) return pockets;
            // The direction points from the end toward the start, which is the side the leaf
            // slides into. The pocket runs from the opening's edge on that side to 20 mm past
            // where the leaf stops. For example, SLP at width 900 gives a start of 475 and an end
            // of -450, so the direction is +1, far is 475 + 925 + 20 = 1420, and the pocket is
            // 450..1420.
            foreach (var sweep in BuildSweeps(sizes)) { int direction = Math.Sign(sweep.StartCoord - sweep.EndCoord); double far = sweep.StartCoord + direction * (Math.Abs(sweep.StartCoord - sweep.EndCoord) + 20); pockets.Add(new[] { Math.Min(direction * sizes.Width / 2, far), Math.Max(direction * sizes.Width / 2, far) }); }
            return pockets;
        }
        /// <summary>A coordinate: factor of the width + factor of the small leaf + millimetres.</summary>
        public static double EvaluateCoordinate(double[] coefficients, DoorSizes sizes) => coefficients[0] * sizes.Width + coefficients[1] * sizes.SmallLeaf + coefficients[2];
        public static double ResolveLeafPosition(DoorSizes sizes, LeafSpec leaf, double wallThickness, double leafThickness)
        {
            // An "Out" leaf sits in front of the wall face, past the architrave, with its full
            // thickness added. A "Middle" leaf is centred on the wall's centre line. A "Wall" leaf
            // is set back by LeafOffset, and each step of Side moves it back a further leaf
            // thickness plus 10 mm, so stacked sliding leaves do not overlap.
            if (leaf.Placement == "Out") return wallThickness / 2 + ArchitraveOffset(sizes) + leafThickness;
            if (leaf.Placement == "Middle") return leafThickness / 2;
            return wallThickness / 2 - sizes.LeafOffset - leaf.Side * (leafThickness + 10);
        }
        /// <summary>Every leaf and its offset numbers, resolved to millimetres.</summary>
        public static List<LeafSweep> BuildSweeps(DoorSizes sizes) => CreateLeaves(sizes).Select(leaf => new LeafSweep { StartCoord = EvaluateCoordinate(leaf.PivotStart, sizes), EndCoord = EvaluateCoordinate(leaf.PivotEnd, sizes), Source = leaf, Offset = leaf.Pivot == null ? 0 : EvaluateCoordinate(leaf.Pivot, sizes), Angle = leaf.SweepAngle }).ToList();
        /// <summary>The sweeps, mirrored about the opening's centre when <see cref="DoorSizes.FlipHand"/> is set.</summary>
        public static List<LeafSweep> BuildMirroredSweeps(DoorSizes sizes) { var sweeps = BuildSweeps(sizes); if (sizes.FlipHand) foreach (var sweep in sweeps) { sweep.StartCoord = -sweep.StartCoord; sweep.EndCoord = -sweep.EndCoord; sweep.Offset = -sweep.Offset; sweep.Angle = 180 - sweep.Angle; } return sweeps; }
        /// <summary>The glass inside a leaf between <paramref name="left"/> and <paramref name="right"/>:
        /// left, right, bottom, top; null for a solid leaf or one too small.</summary>
        public static double[] GlassRegion(DoorSizes sizes, double left, double right, bool small = false)
        {
            if (sizes.Infill == "Solid") return null;
            double marginSide = small ? sizes.SmallMarginSide : sizes.MarginSide, marginBottom = small ? sizes.SmallMarginBottom : sizes.MarginBottom, marginTop = small ? sizes.SmallMarginTop : sizes.MarginTop;
            // The glass sits 10 mm above the floor plus the bottom margin. Its height comes from
            // the whole door height, not from the leaf.
            double glassLeft = left + marginSide, glassRight = right - marginSide, glassBottom = 10 + marginBottom, glassTop = sizes.Height - marginTop;
            // A pane 50 mm or less in either direction is dropped and null is returned.
            if (glassRight - glassLeft <= 50 || glassTop - glassBottom <= 50) return null;
            return new[] { glassLeft, glassRight, glassBottom, glassTop };
        }
        /// <summary>Glazing bars at every fraction in between (BarWidth wide), as left, right, bottom, top.</summary>
        public static List<double[]> MullionBars(DoorSizes sizes, double[] region, bool small = false)
        {
            var bars = new List<double[]>();
            // Bars are drawn only for glass, even though louvred leaves still get a region.
            if (region == null || sizes.Infill != "Glass") return bars;
            double halfBar = sizes.BarWidth / 2; int columns = small ? sizes.SmallColumns : sizes.Columns, rows = small ? sizes.SmallRows : sizes.Rows;
            // Bars are centred on each internal division. Columns or rows of 1 or fewer give no
            // bars. For example, 3 columns across a 600 region give bars at 200 and 400 in from
            // its left edge.
            for (int column = 1; column < columns; column++) { double x = region[0] + (region[1] - region[0]) * column / columns; bars.Add(new[] { x - halfBar, x + halfBar, region[2], region[3] }); }
            for (int row = 1; row < rows; row++) { double y = region[2] + (region[3] - region[2]) * row / rows; bars.Add(new[] { region[0], region[1], y - halfBar, y + halfBar }); }
            return bars;
        }
        /// <summary>The zig-zag of a folding door's leaves, folded at 60 degrees, as x/y points.</summary>
        public static List<double[]> SwingArcPoints(List<LeafSweep> sweeps, double baseY)
        {
            var folds = sweeps.Where(s => s.Source.OpenMode == "Fold").ToList();
            var points = new List<double[]>();
            if (folds.Count == 0) return points;
            // The first fold is the one whose start matches folds[0], which is always folds[0]
            // itself, and the chain runs from there toward its end.
            var first = folds.OrderBy(s => Math.Abs(s.StartCoord - folds[0].StartCoord)).First();
            int direction = Math.Sign(first.EndCoord - first.StartCoord);
            double angle = Math.PI / 3;
            double x = first.StartCoord;
            points.Add(new[] { x, baseY });
            for (int index = 0; index < folds.Count; index++)
            {
                double length = Math.Abs(folds[index].EndCoord - folds[index].StartCoord);
                x += direction * length * Math.Cos(angle);
                // Every other hinge is raised by length x sin 60°, and each leaf advances length x
                // cos 60° (half its length), which draws the zig-zag.
                points.Add(new[] { x, baseY + (index % 2 == 0 ? length * Math.Sin(angle) : 0) });
            }
            return points;
        }

        /// <summary>One leaf: its two edges as <see cref="Coefficients"/>, how it opens and where it hangs.</summary>
        public sealed class LeafSpec
        {
            public double[] PivotStart;
            public double[] PivotEnd;
            public int Side;
            public bool Reversed;
            public double[] Pivot;
            public double SweepAngle;
            public bool IsSlide() => OpenMode == "Slide";
            public string Placement = "Wall";
            public string OpenMode = "Swing";
            public bool IsTerminal = true;

            public LeafSpec(double[] pivotStart, double[] pivotEnd, bool slide = false, int side = 0, string placement = "Wall")
            {
                PivotStart = pivotStart;
                PivotEnd = pivotEnd;
                OpenMode = slide ? "Slide" : "Swing";
                Side = side;
                Placement = placement;
            }
        }

        /// <summary>A leaf resolved to millimetres.</summary>
        public sealed class LeafSweep
        {
            public double StartCoord;
            public double EndCoord;
            public double Offset;
            public double Angle;
            public LeafSpec Source;
            public double MinCoord() => Math.Min(StartCoord, EndCoord);
            public double MaxCoord() => Math.Max(StartCoord, EndCoord);
        }
    }
}
