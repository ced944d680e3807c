/*
 * Helpers that tools call while placing runs: listing a kind's element types, choosing the level,
 * and writing Comments and Mark from the panel's current choice. When no choice is set, the level
 * comes from the elevation lookup and no text is written. SizeMatchers tests whether an existing
 * straight run has a given size, allowing for tolerance and swapped sides.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using WindowGeometry;
using App.Commands;
using TormeTia.Core.Fitting;

namespace DoorGeometry;

public static partial class RunPanelState
{
    private static List<NamedTypeId> ListedTypes(Document doc, MepKind kind)
    {
        // Duct types are filtered by shape, so round and rectangular duct types are listed
        // separately.
        IEnumerable<ElementType> source = kind == MepKind.RoundDuct || kind == MepKind.RectangularDuct
            ? new FilteredElementCollector(doc).OfClass(typeof(DuctType))
                .Cast<DuctType>().Where(t => t.Shape == (kind == MepKind.RoundDuct ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular))
            : kind == MepKind.Conduit
            ? new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ElementType>()
            : new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<ElementType>();
        // Sorting by name makes the list order independent of the collector's order.
        return source.Select(t => new NamedTypeId(t.Name, t.Id)).OrderBy(t => t.Name).ToList();
    }

    /// <summary>Level of a new run: the panel's chosen level, else the one found at the elevation.</summary>
    public static Level ResolveLevel(Document doc, double elevation)
    {
        // The chosen level's element id is held in the Reference's TypeId; if that element is no
        // longer a Level, the level found at the elevation is used instead.
        Level? chosen = GetCurrentRun?.Reference != null ? doc.GetElement(GetCurrentRun.Reference.TypeId) as Level : null;
        Level level = chosen ?? LevelFinder.FindLevelByElevation(doc, elevation);
        if (GetCurrentRun != null)
            Log.Info("  run options: level '" + level.Name + "'" + (chosen != null ? " (chosen)" : " (auto)"));
        return level;
    }

    /// <summary>Writes the panel's Comments and Mark on a new element.</summary>
    public static void ApplyCommentsAndMark(Element element)
    {
        // With no panel choice, the element is left untouched.
        if (GetCurrentRun == null || element == null)
            return;
        SetText(element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, GetCurrentRun.Description);
        SetText(element, BuiltInParameter.ALL_MODEL_MARK, GetCurrentRun.Label);
        // The values are read back from the element, so the log shows what was actually stored
        // rather than what was asked for.
        if (!string.IsNullOrEmpty(GetCurrentRun.Description) || !string.IsNullOrEmpty(GetCurrentRun.Label))
            Log.Info(string.Format("  run options: Comments '{0}', Mark '{1}' set on {2}",
                element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(),
                element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                element.Id.Value));
    }

    private static void SetText(Element element, BuiltInParameter parameter, string? value)
    {
        Parameter? p = element.get_Parameter(parameter);
        // An empty value is skipped, so a blank panel field never clears existing Comments or
        // Mark.
        if (!string.IsNullOrEmpty(value) && p != null && !p.IsReadOnly)
            p.Set(value);
    }
}

/// <summary>Tests for picking the straight runs that match a size.</summary>
public static class SizeMatchers
{
    /// <summary>Only straight MEP runs.</summary>
    internal static bool IsLinear(Autodesk.Revit.DB.MEPCurve curve)
    {
        // Arcs and other curve types return false, as does an element with no location curve.
        return (curve.Location as LocationCurve)?.Curve is Line;
    }

    /// <summary>True when the run's diameter or sides fit the size (within 10% or <paramref name="tolerance"/>, sides either way round).</summary>
    internal static bool MatchesDimensions(Autodesk.Revit.DB.MEPCurve curve, bool round, MepKind kind, double diameter, double width, double height, double tolerance)
    {
        try
        {
            if (round)
            {
                double actual;
                if (kind != MepKind.Pipe)
                    actual = curve.Diameter;
                else
                    actual = curve.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) is Parameter outer ? outer.AsDouble() : curve.Diameter;
                // The allowance is the larger of the tolerance and 10% of the target: for a
                // diameter of 100 and a tolerance of 5 it is 10, so 108 matches and 111 does not.
                return Math.Abs(actual - diameter) <= Math.Max(tolerance, 0.1 * diameter);
            }
            double w = curve.Width;
            double h = curve.Height;
            // The second clause tries the sides swapped: a target of 200 by 100 also matches a run
            // that is 100 wide and 200 high.
            return Math.Abs(w - width) <= Math.Max(tolerance, 0.1 * width) && Math.Abs(h - height) <= Math.Max(tolerance, 0.1 * height)
                || Math.Abs(w - height) <= Math.Max(tolerance, 0.1 * height) && Math.Abs(h - width) <= Math.Max(tolerance, 0.1 * width);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }   // element gone or not a curve
    }
}

internal sealed class PanelSettings
{
    public double Size;
    public int Index;
    public bool Locked;
    public bool Enabled = true;
}
