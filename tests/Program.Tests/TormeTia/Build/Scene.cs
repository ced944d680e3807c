using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;

namespace Program.Tests.TormeTia.Build;

/// <summary>A stand-in project seen from above with its Section Box cut at 1.2 m, and a synthetic scan (metres).</summary>
internal static class Scene
{
    public const double Ft = 0.3048;

    public static UIApplication Project(IEnumerable<(double X, double Y, double Z)> scan, out Document doc)
    {
        Application app = new Application();
        doc = new Document(app);
        Level.Create(doc, 0);
        Level.Create(doc, 3 / Ft);
        WallType basic = new WallType(doc, "Generic - 200 mm", WallKind.Basic,
            CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.2 / Ft, ElementId.InvalidElementId));
        doc.SetDefaultElementTypeId(ElementTypeGroup.WallType, basic.Id);
        View3D view = new View3D(doc) { ViewDirection = XYZ.BasisZ };
        view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-100, -100, -1), Max = new XYZ(100, 100, 1.2 / Ft) });
        doc.ActiveView = view;
        PointCloudInstance.Create(doc, "scan", scan.Select(p => new CloudPoint((float)(p.X / Ft), (float)(p.Y / Ft), (float)(p.Z / Ft), 0)).ToList());
        return new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
    }

    public static XYZ At(double x, double y) => new XYZ(x / Ft, y / Ft, 0);

    /// <summary>Both faces of a wall along X from 0 to 4 m, the given thickness apart, 2.8 m high.</summary>
    public static IEnumerable<(double, double, double)> Wall(double thickness)
    {
        for (double x = 0; x <= 4; x += 0.02)
            for (double z = 0; z <= 2.8; z += 0.02)
            {
                yield return (x, 0, z);
                yield return (x, thickness, z);
            }
    }

    /// <summary>A 300 wide × 600 deep beam along X from 0 to 2 m about y = 5, its sides and underside, under a slab at 3 m scanned to 4 m along and 1 m either side.</summary>
    public static IEnumerable<(double, double, double)> Beam()
    {
        for (double x = 0; x <= 4; x += 0.05)
        {
            for (double t = 0; t <= 0.6 && x <= 2; t += 0.01) { yield return (x, 4.85, 3 - t); yield return (x, 5.15, 3 - t); }
            for (double y = 4.86; y < 5.15 && x <= 2; y += 0.01) yield return (x, y, 2.4);
            for (double y = 4; y <= 6; y += 0.05) if (x > 2 || Math.Abs(y - 5) > 0.15) yield return (x, y, 3);
        }
    }

    /// <summary>The sides of a width × depth column turned by the angle about (5, 5), 3 m high.</summary>
    public static IEnumerable<(double, double, double)> Column(double width, double depth, double degrees)
    {
        double a = degrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        List<(double U, double V)> outline = new();
        for (double u = -width / 2; u <= width / 2; u += 0.002) { outline.Add((u, -depth / 2)); outline.Add((u, depth / 2)); }
        for (double v = -depth / 2; v <= depth / 2; v += 0.002) { outline.Add((-width / 2, v)); outline.Add((width / 2, v)); }
        foreach ((double u, double v) in outline)
            for (double z = 0; z <= 3; z += 0.05)
                yield return (5 + u * c - v * s, 5 + u * s + v * c, z);
    }
}
