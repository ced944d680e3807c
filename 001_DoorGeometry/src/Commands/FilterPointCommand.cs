/*
 * Holds two commands that act on the point clouds of the view. Filter Point picks a crossing box
 * in a 3D view and asks for a filter mode. It then uses one transaction to call
 * PointFilter.DeleteFilterCopies and apply that mode to each cloud that is not a filter copy. The
 * id list from DeleteFilterCopies is saved only after a commit Revit accepts. Reset Points calls
 * DeleteFilterCopies in its own transaction and saves the list it returns.
 */
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace Commands;

/// <summary>
/// Filters the point clouds of the active 3D view to a dragged rectangle: the chosen
/// filter mode is applied to every cloud, and nothing is changed when the region holds
/// no points.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FilterPointCommand : RevitCommandBase
{
    private const string Caption = "Filter Point";

    protected override Result ExecuteCore(UIApplication app)
    {
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;
        // Template views and non-3D views are refused before any pick, because the crossing box
        // and the PointFilter are both built from this 3D view.
        if (uidoc.ActiveView is not View3D view || view.IsTemplate)
            throw new UtilityException("Open a 3D view that shows the point cloud, then run Filter Point.");
        var settings = FitSettings.Load();
        var clouds = PipeFitPicker.GetPointCloudInstances(doc, view);
        if (clouds.Count == 0)
            throw new UtilityException("The current view shows no point cloud.");
        PickedBox region;
        // The pick session is started with its last argument false and is disposed as soon as the
        // box is picked, before the mode dialog opens.
        using (PipeFitPicker.StartPickSession(uidoc, clouds, settings, false))
            region = uidoc.Selection.PickBox(PickBoxStyle.Crossing,
                "Filter Point  ·  Drag a rectangle over the points (click 2 opposite corners; Esc to cancel)");
        Log.Info(
            $"Filter Point: rectangle from {FormatPoint(region.Min)} to {FormatPoint(region.Max)} mm; view '{view.Name}', " +
            $"{(view.IsPerspective ? "perspective" : "orthographic")}, {clouds.Count} cloud(s), action now {
                string.Join("/", clouds.Select(c => c.FilterAction.ToString()).Distinct())}");

        // The filter is built before the dialog, but no transaction has started yet, so a null
        // mode from Cancel leaves the model as it was.
        var f = new PointFilter(view, region.Min, region.Max);
        var mode = PointFilterWindow.Show(app.MainWindowHandle);
        if (mode is null)
            return Result.Cancelled;
        // Clouds that PointFilter reports as filter copies are left out, so they are not filtered
        // again.
        var point = clouds.Where(c => !PointFilter.IsFilterCopy(c)).ToList();
        var failures = new List<string>();
        int applied = 0;
        string? blocked = null;
        // The handler must be attached before Start. If Revit reports an error at commit, it rolls
        // back and keeps the text for the message thrown below.
        var handler = new FailureCommitPreprocessor();
        using (var t = new Transaction(doc, "TormeTia: Filter Point"))
        {
            var fo = t.GetFailureHandlingOptions();
            fo.SetFailuresPreprocessor(handler);
            t.SetFailureHandlingOptions(fo);
            t.Start();
            PointFilter.DeleteFilterCopies(doc, out var tryCloudIds);
            foreach (var cloud in point)
            {
                // A negative r means the region held no points of that cloud; otherwise r is a
                // sampled count that is only logged. For example, cloud A with r = 1200 and cloud
                // B with r = -1 give applied = 1, so Commit is tried.
                int r = f.ApplyFilter(doc, cloud, mode.Value, UnitConversion.ToInternalMillimeters(settings.FilterCopyOffsetMm));
                failures.Add($"{cloud.Name}: {(r < 0 ? "no points in the region, not changed" : $"done, about {r} points shown (sample)")}");
                if (r >= 0) applied++;
            }
            // With no cloud changed, the transaction is rolled back, which also undoes the
            // DeleteFilterCopies call; the error for an empty region is thrown after the log
            // lines.
            if (applied > 0)
                if (t.Commit() == TransactionStatus.Committed)
                    PointFilter.SaveCopyIds(doc, tryCloudIds);
                else
                    blocked = handler.GetFailureDescription() ?? "unknown reason";
            else
                t.RollBack();
        }
        foreach (var line in failures)
            Log.Info("Filter Point result: " + line);
        // blocked is checked first, because a refused commit still has applied > 0 yet changed
        // nothing.
        if (blocked is not null)
            throw new UtilityException("Revit refused the change: " + blocked + " Nothing was changed.");
        if (applied == 0)
            throw new UtilityException("The selected region holds no points of the point cloud. Drag the rectangle over the points.");
        uidoc.RefreshActiveView();
        return Result.Succeeded;
    }

    /// <summary>
    /// Converts internal feet to whole millimetres for the log line.
    /// </summary>
    private static string FormatPoint(XYZ p) =>
        $"({UnitConversion.FromInternalMillimeters(p.X):0}, {UnitConversion.FromInternalMillimeters(p.Y):0}, {UnitConversion.FromInternalMillimeters(p.Z):0})";
}

/// <summary>Removes the point filters made by Filter Point, so all points are shown again.</summary>
[Transaction(TransactionMode.Manual)]
public class ResetPointsCommand : RevitCommandBase
{
    protected override Result ExecuteCore(UIApplication app)
    {
        var doc = app.ActiveUIDocument.Document;
        int touched;
        List<string> failures;
        using (var t = new Transaction(doc, "TormeTia: Reset Points"))
        {
            t.Start();
            // touched is the count DeleteFilterCopies returns; when it is zero, the dialog below
            // reports that no cloud had a filter.
            touched = PointFilter.DeleteFilterCopies(doc, out failures);
            t.Commit();
            PointFilter.SaveCopyIds(doc, failures);
        }
        Log.Info("Reset Points: " + touched + " point cloud(s) had a filter");
        app.ActiveUIDocument.RefreshActiveView();
        Autodesk.Revit.UI.TaskDialog.Show("Filter Point",
            touched > 0
                ? $"All points are shown again ({touched} change(s))."
                : "No point cloud had a filter.");
        return Result.Succeeded;
    }
}
