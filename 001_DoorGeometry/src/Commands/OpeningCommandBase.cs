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
    private const int MaxPointCount = 600000;

    protected abstract OpeningKind GetOpeningKind();

    private string TestLabel => GetOpeningKind() + " (test)";

    private void ListTypes(Document doc)
    {
        // Any kind other than Door lists the Windows category.
        var category = GetOpeningKind() == OpeningKind.Door ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
        var types = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(category)
            .Cast<FamilySymbol>()
            .OrderBy(s => s.FamilyName)
            .ThenBy(s => s.Name)
            .ToList();
        // At most 80 types are listed; a trailing "..." marks more.
        Log.Info($"{TestLabel}: {types.Count} {GetOpeningKind().ToString().ToLowerInvariant()} type(s) in the project{
            (types.Count == 0 ? "" : ":\n  " + string.Join("\n  ", types.Take(80).Select(DescribeType)) + (types.Count > 80 ? "\n  ..." : ""))}");
    }

    private static string DescribeType(FamilySymbol s) =>
        $"'{s.FamilyName}' : '{s.Name}'  {FormatParameter(s, "Width")} x {FormatParameter(s, "Height")}";

    private static string FormatParameter(FamilySymbol s, string p)
    {
        // Tries built-in parameter names for doors, windows and families in turn; names that are
        // not members of the enum are skipped.
        foreach (var n in new[] { "DOOR_" + p.ToUpperInvariant(), "WINDOW_" + p.ToUpperInvariant(),
             "FAMILY_" + p.ToUpperInvariant() + "_PARAM" })
        {
            // Only a Double parameter that holds a value is used.
            if (Enum.TryParse(n, out BuiltInParameter bp) && s.get_Parameter(bp) is { StorageType: StorageType.Double } par0 && par0.HasValue)
            {
                return LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(par0.AsDouble()), "0");
            }
        }
        // Falls back to a parameter looked up by name; unlike the built-in case, HasValue is not
        // checked here.
        if (s.LookupParameter(p) is { StorageType: StorageType.Double } par)
        {
            return LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(par.AsDouble()), "0");
        }
        // A dash is shown when no length parameter is found.
        return "-";
    }
}
