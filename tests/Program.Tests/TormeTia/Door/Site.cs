using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Program.Tests.TormeTia.Door;

/// <summary>A stand-in project with a 200 mm wall along X from 0 to 6 m, the add-in's family templates beside it.</summary>
internal static class Site
{
    public const double Ft = 0.3048;

    public static Document Project(out Wall wall)
    {
        // The templates are found in the families folder beside the add-in; off Revit a family file holds its title.
        string families = Path.Combine(Path.GetDirectoryName(typeof(Framing.FamilyLoader).Assembly.Location)!, "families");
        Directory.CreateDirectory(families);
        foreach (string name in new[] { "Template_Door", "Template_Window" })
            File.WriteAllText(Path.Combine(families, name + ".rfa"), name);
        Document doc = new Document(new Application());
        Level level = Level.Create(doc, 0);
        WallType basic = new WallType(doc, "Generic - 200 mm", WallKind.Basic,
            CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.2 / Ft, ElementId.InvalidElementId));
        using (Transaction t = new Transaction(doc, "wall"))
        {
            t.Start();
            wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(6 / Ft, 0, 0)), basic.Id, level.Id, 3 / Ft, 0, false, false);
            t.Commit();
        }
        return doc;
    }

    public static UIDocument Scanned(Document doc, IEnumerable<(double X, double Y, double Z)> scan)
    {
        // Seen from the front (-Y), so a click on the work plane goes straight onto the face.
        View3D view = new View3D(doc) { ViewDirection = XYZ.BasisY.Negate() };
        doc.ActiveView = view;
        PointCloudInstance.Create(doc, "scan", scan.Select(p => new Autodesk.Revit.DB.PointClouds.CloudPoint((float)(p.X / Ft), (float)(p.Y / Ft), (float)(p.Z / Ft), 0)).ToList());
        return new UIDocument(doc);
    }
}
