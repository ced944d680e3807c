/*
 * Turns the sizes in WindowSizes into window geometry: named parameters, DoorBox solids for frame,
 * sashes, fill, louvers, trim and handles, and 2D line and arc lists for opening symbols.
 * ApplyParameters stores the values in the static Dimension.ParameterValues under the same names
 * the other methods pass to Dimension.FromParameter. Openings come either from rows of columns
 * split by SplitGridLines or, when AdvancedGrid is set, from a LayoutNode tree divided recursively
 * by PlaceDivision; both give CellRect cells that CellBoxes turns into boxes by kind code. Widths
 * run across x centred on zero, heights rise from zero at the bottom of the rough opening, and
 * depth runs through the wall with its faces at plus and minus half the wall thickness. A static
 * counter, reset by BuildWindowParts, gives each sash's boxes a shared group number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TormeTia.Revit.Services;
using Dimension = DoorGeometry.DoorFamilyBuilder.Dimension;
using DoorBox = DoorGeometry.DoorFamilyBuilder.DoorBox;

namespace WindowGeometry;

/// <summary>
/// Window geometry based on sizes collected in WindowSizes.
/// </summary>
internal static class WindowLayout2
{
    public const double DefaultGridPitch = 50d;
    public const double SashOverlap = 6d;
    public const double BeadHalfWidth = 10d;
    public const double PanelHalfHeight = 10d;
    public const double LouverPitch = 100d;

    /// <summary>
    /// Frame_Depth falls back to 80 when FrameDepth is zero or negative and is then capped by the
    /// wall thickness: FrameDepth 0 in a 60 wall gives 60, FrameDepth 70 in a 200 wall gives 70.
    /// The other values pass through unchanged.
    /// </summary>
    public static List<KeyValuePair<string, double>> BuildParameterList(WindowSizes z, double wallThickness)
    {
        return new List<KeyValuePair<string, double>>
        {
            P("Wall_Thickness", wallThickness),
            P("Frame_Depth", Math.Min(z.FrameDepth > 0 ? z.FrameDepth : 80, wallThickness)),
            P("Frame_Offset", z.FrameOffset),
            P("Frame_Left", z.FrameLeft),
            P("Frame_Right", z.FrameRight),
            P("Frame_Top", z.FrameTop),
            P("Frame_Bottom", z.FrameBottom),
            P("Mullion_Width", z.MullionWidth),
            P("Sash_Width", z.SashWidth),
            P("Sash_Thickness", z.SashThickness),
            P("Sill_Out_Projection", z.SillOutProjection),
            P("Sill_Out_Thickness", z.SillOutThickness),
            P("Sill_Out_Extension", z.SillOutExtension),
            P("Sill_In_Projection", z.SillInProjection),
            P("Sill_In_Thickness", z.SillInThickness),
            P("Sill_In_Extension", z.SillInExtension),
            P("Hood_Projection", z.HoodProjection),
            P("Hood_Thickness", z.HoodThickness),
            P("Hood_Extension", z.HoodExtension),
        };
    }

    private static KeyValuePair<string, double> P(string k, double v) => new(k, v);

    /// <summary>
    /// Replaces the whole static table, so names from an earlier call that are not rebuilt here are
    /// gone; ToDictionary throws if a name is ever listed twice. The four overall sizes are set by
    /// indexer afterwards, which adds them or overwrites a same-named entry.
    /// </summary>
    public static void ApplyParameters(WindowSizes z, double wallThickness)
    {
        Dimension.ParameterValues = BuildParameterList(z, wallThickness).ToDictionary(p => p.Key, p => p.Value);
        Dimension.ParameterValues["Width"] = z.Width;
        Dimension.ParameterValues["Height"] = z.Height;
        Dimension.ParameterValues["Rough_Width"] = z.RoughWidth;
        Dimension.ParameterValues["Rough_Height"] = z.RoughHeight;
    }

    /// <summary>
    /// revealInner is the frame face nearer the negative depth side and revealInner plus jambDepth
    /// its other face. With wall 200, Frame_Offset 10 and Frame_Depth 80: Back gives -90, 10 in
    /// from the negative wall face; Front gives 100 - 10 - 80 = 10, so the far face sits 10 in from
    /// the positive face; any other value gives 10 - 40 = -30, centring the frame on 10.
    /// </summary>
    internal static void ComputeFrameAlignment(WindowSizes z, out Dimension revealInner, out Dimension jambDepth)
    {
        Dimension halfDepth = Dimension.FromParameter("Wall_Thickness") / 2;
        Dimension offset = Dimension.FromParameter("Frame_Offset");
        jambDepth = Dimension.FromParameter("Frame_Depth");
        revealInner = z.FrameAlign == "Back" ? -halfDepth + offset :
                      z.FrameAlign == "Front" ? halfDepth - offset - jambDepth :
                      offset - jambDepth / 2;
    }

    /// <summary>
    /// Returns the depth of the frame's positive-side face; with the numbers above and Back
    /// alignment that is -90 + 80 = -10.
    /// </summary>
    public static double ComputeFrameSpan(WindowSizes z)
    {
        ComputeFrameAlignment(z, out Dimension revealInner, out Dimension jambDepth);
        return (revealInner + jambDepth).Value;
    }

    /// <summary>Inner edges of the frame: left, right, bottom and top.</summary>
    private static Dimension[] GetStandardTokens()
    {
        // The rough opening is centred on x = 0 and starts at height 0, so with Rough_Width 1200
        // and Frame_Left 50 the left inner edge is -600 + 50 = -550, and the bottom inner edge is
        // simply Frame_Bottom.
        Dimension roughHalfWidth = Dimension.FromParameter("Rough_Width") / 2;
        Dimension roughHeight = Dimension.FromParameter("Rough_Height");
        return new[]
        {
            -roughHalfWidth + Dimension.FromParameter("Frame_Left"),  // [0] left
             roughHalfWidth - Dimension.FromParameter("Frame_Right"), // [1] right
             Dimension.FromParameter("Frame_Bottom"),                 // [2] bottom
             roughHeight - Dimension.FromParameter("Frame_Top"),      // [3] top
         };
    }

    /// <summary>Grid lines along one axis. Given sizes are kept; the other segments divide what's left
    /// in equal shares. When every size is given, the last segment takes what's left.</summary>
    public static List<Dimension> SplitGridLines(string sizes, int count, Dimension first, Dimension total)
    {
        // A null string counts as empty; entries match segments by position, and a missing,
        // unparsable or non-positive entry, such as a blank or "*", makes that segment flexible.
        string[] parts = (sizes ?? "").Split(',');
        double? ParseRowHeight(int i) =>
            i < parts.Length && double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : null;
        var mut = Enumerable.Range(0, count).Select(ParseRowHeight).ToArray();
        // Forcing the last segment flexible keeps flexible at least 1 whenever count is positive,
        // so the share below never divides by zero; "300,300,300" over 1000 gives the last segment
        // 400.
        if (mut.All(m => m.HasValue)) mut[count - 1] = null;
        // reserve the given sizes first, then share what's left in equal parts
        double reserved = mut.Where(m => m.HasValue).Sum(m => m.Value);
        int flexible = mut.Count(m => !m.HasValue);
        // Length left for the flexible segments; it goes negative when the given sizes exceed
        // total.
        Dimension shr = total - Dimension.FromNumber(reserved);
        var tracks = new List<Dimension> { first };
        // Each line is first plus the given sizes so far plus k flexible shares, giving count + 1
        // lines from first to first + total. Example: "300,," with count 3, first 0 and total 1000
        // reserves 300, shares 700 between two segments and yields 0, 300, 650, 1000.
        double acum = 0; int k = 0;
        for (int i = 0; i < count; i++)
        {
            if (mut[i].HasValue) acum += mut[i].Value;
            else k++;
            tracks.Add(first + Dimension.FromNumber(acum) + shr * ((double)k / flexible));
        }
        return tracks;
    }

    public static List<CellRect> BuildCells(WindowSizes z)
    {
        // A set AdvancedGrid takes priority, and the rows, columns and kinds in WindowSizes are
        // not read.
        WindowLayout grid = z.AdvancedGrid;
        if (grid != null)
        {
            CollectGridCells(grid, out List<CellRect> gridCells, out List<CellSpec> splits);
            return gridCells;
        }
        Dimension[] u = GetStandardTokens();     // [0],[1] left/right, [2] bottom, [3] top
        Dimension GMW_2 = Dimension.FromParameter("Mullion_Width") / 2;
        // Row lines are distances down from the inner top edge, so row i spans u[3] - rH[i] down
        // to u[3] - rH[i + 1]; each row then gets its own column lines.
        List<Dimension> rH = SplitGridLines(z.RowHeights, z.Rows, Dimension.FromNumber(0), u[3] - u[2]);
        int[] cols = z.ColumnsOf;
        string[] cK = z.CellKinds;
        var items = new List<CellRect>();
        // b walks CellKinds in row order across all rows, so CellKinds needs at least as many
        // codes as ColumnsOf sums to over the rows.
        int b = 0;
        for (int i = 0; i < z.Rows; i++)
        {
            Dimension topI = u[3] - rH[i], botI = u[3] - rH[i + 1];
            List<Dimension> wC = SplitGridLines(z.WidthsOf(i), cols[i], u[0], u[1] - u[0]);
            for (int j = 0; j < cols[i]; j++)
            {
                CellRect geo = new();
                geo.Kind = cK[b++];
                geo.Column = j;
                geo.Row = i;
                // Edges shared with a neighbour pull back by half the mullion width and edges on
                // the frame stay put: with Mullion_Width 60 and a column line at 0, the left cell
                // ends at -30 and the right starts at 30.
                geo.Left = j > 0 ? wC[j] + GMW_2 : wC[j];
                geo.Right = j < cols[i] - 1 ? wC[j + 1] - GMW_2 : wC[j + 1];
                geo.Bottom = i < z.Rows - 1 ? botI + GMW_2 : botI;
                geo.Top = i > 0 ? topI - GMW_2 : topI;
                items.Add(geo);
            }
        }
        return items;
    }

    public static List<DoorBox> BuildWindowParts(WindowSizes z)
    {
        // s holds the frame's depth faces and centre, against which every frame member, divider
        // and sash below is placed.
        FrameGridInfo s = new();
        List<DoorBox> boxes = new();
        boxBlockSeq = 0;
        Dimension rw = Dimension.FromParameter("Rough_Width"), rh = Dimension.FromParameter("Rough_Height");
        Dimension mullion = Dimension.FromParameter("Mullion_Width");
        Dimension centre = Dimension.FromNumber(0);
        Dimension halfWall = Dimension.FromParameter("Wall_Thickness") / 2;

        Dimension[] u = GetStandardTokens();
        // s.Left becomes the frame's negative depth face and revealExtent its depth. In each
        // DoorBox below the first pair is a width range, the second a depth range and the third a
        // height range.
        ComputeFrameAlignment(z, out s.Left, out Dimension revealExtent);
        s.Right = s.Left + revealExtent;
        s.Centre = s.Left + revealExtent / 2;
        s.Grid = z.AdvancedGrid;

        if (s.Grid != null)
        {
            // Two depth bounds per side, in the order left, right, top, bottom, so frames[4..5] go
            // to the head and frames[6..7] to the bottom member.
            Dimension[] frames = Enumerable.Range(0, 4).SelectMany(s.GetSplitEdges).ToArray();
            boxes.Add(new DoorBox("Frame", -(rw / 2), u[0], frames[0], frames[1], centre, rh));
            boxes.Add(new DoorBox("Frame", u[1], rw / 2, frames[2], frames[3], centre, rh));
            boxes.Add(new DoorBox("Frame", u[0], u[1], frames[6], frames[7], centre, u[2]));
            boxes.Add(new DoorBox("Frame", u[0], u[1], frames[4], frames[5], u[3], rh));
            CollectGridCells(s.Grid, out List<CellRect> cells, out List<CellSpec> rails);
            // A positive divider Size makes the box that deep about the frame centre; otherwise it
            // spans the full frame depth.
            foreach (CellSpec r in rails)
            {
                boxes.Add(r.Size > 0
                    ? new DoorBox("Frame", r.LeftSide, r.RightSide, s.Centre - Dimension.FromNumber(r.Size / 2), s.Centre + Dimension.FromNumber(r.Size / 2), r.TopSide, r.BottomSide)
                    : new DoorBox("Frame", r.LeftSide, r.RightSide, s.Left, s.Right, r.TopSide, r.BottomSide));
            }

            foreach (CellRect g in cells) CellBoxes(boxes, z, g, s.Centre);
            SillHoodBoxes(boxes, z, rw, rh, s.Right, s.Left, halfWall, centre);
            return boxes;
        }

        // Both jambs run the full rough height and the bottom and head members fill between them,
        // all at full frame depth.
        boxes.Add(new DoorBox("Frame", -(rw / 2), u[0], s.Left, s.Right, centre, rh));
        boxes.Add(new DoorBox("Frame", u[1], rw / 2, s.Left, s.Right, centre, rh));
        boxes.Add(new DoorBox("Frame", u[0], u[1], s.Left, s.Right, centre, u[2]));
        boxes.Add(new DoorBox("Frame", u[0], u[1], s.Left, s.Right, u[3], rh));

        List<Dimension> rH = SplitGridLines(z.RowHeights, z.Rows, Dimension.FromNumber(0), u[3] - u[2]);
        int[] cols = z.ColumnsOf;
        for (int i = 0; i < z.Rows; i++)     // horizontal rail meetings
        {
            Dimension topI = u[3] - rH[i], botI = u[3] - rH[i + 1];
            // A Mullion_Width rail is centred on each line between rows; the first row has none
            // above it.
            if (i > 0) boxes.Add(new DoorBox("Frame", u[0], u[1], s.Left, s.Right, topI - mullion / 2, topI + mullion / 2));
            List<Dimension> wC = SplitGridLines(z.WidthsOf(i), cols[i], u[0], u[1] - u[0]);
            // Mullions stop half a mullion short of the rails above and below, but reach the frame
            // in the first and last rows.
            for (int j = 1; j < cols[i]; j++)  // mullions in this row
                boxes.Add(new DoorBox("Frame", wC[j] - mullion / 2, wC[j] + mullion / 2, s.Left, s.Right, i < z.Rows - 1 ? botI + mullion / 2 : botI, i > 0 ? topI - mullion / 2 : topI));
        }

        // BuildCells repeats the same splits, so the cells line up with the rails and mullions
        // just added.
        foreach (CellRect g in BuildCells(z))
            CellBoxes(boxes, z, g, s.Centre);
        SillHoodBoxes(boxes, z, rw, rh, s.Right, s.Left, halfWall, centre);
        return boxes;
    }

    /// <summary>
    /// Each piece is wider than the rough opening by its extension on both sides, and the sills
    /// hang their thickness below centre, which both callers pass as 0. The outside sill runs in
    /// depth from the frame's positive face to the positive wall face plus its projection, the
    /// inside sill from the negative wall face minus its projection to the frame's negative face,
    /// and the hood sits on top of the rough opening outward from the positive wall face.
    /// </summary>
    private static void SillHoodBoxes(List<DoorBox> boxes, WindowSizes z, Dimension rw, Dimension rh, Dimension frameRight, Dimension frameLeft,
        Dimension halfWall, Dimension centre)
    {
        if (z.SillOut)
        {
            Dimension sillOutExt = Dimension.FromParameter("Sill_Out_Extension");
            boxes.Add(new DoorBox("Trim", -(rw / 2) - sillOutExt, rw / 2 + sillOutExt, frameRight,
                halfWall + Dimension.FromParameter("Sill_Out_Projection"), centre - Dimension.FromParameter("Sill_Out_Thickness"), centre));
        }

        if (z.SillIn)
        {
            Dimension sillInExt = Dimension.FromParameter("Sill_In_Extension");
            boxes.Add(new DoorBox("Trim", -(rw / 2) - sillInExt, rw / 2 + sillInExt, -halfWall - Dimension.FromParameter("Sill_In_Projection"),
                frameLeft, centre - Dimension.FromParameter("Sill_In_Thickness"), centre));
        }

        if (z.Hood)
        {
            Dimension hoodExt = Dimension.FromParameter("Hood_Extension");
            boxes.Add(new DoorBox("Trim", -(rw / 2) - hoodExt, rw / 2 + hoodExt, halfWall, halfWall + Dimension.FromParameter("Hood_Projection"),
                rh, rh + Dimension.FromParameter("Hood_Thickness")));
        }
    }

    private static void CellBoxes(List<DoorBox> boxes, WindowSizes z, CellRect r, Dimension centreY)
    {
        // A positive SashWidth or StileWidth on the tree node overrides the parameter; rt becomes
        // the sash member width and swT the sash thickness passed to each leaf. centreY receives
        // the frame's depth midpoint.
        Dimension rt = r.Cell != null && r.Cell.SashWidth > 0 ? Dimension.FromNumber(r.Cell.SashWidth) : Dimension.FromParameter("Sash_Width");
        Dimension swT = r.Cell != null && r.Cell.StileWidth > 0 ? Dimension.FromNumber(r.Cell.StileWidth) : Dimension.FromParameter("Sash_Thickness");
        string edge;
        switch (r.Kind)
        {
            case "FIX": AddCell(boxes, r.Cell, r.Left, r.Right, r.Bottom, r.Top, r.Left, r.Right, r.Bottom, r.Top, centreY, "Frame"); break;
            case "LV":
                // One slat per full 100 of height, at least one, spaced evenly with equal gaps at
                // both ends: a 450-high cell gets 4 slats centred 90, 180, 270 and 360 above its
                // bottom, each 10 high and 0.8 of Frame_Depth deep.
                int slatCount = Math.Max(1, (int)Math.Floor((r.Top.Value - r.Bottom.Value) / 100));
                for (int s = 1; s <= slatCount; s++)
                    boxes.Add(new DoorBox("Louver", r.Left, r.Right, centreY - Dimension.FromParameter("Frame_Depth") * 0.4, centreY + Dimension.FromParameter("Frame_Depth") * 0.4,
                        r.Bottom + (r.Top - r.Bottom) * ((double)s / (slatCount + 1)) - Dimension.FromNumber(5), r.Bottom + (r.Top - r.Bottom) * ((double)s / (slatCount + 1)) + Dimension.FromNumber(5)));
                break;
            case "SL2": case "SL4":
                int m = r.Kind == "SL2" ? 2 : 4;
                // The two tracks sit half of (thickness + 6) either side of the centre, so two
                // 50-thick leaves are 56 apart and clear each other by 6.
                Dimension innerW = r.Right - r.Left, overlapW = Dimension.FromNumber(25), pX = centreY + (swT + Dimension.FromNumber(6)) / 2, nX = centreY - (swT + Dimension.FromNumber(6)) / 2;
                for (int q = 0; q < m; q++)
                {
                    // Each leaf takes an equal share widened by 25 on every edge it shares with
                    // another leaf: SL2 over 0..1000 gives 0..525 and 475..1000.
                    Dimension L = r.Left + innerW * ((double)q / m), R = r.Left + innerW * ((double)(q + 1) / m);
                    if (q > 0) L -= overlapW;
                    if (q < m - 1) R += overlapW;
                    // SL2 puts the first leaf on the positive-side track; SL4 puts the two middle
                    // leaves there and the outer ones on the other. SL2 handles go on the meeting
                    // stiles; in SL4 the first two leaves take L and the last two R.
                    bool frontTrack = m == 2 ? q == 0 : (q == 1 || q == 2);
                    AppendLeafBoxes(boxes, z, L, R, r.Bottom, r.Top, frontTrack ? pX : nX, rt, swT,
                        m == 2 ? (q == 0 ? "R" : "L") : (q < 2 ? "L" : "R"), r.Cell);
                }
                break;
            case "CS2":
                // Two casements meeting at the middle; only the left leaf gets a handle, on its
                // meeting stile.
                Dimension mid = (r.Left + r.Right) / 2;
                AppendLeafBoxes(boxes, z, r.Left, mid, r.Bottom, r.Top, centreY, rt, swT, "R", r.Cell);
                AppendLeafBoxes(boxes, z, mid, r.Right, r.Bottom, r.Top, centreY, rt, swT, "", r.Cell);
                break;
            default:
                // CSL and TT put the handle on the right stile, CSR on the left, AWN on the bottom
                // rail and HOP on the top rail; any other kind, PV included, gets none.
                edge = r.Kind == "CSL" || r.Kind == "TT" ? "R" : r.Kind == "CSR" ? "L" : r.Kind == "AWN" ? "B" : r.Kind == "HOP" ? "T" : "";
                AppendLeafBoxes(boxes, z, r.Left, r.Right, r.Bottom, r.Top, centreY, rt, swT, edge, r.Cell); break;
        }
    }

    /// <summary>
    /// xL..yT is the fill area and the outer values the larger rectangle the thin glass line
    /// covers, which for a sash is its outside edge. A null node means plain glass with no bars.
    /// </summary>
    private static void AddCell(List<DoorBox> boxes, LayoutNode meta, Dimension xL, Dimension xR, Dimension yB, Dimension yT,
        Dimension outerL, Dimension outerR, Dimension outerB, Dimension outerT, Dimension centreY, string barKind)
    {
        string kind = meta?.FillKindOrGlass ?? "Glass";
        // Empty adds nothing; Solid adds a 20-deep panel with no glass line or bars.
        if (kind == "Empty") return;
        if (kind == "Solid")
        {
            boxes.Add(new DoorBox("Panel", xL, xR, centreY - Dimension.FromNumber(10), centreY + Dimension.FromNumber(10), yB, yT));
            return;
        }
        boxes.Add(new DoorBox("Glass", xL, xR, centreY - Dimension.FromNumber(5), centreY + Dimension.FromNumber(5), yB, yT));
        boxes.Add(new DoorBox("GlassLine", outerL, outerR, centreY - Dimension.FromNumber(0.5), centreY + Dimension.FromNumber(0.5), outerB, outerT));
        if (meta is null) return;
        Dimension gmw = Dimension.FromNumber(10), gmt = Dimension.FromNumber(10);
        // Spacing uses the full BorderX count but at most 20 bars are drawn: BorderX 2 over 0..900
        // puts bars at 300 and 600, while BorderX 25 draws only the first 20 of its 25 positions.
        // Bars are 20 wide and 20 deep, with barKind Frame for a fixed cell and Panel inside a
        // sash.
        for (int s = 1; s <= Math.Min(20, meta.BorderX); s++)
        {
            Dimension xi = xL + (xR - xL) * ((double)s / (meta.BorderX + 1));
            boxes.Add(new DoorBox(barKind, xi - gmw, xi + gmw, centreY - gmt, centreY + gmt, yB, yT));
        }
        // Horizontal bars follow the same rule over the height with BorderY.
        for (int j = 1; j <= Math.Min(20, meta.BorderY); j++)
        {
            Dimension sj = yB + (yT - yB) * ((double)j / (meta.BorderY + 1));
            boxes.Add(new DoorBox(barKind, xL, xR, centreY - gmt, centreY + gmt, sj - gmw, sj + gmw));
        }
    }

    /// <summary>
    /// Starts the recursion from the tree root over the frame's inner edges; cells and dividers are
    /// appended in the order the recursion reaches them.
    /// </summary>
    public static void CollectGridCells(WindowLayout z, out List<CellRect> cells, out List<CellSpec> rails)
    {
        var collector = new BuildState();
        Dimension[] u = GetStandardTokens();
        collector.Cells = new List<CellRect>();
        collector.Splits = new List<CellSpec>();
        PlaceDivision(z.Root, u[0], u[1], u[2], u[3], ref collector);
        cells = collector.Cells;
        rails = collector.Splits;
    }

    /// <summary>One sash: its stiles and rails, the fill and, where wanted, the handle.
    /// All boxes it adds share one group number.</summary>
    private static void AppendLeafBoxes(List<DoorBox> boxes, WindowSizes z, Dimension left, Dimension right, Dimension bottom, Dimension top,
        Dimension centreY, Dimension sashWidth, Dimension sashThickness, string hardwareEdge, LayoutNode node = null)
    {
        // The group number is taken before building, and the finally block stamps it on every box
        // this sash added even if building throws partway; the exception still propagates. Within
        // one build the first sash gets 0, the next 1.
        int mark = boxes.Count, slot = boxBlockSeq++;
        try
        {
            BoxLeaf_Slot_Inner(boxes, z, left, right, bottom, top, centreY, sashWidth, sashThickness, hardwareEdge, node);
        }
        finally
        {
            for (int q = mark; q < boxes.Count; q++) boxes[q].Group = slot;
        }
    }

    private static void BoxLeaf_Slot_Inner(List<DoorBox> boxes, WindowSizes z, Dimension left, Dimension right, Dimension bottom, Dimension top,
        Dimension centreY, Dimension sashWidth, Dimension sashThickness, string hardwareEdge, LayoutNode node)
    {
        // d and dd are the sash's depth faces; stiles run full height and the rails fit between
        // them, each sashWidth wide.
        Dimension d = centreY - sashThickness / 2, dd = centreY + sashThickness / 2;
        boxes.Add(new DoorBox("Panel", left, left + sashWidth, d, dd, bottom, top));
        boxes.Add(new DoorBox("Panel", right - sashWidth, right, d, dd, bottom, top));
        boxes.Add(new DoorBox("Panel", left + sashWidth, right - sashWidth, d, dd, bottom, bottom + sashWidth));
        boxes.Add(new DoorBox("Panel", left + sashWidth, right - sashWidth, d, dd, top - sashWidth, top));
        AddCell(boxes, node, left + sashWidth, right - sashWidth, bottom + sashWidth, top - sashWidth, left, right, bottom, top, centreY, "Panel");
        // A null node or node.Height of 0 falls back to the window-wide Handle flag; any other
        // Height shows a handle only when it is 2. An empty edge means no handle.
        bool showHandle = node == null || node.Height == 0 ? z.Handle : node.Height == 2;
        if (!showHandle || string.IsNullOrEmpty(hardwareEdge)) return;
        // L and R centre the handle on that stile at half height, B and T on that rail at half
        // width. It is 120 along the member and 24 across, and stands 40 out from the sash's
        // negative depth face d.
        Dimension hx = hardwareEdge == "L" ? left + sashWidth / 2 : hardwareEdge == "R" ? right - sashWidth / 2 : (left + right) / 2;
        Dimension hz = hardwareEdge == "B" ? bottom + sashWidth / 2 : hardwareEdge == "T" ? top - sashWidth / 2 : (bottom + top) / 2;
        bool upright = hardwareEdge == "L" || hardwareEdge == "R";
        double across = upright ? 12 : 60, along = upright ? 60 : 12;
        boxes.Add(new DoorBox("Hardware", hx - Dimension.FromNumber(across), hx + Dimension.FromNumber(across), d - Dimension.FromNumber(40), d,
            hz - Dimension.FromNumber(along), hz + Dimension.FromNumber(along)));
    }

    /// <summary>
    /// Each segment is {x1, y1, x2, y2} in width and height; each arc entry is also four values,
    /// but in width and depth, for a plan swing. FIX, LV and unknown kinds draw nothing.
    /// </summary>
    public static void BuildOpeningLines(WindowSizes z, out List<double[]> segments, out List<double[]> arcs)
    {
        var draw = new SashCentre();
        segments = new List<double[]>();
        arcs = new List<double[]>();
        ComputeFrameAlignment(z, out Dimension e, out Dimension depth);
        // Depth line the plan swings start from: half the sash thickness beyond the frame's depth
        // midpoint.
        draw.SashLine = (e + depth / 2 + Dimension.FromParameter("Sash_Thickness") / 2).Value;
        foreach (CellRect g in BuildCells(z))
        {
            var borrow = new SwingDrawer();
            borrow.Frame = draw;
            double x = g.Left.Value, X = g.Right.Value;
            // Top holds the cell's lower edge and Bottom its upper edge, so a line drawn to Top
            // ends at the bottom of the cell.
            borrow.Top = g.Bottom.Value;
            borrow.Bottom = g.Top.Value;
            double cX = (x + X) / 2;
            borrow.Middle = (borrow.Top + borrow.Bottom) / 2;
            // Every drawer appends to the same two output lists and reads the same SashCentre.
            borrow.Lines = segments;
            borrow.Arcs = arcs;
            borrow.DrawLine = new Action<double, double, double, double>(borrow.AddLine);
            Action<double, double> d1 = new Action<double, double>(borrow.AddSwing);
            string kind = g.Kind;
            switch (kind)
            {
                // A casement draws a V pointing at mid-height on the hinge side: CSL and TT hinge
                // on the left, CSR on the right, and CS2 hinges each half on its outer edge with
                // both free edges at the centre.
                case "CSL": case "TT":
                    d1(x, X);
                    // Tilt-turn adds a V from the upper corners to the middle of the bottom edge.
                    if (g.Kind == "TT")
                    {
                        borrow.DrawLine.Invoke(x, borrow.Bottom, cX, borrow.Top);
                        borrow.DrawLine.Invoke(cX, borrow.Top, X, borrow.Bottom);
                    }
                    break;
                case "CSR":
                    d1(X, x);
                    break;
                case "CS2":
                    d1(x, cX);
                    d1(X, cX);
                    break;
                case "AWN":
                    // AWN points its V at the middle of the top edge; HOP points at the middle of
                    // the bottom edge, like the tilt part of TT.
                    borrow.DrawLine.Invoke(x, borrow.Top, cX, borrow.Bottom);
                    borrow.DrawLine.Invoke(cX, borrow.Bottom, X, borrow.Top);
                    break;
                case "HOP":
                    borrow.DrawLine.Invoke(x, borrow.Bottom, cX, borrow.Top);
                    borrow.DrawLine.Invoke(cX, borrow.Top, X, borrow.Bottom);
                    break;
                case "PV":
                    // Two Vs from the side corners meet at the cell centre.
                    borrow.DrawLine.Invoke(x, borrow.Top, cX, borrow.Middle);
                    borrow.DrawLine.Invoke(cX, borrow.Middle, x, borrow.Bottom);
                    borrow.DrawLine.Invoke(X, borrow.Top, cX, borrow.Middle);
                    borrow.DrawLine.Invoke(cX, borrow.Middle, X, borrow.Bottom);
                    break;
                case "SL2": case "SL4":
                    int m = g.Kind == "SL2" ? 2 : 4;
                    for (int s = 0; s < m; s++)
                    {
                        // Each leaf gets a horizontal arrow at mid-height with half-length w, at
                        // most 200 and a third of the leaf width; leaves in the left half point
                        // right, the rest left. For SL2 over 0..1200, leaf 0 runs 100 to 500 and
                        // leaf 1 runs 1100 to 700, each head with two barbs reaching 50 back and
                        // 35 up or down.
                        double l = x + (X - x) * s / m, r = x + (X - x) * (s + 1) / m, q = (l + r) / 2, w = Math.Min(200, (r - l) / 3);
                        int sgn = s < m / 2 ? 1 : -1;
                        borrow.DrawLine.Invoke(q - sgn * w, borrow.Middle, q + sgn * w, borrow.Middle);
                        borrow.DrawLine.Invoke(q + sgn * w, borrow.Middle, q + sgn * (w - 50), borrow.Middle + 35);
                        borrow.DrawLine.Invoke(q + sgn * w, borrow.Middle, q + sgn * (w - 50), borrow.Middle - 35);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// TypeCodes and GridDesignLabels are parallel, 11 entries each, with the label at each index
    /// naming the code at that index; every code listed in TypeCatalog comes from TypeCodes.
    /// </summary>
    public static readonly string[] TypeCodes = new[] { "FIX", "CSL", "CSR", "CS2", "AWN", "HOP", "TT", "PV", "LV", "SL2", "SL4" };

    public static readonly string[] GridDesignLabels = new[] { "Fixed", "Casement, hinge left", "Casement, hinge right", "Casement, 2 sashes",
        "Awning (top-hung)", "Hopper (bottom-hung)", "Tilt-turn", "Pivot (centre)", "Louver", "Sliding, 2 sashes", "Sliding, 4 sashes" };

    // Catalog of frame-grid shapes.
    public static readonly string[][] TypeCatalog = new[]
    {
        new[] { "Fixed (FIX)", "1", "FIX" }, new[] { "Casement, 1 sash (CS1)", "1", "CSL" }, new[] { "Casement, 2 sashes (CS2)", "1", "CS2" },
        new[] { "Sliding, 2 sashes (SL2)", "1", "SL2" }, new[] { "Sliding, 4 sashes (SL4)", "1", "SL4" }, new[] { "Awning, top-hung (AWN)", "1", "AWN" },
        new[] { "Hopper, bottom-hung (HOP)", "1", "HOP" }, new[] { "Tilt-turn (TT)", "1", "TT" }, new[] { "Louver (LV)", "1", "LV" },
        new[] { "Pivot, centre (PV)", "1", "PV" }, new[] { "Transom over 2 casements (TR2)", "1,2", "FIX,CSL,CSR" },
        new[] { "Fixed with 2 side casements (FC3)", "3", "CSL,FIX,CSR" }, new[] { "Grid of my own (GRD)", "", "" }
    };

    /// <summary>
    /// An IsEmpty node becomes a cell whose Column is its index in the cell list and whose Row is
    /// 0. Otherwise the children split the zone across x when Orientation is V, else downward from
    /// the top; a blank child Size becomes "*", which SplitGridLines treats as flexible.
    /// </summary>
    private static void PlaceDivision(LayoutNode zone, Dimension xL, Dimension xR, Dimension yB, Dimension yT, ref BuildState d)
    {
        var positions = new ColumnPositions();
        if (zone.IsEmpty)
        {
            d.Cells.Add(new CellRect { Kind = zone.CellKindOrDefault, Left = xL, Right = xR, Bottom = yB, Top = yT, Column = d.Cells.Count, Row = 0, Cell = zone });
            return;
        }
        int n = zone.Children.Count;
        bool vertical = zone.Orientation == "V";
        var trackDims = string.Join(",", zone.Children.Select(t => !string.IsNullOrEmpty(t.Size) ? t.Size : "*"));
        positions.Positions = vertical ? SplitGridLines(trackDims, n, xL, xR - xL) : SplitGridLines(trackDims, n, Dimension.FromNumber(0), yT - yB);
        // Divider i sits before child i, so only children after the first carry one; its width is
        // the child's LineWidth when positive, else Mullion_Width.
        Dimension[] widths = zone.Children.Select((t, i) => i != 0
            ? (t.LineWidth > 0 ? Dimension.FromNumber(t.LineWidth) : Dimension.FromParameter("Mullion_Width"))
            : Dimension.FromNumber(0)).ToArray();   // [0] is unused
        double[] spans = Enumerable.Range(0, n).Select(positions.GetSpan).ToArray();
        List<Dimension> d0 = positions.Positions;
        for (int i = 0; i < n; i++)
        {
            // Each child stops half a divider short of each inner line. For V over -550..550 with
            // sizes 400 and * and a 60 divider, the lines are -550, -150, 550; child 0 gets
            // -550..-180, child 1 gets -120..550, and the divider spans -180..-120.
            if (vertical) PlaceDivision(zone.Children[i], i > 0 ? d0[i] + widths[i] / 2 : xL, i < n - 1 ? d0[i + 1] - widths[i + 1] / 2 : xR, yB, yT, ref d);
            else PlaceDivision(zone.Children[i], xL, xR, i < n - 1 ? yT - d0[i + 1] + widths[i + 1] / 2 : yB, i > 0 ? yT - d0[i] - widths[i] / 2 : yT, ref d);
            if (i != 0)
            {
                // Size carries the child's LineDepth, which BuildWindowParts uses as the divider
                // depth when positive; Sizes lists every track length in this zone.
                var mull = new CellSpec { Root = zone, Span = i, IsFixed = vertical, Size = zone.Children[i].LineDepth, Sizes = spans };
                // In both branches TopSide takes the lower height and BottomSide the upper, the
                // order BuildWindowParts passes them to DoorBox.
                if (vertical) { mull.LeftSide = d0[i] - widths[i] / 2; mull.RightSide = d0[i] + widths[i] / 2; mull.TopSide = yB; mull.BottomSide = yT; }
                else { mull.LeftSide = xL; mull.RightSide = xR; mull.TopSide = yT - d0[i] - widths[i] / 2; mull.BottomSide = yT - d0[i] + widths[i] / 2; }
                d.Splits.Add(mull);
            }
        }
    }

    /// <summary>
    /// Left and Right are widths, Bottom and Top heights. Cell is the tree node on the AdvancedGrid
    /// path and stays null on the row-and-column path.
    /// </summary>
    public sealed class CellRect
    {
        public string Kind; public Dimension Left, Right, Bottom, Top; public int Column, Row;
        public LayoutNode Cell;
    }

    /// <summary>
    /// The lists are shared by reference, so additions made deep in the recursion reach
    /// CollectGridCells.
    /// </summary>
    private struct BuildState
    {
        public List<CellRect> Cells;
        public List<CellSpec> Splits;
    }

    private sealed class ColumnPositions
    {
        public List<Dimension> Positions;
        public double GetSpan(int i) => Positions[i + 1].Value - Positions[i].Value;
    }

    private sealed class FrameGridInfo
    {
        public WindowLayout Grid;
        public Dimension Centre, Left, Right;

        /// <summary>
        /// A positive Grid.GetDimension(i) of 40 about a centre of 10 gives -10 and 30; zero or
        /// less gives the full Left..Right.
        /// </summary>
        public IEnumerable<Dimension> GetSplitEdges(int i) =>
            Grid.GetDimension(i) > 0 ? new[] { Centre - Dimension.FromNumber(Grid.GetDimension(i) / 2), Centre + Dimension.FromNumber(Grid.GetDimension(i) / 2) } :
            new[] { Left, Right };
    }

    private sealed class SashCentre { public double SashLine; }

    /// <summary>
    /// Draws one cell's symbols into the shared lists; Top, Middle and Bottom are heights set by
    /// the caller, and DrawLine is bound to AddLine.
    /// </summary>
    private sealed class SwingDrawer
    {
        public List<double[]> Lines;
        public Action<double, double, double, double> DrawLine;
        public double Top, Middle, Bottom;
        public List<double[]> Arcs;
        public SashCentre Frame;

        public void AddLine(double x1, double y1, double x2, double y2) => Lines.Add(new[] { x1, y1, x2, y2 });
        /// <summary>
        /// After the elevation V, adds a plan swing: a line for the open leaf running along depth
        /// by the cell width, then a quarter circle of that radius in 8 segments of 11.25 degrees.
        /// With hinge 0 and free edge 600 the arc runs from (600, SashLine) to (0, SashLine + 600).
        /// </summary>
        public void AddSwing(double hingeX, double freeX)
        {
            DrawLine.Invoke(freeX, Top, hingeX, Middle);
            DrawLine.Invoke(hingeX, Middle, freeX, Bottom);
            double radius = Math.Abs(freeX - hingeX), sgn = Math.Sign(freeX - hingeX);
            Arcs.Add(new[] { hingeX, Frame.SashLine, hingeX, Frame.SashLine + radius });
            for (int s = 0; s < 8; s++)
            {
                double a = Math.PI / 2 * s / 8, b = Math.PI / 2 * (s + 1) / 8;
                Arcs.Add(new[] { hingeX + sgn * radius * Math.Cos(a), Frame.SashLine + radius * Math.Sin(a), hingeX + sgn * radius * Math.Cos(b), Frame.SashLine + radius * Math.Sin(b) });
            }
        }
    }

    /// <summary>
    /// BuildWindowParts resets it and AppendLeafBoxes takes and advances it.
    /// </summary>
    private static int boxBlockSeq;
}
