/*
 * Finds clashes between two groups of Revit model elements picked by category. ListCategories and
 * Run start from the same Clashable filter. Run splits it into side A and side B and drops pairs
 * whose boxes, grown by the clearance, do not meet. It sends the remaining pairs to Overlap for
 * hard tests or to Near for clearance tests, reading each element's solids once and caching them.
 * Near first rejects pairs that Overlap finds overlapping, then measures corner-to-face gaps with
 * DeviationMath and edge-to-edge gaps with ClosestPoints. Lengths are Revit feet; 304.8 converts
 * them to and from millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitBoard.Checks;
using RevitBoard.Viewpoints;

namespace Cancellation
{
    /// <summary>
    /// The clash test: the model's categories sorted into the clash groups, and for one test every
    /// element of side A against every element of side B whose box comes near: a hard clash where
    /// their solids overlap deeper than the tolerance, a clearance clash where they come closer than
    /// the distance without touching.
    /// </summary>
    internal static class ClashDetector
    {
        /// <summary>Model categories with no body of their own to clash: rooms, spaces, areas, lines, cameras, links, masses, topography.</summary>
        internal static readonly HashSet<long> IgnoredCategoryIds = new HashSet<long>(new[]
        {
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Areas, BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Cameras, BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_Mass, BuiltInCategory.OST_Topography,
            BuiltInCategory.OST_PointClouds
        }.Select(c => (long)c));

        /// <summary>
        /// Group names used by ListCategories; a category missing here is listed under
        /// ClashGroups.Other.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> Groups = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_Walls] = ClashGroups.Architecture, [BuiltInCategory.OST_Floors] = ClashGroups.Architecture,
            [BuiltInCategory.OST_Ceilings] = ClashGroups.Architecture, [BuiltInCategory.OST_Roofs] = ClashGroups.Architecture,
            [BuiltInCategory.OST_Doors] = ClashGroups.Architecture, [BuiltInCategory.OST_Windows] = ClashGroups.Architecture,
            [BuiltInCategory.OST_Stairs] = ClashGroups.Architecture, [BuiltInCategory.OST_StairsRailing] = ClashGroups.Architecture,
            [BuiltInCategory.OST_Columns] = ClashGroups.Architecture, [BuiltInCategory.OST_GenericModel] = ClashGroups.Architecture,
            [BuiltInCategory.OST_StructuralColumns] = ClashGroups.Structure, [BuiltInCategory.OST_StructuralFraming] = ClashGroups.Structure,
            [BuiltInCategory.OST_StructuralFoundation] = ClashGroups.Structure,
            [BuiltInCategory.OST_DuctCurves] = ClashGroups.Hvac, [BuiltInCategory.OST_DuctFitting] = ClashGroups.Hvac,
            [BuiltInCategory.OST_DuctAccessory] = ClashGroups.Hvac, [BuiltInCategory.OST_DuctTerminal] = ClashGroups.Hvac,
            [BuiltInCategory.OST_FlexDuctCurves] = ClashGroups.Hvac, [BuiltInCategory.OST_MechanicalEquipment] = ClashGroups.Hvac,
            [BuiltInCategory.OST_PipeCurves] = ClashGroups.Plumbing, [BuiltInCategory.OST_PipeFitting] = ClashGroups.Plumbing,
            [BuiltInCategory.OST_PipeAccessory] = ClashGroups.Plumbing, [BuiltInCategory.OST_FlexPipeCurves] = ClashGroups.Plumbing,
            [BuiltInCategory.OST_PlumbingFixtures] = ClashGroups.Plumbing, [BuiltInCategory.OST_Sprinklers] = ClashGroups.Plumbing,
            [BuiltInCategory.OST_CableTray] = ClashGroups.Electrical, [BuiltInCategory.OST_CableTrayFitting] = ClashGroups.Electrical,
            [BuiltInCategory.OST_Conduit] = ClashGroups.Electrical, [BuiltInCategory.OST_ConduitFitting] = ClashGroups.Electrical,
            [BuiltInCategory.OST_ElectricalEquipment] = ClashGroups.Electrical, [BuiltInCategory.OST_ElectricalFixtures] = ClashGroups.Electrical,
            [BuiltInCategory.OST_LightingFixtures] = ClashGroups.Electrical
        };

        /// <summary>
        /// Revit gives built-in categories negative ids, so Clashable keeps only built-in
        /// categories with its "&lt; 0" test, and ListCategories can cast the id back to
        /// BuiltInCategory.
        /// </summary>
        internal static long GetCategoryId(Category category) => category.Id.Value;

        /// <summary>Every solid with a volume in the geometry, those of nested instances placed where they stand.</summary>
        internal static void CollectSolids(GeometryElement geometry, List<Solid> solids)
        {
            if (geometry == null) return;
            foreach (GeometryObject item in geometry)
            {
                // Solids of no volume (at most 1e-9 cubic feet) are skipped, and geometry other
                // than solids and instances, such as curves, is ignored.
                if (item is Solid solid && solid.Volume > 1e-9) solids.Add(solid);
                else if (item is GeometryInstance instance) CollectSolids(instance.GetInstanceGeometry(), solids);
            }
        }

        /// <summary>The elements that can clash: model elements of a built-in category not ignored, with a box.</summary>
        private static IEnumerable<Element> Clashable(Document doc) =>
            new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().Where(e => e.Category != null
                && e.Category.CategoryType == CategoryType.Model && !(e is PointCloudInstance) && GetCategoryId(e.Category) < 0
                && !IgnoredCategoryIds.Contains(GetCategoryId(e.Category)) && e.get_BoundingBox(null) != null);

        /// <summary>
        /// One entry per category that has clashable elements: its element count, its name from the
        /// first element, and its group, sorted by group and then by name.
        /// </summary>
        internal static List<ClashCategory> ListCategories(Document doc) =>
            Clashable(doc).GroupBy(e => GetCategoryId(e.Category)).Select(g => new ClashCategory
            {
                Id = g.Key, Name = g.First().Category.Name, Count = g.Count(),
                Group = Groups.TryGetValue((BuiltInCategory)g.Key, out string group) ? group : ClashGroups.Other
            }).OrderBy(c => c.Group).ThenBy(c => c.Name).ToList();

        /// <summary>
        /// Results stop at maxResults, which sets Capped. A stop request sets Stopped. Candidates
        /// counts the pairs whose boxes came near enough to be tested on their solids.
        /// </summary>
        internal static ClashCellResult Run(Document doc, ClashTest test, int maxResults)
        {
            var result = new ClashCellResult();
            var all = Clashable(doc).ToList();
            var sideA = all.Where(e => test.A.Contains(GetCategoryId(e.Category))).ToList();
            var sideB = all.Where(e => test.B.Contains(GetCategoryId(e.Category))).ToList();
            result.ElementsA = sideA.Count;
            result.ElementsB = sideB.Count;
            bool hard = test.Kind == ClashKind.Hard;
            // A hard test uses no reach, so the boxes must touch. A clearance test turns its
            // distance into feet, e.g. 50 mm / 304.8 = 0.164 ft.
            double reach = (hard ? 0 : test.DistanceMm) / 304.8;
            var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            var solidsOf = new Dictionary<ElementId, List<Solid>>();
            // Each element's solids are read only once, though it meets many partners. If reading
            // its geometry throws, the element keeps an empty list and can then give no clash.
            List<Solid> Solids(Element e)
            {
                if (!solidsOf.TryGetValue(e.Id, out var list))
                {
                    solidsOf[e.Id] = list = new List<Solid>();
                    try { CollectSolids(e.get_Geometry(options), list); } catch { }
                }
                return list;
            }
            var pairs = new HashSet<(long, long)>();
            foreach (Element a in sideA)
            {
                // The stop request is checked once per A element, so it takes effect between rows.
                // Clashes found so far are still returned.
                if (StopGuard.Requested) { result.Stopped = true; break; }
                BoundingBoxXYZ boxA = a.get_BoundingBox(null);
                foreach (Element b in sideB)
                {
                    // A pair met from both sides is tested once, and no element against itself.
                    if (a.Id == b.Id || !pairs.Add((Math.Min(a.Id.Value, b.Id.Value), Math.Max(a.Id.Value, b.Id.Value)))) continue;
                    BoundingBoxXYZ boxB = b.get_BoundingBox(null);
                    // A pair is dropped when, on some axis, one box begins more than reach past
                    // the other's end. With reach 0.164, A's max X 10 and B's min X 10.1, the test
                    // gives 9.936 > 10, which is false, so the pair is kept.
                    if (boxA.Min.X - reach > boxB.Max.X || boxB.Min.X - reach > boxA.Max.X || boxA.Min.Y - reach > boxB.Max.Y
                        || boxB.Min.Y - reach > boxA.Max.Y || boxA.Min.Z - reach > boxB.Max.Z || boxB.Min.Z - reach > boxA.Max.Z) continue;
                    result.Candidates++;
                    // The hard-test tolerance is also converted from mm to feet.
                    ClashFound found = hard ? Overlap(Solids(a), Solids(b), test.ToleranceMm / 304.8) : Near(Solids(a), Solids(b), reach);
                    if (found == null) continue;
                    found.A = Describe(doc, a);
                    found.B = Describe(doc, b);
                    found.Kind = test.Kind;
                    XYZ centre = new XYZ(found.Center.X, found.Center.Y, found.Center.Z);
                    // The level comes from A, else from B. It is null when neither element has a
                    // level.
                    found.Level = (doc.GetElement(a.LevelId) as Level)?.Name ?? (doc.GetElement(b.LevelId) as Level)?.Name;
                    found.Location = RevitViewpointHost.DescribeLocation(doc, centre);
                    result.Found.Add(found);
                    // Returning here leaves the remaining pairs untested.
                    if (result.Found.Count >= maxResults) { result.Capped = true; return result; }
                }
            }
            return result;
        }

        /// <summary>Where two bodies overlap by more than the tolerance every way: the box of the overlap, its depth its smallest extent.</summary>
        private static ClashFound Overlap(List<Solid> a, List<Solid> b, double tolerance)
        {
            foreach (Solid sa in a)
                foreach (Solid sb in b)
                {
                    Solid common;
                    // A Boolean failure skips only this pair of solids. The other solids of the
                    // two elements are still tried.
                    try { common = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect); }
                    catch { continue; }
                    if (common == null || common.Volume < 1e-9) continue;
                    BoundingBoxXYZ box = common.GetBoundingBox();
                    // The box of a solid is given in its own transform, so both corners are mapped
                    // to model coordinates before they are measured.
                    XYZ min = box.Transform.OfPoint(box.Min), max = box.Transform.OfPoint(box.Max);
                    XYZ size = max - min;
                    // Depth is the smallest side of the overlap box. An overlap of 0.5 × 0.2 × 3
                    // ft has depth 0.2 ft, which is reported as 60.96 mm.
                    double depth = Math.Min(size.X, Math.Min(size.Y, size.Z));
                    if (depth < tolerance) continue;
                    return new ClashFound { DistanceMm = depth * 304.8, Center = Vec((min + max) / 2), Min = Vec(min), Max = Vec(max) };
                }
            return null;
        }

        /// <summary>
        /// Where two bodies come within the distance without touching: the closest corner of one to the
        /// faces of the other, or, where members cross away from their corners, the closest edges.
        /// </summary>
        private static ClashFound Near(List<Solid> a, List<Solid> b, double distance)
        {
            // Zero tolerance means any overlap of volume, however shallow, makes this a hard
            // clash, not a clearance clash.
            if (Overlap(a, b, 0) != null) return null;
            double best = double.MaxValue;
            XYZ from = null, to = null;
            // Each body's faces are triangulated once, for the corners and for the edges.
            List<Mesh> meshesA = Meshes(a), meshesB = Meshes(b);
            // Two passes swap the roles, so the corners of each body are measured against the
            // triangles of the other.
            foreach (var (one, other) in new[] { (meshesA, meshesB), (meshesB, meshesA) })
            {
                // Triangles are passed flat, as nine coordinates each, with one owner entry of
                // zero per triangle.
                var vertices = new List<double>(); var owners = new List<int>();
                foreach (Mesh mesh in other)
                {
                    for (int t = 0; t < mesh.NumTriangles; t++)
                    {
                        for (int v = 0; v < 3; v++) { XYZ p = mesh.get_Triangle(t).get_Vertex(v); vertices.Add(p.X); vertices.Add(p.Y); vertices.Add(p.Z); }
                        owners.Add(0);
                    }
                }
                var points = new List<double>();
                foreach (Mesh mesh in one) foreach (XYZ p in mesh.Vertices) { points.Add(p.X); points.Add(p.Y); points.Add(p.Z); }
                // A pass is skipped when one side has no triangles or the other has no vertices.
                if (owners.Count == 0 || points.Count == 0) continue;
                var gaps = new float[points.Count / 3];
                new DeviationMath(vertices, owners, distance, null).Measure(points, gaps, new int[gaps.Length]);
                // Gaps left NaN are ignored. The smallest gap across both passes becomes best, at
                // the corner where it was measured.
                for (int i = 0; i < gaps.Length; i++)
                    if (!float.IsNaN(gaps[i]) && gaps[i] < best) { best = gaps[i]; from = new XYZ(points[i * 3], points[i * 3 + 1], points[i * 3 + 2]); }
            }
            // Crossing members come closest between an edge of one body's mesh and an edge of the other's.
            List<(XYZ, XYZ)> edgesB = MeshEdges(meshesB);
            // Every edge of A is tried against every edge of B. Apart drops most pairs cheaply
            // before the exact closest points are worked out.
            foreach (var (p0, p1) in MeshEdges(meshesA))
                foreach (var (q0, q1) in edgesB)
                {
                    if (Apart(p0, p1, q0, q1, distance)) continue;
                    var (onP, onQ) = ClosestPoints(p0, p1, q0, q1);
                    double gap = onP.DistanceTo(onQ);
                    // An edge gap is taken only within the distance and when it beats the corner
                    // result. The clash point is the midpoint between the two closest points.
                    if (gap <= distance && gap < best) { best = gap; from = (onP + onQ) / 2; }
                }
            if (from == null) return null;
            // The reported box reaches at least 0.05 ft (15.24 mm) each way from the point, so a
            // gap near zero still gets a visible box. A gap of 0.1 ft gives a box 0.2 ft across.
            double pad = Math.Max(best, 0.05);
            to = new XYZ(pad, pad, pad);
            return new ClashFound { DistanceMm = best * 304.8, Center = Vec(from), Min = Vec(from - to), Max = Vec(from + to) };
        }

        /// <summary>The triangulation of every face of the bodies.</summary>
        private static List<Mesh> Meshes(List<Solid> solids) => solids.SelectMany(solid => solid.Faces.Cast<Face>()).Select(face => face.Triangulate()).ToList();

        /// <summary>The sides of every triangle of the meshes.</summary>
        private static List<(XYZ, XYZ)> MeshEdges(List<Mesh> meshes)
        {
            var edges = new List<(XYZ, XYZ)>();
            foreach (Mesh mesh in meshes)
                for (int t = 0; t < mesh.NumTriangles; t++)
                    for (int v = 0; v < 3; v++) edges.Add((mesh.get_Triangle(t).get_Vertex(v), mesh.get_Triangle(t).get_Vertex((v + 1) % 3)));
            return edges;
        }

        /// <summary>Whether the boxes of the segments p0–p1 and q0–q1 lie farther apart than the distance on some axis.</summary>
        private static bool Apart(XYZ p0, XYZ p1, XYZ q0, XYZ q1, double distance)
        {
            // The boxes are grown by the distance on each axis, as in the box test of Run.
            for (int k = 0; k < 3; k++)
                if (Math.Min(p0[k], p1[k]) - distance > Math.Max(q0[k], q1[k]) || Math.Min(q0[k], q1[k]) - distance > Math.Max(p0[k], p1[k])) return true;
            return false;
        }

        /// <summary>The closest points of the segments p0–p1 and q0–q1, one on each.</summary>
        private static (XYZ, XYZ) ClosestPoints(XYZ p0, XYZ p1, XYZ q0, XYZ q1)
        {
            // s is the fraction along p0–p1 and t the fraction along q0–q1. Take p from (0,0,0) to
            // (1,0,0) and q from (0.5,−1,1) to (0.5,1,1): this gives a=1, b=0, c=4, d=−0.5 and
            // e=2.
            XYZ u = p1 - p0, v = q1 - q0, w = p0 - q0;
            double a = u.DotProduct(u), b = u.DotProduct(v), c = v.DotProduct(v), d = u.DotProduct(w), e = v.DotProduct(w);
            double Clamp(double x) => Math.Max(0, Math.Min(1, x));
            // s comes from the lines' closest approach, clamped to the segment. For the example it
            // is 2/4 = 0.5. Parallel segments, whose denominator is near zero, take s = 0, and a
            // segment of no length takes 0.
            double s = a < 1e-12 ? 0 : Clamp(a * c - b * b > 1e-12 ? (b * e - c * d) / (a * c - b * b) : 0);
            // t is the point on q nearest to p's point at s. For the example it is 2/4 = 0.5,
            // which gives (0.5,0,0) and (0.5,0,1), one foot apart.
            double t = c < 1e-12 ? 0 : (b * s + e) / c;
            // When t falls outside q, it is clamped to q's nearer end, and s is worked out again
            // for that end and clamped.
            if (c < 1e-12 || t < 0 || t > 1) { t = Clamp(t); s = a < 1e-12 ? 0 : Clamp((b * t - d) / a); }
            return (p0 + u * s, q0 + v * t);
        }

        private static Vec Vec(XYZ p) => new Vec(p.X, p.Y, p.Z);

        /// <summary>
        /// Family and type names are null for an element without an element type.
        /// </summary>
        private static ClashElement Describe(Document doc, Element e)
        {
            var type = doc.GetElement(e.GetTypeId()) as ElementType;
            return new ClashElement { Id = e.Id.ToString(), UniqueId = e.UniqueId, Category = e.Category?.Name, Family = type?.FamilyName, Type = type?.Name };
        }
    }
}
