using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Commands;

/// <summary>
/// "Pipe Run (test)": helpers for finding the existing pipe at a picked point.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class PipeRunTools : RevitCommandBase
{
    const string TransactionName = "Pipe Run (test)";

    /// <summary>
    /// Picks a point on one pipe and a point on another, and runs a pipe of the first one's type,
    /// system and level between their midpoints.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
        var uiDocument = app.ActiveUIDocument;
        var document = uiDocument.Document;
        var first = FindPipeAt(document, uiDocument.Selection.PickObject(ObjectType.PointOnElement, "Pick a point on the first pipe").GlobalPoint, null);
        if (first == null)
            return Result.Cancelled;
        var second = FindPipeAt(document, uiDocument.Selection.PickObject(ObjectType.PointOnElement, "Pick a point on the second pipe").GlobalPoint, first);
        if (second == null)
            return Result.Cancelled;
        using var transaction = new Transaction(document, TransactionName);
        transaction.Start();
        var systemTypeId = first.MEPSystem?.GetTypeId() ?? new FilteredElementCollector(document).OfClass(typeof(PipingSystemType)).FirstElementId();
        Pipe.Create(document, systemTypeId, first.GetTypeId(), first.LevelId, Midpoint(first), Midpoint(second));
        transaction.Commit();
        return Result.Succeeded;
    }

    /// <summary>
    /// The pipe whose centreline passes closest to the point (within its radius, at least 30 mm),
    /// ignoring points within 50 mm of a pipe end and the excluded pipe.
    /// </summary>
    static MEPCurve? FindPipeAt(Document document, XYZ point, MEPCurve? exclude)
    {
        // The 500 mm box is only a coarse prefilter by bounding box; the real acceptance test is
        // the radius check below.
        var searchRadius = UnitConversion.ToInternalMillimeters(500);
        var searchBox = new Outline(
            point - new XYZ(searchRadius, searchRadius, searchRadius),
            point + new XYZ(searchRadius, searchRadius, searchRadius));
        MEPCurve? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var element in new FilteredElementCollector(document)
                     .OfClass(typeof(Pipe))
                     .WherePasses(new BoundingBoxIntersectsFilter(searchBox)))
        {
            if (exclude != null && element.Id == exclude.Id)
                continue;
            // Only straight pipes are measured; curved or unlocated ones are skipped because the
            // projection below assumes a line.
            if (element.Location is not LocationCurve location || location.Curve is not Line line)
                continue;

            var along = (point - line.GetEndPoint(0)).DotProduct(line.Direction);
            var endMargin = UnitConversion.ToInternalMillimeters(50);
            // Points within 50 mm of either end are skipped, so a pick at a joint or fitting does
            // not snap to the pipe end; a pipe shorter than 100 mm can never match.
            if (along < endMargin || along > line.Length - endMargin)
                continue;

            var offset = (point - (line.GetEndPoint(0) + line.Direction * along)).GetLength();
            var diameter = element.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            var radius = diameter == null ? 0 : diameter.AsDouble() / 2;
            // The tolerance is the pipe's outer radius but never below 30 mm, so thin pipes stay
            // pickable; a 20 mm pipe still accepts points 30 mm from its axis.
            if (offset <= Math.Max(radius, UnitConversion.ToInternalMillimeters(30)) && offset < nearestDistance)
            {
                nearest = (MEPCurve)element;
                nearestDistance = offset;
            }
        }
        return nearest;
    }

    /// <summary>The midpoint of the pipe's centreline.</summary>
    static XYZ Midpoint(MEPCurve pipe)
    {
        // Assumes the pipe has a curve location; a pipe without one throws here.
        var curve = ((LocationCurve)pipe.Location).Curve;
        return (curve.GetEndPoint(0) + curve.GetEndPoint(1)) / 2;
    }
}
