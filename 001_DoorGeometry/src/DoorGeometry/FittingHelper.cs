using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TormeTia.Core.Fitting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoorGeometry;

/// <summary>Element typing and selection helpers for MEP tap fittings.</summary>
public static class FittingHelper
{
    /// <summary>Pipe, round duct and conduit kinds.</summary>
    public static readonly MepKind[] BasicMepKinds =
    { MepKind.Pipe, MepKind.RoundDuct, MepKind.ConduitCable };

    /// <summary>Rectangular duct and cable tray kinds.</summary>
    public static readonly MepKind[] OtherMepKinds =
    { MepKind.RectangularDuct, MepKind.CableTray };

    /// <summary>Maps a Revit element to its <see cref="MepKind"/> when it is a straight
    /// MEP run of a recognised family; otherwise null.</summary>
    public static MepKind? GetMepKind(Element element)
    {
        // Only straight runs are accepted. Curved locations, point-based elements and non-MEPCurve
        // elements all map to null.
        if (element is not MEPCurve || element.Location is not LocationCurve location || location.Curve is not Line) return null;
        if (element is Pipe) return MepKind.Pipe;
        if (element is Conduit) return MepKind.ConduitCable;
        if (element is CableTray) return MepKind.CableTray;
        // Duct shape comes from the duct type. Ducts with other profile shapes fall through to
        // null.
        if (element is Duct { DuctType.Shape: ConnectorProfileType.Round }) return MepKind.RoundDuct;
        if (element is Duct { DuctType.Shape: ConnectorProfileType.Rectangular }) return MepKind.RectangularDuct;
        return null;
    }

    /// <summary>Display label for a kind.</summary>
    public static string GetMepKindName(MepKind kind) => kind == MepKind.Pipe ? "Pipe" : MepHelpers.GetMepKindLabel(kind);

    /// <summary>Accepts straight MEP runs of a recognised family
    /// (pipe/conduit/cable tray, or a round/rectangular duct whose type shape matches).</summary>
    private sealed class MepCurveSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) => GetMepKind(element) is not null;
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>Returns the eligible elements of the current selection; if there are none,
    /// prompts the user to pick straight MEP runs of a recognised family and returns those.</summary>
    public static List<Element> PickMepElements(UIDocument uiDocument, string prompt)
    {
        // Ids that no longer resolve, and ineligible elements, are dropped from the current
        // selection before deciding whether to prompt.
        var selected = uiDocument.Selection.GetElementIds().Select(id => uiDocument.Document.GetElement(id))
                     .Where(element => element is not null && GetMepKind(element) is not null).ToList();
        // A non-empty eligible selection is used as-is, and the user is not prompted.
        if (selected.Count > 0) return selected;

        // The filter allows no references, so only whole elements can be picked. Each pick has
        // already passed GetMepKind.
        return uiDocument.Selection.PickObjects(ObjectType.Element, new MepCurveSelectionFilter(), prompt)
                 .Select(reference => uiDocument.Document.GetElement(reference)).Where(element => element is not null).ToList();
    }

    /// <summary>
    /// Branch axis for a perpendicular tap. Candidates are the trunk end connector's X and Y
    /// axes plus two axes perpendicular to <paramref name="axis"/>; the chosen one minimises the
    /// difference between the extents of <paramref name="points"/> and the expected
    /// <paramref name="width"/> and <paramref name="height"/>.
    /// </summary>
    private static XYZ ChooseBranchAxis(MEPCurve trunk, List<XYZ> points, XYZ axis, double width, double height)
    {
        var endConnector = trunk.ConnectorManager.Connectors.Cast<Connector>()
                       .FirstOrDefault(connector => connector.ConnectorType == ConnectorType.End);
        var candidates = new List<XYZ>();
        if (endConnector is not null) { candidates.Add(endConnector.CoordinateSystem.BasisX); candidates.Add(endConnector.CoordinateSystem.BasisY); }

        var fallback = AnyPerpendicular(axis);
        candidates.Add(fallback);
        // The fallback and its cross product with the axis give two perpendicular candidates. This
        // keeps a choice available even when the trunk has no end connector.
        candidates.Add(axis.CrossProduct(fallback).Normalize());

        XYZ? best = null;
        var bestScore = double.MaxValue;
        foreach (var candidate in candidates)
        {
            // Removes the candidate's component along the trunk axis so it lies in the plane
            // normal to the axis. A connector basis that is parallel to the axis shrinks to near
            // zero here and is skipped.
            var projected = candidate - axis * candidate.DotProduct(axis);
            if (projected.GetLength() < 1e-6) continue;
            projected = projected.Normalize();
            // The score is the sum of absolute misfits. For example, extents of 1.0 and 0.5
            // against a width of 0.8 and a height of 0.6 score 0.2 + 0.1 = 0.3. The second
            // direction is the cross product, so the pair stays orthogonal and right-handed about
            // the axis.
            var score = Math.Abs(ExtentAlong(points, projected) - width) + Math.Abs(ExtentAlong(points, axis.CrossProduct(projected).Normalize()) - height);
            if (score < bestScore) { bestScore = score; best = projected; }
        }
        // The fallback is returned only if every candidate was skipped as parallel to the axis.
        return best ?? fallback;
    }

    /// <summary>Any axis perpendicular to <paramref name="axis"/>.</summary>
    private static XYZ AnyPerpendicular(XYZ axis)
    {
        // When the axis is vertical, the cross product with Z vanishes, so BasisX is returned
        // instead. That result is perpendicular only if the axis really is vertical.
        var resultAxis = XYZ.BasisZ.CrossProduct(axis);
        return resultAxis.GetLength() > 1e-6 ? resultAxis.Normalize() : XYZ.BasisX;
    }

    /// <summary>
    /// Midpoint of the projected ranges of <paramref name="points"/> along
    /// <paramref name="first"/> and <paramref name="second"/>. An empty list yields
    /// <see cref="XYZ.Zero"/>.
    /// </summary>
    private static XYZ ProjectedCentre(List<XYZ> points, XYZ origin, XYZ first, XYZ second)
    {
        if (points.Count == 0) return XYZ.Zero;
        MepHelpers.GetProjectedRange(points, origin, first, out double firstMin, out double firstMax);
        MepHelpers.GetProjectedRange(points, origin, second, out double secondMin, out double secondMax);
        // The result is built only from the two directions, with no component along the axis or
        // from the origin. It is relative to origin in that plane.
        return first * ((firstMin + firstMax) / 2.0) + second * ((secondMin + secondMax) / 2.0);
    }

    private static double ExtentAlong(List<XYZ> points, XYZ direction)
    {
        if (points.Count == 0) return 0.0;
        // An empty list has already returned 0, so min and max are always set from at least one
        // point.
        var min = double.MaxValue; var max = double.MinValue;
        foreach (var point in points) { var d = point.DotProduct(direction); min = Math.Min(min, d); max = Math.Max(max, d); }
        return max - min;
    }

    private static double GetSizeParameter(Element element, BuiltInParameter builtInParameter)
    {
        var parameter = element.get_Parameter(builtInParameter);
        // A missing parameter or a non-double parameter throws rather than returning a default
        // size.
        if (parameter is null || parameter.StorageType != StorageType.Double)
            throw new UtilityException($"Element {RevitHelpers.GetIdValue(element.Id)} has no size ({builtInParameter}).");
        return parameter.AsDouble();
    }
}
