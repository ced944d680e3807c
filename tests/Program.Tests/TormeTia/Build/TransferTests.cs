/*
 * Checks the fast transfer path for an in-place element: a 1 × 0.5 × 0.8 m extruded box. First a
 * free-form generic model family is built from the element's geometry about its bottom centre.
 * That family is then loaded, placed where the element stood, and the element is removed. The test
 * expects no lost geometry, the right volume and category, and an unchanged bounding box.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DoorGeometry;
using Xunit;
using static Program.Tests.TormeTia.Build.Scene;

namespace Program.Tests.TormeTia.Build;

public class TransferTests
{
    [Fact]
    public void FastTransferMakesAFamilyOfTheElementsFormsAndPutsItInItsPlace()
    {
        Application app = new Application();
        Document doc = new Document(app);
        Level level = Level.Create(doc, 0);
        // An in-place element: a 1 x 0.5 x 0.8 m box standing at (2, 3).
        Family inPlace = doc.AddElement(new Family { Name = "Model In-Place", IsInPlace = true });
        FamilySymbol form = doc.AddElement(new FamilySymbol { Family = inPlace, Name = "Model In-Place" });
        CurveLoop outline = CurveLoop.Create(new List<Curve>
        {
            Line.CreateBound(At(2, 3), At(3, 3)), Line.CreateBound(At(3, 3), At(3, 3.5)),
            Line.CreateBound(At(3, 3.5), At(2, 3.5)), Line.CreateBound(At(2, 3.5), At(2, 3))
        });
        // The outline lies at z = 0 and is extruded 0.8 m up, so the volume is 1 × 0.5 × 0.8 = 0.4
        // m³, the value checked after the transfer.
        form.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { outline }, XYZ.BasisZ, 0.8 / Ft));
        form.Activate();
        FamilyInstance element = doc.Create.NewFamilyInstance(XYZ.Zero, form, level, StructuralType.NonStructural);
        BoundingBoxXYZ before = element.get_BoundingBox(null);
        // A GUID in the name keeps the template path unique per run. The file is written so the
        // path exists, and it is deleted after use.
        string template = Path.Combine(Path.GetTempPath(), "Generic Model " + Guid.NewGuid().ToString("N") + ".rft");
        File.WriteAllText(template, "");
        List<string> log = new();
        // The box's centre minus half its height. For min (2, 3, 0) and max (3, 3.5, 0.8) m this
        // gives (2.5, 3.25, 0) m, the point both calls use as the family origin.
        XYZ bottomCentre = (before.Min + before.Max) / 2 - new XYZ(0, 0, (before.Max.Z - before.Min.Z) / 2);

        Document family = TransferHelpers.CreateFreeFormFamily(app, doc, template, BuiltInCategory.OST_GenericModel, element, bottomCentre, log, out int lost, out double volume, out _);
        FamilyInstance placed = TransferHelpers.LoadAndPlaceFamily(doc, family, "Box", element, level.Id, before, bottomCentre, true, "TormeTia: Fast Transfer Family", log);
        File.Delete(template);

        Assert.Equal(0, lost);
        // The volume comes back in cubic feet; multiplying by Ft³ turns it into cubic metres.
        Assert.Equal(0.4, volume * Ft * Ft * Ft, 3);
        Assert.Equal("Box", placed.Symbol.Family.Name);
        Assert.Equal(BuiltInCategory.OST_GenericModel, placed.Symbol.Family.FamilyCategory.BuiltInCategory);
        // The original in-place element must be gone once its replacement is placed.
        Assert.Null(doc.GetElement(element.Id));
        BoundingBoxXYZ after = placed.get_BoundingBox(null);
        Assert.True(after.Min.IsAlmostEqualTo(before.Min, 1e-6) && after.Max.IsAlmostEqualTo(before.Max, 1e-6));
    }
}
