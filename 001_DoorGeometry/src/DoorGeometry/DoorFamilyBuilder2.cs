using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace DoorGeometry;

/// <summary>
/// Builds a door or a window straight into the family opened off its template: the sizes become the
/// family's type parameters, and each box of the layout a solid at those sizes, in the subcategory of
/// its part. Returns a line for the log; a throw sends the caller back to the parts build.
/// </summary>
internal static class DoorFamilyBuilder2
{
    /// <summary>The revolving doors, whose round drum depends on the wall, so their families are kept per wall.</summary>
    public static bool IsRoundHeadCode(DoorSizes sizes) => sizes.Code is "RV3" or "RV4";

    public static string BuildDoor(Document familyDocument, string familyName, DoorSizes sizes, double wallThickness)
    {
        var parameters = DoorFamilyBuilder.BuildSizeParameters(sizes, wallThickness);
        DoorFamilyBuilder.Dimension.ParameterValues = parameters.ToDictionary(p => p.Key, p => p.Value);
        DoorFamilyBuilder.Dimension.ParameterValues["Width"] = sizes.Width;
        DoorFamilyBuilder.Dimension.ParameterValues["Height"] = sizes.Height;
        DoorFamilyBuilder.Dimension.ParameterValues["Rough_Width"] = sizes.RoughWidth;
        DoorFamilyBuilder.Dimension.ParameterValues["Rough_Height"] = sizes.RoughHeight;
        DoorFamilyBuilder.Dimension.ParameterValues["Frame_Width"] = (sizes.RoughWidth - sizes.Width) / 2;
        DoorFamilyBuilder.Dimension.ParameterValues["Head_Width"] = sizes.RoughHeight - sizes.Height;
        var boxes = DoorFamilyBuilder.BuildGeometryBoxes(sizes).Where(box => box.Kind != "Plan2D").ToList();
        return Build(familyDocument, familyName, boxes, parameters, false);
    }

    public static string BuildWindow(Document familyDocument, string familyName, WindowSizes sizes, double wallThickness, double sillHeight)
    {
        WindowLayout2.ApplyParameters(sizes, wallThickness);
        var sill = DoorFamilyBuilder.Dimension.FromNumber(sillHeight);
        var boxes = WindowLayout2.BuildWindowParts(sizes).Where(box => box.Kind != "GlassLine")
            .Select(box => new DoorFamilyBuilder.DoorBox(box.Kind, box.MinX, box.MaxX, box.MinY, box.MaxY, box.MinZ + sill, box.MaxZ + sill)).ToList();
        return Build(familyDocument, familyName, boxes, WindowLayout2.BuildParameterList(sizes, wallThickness), true);
    }

    private static string Build(Document familyDocument, string familyName, List<DoorFamilyBuilder.DoorBox> boxes, List<KeyValuePair<string, double>> parameters, bool isWindow)
    {
        var manager = familyDocument.FamilyManager;
        foreach (var size in parameters)
        {
            var parameter = manager.get_Parameter(size.Key) ?? manager.AddParameter(size.Key, GroupTypeId.Construction, SpecTypeId.Length, false);
            if (string.IsNullOrEmpty(parameter.Formula)) manager.Set(parameter, UnitConversion.ToInternalMillimeters(size.Value));
        }
        var solids = 0;
        foreach (var box in boxes)
        {
            double minX = box.MinX.Value, maxX = box.MaxX.Value, minY = box.MinY.Value, maxY = box.MaxY.Value, minZ = box.MinZ.Value, maxZ = box.MaxZ.Value;
            // A box under half a millimetre on any side has nothing to draw.
            if (maxX - minX < 0.5 || maxY - minY < 0.5 || maxZ - minZ < 0.5) continue;
            var y = UnitConversion.ToInternalMillimeters(minY);
            var plane = SketchPlane.Create(familyDocument, Plane.CreateByNormalAndOrigin(XYZ.BasisY, new XYZ(0, y, 0)));
            var corners = new[] { new XYZ(minX, 0, minZ), new XYZ(maxX, 0, minZ), new XYZ(maxX, 0, maxZ), new XYZ(minX, 0, maxZ) }
                .Select(p => new XYZ(UnitConversion.ToInternalMillimeters(p.X), y, UnitConversion.ToInternalMillimeters(p.Z))).ToArray();
            var loop = new CurveArray();
            for (var i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            var profile = new CurveArrArray();
            profile.Append(loop);
            var solid = familyDocument.FamilyCreate.NewExtrusion(box.Kind != "Void", profile, plane, UnitConversion.ToInternalMillimeters(maxY - minY));
            var subcategory = DoorFamilyBuilder3.GetOrCreateSubcategory(familyDocument, DoorFamilyBuilder3.GetPartDisplayName(box.Kind, isWindow), false);
            if (subcategory != null) solid.Subcategory = subcategory;
            solids++;
        }
        return string.Format(CultureInfo.InvariantCulture, "'{0}': {1} solids, {2} size parameters", familyName, solids, parameters.Count);
    }
}
