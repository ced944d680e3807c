using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace Commands;

/// <summary>
/// "Pick to Surface": turn a cloud selection into a floor, roof, or topography surface.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SurfaceTools : RevitCommandBase
{
    const string TransactionName = "Pick to Surface";

    /// <summary>Runs the surface fit for the drawn points.</summary>
    internal static void RunSurfaceSketch(
        SurfacePreview? dialog,
        UIDocument uiDocument,
        List<XYZ> points,
        double nonManifoldThresholdMm)
    {
        if (dialog == null)
            return;

        var cleanedPoints = new PointSet(points, nonManifoldThresholdMm, 0).GetHullPoints();
        // Fewer than three hull points cannot span a surface, so the fit falls back to every drawn
        // point; the full list is still passed as the first argument.
        var fitPoints = cleanedPoints.Count >= 3 ? cleanedPoints : points;
        dialog.FitFromPoints(points, fitPoints, null);

        SurfacePreview.Refresh(uiDocument);
    }

    /// <summary>Remembers the surface kind and type that were used, for the next run.</summary>
    static void RememberSurfaceType(FitSettings settings, SurfaceKind kind, SymbolReference type)
    {
        // The kind is stored as its enum name; anything other than floor or roof is recorded as
        // the topography type, matching the lookup in ResolveTypeName.
        settings.LastSurfaceKind = kind.ToString();
        if (kind == SurfaceKind.Floor)
            settings.LastSurfaceFloorType = type.Name();
        else if (kind == SurfaceKind.Roof)
            settings.LastSurfaceRoofType = type.Name();
        else
            settings.LastSurfaceTopoType = type.Name();
        settings.Save();
    }

    /// <summary>
    /// The type name to use for the surface kind: the remembered one when the project still has it,
    /// otherwise the project's default type of that kind, or null when neither is available.
    /// </summary>
    static string? ResolveTypeName(Document document, FitSettings settings, SurfaceKind kind, IList<SymbolReference> candidates)
    {
        var lastTypeName = kind switch
        {
            SurfaceKind.Roof => settings.LastSurfaceRoofType,
            SurfaceKind.Floor => settings.LastSurfaceFloorType,
            _ => settings.LastSurfaceTopoType,
        };
        // A remembered name only counts while the project still has a candidate type of that name;
        // an empty or stale name falls through to the default.
        if (!string.IsNullOrEmpty(lastTypeName) && candidates.Any(candidate => candidate.Name() == lastTypeName))
            return lastTypeName;

        // The default type id is used only when it matches one of the candidates, so the result is
        // always a candidate's name or null.
        var defaultTypeId = SurfaceBuilder.GetDefaultTypeId(document, kind);
        var defaultType = defaultTypeId != null
            ? candidates.FirstOrDefault(candidate => candidate.Id() == defaultTypeId)
            : null;
        return defaultType?.Name();
    }
}
