using Autodesk.Revit.DB;
using Framing;
using Xunit;
using static Program.Tests.TormeTia.Door.Site;

namespace Program.Tests.TormeTia.Door;

public class CurtainTests
{
    /// <summary>A scanned curtain face along X (4 x 3 m): the glass returns nothing, the mullions (60 mm) at 1 and 2.5 m and at 1.2 m high do.</summary>
    static Vector3D[] Curtain()
    {
        List<Vector3D> points = new();
        foreach (double x in new[] { 1.0, 2.5 })
            for (double u = -0.03; u <= 0.03; u += 0.01)
                for (double z = 0.02; z <= 2.98; z += 0.02) points.Add(new Vector3D(x + u, 0, z));
        for (double v = -0.03; v <= 0.03; v += 0.01)
            for (double x = 0.02; x <= 3.98; x += 0.02) points.Add(new Vector3D(x, 0, 1.2 + v));
        return points.ToArray();
    }

    [Fact]
    public void TheScannedMullionsGiveTheCurtainWallItsGridLinesPanelsAndMullions()
    {
        Document doc = Project(out _);
        Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        new WallType(doc, "Curtain Wall", WallKind.Curtain, null);
        new PanelType(doc, "Glazed");
        doc.AddElement(new MullionType { Name = "Rectangular Mullion" });

        BoxFitting.CurtainResult scan = BoxFitting.CurtainDetector.DetectCurtain(new Vector3D(0, 0, 0), new Vector3D(4, 0, 3), Curtain());
        FacadeGrid facade = FacadeGrid.FromScan(scan);
        Wall wall;
        using (Transaction t = new Transaction(doc, "curtain"))
        {
            t.Start();
            wall = CurtainWallTools.BuildCurtainWall(doc, facade, new XYZ(0, 5 / Ft, 0), XYZ.BasisX, level);
            t.Commit();
        }

        Assert.True(scan.IsOk, scan.Reason);
        Assert.Equal(new double[] { 1000, 1500, 1500 }, facade.ColumnWidths.Select(w => Math.Round(w / 50) * 50));
        Assert.Equal(new double[] { 1200, 1800 }, facade.RowHeights.Select(h => Math.Round(h / 50) * 50));
        Assert.Equal("R60x150", facade.VerticalMullions[1]);
        CurtainGrid grid = wall.CurtainGrid;
        Assert.Equal(2, grid.GetVGridLineIds().Count);
        Assert.Single(grid.GetUGridLineIds());
        Assert.Equal(6, grid.GetPanelIds().Count);
        // Each inner line gets a mullion on each piece between the crossing lines: 2 x 2 up, 3 along.
        Assert.Equal(7, grid.GetMullionIds().Count);
        Assert.All(grid.GetMullionIds(), id => Assert.Equal("Rect 60x150", ((Mullion)doc.GetElement(id)).MullionType.Name));
        Assert.Equal(4, ((LocationCurve)wall.Location).Curve.Length * Ft, 3);
    }
}
