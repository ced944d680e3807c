/*
 * Provides a test command for door and window openings. One click on the scan gives a point sample
 * around it, which is thinned and passed to the opening detector; the result is shown in a dialog.
 * The project's door or window types are logged too, each with its width and height. A subclass
 * only chooses the kind, and that kind sets the label, the category that is listed and the kind
 * the found opening is compared with.
 */
using App.Commands;
using Autodesk.Revit.DB;
using TormeTia.Core.Fitting.Opening;
using WindowGeometry;

namespace Commands;

/// <summary>
/// Base of the door and window opening commands; the opening kind decides which
/// family types are listed.
/// </summary>
public abstract class OpeningCommandBase : RevitCommandBase
{
    private const double Tolerance = 0.01;
    /// <summary>
    /// This caps the number of points passed to the detector; the stride below enforces it.
    /// </summary>
    private const int MaxPointCount = 600000;

    protected abstract OpeningKind GetOpeningKind();

    /// <summary>
    /// The label serves as the prompt prefix, the log prefix and the dialog title, for example
    /// "Door (test)".
    /// </summary>
    private string TestLabel => GetOpeningKind() + " (test)";

    /// <summary>
    /// One click inside a door or window opening of the scan: the opening found there is shown, and logged
    /// with the project's types of the kind.
    /// </summary>
    protected override Autodesk.Revit.UI.Result ExecuteCore(Autodesk.Revit.UI.UIApplication app)
    {
        var uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
        var settings = TormeTia.Revit.Infrastructure.FitSettings.Load();
        var clouds = DoorGeometry.PipeFitPicker.GetPointCloudInstances(uidoc.Document, uidoc.ActiveView);
        if (clouds.Count == 0)
            throw new UtilityException("The current view shows no point cloud. Open a view where the scan is visible.");
        XYZ click;
        using (var session = DoorGeometry.PipeFitPicker.StartPickSession(uidoc, clouds, settings))
            click = DoorGeometry.PipeFitPicker.PickFitPoint(uidoc, clouds, settings, TestLabel + "  ·  Click inside the opening (Esc to stop)", 1, session);
        var at = DoorGeometry.PipeFitPicker.ToMetres(click);
        // The click is given as both ends of the sampler's segment, with 2.5 as the sampler's last
        // argument.
        var points = DoorGeometry.PipeFitPicker.CreateSampler(clouds, settings)(at, at, 2.5);
        // A dense scan is thinned to at most MaxPointCount points, every n-th kept.
        var stride = Math.Max(1, (points.Count + MaxPointCount - 1) / MaxPointCount);
        // The stride is a ceiling division. For example, 1,500,000 points give (1,500,000 +
        // 599,999) / 600,000 = 3, so indices 0, 3, 6 and so on are kept, 500,000 points in all.
        // With 600,000 points or fewer the stride is 1 and every point is kept.
        var found = BoxFitting.OpeningDetector.Detect(at, points.Where((_, index) => index % stride == 0).ToList());
        Log.Info($"{TestLabel}: {(found.Found ? $"{found.Kind} {found.OpeningWidth * 1000:0} x {found.OpeningHeight * 1000:0} mm" : found.ProblemText)} | {string.Join(" | ", found.Notes)}");
        // The types are logged even when no opening is found, before the error is thrown.
        ListTypes(uidoc.Document);
        if (!found.Found)
            throw new UtilityException(found.ProblemText);
        // The wall thickness is omitted when the detector gives NaN. An opening of the other kind
        // is still shown, with a "not a door" or "not a window" note added.
        Autodesk.Revit.UI.TaskDialog.Show(TestLabel, $"{found.Kind}: {LengthUnits.FormatMillimetres(found.OpeningWidth * 1000)} x {LengthUnits.FormatMillimetres(found.OpeningHeight * 1000)}"
            + (double.IsNaN(found.WallThickness) ? "" : $", in a wall of {LengthUnits.FormatMillimetres(found.WallThickness * 1000)}")
            + (found.Kind == GetOpeningKind() ? "" : $" (not a {GetOpeningKind().ToString().ToLowerInvariant()})"));
        return Autodesk.Revit.UI.Result.Succeeded;
    }

    private void ListTypes(Document doc)
    {
        // Any kind other than Door lists window types.
        var category = GetOpeningKind() == OpeningKind.Door ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
        var types = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(category)
            .Cast<FamilySymbol>()
            .OrderBy(s => s.FamilyName)
            .ThenBy(s => s.Name)
            .ToList();
        // At most 80 types are written, one per line, followed by "..." when there are more.
        Log.Info($"{TestLabel}: {types.Count} {GetOpeningKind().ToString().ToLowerInvariant()} type(s) in the project{
            (types.Count == 0 ? "" : ":\n  " + string.Join("\n  ", types.Take(80).Select(DescribeType)) + (types.Count > 80 ? "\n  ..." : ""))}");
    }

    private static string DescribeType(FamilySymbol s) =>
        $"'{s.FamilyName}' : '{s.Name}'  {FormatParameter(s, "Width")} x {FormatParameter(s, "Height")}";

    /// <summary>
    /// For "Width", tries DOOR_WIDTH, WINDOW_WIDTH and FAMILY_WIDTH_PARAM in that order, skipping
    /// any name that is not a BuiltInParameter. It then falls back to a parameter named p and
    /// returns "-" when none holds a double.
    /// </summary>
    private static string FormatParameter(FamilySymbol s, string p)
    {
        foreach (var n in new[] { "DOOR_" + p.ToUpperInvariant(), "WINDOW_" + p.ToUpperInvariant(),
             "FAMILY_" + p.ToUpperInvariant() + "_PARAM" })
        {
            if (Enum.TryParse(n, out BuiltInParameter bp) && s.get_Parameter(bp) is { StorageType: StorageType.Double } par0 && par0.HasValue)
            {
                // Converts internal feet to millimetres, formatted with no decimals.
                return LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(par0.AsDouble()), "0");
            }
        }
        if (s.LookupParameter(p) is { StorageType: StorageType.Double } par)
        {
            return LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(par.AsDouble()), "0");
        }
        return "-";
    }
}
