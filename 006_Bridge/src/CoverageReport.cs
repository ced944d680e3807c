/*
 * Measures scan points against model surfaces. AnalyzeCoverage triangulates each scannable element
 * in a box and files the triangles in a SurfaceIndex whose cell size equals the search reach. It
 * then asks the index for each scan point's nearest element. A point is explained (within
 * tolerance), off (nearer than 'missing' but beyond tolerance) or missing; missing points are
 * gathered into plan tiles, and the distances of points within 50 mm of an element give its median
 * and p90. Respond turns a request into these parameters and writes JSON. AddFitChecks and Gaps
 * run the same index over new elements' outside surfaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using QuateRix.Protocol;

namespace Bridge;

/// <summary>
/// The scan against the model: every scan point in a box is measured to the nearest surface of the
/// elements there. A point within the tolerance is explained, one farther than 'missing' from every
/// element is unexplained (still to model, or clutter); per element the points on it (within 50 mm)
/// say how well it sits on the scan.
/// </summary>
internal static class CoverageReport
{
    /// <summary>
    /// 50 mm in Revit's internal feet: a point this close counts as lying on its nearest element.
    /// </summary>
    private static readonly double OnIt = Units.ToFeet(50);

    /// <summary>
    /// The result for one element, built from the points whose nearest triangle is the element's.
    /// </summary>
    internal sealed class ElementFit
    {
        public Element Element;
        /// <summary>NaN when no scan point lies on the element.</summary>
        public double MedianMm = double.NaN, P90Mm = double.NaN;
        /// <summary>
        /// The number of points within 50 mm of the element, the same ones its median and p90 come
        /// from.
        /// </summary>
        public int Points;
        /// <summary>Of the points within 'missing' of the element, the share 50 mm or more off it.</summary>
        public double OffFraction;
    }

    /// <summary>A plan tile of unexplained points; corners in mm, the tile in plan and the points' height range.</summary>
    internal sealed class Cluster
    {
        /// <summary>
        /// Unexplained points in this tile; Percent is their share of all points measured.
        /// </summary>
        public int PointCount;
        public double Percent;
        /// <summary>
        /// Three values each, in mm: plan corners from the tile index, heights from the points'
        /// lowest and highest Z.
        /// </summary>
        public double[] MinCorner, MaxCorner;
    }

    /// <summary>
    /// Totals for one run; the three percentages are rounded separately, so they can miss 100 by a
    /// tenth.
    /// </summary>
    internal sealed class Coverage
    {
        public int PointCount, ElementCount;
        public double ExplainedPct, OffPct, MissingPct;
        public List<ElementFit> Elements = new List<ElementFit>();
        public List<Cluster> Clusters = new List<Cluster>();
    }

    /// <summary>
    /// Measures the points of <paramref name="scan"/>'s clouds in the box against the scannable elements of
    /// <paramref name="model"/> there (only those of <paramref name="category"/> when given). Tolerance, near,
    /// spacing and tile are millimetres.
    /// </summary>
    public static Coverage AnalyzeCoverage(Document scan, Document model, XYZ min, XYZ max, double tolerance, double near, double spacing, int maxPoints, string category, double tile)
    {
        // The sampled scan points in the box, thinned by spacing and capped at maxPoints.
        List<XYZ> points = SectionScanner.CollectPoints(scan, min, max, spacing, maxPoints);
        // Only elements whose boxes meet the scan box; the category match ignores case.
        List<Element> elements = new FilteredElementCollector(model).WhereElementIsNotElementType()
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(min, max))).Where(IsScannable)
            .Where(e => category == null || string.Equals(e.Category?.Name, category, StringComparison.OrdinalIgnoreCase)).ToList();
        // near becomes the index reach: a point farther than this from every triangle gets -1 and
        // counts as missing.
        double nearFeet = Units.ToFeet(near);
        SurfaceIndex index = new SurfaceIndex(nearFeet);
        // Each triangle's owner is the element's position in elements, which keys on, close and
        // aside below.
        for (int i = 0; i < elements.Count; i++) index.Add(i, Triangles(elements[i]));

        // Per element: the mm gaps of points within 50 mm (on), the points it is nearest to
        // (close) and those beyond 50 mm (aside).
        var on = elements.Select(_ => new List<double>()).ToList();
        var close = new int[elements.Count];
        var aside = new int[elements.Count];
        // Missing points by plan tile index, with tile in mm.
        var tiles = new Dictionary<(long, long), List<XYZ>>();
        int explained = 0, missing = 0;
        foreach (XYZ p in points)
        {
            (int which, double gap) = index.Nearest(p);
            if (which < 0)
            {
                missing++;
                // With tile 2000, p.X = 4500 mm gives floor(2.25) = 2, the tile from 4000 to 6000
                // mm; Z is not part of the key.
                var key = ((long)Math.Floor(Units.ToMillimetres(p.X) / tile), (long)Math.Floor(Units.ToMillimetres(p.Y) / tile));
                if (!tiles.TryGetValue(key, out var list)) tiles[key] = list = new List<XYZ>();
                list.Add(p);
                continue;
            }
            // A point beyond tolerance but within near is neither explained nor missing; it ends
            // up in OffPct.
            if (gap <= Units.ToFeet(tolerance)) explained++;
            close[which]++;
            if (gap <= OnIt) on[which].Add(Units.ToMillimetres(gap));
            else aside[which]++;
        }

        var result = new Coverage { PointCount = points.Count, ElementCount = elements.Count };
        // At least 1, so an empty scan gives 0 % rather than dividing by zero.
        double total = Math.Max(1, points.Count);
        result.ExplainedPct = Math.Round(100.0 * explained / total, 1);
        result.MissingPct = Math.Round(100.0 * missing / total, 1);
        // The remainder: 1000 points with 700 explained and 100 missing give 20.0 % off.
        result.OffPct = Math.Round(100.0 * (points.Count - explained - missing) / total, 1);
        for (int i = 0; i < elements.Count; i++)
        {
            // aside over close: 12 of 40 nearby points beyond 50 mm gives 0.3. An element no point
            // chose gets 0.
            var fit = new ElementFit { Element = elements[i], Points = on[i].Count, OffFraction = close[i] == 0 ? 0 : aside[i] / (double)close[i] };
            if (on[i].Count > 0)
            {
                on[i].Sort();
                // Upper median: with 5 gaps index 2, with 4 index 2.
                fit.MedianMm = on[i][on[i].Count / 2];
                // (int)(n * 0.9) is always below n: 5 gaps give index 4 and 10 gaps give index 9.
                fit.P90Mm = on[i][(int)(on[i].Count * 0.9)];
            }
            result.Elements.Add(fit);
        }
        // Worst first; elements with no point on them last.
        result.Elements = result.Elements.OrderBy(f => double.IsNaN(f.MedianMm)).ThenByDescending(f => f.MedianMm).ToList();
        // Tiles with the most unexplained points come first.
        foreach (var t in tiles.OrderByDescending(t => t.Value.Count))
        {
            result.Clusters.Add(new Cluster
            {
                PointCount = t.Value.Count,
                Percent = Math.Round(100.0 * t.Value.Count / total, 1),
                MinCorner = new[] { t.Key.Item1 * tile, t.Key.Item2 * tile, Math.Round(Units.ToMillimetres(t.Value.Min(p => p.Z))) },
                MaxCorner = new[] { (t.Key.Item1 + 1) * tile, (t.Key.Item2 + 1) * tile, Math.Round(Units.ToMillimetres(t.Value.Max(p => p.Z))) }
            });
        }
        return result;
    }

    /// <summary>An element a scanner sees: a model element with a body, not a cloud, type, view or annotation.</summary>
    public static bool IsScannable(Element e) =>
        e.Category != null && e.Category.CategoryType == CategoryType.Model && !e.ViewSpecific
        && e is not PointCloudInstance && e is not ElementType && e is not View && e.get_BoundingBox(null) != null;

    /// <summary>check_coverage.</summary>
    public static PipeResponse BuildCoverageResponse(Document doc, PipeRequest req) => Respond(doc, doc, req, null);

    /// <summary>reference_model mode=coverage: the delivered model's elements against the active model's scan.</summary>
    public static PipeResponse BuildCoverageReport(Document active, Document model, PipeRequest req, string category) => Respond(active, model, req, category);

    /// <summary>
    /// scan and model may be the same document (check_coverage) or two (reference_model).
    /// </summary>
    private static PipeResponse Respond(Document scan, Document model, PipeRequest req, string category)
    {
        var watch = Stopwatch.StartNew();
        var (min, max) = ElementCommands.ResolveScanBox(scan, req);
        // Defaults are 30 mm tolerance and 100 mm missing; near is never below tol, so no point
        // within tolerance can count as missing.
        double tol = req.Num("tolerance", 30), near = Math.Max(tol, req.Num("missing", 100));
        // Clamps: spacing at least 3 mm (default 20), maxPoints 10,000 to 2,000,000 (default
        // 600,000), tile at least 100 mm (default 2000).
        var c = AnalyzeCoverage(scan, model, min, max, tol, near, Math.Max(3, req.Num("spacing", 20)),
            (int)Math.Max(10000, Math.Min(2000000, req.Num("maxPoints", 600000))), category, Math.Max(100, req.Num("tile", 2000)));
        // Thrown before any JSON is written, so the caller gets the hint instead of a report of
        // zeros.
        if (c.PointCount == 0) throw new InvalidOperationException("no scan point in the box: check the box (mm) or the point clouds (list_point_clouds)");
        var sb = new JsonWriter().BeginObject(null);
        if (model != scan) sb.WriteValue("model", model.Title);
        sb.WritePoint("min", min).WritePoint("max", max).WriteValue("toleranceMm", tol).WriteValue("missingMm", near)
            .WriteValue("points", c.PointCount).WriteValue("elements", c.ElementCount)
            .WriteValue("explainedPct", c.ExplainedPct).WriteValue("offPct", c.OffPct).WriteValue("missingPct", c.MissingPct)
            .BeginArray("perElement");
        // rows (default 40, at least 1) limits the list, whose order is set by AnalyzeCoverage.
        foreach (var f in c.Elements.Take((int)Math.Max(1, req.Num("rows", 40))))
        {
            sb.BeginObject(null).WriteValue("id", Units.ElementIdValue(f.Element.Id)).WriteValue("category", f.Element.Category?.Name)
                .WriteValue("name", f.Element.Name).WriteValue("points", f.Points);
            if (double.IsNaN(f.MedianMm)) sb.WriteValue("verdict", "no scan on it");
            else sb.WriteValue("medianMm", Math.Round(f.MedianMm, 1)).WriteValue("p90Mm", Math.Round(f.P90Mm, 1))
                .WriteValue("verdict", f.MedianMm <= tol / 2 ? "fits" : f.MedianMm <= tol ? "check" : "off");
            // Written only when more than 30 % of the element's nearby points lie 50 mm or more
            // from it.
            if (f.OffFraction > 0.3) sb.WriteValue("nearbyNotOnIt", Math.Round(f.OffFraction, 2));
            sb.EndObject();
        }
        sb.EndArray().BeginArray("unexplained");
        // places (default 25, at least 1) limits the tiles, largest first.
        foreach (var u in c.Clusters.Take((int)Math.Max(1, req.Num("places", 25))))
            sb.BeginObject(null).WriteValue("points", u.PointCount).WriteValue("pct", u.Percent).WriteValue("min", u.MinCorner).WriteValue("max", u.MaxCorner).EndObject();
        sb.EndArray().WriteValue("ms", watch.ElapsedMilliseconds);
        Log.Write($"coverage: {c.PointCount} points, {c.ElementCount} elements, explained {c.ExplainedPct} %, missing {c.MissingPct} %");
        return ToolDispatcher.TextResponse(sb.EndObject().ToString());
    }

    /// <summary>check_model: Revit's warnings by text, QuateRix's elements per category, the levels and grids.</summary>
    public static PipeResponse BuildModelSummary(Document doc, PipeRequest req)
    {
        var sb = new JsonWriter().BeginObject(null).WriteValue("model", doc.Title).BeginArray("warnings");
        // Warnings grouped by their text, most frequent first; each group lists at most 20
        // distinct failing element ids.
        foreach (var g in doc.GetWarnings().GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()))
            sb.BeginObject(null).WriteValue("text", g.Key).WriteValue("count", g.Count())
                .WriteValue("ids", g.SelectMany(w => w.GetFailingElements()).Distinct().Take(20).Select(Units.ElementIdValue).ToList()).EndObject();
        sb.EndArray().BeginArray("quateRixElements");
        // Instances that QaCheckRunner.IsManagedElement accepts, counted per category name, or "?"
        // when there is none.
        foreach (var g in new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(QaCheckRunner.IsManagedElement)
                     .GroupBy(e => e.Category?.Name ?? "?").OrderByDescending(g => g.Count()))
            sb.BeginObject(null).WriteValue("category", g.Key).WriteValue("count", g.Count()).EndObject();
        sb.EndArray().BeginArray("levels");
        // Levels from lowest to highest elevation.
        foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
            sb.BeginObject(null).WriteValue("id", Units.ElementIdValue(l.Id)).WriteValue("name", l.Name).WriteNumber("elevation", l.Elevation).EndObject();
        sb.EndArray().WriteValue("grids", new FilteredElementCollector(doc).OfClass(typeof(Grid)).Select(g => g.Name).ToList());
        return ToolDispatcher.TextResponse(sb.EndObject().ToString());
    }

    /// <summary>Per element made, the scan points near it and how far they sit from its outside (its insulation's, where it has one), as "fitCheck".</summary>
    public static void AddFitChecks(Document doc, IList<ElementId> ids, JsonWriter r)
    {
        // Number is the 1-based place in ids, kept when null ids or elements without a box are
        // dropped, so "run" still points at the input position.
        var made = ids.Select((id, i) => (Number: i + 1, Element: id == null ? null : doc.GetElement(id))).Where(m => m.Element?.get_BoundingBox(null) != null).ToList();
        // With nothing measurable, no fitCheck array is written at all.
        if (made.Count == 0) return;
        // The first insulation on an element stands in for it, since the scan sees the
        // insulation's outside; without insulation the element itself is used.
        var outside = made.Select(m => doc.GetElement(InsulationLiningBase.GetInsulationIds(doc, m.Element.Id).FirstOrDefault() ?? m.Element.Id)).ToList();
        // gaps[i] belongs to made[i]: Gaps returns one list per surface in the order given.
        var gaps = Gaps(doc, outside.Select(e => (Triangles(e), e.get_BoundingBox(null))).ToList());
        r.BeginArray("fitCheck");
        for (int i = 0; i < made.Count; i++)
        {
            r.BeginObject(null).WriteValue("run", made[i].Number).WriteValue("id", Units.ElementIdValue(made[i].Element.Id)).WriteValue("points", gaps[i].Count);
            WriteFit(r, gaps[i], "not seen by the scan");
            r.EndObject();
        }
        r.EndArray();
    }

    /// <summary>Per surface (its triangles and box), the distances in mm, sorted, of the scan points that lie nearest it within 40 mm.</summary>
    internal static List<List<double>> Gaps(Document doc, List<(List<XYZ[]> Triangles, BoundingBoxXYZ Box)> surfaces)
    {
        // 40 mm is both the index reach and the margin added around the boxes.
        double padding = Units.ToFeet(40);
        var index = new SurfaceIndex(padding);
        for (int i = 0; i < surfaces.Count; i++) index.Add(i, surfaces[i].Triangles);
        var pad = new XYZ(padding, padding, padding);
        // One box around all surfaces, grown by the padding. surfaces must not be empty, since Min
        // and Max fail on an empty list; AddFitChecks returns early in that case.
        var low = new XYZ(surfaces.Min(s => s.Box.Min.X), surfaces.Min(s => s.Box.Min.Y), surfaces.Min(s => s.Box.Min.Z)) - pad;
        var high = new XYZ(surfaces.Max(s => s.Box.Max.X), surfaces.Max(s => s.Box.Max.Y), surfaces.Max(s => s.Box.Max.Z)) + pad;
        var gaps = surfaces.Select(_ => new List<double>()).ToList();
        // Sampling spacing 4.0 and a cap of 250,000 points.
        foreach (XYZ p in SectionScanner.CollectPoints(doc, low, high, 4.0, 250_000))
        {
            (int which, double gap) = index.Nearest(p);
            // Each point counts only for the surface nearest to it; points beyond 40 mm from all
            // of them are dropped.
            if (which >= 0) gaps[which].Add(Units.ToMillimetres(gap));
        }
        // Sorted so WriteFit can take the median and p90 by index.
        foreach (var g in gaps) g.Sort();
        return gaps;
    }

    /// <summary>A fit check's median, p90 and verdict; with fewer than 30 points only the verdict that the scan did not see it.</summary>
    internal static void WriteFit(JsonWriter r, List<double> g, string notSeen)
    {
        // Fewer than 30 points is taken to mean the scan did not see the element.
        if (g.Count < 30) r.WriteValue("verdict", notSeen);
        else
        {
            // A median of 10 mm or less is "fits the scan", up to 20 is "close: check", and above
            // that "off: re-measure"; for example 14 mm gives "close: check".
            double median = g[g.Count / 2];
            r.WriteValue("medianMm", Math.Round(median, 1)).WriteValue("p90Mm", Math.Round(g[(int)(g.Count * 0.9)], 1))
                .WriteValue("verdict", median <= 10 ? "fits the scan" : median <= 20 ? "close: check" : "off: re-measure");
        }
    }

    /// <summary>The element's surface as triangles in model coordinates: its geometry, or else its box.</summary>
    internal static List<XYZ[]> Triangles(Element e)
    {
        var list = new List<XYZ[]>();
        GeometryElement geometry = null;
        // A failure to read geometry is swallowed and leaves the box fallback below.
        try { geometry = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }); } catch { }
        if (geometry != null) AddTriangles(geometry, Transform.Identity, list);
        if (list.Count == 0 && e.get_BoundingBox(null) is BoundingBoxXYZ b)
        {
            var c = new List<XYZ>();
            // The loop order gives index 4x + 2y + z, with each bit 1 for Max: c[5] is (Max.X,
            // Min.Y, Max.Z).
            foreach (double x in new[] { b.Min.X, b.Max.X })
                foreach (double y in new[] { b.Min.Y, b.Max.Y })
                    foreach (double z in new[] { b.Min.Z, b.Max.Z })
                        c.Add(b.Transform.OfPoint(new XYZ(x, y, z)));
            // The six faces of the box, corners indexed by (x, y, z) bits.
            foreach (var q in new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } })
            {
                // Each quad q0 q1 q2 q3 becomes two triangles sharing the diagonal q0 to q2; six
                // faces make 12 triangles.
                list.Add(new[] { c[q[0]], c[q[1]], c[q[2]] });
                list.Add(new[] { c[q[0]], c[q[2]], c[q[3]] });
            }
        }
        return list;
    }

    /// <summary>
    /// Solids are triangulated face by face, and meshes are taken as they are. Instances recurse
    /// with their transform composed onto t, so nested symbol geometry lands in model coordinates.
    /// Other objects, such as curves, add nothing.
    /// </summary>
    private static void AddTriangles(GeometryElement geometry, Transform t, List<XYZ[]> list)
    {
        foreach (GeometryObject o in geometry)
        {
            if (o is Solid solid) foreach (Face face in solid.Faces) AddMesh(face.Triangulate(), t, list);
            else if (o is Mesh mesh) AddMesh(mesh, t, list);
            else if (o is GeometryInstance gi) AddTriangles(gi.GetSymbolGeometry(), t.Multiply(gi.Transform), list);
        }
    }

    private static void AddMesh(Mesh mesh, Transform t, List<XYZ[]> list)
    {
        // A missing mesh, such as one from Triangulate, adds nothing.
        if (mesh == null) return;
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            MeshTriangle tri = mesh.get_Triangle(i);
            list.Add(new[] { t.OfPoint(mesh.Vertices[(int)tri.get_Index(0)]), t.OfPoint(mesh.Vertices[(int)tri.get_Index(1)]), t.OfPoint(mesh.Vertices[(int)tri.get_Index(2)]) });
        }
    }

    /// <summary>Triangles binned in cubes of the search reach, so a point only looks at the triangles round it.</summary>
    internal sealed class SurfaceIndex
    {
        /// <summary>
        /// The search reach, which is also the edge of each index cell.
        /// </summary>
        private readonly double reach;
        private readonly Dictionary<(long, long, long), List<(int Owner, XYZ[] Tri)>> cells = new Dictionary<(long, long, long), List<(int, XYZ[])>>();

        public SurfaceIndex(double reach) { this.reach = reach; }

        private (long, long, long) Cell(double x, double y, double z) => ((long)Math.Floor(x / reach), (long)Math.Floor(y / reach), (long)Math.Floor(z / reach));

        /// <summary>
        /// A triangle is filed in every cell its bounding box overlaps, so a large triangle sits in
        /// many cells. For example, with a 0.33 ft reach, a triangle 1 ft wide in X spans about
        /// four cells.
        /// </summary>
        public void Add(int owner, List<XYZ[]> triangles)
        {
            foreach (var tri in triangles)
            {
                var lo = Cell(tri.Min(p => p.X), tri.Min(p => p.Y), tri.Min(p => p.Z));
                var hi = Cell(tri.Max(p => p.X), tri.Max(p => p.Y), tri.Max(p => p.Z));
                for (long x = lo.Item1; x <= hi.Item1; x++)
                    for (long y = lo.Item2; y <= hi.Item2; y++)
                        for (long z = lo.Item3; z <= hi.Item3; z++)
                        {
                            if (!cells.TryGetValue((x, y, z), out var list)) cells[(x, y, z)] = list = new List<(int, XYZ[])>();
                            list.Add((owner, tri));
                        }
            }
        }

        /// <summary>The owner of the nearest triangle within reach and the distance to it; -1 when none is.</summary>
        public (int Owner, double Gap) Nearest(XYZ p)
        {
            // Because cells are reach wide, any triangle within reach of p overlaps p's cell or
            // one of its 26 neighbours, so this 3×3×3 block is enough.
            var c = Cell(p.X, p.Y, p.Z);
            int best = -1;
            // The search starts at reach, so only triangles within reach count; with none, the
            // result is (-1, reach).
            double gap = reach;
            for (long x = c.Item1 - 1; x <= c.Item1 + 1; x++)
                for (long y = c.Item2 - 1; y <= c.Item2 + 1; y++)
                    for (long z = c.Item3 - 1; z <= c.Item3 + 1; z++)
                        if (cells.TryGetValue((x, y, z), out var list))
                            foreach (var (owner, tri) in list)
                            {
                                double d = Distance(p, tri[0], tri[1], tri[2]);
                                // A triangle filed in several cells may be measured more than
                                // once, which does not change the minimum. On ties the later owner
                                // wins.
                                if (d <= gap) { gap = d; best = owner; }
                            }
            return (best, gap);
        }
    }

    /// <summary>The distance from p to the triangle abc (the closest point by the triangle's regions).</summary>
    internal static double Distance(XYZ p, XYZ a, XYZ b, XYZ c)
    {
        // Dot products place p against the corner and edge regions of the triangle, in turn:
        // corner a, corner b, edge ab, corner c, edge ac, edge bc, then the face.
        XYZ ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab.DotProduct(ap), d2 = ac.DotProduct(ap);
        // p lies behind a along both edges, so a is the nearest point.
        if (d1 <= 0 && d2 <= 0) return p.DistanceTo(a);
        XYZ bp = p - b;
        double d3 = ab.DotProduct(bp), d4 = ac.DotProduct(bp);
        if (d3 >= 0 && d4 <= d3) return p.DistanceTo(b);
        double vc = d1 * d4 - d3 * d2;
        // Edge ab region: the nearest point is a + ab·t with t = d1 / (d1 - d3), a value from 0 to
        // 1.
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return p.DistanceTo(a + ab * (d1 / (d1 - d3)));
        XYZ cp = p - c;
        double d5 = ab.DotProduct(cp), d6 = ac.DotProduct(cp);
        if (d6 >= 0 && d5 <= d6) return p.DistanceTo(c);
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return p.DistanceTo(a + ac * (d2 / (d2 - d6)));
        double va = d3 * d6 - d5 * d4;
        // Edge bc region: the nearest point is interpolated from b toward c by the ratio of the d4
        // - d3 and d5 - d6 terms.
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return p.DistanceTo(b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))));
        // Otherwise p projects inside the face; vb and vc, normalised by their sum with va, are
        // the weights along ab and ac.
        double denom = 1 / (va + vb + vc);
        return p.DistanceTo(a + ab * (vb * denom) + ac * (vc * denom));
    }
}
