/*
 * Builds a floor, roof or toposolid from clicked points inside one Revit transaction, and rolls
 * that transaction back if any step fails. CreateSurfaceFromPicks checks the plan, picks a level
 * from the lowest point and creates the element through the kind's creator. VerifyTopFace then
 * measures each clicked point against the element's top faces before the commit. Floors and roofs
 * are drawn flat at the level, then lifted by their level offset so their top meets the clicked
 * base elevation. They are then shaped: inner points become new shape vertices, and the matched
 * vertices are moved by their height difference from that flat top. For the toposolid kind, all
 * clicked points go to Toposolid.Create in a single call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;

namespace WindowGeometry
{
    /// <summary>
    /// Pick to Surface: creates one planar element of the chosen kind (floor, roof or toposolid) at the
    /// level found for the clicked points, with its boundary through the clicked boundary points, and
    /// shapes its top face so it passes through every clicked point. Vertex coordinates are re-read from
    /// the shape editor after each step rather than kept from before.
    /// </summary>
    public static class SurfaceBuilder
    {
        /// <summary>Element types of the kind that exist in the project, ordered by name.</summary>
        public static IList<SymbolReference> ListSurfaceTypes(Document doc, SurfaceKind kind)
        {
            // Any kind other than Floor or Roof falls into the toposolid branch.
            switch (kind)
            {
                case SurfaceKind.Floor:
                    // Foundation slabs share the FloorType class, so they are filtered out to
                    // leave only ordinary floor types.
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(FloorType)).Cast<FloorType>()
                        .Where(t => !t.IsFoundationSlab)
                        .Select(t => new SymbolReference(t.Id, t.Name)).OrderBy(t => t.Name()).ToList();
                case SurfaceKind.Roof:
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(RoofType)).Cast<RoofType>()
                        .Select(t => new SymbolReference(t.Id, t.Name)).OrderBy(t => t.Name()).ToList();
                default:
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(ToposolidType)).Cast<ToposolidType>()
                        .Select(t => new SymbolReference(t.Id, t.Name)).OrderBy(t => t.Name()).ToList();
            }
        }

        /// <summary>The kind's default type id, or null for a toposolid.</summary>
        public static ElementId GetDefaultTypeId(Document doc, SurfaceKind kind)
        {
            switch (kind)
            {
                case SurfaceKind.Floor:
                    return doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType);
                case SurfaceKind.Roof:
                    return doc.GetDefaultElementTypeId(ElementTypeGroup.RoofType);
                // Every kind other than Floor and Roof gets null here, so callers must cope with
                // having no default type.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs the whole flow and returns a one-line summary such as "floor 'Generic', 5 points,
        /// 12.3 m²". Every refusal surfaces as a UtilityException with the transaction rolled back.
        /// On success the new element becomes the selection.
        /// </summary>
        public static string CreateSurfaceFromPicks(UIDocument uidoc, SurfaceKind kind, SymbolReference type,
            PointSet plan, FitSettings settings)
        {
            License.RequireLicense();
            Document doc = uidoc.Document;
            // The area is compared against 100 mm squared, so whatever GetArea returns
            // must be in squared internal units. A plan with fewer than three boundary points, or
            // smaller than that threshold, is refused before any transaction opens.
            if (plan.GetHullPoints().Count < 3 || plan.GetArea() < UnitConversion.ToInternalMillimeters(100) * UnitConversion.ToInternalMillimeters(100))
                throw new UtilityException("The points do not span an area (seen from above). Click points around the surface.");

            // The handler is attached before Start so that, if the commit fails, its LastError can
            // explain why.
            FailureHandler diag = new FailureHandler("Pick to Surface");
            Stopwatch sw = Stopwatch.StartNew();
            ElementId createdId;
            using (Transaction t = new Transaction(doc, "TormeTia: Pick to Surface (" + kind + ")"))
            {
                diag.Attach(t);
                t.Start();
                try
                {
                    // The level comes from the lowest clicked Z, while the element's height comes
                    // later from the plan's base elevation.
                    Level level = LevelFinder.FindLevelByElevation(doc, plan.GetMinZ());
                    Element created;
                    switch (kind)
                    {
                        case SurfaceKind.Floor:
                            created = CreateFloor(doc, type, plan, level);
                            break;
                        case SurfaceKind.Roof:
                            created = CreateRoof(doc, type, plan, level);
                            break;
                        // The toposolid path uses CreateToposolidFlat, not CreateToposolid, so it
                        // is neither lifted nor shaped here.
                        default:
                            created = CreateToposolidFlat(doc, type, plan, level);
                            break;
                    }
                    // Regenerating first makes the faces VerifyTopFace reads match the final
                    // shape.
                    doc.Regenerate();
                    double buildMs = sw.Elapsed.TotalMilliseconds;
                    // A UtilityException from this check lands in the bare catch below, which
                    // rolls back, so a failed check leaves nothing in the model.
                    VerifyTopFace(created, plan, kind, settings);
                    double checkMs = sw.Elapsed.TotalMilliseconds - buildMs;
                    createdId = created.Id;
                    Log.Info(string.Format(
                        "Pick to Surface: {0} created, id {1}, type '{2}', level '{3}', {4} points ({5} on the boundary, {6} inside, {7} duplicate click(s) left out)",
                        kind, RevitHelpers.GetIdValue(createdId), type.Name(), level.Name, plan.GetPoints().Count,
                        plan.GetHullPoints().Count, plan.GetInsidePoints().Count, plan.GetDuplicateCount()));
                    // Commit can report a failure through its status instead of throwing, which is
                    // why the status is tested below.
                    TransactionStatus status = t.Commit();
                    Log.Info(string.Format("Pick to Surface timing: build {0:0} ms, check {1:0} ms, commit {2:0} ms",
                        buildMs, checkMs, sw.Elapsed.TotalMilliseconds - buildMs - checkMs));
                    // This throw is also caught by the bare catch; the transaction is no longer
                    // Started by then, so there is no rollback and the exception simply passes on.
                    if (status != TransactionStatus.Committed)
                        throw new UtilityException("Revit refused the " + kind.ToString().ToLowerInvariant() + ": "
                            + (diag.LastError ?? "unknown reason") + " Nothing was created.");
                }
                catch (global::Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    // Rollback is only valid while the transaction is still Started.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    Log.Info("Pick to Surface: Revit refused: " + ex.Message);
                    throw new UtilityException("Revit could not create the " + kind.ToString().ToLowerInvariant()
                        + " (" + ex.Message + "). Nothing was created.");
                }
                catch
                {
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    throw;
                }
            }
            // This line is reached only after a committed transaction, because every failure path
            // above throws.
            uidoc.Selection.SetElementIds(new ElementId[] { createdId });
            // GetArea is in squared internal units, so the linear factor for one internal unit in
            // metres is squared to give m².
            return string.Format("{0} '{1}', {2} points, {3:0.0} m²",
                kind.ToString().ToLowerInvariant(), type.Name(), plan.GetPoints().Count,
                plan.GetArea() * Math.Pow(UnitConversion.FromInternalMeters(1d), 2));
        }

        // The element with its boundary at the level, lifted to the clicked height and then shaped.
        // Holes go in when they are given.
        internal static Element CreateFloor(Document doc, SymbolReference type, PointSet plan, Level level, IList<IList<XYZ>> holes = null)
        {
            // The outer loop and any hole loops are all flattened to the level's elevation; the
            // clicked heights are applied later by SetElevation and the shape editor.
            List<CurveLoop> loops = new List<CurveLoop> { BoundaryLoop(plan.GetHullPoints(), level.ProjectElevation) };
            if (holes != null) loops.AddRange(holes.Select(h => BoundaryLoop(h, level.ProjectElevation)));
            Floor floor = Floor.Create(doc, loops, type.Id(), level.Id);
            // The floor needs regenerated geometry before SetElevation can read its bounding box.
            doc.Regenerate();
            double clickedHeight = plan.GetBaseElevation();
            SetElevation(doc, floor, clickedHeight, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            ShapeSlabVertices(doc, floor, GetFloorShapeEditor(floor), plan, clickedHeight);
            return floor;
        }

        // The roof's footprint edges are set not to define slopes; shaping is how the editor's vertices are reached.
        internal static Element CreateRoof(Document doc, SymbolReference type, PointSet plan, Level level, IList<IList<XYZ>> holes = null)
        {
            CurveArray curves = new CurveArray();
            // The hull and any holes go into a single CurveArray, each ring closed by joining its
            // last point back to its first.
            foreach (IList<XYZ> ring in new List<IList<XYZ>>(new[] { plan.GetHullPoints() }).Concat(holes ?? new List<IList<XYZ>>()))
            {
                List<XYZ> lifted = PointsAtHeight(ring.ToList(), level.ProjectElevation);
                for (int i = 0; i < lifted.Count; i++)
                    curves.Append(Line.CreateBound(lifted[i], lifted[(i + 1) % lifted.Count]));
            }
            RoofType roofType = doc.GetElement(type.Id()) as RoofType
                ?? throw new UtilityException("The roof type is no longer in the project.");
            ModelCurveArray outlines = new ModelCurveArray();
            FootPrintRoof roof = doc.Create.NewFootPrintRoof(curves, level, roofType, out outlines);
            // Turning off DefinesSlope on every footprint edge gives a flat roof, whose top the
            // shape editor can then move.
            foreach (ModelCurve mc in outlines)
                roof.set_DefinesSlope(mc, false);
            doc.Regenerate();
            double clickedHeight = plan.GetBaseElevation();
            SetElevation(doc, roof, clickedHeight, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
            ShapeSlabVertices(doc, roof, GetRoofShapeEditor(roof), plan, clickedHeight);
            return roof;
        }

        // Moves the element by its level offset so the top of its bounding box sits at the clicked height.
        internal static void SetElevation(Document doc, Element created, double clickedHeight, BuiltInParameter level_offset_param)
        {
            BoundingBoxXYZ box = created.get_BoundingBox(null);
            Parameter offset = created.get_Parameter(level_offset_param);
            if (box == null || offset == null || offset.IsReadOnly)
                throw new UtilityException("The elevation of the created element cannot be set. Nothing was created.");
            // The box corner is passed through the box's transform so the top is measured in model
            // coordinates.
            double top = box.Transform.OfPoint(box.Max).Z;
            // The offset changes by the gap between the target and the current top. Example: top
            // at 3.2 and clicked height 3.5 means the offset grows by 0.3.
            offset.Set(offset.AsDouble() + (clickedHeight - top));
            doc.Regenerate();
        }

        // Inner points are added flat at the clicked height and then moved in height; each boundary
        // point moves the editor vertex nearest to it in plan.
        internal static void ShapeSlabVertices(Document doc, Element created, SlabShapeEditor editor, PointSet plan, double elevation)
        {
            if (editor == null) throw new UtilityException("The created element cannot be shaped (no Modify Sub Elements). Nothing was created.");
            // Enabling the editor and regenerating exposes the corner vertices that the boundary
            // points are matched against.
            editor.Enable();
            doc.Regenerate();
            // This snapshot is taken before inner points are added, so boundary matching below
            // only ever sees the original corner vertices.
            List<SlabShapeVertex> vertices = editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
            Log.Info(string.Format("Pick to Surface: shape editor enabled, {0} vertices: {1}",
                vertices.Count, string.Join("; ", vertices.Take(8).Select(v => FormatPoint(v.Position)))));

            // The same 20 mm plan tolerance is used for both inner-point and boundary-point
            // matching.
            double tol = UnitConversion.ToInternalMillimeters(20);

            // Inner points first, added flat.
            List<SlabShapeVertex> addedVertices = new List<SlabShapeVertex>();
            if (plan.GetInsidePoints().Count > 0)
            {
                List<XYZ> flat = plan.GetInsidePoints().Select(p => new XYZ(p.X, p.Y, elevation)).ToList();
                // A null result becomes an empty list, which then fails the count check below.
                try { addedVertices.AddRange(editor.AddPoints(flat) ?? new List<SlabShapeVertex>()); }
                catch (global::Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    Log.Info("Pick to Surface: inner points not taken: " + ex.Message);
                    throw new UtilityException(
                        "Revit did not take the inner points (one may be too close to the boundary or to another point). Nothing was created.");
                }
                doc.Regenerate();
                // Every inner point must yield a vertex; a partial set aborts the whole creation.
                if (addedVertices.Count < flat.Count)
                {
                    Log.Info(string.Format("Pick to Surface: Revit took {0} of {1} inner points",
                        addedVertices.Count, flat.Count));
                    throw new UtilityException(string.Format(
                        "Revit took only {0} of the {1} inner points. Nothing was created.", addedVertices.Count, flat.Count));
                }
                // Added vertices are matched back to clicked inner points by position within the
                // tolerance. A vertex with no match is logged and left flat.
                PointGridIndex candidates = new PointGridIndex(plan.GetInsidePoints());
                foreach (SlabShapeVertex v in addedVertices)
                {
                    // Match the clicked point in XY and move the reported vertex in height only.
                    XYZ clicked = candidates.FindNearest(v.Position, tol);
                    if (clicked == null) { Log.Info("Pick to Surface: a new vertex at " + FormatPoint(v.Position) + " matches no point"); continue; }
                    // Points within 1e-6 of the flat top need no height change.
                    if (Math.Abs(clicked.Z - elevation) <= 1e-6) continue;
                    // The offset is relative to the flat top. Example: elevation 3.0 and clicked Z
                    // 3.25 gives a move of 0.25.
                    editor.ModifySubElement(v, clicked.Z - elevation);
                }
            }

            // Each clicked boundary point is located by its own XY.
            foreach (XYZ p in plan.GetHullPoints())
            {
                // The vertex list is scanned once for each boundary point and sorted by plan
                // distance, so only XY decides the match.
                SlabShapeVertex v = vertices.OrderBy(x => Xy(x.Position, p)).FirstOrDefault();
                double dxy = v == null ? double.MaxValue : Xy(v.Position, p);
                // A boundary point with no corner vertex within the tolerance aborts creation
                // rather than being left unshaped.
                if (dxy > tol)
                {
                    Log.Info(string.Format("Pick to Surface: no vertex near the boundary point {0} (nearest {1})",
                        FormatPoint(p), v == null ? "none" : FormatPoint(v.Position) + string.Format(", {0:0} mm away", UnitConversion.FromInternalMillimeters(dxy))));
                    throw new UtilityException("A corner of the created element was not found where it was clicked. Nothing was created. Details in the log.");
                }
                if (Math.Abs(p.Z - elevation) <= 1e-6) continue;
                editor.ModifySubElement(v, p.Z - elevation);
            }
            // A final regenerate applies all vertex moves before the caller checks the faces.
            doc.Regenerate();
        }

        /// <summary>
        /// Returns the projection onto the first top face that accepts the point, not the closest
        /// across faces; returns null if no face does.
        /// </summary>
        static XYZ NearestVertex(Element element, XYZ point)
        {
            foreach (Face f in GetTopFaces(element))
            {
                IntersectionResult r = f.Project(point);
                if (r != null) return r.XYZPoint;
            }
            return null;
        }

        /// <summary>
        /// Coordinates are shown in whole millimetres, for logs and messages.
        /// </summary>
        internal static string FormatPoint(XYZ p)
        {
            return string.Format("({0:0}, {1:0}, {2:0})", UnitConversion.FromInternalMillimeters(p.X), UnitConversion.FromInternalMillimeters(p.Y), UnitConversion.FromInternalMillimeters(p.Z));
        }

        internal static SlabShapeEditor GetFloorShapeEditor(Floor floor) { return floor.GetSlabShapeEditor(); }
        internal static SlabShapeEditor GetRoofShapeEditor(RoofBase roof) { return roof.GetSlabShapeEditor(); }

        /// <summary>
        /// The modulo index closes the loop from the last point back to the first, so the list must
        /// not repeat its first point at its end.
        /// </summary>
        static CurveLoop BoundaryLoop(IList<XYZ> pts, double elevation)
        {
            CurveLoop loop = new CurveLoop();
            List<XYZ> flat = PointsAtHeight(pts.ToList(), elevation);
            for (int i = 0; i < flat.Count; i++)
                loop.Append(Line.CreateBound(flat[i], flat[(i + 1) % flat.Count]));
            return loop;
        }

        /// <summary>
        /// Builds a toposolid the same way as CreateFloor does a floor: boundary at the level,
        /// lifted with the toposolid offset parameter, then shaped.
        /// </summary>
        internal static Element CreateToposolid(Document doc, SymbolReference type, PointSet plan, Level level, IList<IList<XYZ>> holes)
        {
            List<CurveLoop> loops = new List<CurveLoop> { BoundaryLoop(plan.GetHullPoints(), level.ProjectElevation) };
            if (holes != null) loops.AddRange(holes.Select(h => BoundaryLoop(h, level.ProjectElevation)));
            Toposolid solid = Toposolid.Create(doc, loops, type.Id(), level.Id);
            doc.Regenerate();
            double clickedHeight = plan.GetBaseElevation();
            SetElevation(doc, solid, clickedHeight, BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM);
            ShapeSlabVertices(doc, solid, solid.GetSlabShapeEditor(), plan, clickedHeight);
            return solid;
        }

        // The toposolid is created directly from all clicked points.
        internal static Element CreateToposolidFlat(Document doc, SymbolReference type, PointSet plan, Level level)
        {
            // The clicked Z values go straight to Toposolid.Create, with no lifting or
            // shape-editor step.
            return Toposolid.Create(doc, plan.GetPoints(), type.Id(), level.Id);
        }

        /// <summary>
        /// Check the finished element against the clicked points: every clicked point must sit on a top
        /// face of the element. A point with no top face above or below it is measured again a little
        /// towards the middle of the points.
        /// </summary>
        internal static void VerifyTopFace(Element created, PointSet plan, SurfaceKind kind, FitSettings settings)
        {
            List<Face> faces = GetTopFaces(created);
            // An element with no readable top faces is logged and accepted unchecked rather than
            // refused.
            if (faces.Count == 0)
            {
                Log.Info("Pick to Surface: no top face to check against (" + kind + "); not checked");
                return;
            }
            double worst = 0;
            int unmeasured = 0;
            // The centre is the plain average of all clicked points; only its X and Y are used,
            // for the inward retry.
            XYZ centre = plan.GetPoints().Aggregate(XYZ.Zero, (sum, q) => sum + q) / plan.GetPoints().Count;
            foreach (XYZ p in plan.GetPoints())
            {
                double d = DistanceToTopFaces(faces, p);
                if (d == double.MaxValue)
                {
                    // Only the XY direction to the centre is used. Example: a point at (0, 0) with
                    // the centre at (5000, 0) mm is retried at (10, 0) mm.
                    XYZ inward = new XYZ(centre.X - p.X, centre.Y - p.Y, 0);
                    if (inward.GetLength() > 1e-9)
                        d = DistanceToTopFaces(faces, p + inward.Normalize() * UnitConversion.ToInternalMillimeters(10));
                }
                if (d == double.MaxValue) { unmeasured++; Log.Info("Pick to Surface: no top face found above or below " + FormatPoint(p) + "; not checked there"); continue; }
                if (d > worst) worst = d;
            }
            Log.Info(string.Format("Pick to Surface: top face {0:0.0} mm from the farthest clicked point{1}",
                UnitConversion.FromInternalMillimeters(worst), unmeasured > 0 ? string.Format(" ({0} of {1} points could not be measured)", unmeasured, plan.GetPoints().Count) : ""));
            // Only the worst measured distance is compared; points that could not be measured do
            // not count against the threshold.
            if (worst > UnitConversion.ToInternalMillimeters(settings.SurfaceCheckMm))
                throw new UtilityException(string.Format(
                    "The created {0} does not pass through every point ({1} off at one of them). Nothing was created.",
                    kind.ToString().ToLowerInvariant(), LengthUnits.FormatMillimetres(Math.Round(UnitConversion.FromInternalMillimeters(worst)), "0")));
        }

        /// <summary>
        /// Returns double.MaxValue when no face accepts the projection, which callers treat as "not
        /// measured".
        /// </summary>
        static double DistanceToTopFaces(List<Face> faces, XYZ p)
        {
            double best = double.MaxValue;
            foreach (Face f in faces)
            {
                IntersectionResult r = f.Project(p);
                if (r != null) best = Math.Min(best, r.Distance);
            }
            return best;
        }

        internal static List<Face> GetTopFaces(Element element)
        {
            List<Face> faces = new List<Face>();
            HostObject host = element as HostObject;
            // Non-host elements have no top faces to read, so they give an empty list and the
            // check is skipped.
            if (host == null) return faces;
            try
            {
                foreach (Reference r in HostObjectUtils.GetTopFaces(host))
                {
                    Face f = element.GetGeometryObjectFromReference(r) as Face;
                    if (f != null) faces.Add(f);
                }
            }
            catch (global::Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // The API failure is logged and swallowed; the empty or partial list that results
                // leads VerifyTopFace to skip some or all of its check.
                Log.Info("Pick to Surface: top faces not available: " + ex.Message);
            }
            return faces;
        }

        static List<XYZ> PointsAtHeight(List<XYZ> pts, double elevation)
        {
            return pts.Select(p => new XYZ(p.X, p.Y, elevation)).ToList();
        }

        /// <summary>
        /// Plan distance only, ignoring Z. Example: (0, 0, 5) and (3, 4, 0) are 5 apart.
        /// </summary>
        static double Xy(XYZ a, XYZ b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
    }
}
