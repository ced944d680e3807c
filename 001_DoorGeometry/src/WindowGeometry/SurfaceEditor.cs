using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;

namespace WindowGeometry;

/// <summary>
/// Reshapes an existing floor, footprint roof, Toposolid or toposurface so that it follows
/// the picked points. A toposurface keeps its points: the ones near a pick are moved, the
/// picks away from them are added and the rest are deleted. A floor, roof or Toposolid is
/// made flat, its boundary sketch is edited and its slab shape is set from the points; a
/// footprint roof whose sketch cannot be edited is made again with the same type and
/// parameters and the old one is deleted. All of it is one undo step.
/// </summary>
public static partial class SurfaceEditor
{
    /// <summary>
    /// Spacing, in millimetres, at which curves are sampled into points
    /// </summary>
    private const double SampleSpacingMm = 300;

    /// <summary>
    /// Horizontal distance within which a slab vertex counts as lying at a pick
    /// </summary>
    private static readonly double ClickRadius = UnitConversion.ToInternalMillimeters(20);

    /// <summary>
    /// The kind of a surface TormeTia can edit, or null if the element is no such surface
    /// </summary>
	public static SurfaceKind? GetSurfaceKind(Element element)
    {
        if (element is Floor)
        {
            return SurfaceKind.Floor;
        }

        if (element is FootPrintRoof)
        {
            return SurfaceKind.Roof;
        }

        if (element is Toposolid or TopographySurface)
        {
            return SurfaceKind.Toposolid;
        }

        return null;
    }

    /// <summary>
    /// The name of an element's type (a floor's or a toposurface's), or "?" if it has none
    /// </summary>
	public static string GetTypeName(Element element)
    {
        var type = element.Document.GetElement(element.GetTypeId());
        return type?.Name ?? (element is TopographySurface ? "Toposurface" : "?");
    }

    /// <summary>
    /// The outline of a surface as it is now: its boundary in order around it and the points
    /// inside, at the heights of its top face, and the rings of its openings. A toposurface's
    /// boundary is the outline (seen from above) of its points
    /// </summary>
    public static OutlineBundle GetOutline(Element element)
    {
        var outline = new OutlineBundle();
        if (element is TopographySurface topographySurface)
        {
            var set = new PointSet(topographySurface.GetPoints(), 1, 0);
            outline.Boundary().AddRange(set.GetHullPoints());
            outline.Interior().AddRange(set.GetInsidePoints());
            return outline;
        }

        var sketch = element.Document.GetElement(GetSketchId(element) ?? ElementId.InvalidElementId) as Sketch;
        if (sketch == null)
        {
            outline.Warnings().Add("no sketch found");
            return outline;
        }

        var isCurved = false;
        var loops = sketch.Profile.Cast<CurveArray>().Select(curves => GetLoopPoints(curves.Cast<Curve>().ToList(), ref isCurved)).ToList();
        // the loop that encloses the most area is the boundary, the others are openings
        var boundary = loops.OrderByDescending(loop => new PointSet(loop, new List<XYZ>()).GetArea()).First();
        var faces = SurfaceBuilder.GetTopFaces(element);
        var centre = boundary.Aggregate(XYZ.Zero, (sum, point) => sum + point) / boundary.Count;
        XYZ AtTop(XYZ point)
        {
            var z = FindFaceElevation(faces, point, centre);
            return z == null ? point : new XYZ(point.X, point.Y, z.Value);
        }

        outline.Boundary().AddRange(boundary.Select(AtTop));
        outline.Openings().AddRange(loops.Where(loop => loop != boundary).Select(loop => (IList<XYZ>)loop.Select(AtTop).ToList()));
        var editor = GetSlabShapeEditor(element);
        if (editor != null && editor.IsEnabled)
        {
            outline.Interior().AddRange(editor.SlabShapeVertices.Cast<SlabShapeVertex>().Select(vertex => vertex.Position)
                .Where(position => !loops.SelectMany(loop => loop).Any(point => HorizontalDistance(point, position) <= ClickRadius)).Select(AtTop));
        }

        if (faces.Count == 0)
        {
            outline.Warnings().Add("no top face: the sketch's heights are used");
        }

        if (isCurved)
        {
            outline.Warnings().Add("curved edges are followed by points about " + SampleSpacingMm + " mm apart");
        }

        return outline;
    }

    /// <summary>
    /// Makes the outer loop of the sketch run through the boundary points (at the sketch's
    /// height) and keeps its other loops, the openings, as they are
    /// </summary>
    private static void EditBoundarySketch(Document document, ElementId sketchId, PointSet points, FitSettings fitSettings, FailureHandler failureHandler)
    {
        var sketch = (Sketch)document.GetElement(sketchId);
        var loops = sketch.Profile.Cast<CurveArray>().Select(curves => curves.Cast<Curve>().ToList()).ToList();
        var isCurved = false;
        var outer = loops.OrderByDescending(loop => new PointSet(GetLoopPoints(loop, ref isCurved), new List<XYZ>()).GetArea()).First();
        var plane = sketch.SketchPlane;
        var height = plane.GetPlane().Origin.Z;
        using var editScope = new SketchEditScope(document, "TormeTia: Edit Surface boundary");
        editScope.Start(sketchId);
        using (var transaction = new Transaction(document, "Edit Surface: boundary"))
        {
            failureHandler.Attach(transaction);
            transaction.Start();
            document.Delete(sketch.GetAllElements());
            var hull = points.GetHullPoints().Select(point => new XYZ(point.X, point.Y, height)).ToList();
            for (var index = 0; index < hull.Count; index++)
            {
                document.Create.NewModelCurve(Line.CreateBound(hull[index], hull[(index + 1) % hull.Count]), plane);
            }

            foreach (var curve in loops.Where(loop => loop != outer).SelectMany(loop => loop))
            {
                document.Create.NewModelCurve(curve, plane);
            }

            if (transaction.Commit() != TransactionStatus.Committed)
            {
                throw new UtilityException("Revit refused the new boundary: " + (failureHandler.LastError ?? "unknown reason") + " Nothing was changed.");
            }
        }

        editScope.Commit(failureHandler);
    }

    /// <summary>
    /// The points of one sketch loop, in order around it: a loop with a closed curve uses
    /// that curve's sampled points; otherwise the curves are joined end to end, a line adds
    /// its start point and any other curve is sampled about every SampleSpacingMm.
    /// isCurved is set when the loop is not made of lines only
    /// </summary>
    private static List<XYZ> GetLoopPoints(List<Curve> curves, ref bool isCurved)
    {
        var tolerance = UnitConversion.ToInternalMillimeters(1);
        var spacing = UnitConversion.ToInternalMillimeters(SampleSpacingMm);
        var points = new List<XYZ>();
        // a loop made of one closed curve (a circle or a closed spline): use its own points
        var closedCurve = curves.FirstOrDefault(curve => !curve.IsBound);
        if (closedCurve != null)
        {
            isCurved = true;
            points.AddRange(TessellateCurve(closedCurve, spacing));
            if (curves.Count > 1)
            {
                Log.Info(string.Format(
                    "Edit Surface: a loop with a closed curve and {0} other curve(s): the closed curve used",
                    curves.Count - 1));
            }

            return points;
        }

        // The walk starts from the first curve in the list; a loop with no curves would throw
        // here.
        var remaining = curves.ToList();
        var current = remaining[0];
        remaining.RemoveAt(0);
        var reversed = false;
        while (true)
        {
            if (current is not Line) { isCurved = true; }
            // A line adds only its start point, since the next curve's start repeats its end; any
            // other curve gets at least 2 samples, e.g. a 1000 mm arc at 300 mm spacing gives
            // ceil(3.33) = 4.
            var steps = current is Line ? 1 : Math.Max(2, (int)Math.Ceiling(current.Length / spacing));
            for (var step = 0; step < steps; step++)
            {
                var fraction = (double)step / steps;
                // Evaluating from 1 back to 0 when the curve was joined by its end point keeps the
                // points in order around the loop.
                points.Add(current.Evaluate(reversed ? 1 - fraction : fraction, true)); // joins end to end
            }

            var endPoint = current.GetEndPoint(reversed ? 0 : 1);
            // A curve joins when either end lies within 1 mm of the current end point; the first
            // such curve is taken, so a branching sketch follows whichever comes first in the
            // list.
            var nextIndex = remaining.FindIndex(curve =>
                curve.GetEndPoint(0).DistanceTo(endPoint) <= tolerance || curve.GetEndPoint(1).DistanceTo(endPoint) <= tolerance);
            if (nextIndex < 0)
            {
                break;
            }

            current = remaining[nextIndex];
            // The next curve is reversed when its start is not the point just reached, so its end
            // point joins instead.
            reversed = current.GetEndPoint(0).DistanceTo(endPoint) > tolerance;
            remaining.RemoveAt(nextIndex);
        }

        if (remaining.Count > 0)
        {
            Log.Info(string.Format(
                "Edit Surface: {0} sketch curve(s) of a loop did not join the others", remaining.Count));
        }

        return points;
    }

    /// <summary>
    /// The points of a closed curve (a circle, a full ellipse or a closed spline), taken in
    /// the curve's own direction, sampled about the given spacing apart: the arc length is
    /// not used (Curve.Length throws on some closed curves), so the length is taken from
    /// its radii, and at least 8 points are taken (64 when the length is unknown)
    /// </summary>
    internal static List<XYZ> TessellateCurve(Curve curve, double spacing)
    {
        // A non-cyclic closed curve is assumed to run over 0 to 2π.
        var period = curve.IsCyclic ? curve.Period : 2 * Math.PI;
        // An ellipse's length is approximated as π(a + b), e.g. radii 2 and 1 give about 9.42; a
        // spline gives 0 and falls back to 64 points.
        var length = curve switch { Arc arc => 2 * Math.PI * arc.Radius, Ellipse ellipse => Math.PI * (ellipse.RadiusX + ellipse.RadiusY), _ => 0 };
        // For example, a circle of radius 1 m at 300 mm spacing has a length of about 6283 mm and
        // gives ceil(20.9) = 21 points.
        var count = Math.Max(8, length > 0 ? (int)Math.Ceiling(length / spacing) : 64);
        var points = new List<XYZ>();
        for (var index = 0; index < count; index++)
        {
            // Evaluation is by raw parameter, not normalized, since a closed curve has no bound
            // end to normalize against.
            points.Add(curve.Evaluate(period * index / count, false)); // an end point a second time would give a hairline edge: the first closes the loop
        }

        return points;
    }

    /// <summary>
    /// The points of a curve: a bound curve as Revit tessellates it, a closed curve sampled
    /// about SampleSpacingMm apart by its parameter
    /// </summary>
    internal static IList<XYZ> GetCurvePoints(Curve curve) => curve.IsBound ? curve.Tessellate() : TessellateCurve(curve, UnitConversion.ToInternalMillimeters(SampleSpacingMm));

    /// <summary>
    /// A point on a boundary curve: the middle of it, or for a closed curve its start point
    /// </summary>
    internal static XYZ GetRepresentativePoint(Curve curve) => curve.IsBound ? curve.Evaluate(.5, true) : curve.Evaluate(0, false);

    /// <summary>
    /// The z of the first face hit by a vertical line through the point, or through a point
    /// 10 mm from it towards the other point, or null if no face is hit
    /// </summary>
    private static double? FindFaceElevation(List<Face> faces, XYZ point, XYZ towards)
    {
        var direction = new XYZ(towards.X - point.X, towards.Y - point.Y, 0);
        // The second probe, 10 mm towards the other point, catches a face when the vertical line
        // through the point itself runs along an edge and hits nothing.
        var probes = direction.GetLength() > 1e-9 ? new[] { point, point + direction.Normalize() * UnitConversion.ToInternalMillimeters(10) } : (new[] { point });
        // The probe line reaches 1000 m above and below the point, so a face farther away than
        // that is not found.
        var reach = UnitConversion.ToInternalMeters(1000);
        foreach (var probe in probes)
        {
            var line = Line.CreateBound(new XYZ(probe.X, probe.Y, probe.Z - reach), new XYZ(probe.X, probe.Y, probe.Z + reach));
            foreach (var face in faces)
            {
                IntersectionResultArray results = null;
                if (face.Intersect(line, out results) == SetComparisonResult.Overlap && results != null && results.Size > 0)
                {
                    // The first face in the list that overlaps wins, not the highest or the
                    // nearest one.
                    return results[0].XYZPoint.Z;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Edits the surface element so that it follows the points, in one transaction group.
    /// A toposurface gets its points moved, added and deleted; any other surface is made
    /// flat, its boundary sketch edited and its slab shape set from the points (a footprint
    /// roof whose sketch cannot be edited is made again). Returns a one-line summary of
    /// what was done; the id of the edited or new element is returned in elementId
    /// </summary>
    public static string EditSurface(UIDocument uiDocument, Element element, PointSet points, FitSettings fitSettings, out ElementId elementId)
    {
        var document = uiDocument.Document;
        var kind = GetSurfaceKind(element) ?? throw new UtilityException("This element cannot be edited by Edit Surface.");
        // Used in messages after a failure, so it is computed before anything can throw.
        var kindName = kind.ToString().ToLowerInvariant(); // the kind, as the messages name it
        // At least three hull points and 100 mm × 100 mm of area are needed; anything less is
        // refused before any transaction starts.
        if (points.GetHullPoints().Count < 3 || points.GetArea() < UnitConversion.ToInternalMillimeters(100) * UnitConversion.ToInternalMillimeters(100))
        {
            throw new UtilityException("The points do not span an area (seen from above). Click points around the surface.");
        }

        var failureHandler = new FailureHandler("Edit Surface");
        var stopwatch = Stopwatch.StartNew();
        string outcome;
        using var group = new TransactionGroup(document, "TormeTia: Edit Surface (" + kind + ")");
        group.Start();
        try
        {
            if (element is TopographySurface topographySurface)
            {
                EditTopographyPoints(document, topographySurface, points, failureHandler);
                elementId = element.Id;
                outcome = "edited in place";
            }
            else
            {
                elementId = ReshapeElement(document, element, kind, points, fitSettings, failureHandler, out var recreated);
                outcome = recreated ? "made again (the old one deleted)" : "edited in place";
            }

            // Assimilate merges the inner transactions into one undo entry; any exception before
            // it leaves the group started, for the catch blocks to roll back.
            group.Assimilate(); // so one Ctrl+Z removes all of it
        }
        catch (UtilityException)
        {
            RollBackIfOpen(group);
            throw;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            RollBackIfOpen(group);
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception is wrapped with a message that states nothing was changed, which
            // holds because the group is rolled back first.
            RollBackIfOpen(group);
            Log.LogError(exception, "Edit Surface");
            throw new UtilityException("Revit could not edit the " + kindName + " (" + exception.Message + "). Nothing was changed.");
        }

        Log.Info(string.Format("Edit Surface timing: {0:0} ms in all", stopwatch.Elapsed.TotalMilliseconds));
        return string.Format("{0} '{1}' (id {2}) {3}, {4} points, {5:0.0} m2", kindName,
            GetTypeName(document.GetElement(elementId)), RevitHelpers.GetIdValue(elementId), outcome, points.GetPoints().Count, points.GetArea() * Math.Pow(UnitConversion.FromInternalMeters(1), 2));
    }

    /// <summary>
    /// Rolls the transaction group back if it is still open
    /// </summary>
    private static void RollBackIfOpen(TransactionGroup group)
    {
        if (group.GetStatus() == TransactionStatus.Started)
        {
            group.RollBack();
        }
    }

    /// <summary>
    /// The edit of a floor, roof or Toposolid: make it flat, edit its boundary sketch, then
    /// set its level and slab shape from the points. A footprint roof whose sketch cannot
    /// be edited is made again instead (recreated is then true); for any other element
    /// that is refused
    /// </summary>
    private static ElementId ReshapeElement(Document document, Element element, SurfaceKind kind, PointSet points, FitSettings fitSettings, FailureHandler failureHandler, out bool recreated)
    {
        recreated = false;
        // Checked before any transaction, so an element that cannot be shaped is refused with
        // nothing changed.
        if (GetSlabShapeEditor(element) == null)
        {
            throw new UtilityException("This " + kind.ToString().ToLowerInvariant()
                + " cannot be shaped (no Modify Sub Elements). Nothing was changed.");
        }

        using (var flatTransaction = new Transaction(document, "Edit Surface: flat"))
        {
            failureHandler.Attach(flatTransaction);
            flatTransaction.Start();
            // The editor is fetched again inside the transaction rather than reused from the check
            // above.
            var flatEditor = GetSlabShapeEditor(element);
            if (flatEditor.IsEnabled)
            {
                // Resetting first lets the boundary sketch be edited without the old vertex
                // heights getting in the way.
                flatEditor.ResetSlabShape(); // back to the flat base surface
            }

            CommitOrThrow(flatTransaction, failureHandler, kind, "making it flat");
        }

        var sketchId = GetSketchId(element);
        string sketchError = null;
        if (sketchId == null || sketchId == ElementId.InvalidElementId)
        {
            sketchError = "no sketch found";
        }
        else
        {
            try
            {
                EditBoundarySketch(document, sketchId, points, fitSettings, failureHandler);
            }
            catch (Exception exception) when (element is FootPrintRoof && exception is not Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                sketchError = exception.Message;
            }
        }

        if (sketchError != null)
        {
            // only a footprint roof is made again when its sketch cannot be edited
            if (element is not FootPrintRoof)
            {
                throw new UtilityException("The boundary of this " + kind.ToString().ToLowerInvariant()
                    + " cannot be edited (" + sketchError + "). Nothing was changed.");
            }

            Log.Info("Edit Surface: the roof's sketch could not be edited (" + sketchError + "): the roof is made again");
            recreated = true;
            return RecreateRoof(document, element as FootPrintRoof, points, fitSettings, failureHandler);
        }

        using (var shapeTransaction = new Transaction(document, "Edit Surface: shape"))
        {
            failureHandler.Attach(shapeTransaction);
            shapeTransaction.Start();
            if (element is FootPrintRoof roof)
            {
                // Slope-defining edges would tilt the roof away from the picked elevations, so
                // they are turned off before the shape is set.
                ClearSlopeDefinitions(roof);
            }

            // The regenerate makes the new sketch and level visible to the slab shape editor
            // before vertices are added.
            document.Regenerate();
            var baseElevation = points.GetBaseElevation();
            SurfaceBuilder.SetElevation(document, element, baseElevation, GetElevationParameter(element));
            var shapeEditor = GetSlabShapeEditor(element);
            SurfaceBuilder.ShapeSlabVertices(document, element, shapeEditor, points, baseElevation);
            // The regenerate makes the vertices added by ShapeSlabVertices appear in
            // SlabShapeVertices before the remaining ones are set.
            document.Regenerate();
            // Vertex offsets are relative to the base elevation, so they are set only after
            // SetElevation.
            ApplyVertexElevations(document, shapeEditor, points, baseElevation);
            SurfaceBuilder.VerifyTopFace(element, points, kind, fitSettings);
            Log.Info(string.Format(
                "Edit Surface: {0} id {1} reshaped, {2} points ({3} on the boundary, {4} inside, {5} duplicate click(s), {6} too close to the edge left out)",
                kind, RevitHelpers.GetIdValue(element.Id), points.GetPoints().Count, points.GetHullPoints().Count, points.GetInsidePoints().Count, points.GetDuplicateCount(), points.GetNearEdgeCount()));
            CommitOrThrow(shapeTransaction, failureHandler, kind, "shaping it");
        }

        return element.Id;
    }

    /// <summary>
    /// Sets every slab vertex that lies at no pick (within ClickRadius, seen from above):
    /// onto the nearest reference point within ClickRadius if one is given, else to the
    /// picks' elevations averaged by the inverse square of the horizontal distance
    /// </summary>
    internal static void ApplyVertexElevations(Document document, SlabShapeEditor editor, PointSet points, double baseElevation, IList<XYZ> referencePoints = null)
    {
        var adjusted = 0;
        var vertices = editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
        foreach (var vertex in vertices)
        {
            var position = vertex.Position;
            // A vertex within ClickRadius of a pick is skipped, since it was already set from that
            // pick.
            if (!points.GetPoints().Any(point => HorizontalDistance(point, position) <= ClickRadius))
            {
                var reference = referencePoints == null
                    ? null
                    : referencePoints.Where(point => HorizontalDistance(point, position) <= ClickRadius)
                        .OrderBy(point => HorizontalDistance(point, position)).FirstOrDefault();
                if (reference != null)
                {
                    // An offset below 1e-6 is not written, but the vertex still counts as
                    // adjusted.
                    if (Math.Abs(reference.Z - baseElevation) > 1e-6)
                    {
                        editor.ModifySubElement(vertex, reference.Z - baseElevation);
                    }

                    adjusted++;
                }
                else
                {
                    double weightSum = 0, weightedZ = 0;
                    foreach (var point in points.GetPoints())
                    {
                        // The distance is clamped at 1e-6 so a pick at the vertex cannot divide by
                        // zero. For example, picks at 1 m (z 10) and 2 m (z 20) give weights 1 and
                        // 0.25, so z = (10 + 5) / 1.25 = 12.
                        var distance = Math.Max(HorizontalDistance(point, position), 1e-6);
                        var weight = 1 / (distance * distance);
                        weightSum += weight;
                        weightedZ += weight * point.Z;
                    }

                    var elevation = weightedZ / weightSum;
                    if (Math.Abs(elevation - baseElevation) > 1e-6)
                    {
                        editor.ModifySubElement(vertex, elevation - baseElevation);
                    }

                    adjusted++;
                }
            }
        }

        if (adjusted > 0)
        {
            document.Regenerate();
            Log.Info(string.Format(
                "Edit Surface: {0} vertex(es) not at a click (corners of kept holes) set from the clicks around them",
                adjusted));
        }
    }

    /// <summary>
    /// Makes the footprint roof again from the points, with the same type, on its level (or
    /// the level found at the lowest point), copies its parameters onto the new roof and
    /// deletes the old one
    /// </summary>
	private static ElementId RecreateRoof(Document document, FootPrintRoof roof, PointSet points, FitSettings fitSettings, FailureHandler failureHandler)
    {
        using var transaction = new Transaction(document, "Edit Surface: roof made again");
        failureHandler.Attach(transaction);
        transaction.Start();
        // If the roof's level is not found, the level is looked up by the lowest point's
        // elevation; a null result would fail when the level name is logged.
        var level = (document.GetElement(roof.LevelId) as Level) ?? LevelFinder.FindLevelByElevation(document, points.GetMinZ());
        var symbol = new SymbolReference(roof.GetTypeId(), GetTypeName(roof));
        var newRoof = SurfaceBuilder.CreateRoof(document, symbol, points, level, null);
        // Parameters are copied before the old roof is deleted, while both roofs still exist.
        var copied = CopyParameters(roof, newRoof);
        var oldId = roof.Id;
        document.Delete(oldId);
        document.Regenerate();
        SurfaceBuilder.VerifyTopFace(newRoof, points, SurfaceKind.Roof, fitSettings);
        Log.Info(string.Format(
            "Edit Surface: roof id {0} made again as id {1} (type '{2}', level '{3}', {4} parameter(s) copied)",
            RevitHelpers.GetIdValue(oldId), RevitHelpers.GetIdValue(newRoof.Id), symbol.Name(), level.Name, copied));
        CommitOrThrow(transaction, failureHandler, SurfaceKind.Roof, "making it again");
        return newRoof.Id;
    }

    /// <summary>
    /// Copies the writable text parameters, and the two slope parameters, of the source
    /// element onto the target when the target has a writable parameter of the same
    /// storage type; a refusal is logged. Returns the number of parameters copied
    /// </summary>
    internal static int CopyParameters(Element source, Element target)
    {
        int copied = 0;
        foreach (Parameter parameter in source.Parameters)
        {
            var definition = parameter.Definition;
            if (!parameter.HasValue || parameter.IsReadOnly)
            {
                continue;
            }

            var isSlopeParameter = definition is InternalDefinition internalDefinition
                && (internalDefinition.BuiltInParameter == BuiltInParameter.CURVE_IS_SLOPE_DEFINING
                    || internalDefinition.BuiltInParameter == BuiltInParameter.ROOF_SLOPE);
            if (parameter.StorageType != StorageType.String && !isSlopeParameter)
            {
                continue;
            }

            // a shared parameter is found by its GUID, any other by its definition
            var targetParameter = parameter.IsShared ? target.get_Parameter(parameter.GUID) : target.get_Parameter(definition);
            if (targetParameter == null || targetParameter.IsReadOnly || targetParameter.StorageType != parameter.StorageType)
            {
                continue;
            }

            try
            {
                if (parameter.StorageType == StorageType.String)
                {
                    targetParameter.Set(parameter.AsString());
                }
                else
                {
                    // The slope parameters are copied by ElementId only when they are not text; a
                    // slope stored as a number is skipped by the storage-type check above.
                    targetParameter.Set(parameter.AsElementId());
                }

                copied++;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
            {
                Log.Info("Edit Surface: parameter '" + definition.Name + "' not copied: " + exception.Message);
            }
        }

        return copied;
    }

    private static void EditTopographyPoints(Document document, TopographySurface surface, PointSet points, FailureHandler failureHandler)
	{
        // an existing point within this distance of a pick (seen from above) is moved to
        // the pick's elevation, otherwise the pick is added as a new point; existing points
        // no pick moved are deleted
        var matchDistance = UnitConversion.ToInternalMillimeters(5);
        using var editScope = new TopographyEditScope(document, "TormeTia: Edit Surface topo");
        editScope.Start(surface.Id);
        using (var transaction = new Transaction(document, "Edit Surface: topo points"))
        {
            transaction.Start();
            var existing = surface.GetPoints().ToList();
            var kept = new List<XYZ>();
            var added = new List<XYZ>();
            foreach (var point in points.GetPoints())
            {
                // Each existing point matches at most one pick; a second pick near the same point
                // is added as a new point instead.
                var nearest = existing.Where(candidate => !kept.Contains(candidate)).OrderBy(candidate => HorizontalDistance(candidate, point)).FirstOrDefault();
                if (nearest != null && HorizontalDistance(nearest, point) <= matchDistance)
                {
                    kept.Add(nearest);
                    surface.ChangePointElevation(nearest, point.Z);
                }
                else
                {
                    added.Add(point);
                }
            }

            // Points are added before the unmatched ones are deleted, so the surface keeps enough
            // points throughout.
            if (added.Count > 0)
            {
                surface.AddPoints(added);
            }

            var deleted = existing.Where(candidate => !kept.Contains(candidate)).ToList();
            if (deleted.Count > 0)
            {
                surface.DeletePoints(deleted);
            }

            Log.Info(string.Format(
                "Edit Surface: toposurface id {0}: {1} point(s) kept and moved, {2} added, {3} deleted",
                RevitHelpers.GetIdValue(surface.Id), kept.Count, added.Count, deleted.Count));
            transaction.Commit();
        }

        // Failures are reported to the handler when the edit scope commits, so its last error is
        // checked after the commit, not after the transaction.
        editScope.Commit(failureHandler);
        if (failureHandler.LastError != null)
        {
            throw new UtilityException("Revit refused the new topo points: " + failureHandler.LastError + " Nothing was changed.");
        }
    }

    /// <summary>
    /// The slab shape editor of a floor, a roof or a Toposolid, or null
    /// </summary>
    internal static SlabShapeEditor GetSlabShapeEditor(Element element) =>
        element is Floor floor ? SurfaceBuilder.GetFloorShapeEditor(floor) : element is RoofBase roof ? SurfaceBuilder.GetRoofShapeEditor(roof) : (element as Toposolid)?.GetSlabShapeEditor();

    /// <summary>
    /// The id of the sketch (a floor's or Toposolid's sketch, or the first sketch that
    /// depends on any other element) that defines the element's shape, or null if it has none
    /// </summary>
    private static ElementId GetSketchId(Element element)
    {
        if (element is Floor floor)
        {
            return floor.SketchId;
        }

        return element is Toposolid toposolid
            ? toposolid.SketchId
            : element.GetDependentElements(new ElementClassFilter(typeof(Sketch))).FirstOrDefault();
    }

    /// <summary>
    /// The element's height-offset-from-level parameter: a floor's, a Toposolid's, or
    /// otherwise a roof's
    /// </summary>
    private static BuiltInParameter GetElevationParameter(Element element)
	{
        if (element is Floor)
        {
            return BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM;
        }

        return element is Toposolid
            ? BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM
            : BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM;
    }

	/// <summary>
    /// Turns off slope definition on every profile curve of the roof
    /// </summary>
    private static void ClearSlopeDefinitions(FootPrintRoof roof)
    {
        var profiles = roof.GetProfiles();
        foreach (var profile in profiles)
        {
            var curves = (ModelCurveArray)profile;
            foreach (var item in curves)
            {
                var curve = (ModelCurve)item;
                if (roof.get_DefinesSlope(curve))
                {
                    roof.set_DefinesSlope(curve, false);
                }
            }
        }
    }

    private static void CommitOrThrow(Transaction transaction, FailureHandler failureHandler, SurfaceKind kind, string step)
    {
        // A commit that does not return Committed (for example, one the failure handler rolled
        // back) becomes a UtilityException with the handler's last error.
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new UtilityException("Revit refused the " + kind.ToString().ToLowerInvariant() + " while " + step + ": "
                + (failureHandler.LastError ?? "unknown reason") + " Nothing was changed.");
        }
    }

    /// <summary>
    /// The point projected onto the plane along its normal
    /// </summary>
    private static XYZ ProjectToPlane(Plane plane, XYZ point)
    {
        var normal = plane.Normal;
        // The point minus its signed distance along the unit normal; this assumes the normal has
        // length 1.
        return point - (normal * normal.DotProduct(point - plane.Origin));
    }

    private static double HorizontalDistance(XYZ first, XYZ second) => Math.Sqrt(((first.X - second.X) * (first.X - second.X)) + ((first.Y - second.Y) * (first.Y - second.Y)));
}
