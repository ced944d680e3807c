using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Commands;
using Framing;
using WindowGeometry;

namespace TrimMep;

/// <summary>
/// View Range command: reads the view range of the active plan view, shows it in a
/// window and, when the window is confirmed, writes it to the checked views in one
/// transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ViewRangeCommand : RevitCommandBase
{
    /// <summary>
    /// Reads the active plan view, shows the window to edit the view range and writes it back. Nothing is written when the window is cancelled.
    /// </summary>
    protected override Result ExecuteCore(UIApplication uIApplication)
    {
        UIDocument uIDocument = uIApplication.ActiveUIDocument;
        if (uIDocument == null)
        {
            throw new UtilityException("Open a project first.");
        }
        Document document = uIDocument.Document;
        ViewPlan view = uIDocument.ActiveView as ViewPlan;
        // Area plans are refused, and plans without an associated level are refused too.
        if (view == null || view.GenLevel == null || view.ViewType == ViewType.AreaPlan)
        {
            throw new UtilityException("Open a floor plan, ceiling plan or structural plan, then press View Range.");
        }
        Stopwatch stopwatch = Stopwatch.StartNew();
        PlanViewRangeSettings settings = PlanViewRangeSettings.FromViewPlan(document, view);
        string format = "View Range: '{0}' ({1}), {2} levels, {3} other views; read in {4:0} ms; now {5}";
        ViewRangeWindow window;
        string result;
        // Other-view count subtracts one, assuming the settings' view list includes the active
        // view.
        Log.Info(string.Format(format, view.Name, view.ViewType, settings.Levels.Count, settings.Views.Count - 1, stopwatch.Elapsed.TotalMilliseconds, Describe(settings)));
        window = new ViewRangeWindow(settings);
        // Owning the window by Revit's main window keeps the dialog above Revit while it is modal.
        new System.Windows.Interop.WindowInteropHelper(window).Owner = uIApplication.MainWindowHandle;
        if (!window.ShowDialog().GetValueOrDefault())
        {
            return Result.Cancelled;
        }
        // All checked views are changed in one transaction, so one undo reverts them together.
        using (Transaction transaction = new Transaction(document, "TormeTia: View Range"))
        {
            transaction.Start();
            result = settings.ApplyToViews(document, window.GetCheckedIds());
            transaction.Commit();
        }
        Log.Info("View Range: " + Describe(settings) + " -> " + result);
        TaskDialog.Show("View Range", result);
        return Result.Succeeded;
    }

    /// <summary>
    /// Returns the view range entries as a single line of text, for tracing what a change is about to write.
    /// </summary>
    private static string Describe(PlanViewRangeSettings settings)
    {
        // Builds entries for the four view-range planes in PlaneNames order; an "unlimited" entry
        // has no offset, others show the offset rounded to a whole number.
        string value = "";
        for (int i = 0; i < 4; i++)
        {
            value = value + PlanViewRangeSettings.PlaneNames[i] + " " + settings.Ranges[i].LevelKind + ((settings.Ranges[i].LevelKind == "unlimited") ? "" : (" " + settings.Ranges[i].Offset.ToString("0"))) + ((i < 3) ? ", " : "");
        }
        return value;
    }
}
