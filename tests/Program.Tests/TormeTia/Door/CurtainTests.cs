/*
 * Exercises the scanned curtain wall workflow end to end. ScanCurtain reads a FacadeGrid of column
 * widths, row heights and mullion codes from clicks on a scanned frame, and ApplyCurtain turns a
 * grid into a curtain wall. EditCurtain hands an existing wall's grid back. Placement also reads
 * static state on CurtainPanelHost (level, anchor point and direction), which the tests set and
 * then clear so later tests do not inherit it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using Framing;
using Xunit;
using static Program.Tests.TormeTia.Door.Site;

namespace Program.Tests.TormeTia.Door;

public class CurtainTests
{
    /// <summary>
    /// A scanned curtain face along X (4 x 3 m, 5 mm deep): the glass returns nothing, the 60 mm mullions do (its frame, and
    /// the ones at 1 and 2.5 m along and 1.2 m up).
    /// </summary>
    static IEnumerable<(double, double, double)> Curtain()
    {
        // n alternates each point's y between 0 and 5 mm, which gives the face its 5 mm depth.
        int n = 0;
        // Vertical mullions 60 mm wide (u from −30 to +30 mm) at the frame edges and at 1 and 2.5
        // m.
        foreach (double x in new[] { 0.03, 1.0, 2.5, 3.97 })
            for (double u = -0.03; u <= 0.03; u += 0.01)
                for (double z = 0; z <= 3; z += 0.02) yield return (x + u, 0.005 * (n++ % 2), z);
        // Horizontal mullions, also 60 mm, at the frame's bottom and top and at 1.2 m up.
        foreach (double z in new[] { 0.03, 1.2, 2.97 })
            for (double v = -0.03; v <= 0.03; v += 0.01)
                for (double x = 0; x <= 4; x += 0.02) yield return (x, 0.005 * (n++ % 2), z + v);
    }

    /// <summary>The site with a curtain wall, a glazed panel and a rectangular mullion type, and Revit's Profile-Mullion template in its template folder.</summary>
    static Document Curtains(out Wall basic)
    {
        Document doc = Project(out basic);
        // Points the family template folder at a temp directory so the profile-mullion template
        // file can be placed there.
        doc.Application.FamilyTemplatePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tormetia-curtain-templates")).FullName;
        File.WriteAllText(Path.Combine(doc.Application.FamilyTemplatePath, "Metric Profile-Mullion.rft"), "");
        new WallType(doc, "Curtain Wall", WallKind.Curtain, null);
        new PanelType(doc, "Glazed");
        doc.AddElement(new MullionType { Name = "Rectangular Mullion" });
        return doc;
    }

    /// <summary>
    /// Mullion profile types are resolved for every vertical and horizontal code first; the wall is
    /// then built inside one transaction.
    /// </summary>
    static Wall Build(Document doc, FacadeGrid grid, XYZ start, XYZ direction, Level level)
    {
        var profiles = DoorGeometry.CurtainProfiles.ResolveProfileTypes(doc, grid.VerticalMullions.Concat(grid.HorizontalMullions));
        using Transaction t = new Transaction(doc, "curtain");
        t.Start();
        Wall wall = CurtainWallTools.BuildCurtainWall(doc, grid, start, direction, level, profiles);
        t.Commit();
        return wall;
    }

    [Fact]
    public void TheScannedMullionsGiveTheCurtainWallItsGridLinesPanelsAndMullions()
    {
        Document doc = Curtains(out _);
        UIDocument uidoc = Scanned(doc, Curtain());
        // Clicks on the frame's bottom left and top right corners.
        uidoc.Selection.Picks.Enqueue(new XYZ(0.03 / Ft, 0, 0.03 / Ft));
        uidoc.Selection.Picks.Enqueue(new XYZ(3.97 / Ft, 0, 2.97 / Ft));

        FacadeGrid facade = FastCurtainSettings.ScanCurtain(uidoc);
        Wall wall = FastCurtainSettings.ApplyCurtain(doc, facade);

        // The inner mullions at 1 and 2.5 m split the 4 m face into three columns. The widths fall
        // in ranges because they are measured from the scanned mullions, not from the clicks.
        Assert.Equal(3, facade.ColumnCount());
        Assert.InRange(facade.ColumnWidths[0], 950, 1000);
        Assert.InRange(facade.ColumnWidths[1], 1480, 1520);
        Assert.Equal(2, facade.RowCount());
        Assert.InRange(facade.RowHeights[0], 1150, 1200);
        // The mullions are as wide as the scan finds them (about 60 mm, by where its bins fall), 150 deep.
        Assert.Matches("^R[4-8]0x150$", facade.VerticalMullions[1]);
        CurtainGrid grid = wall.CurtainGrid;
        Assert.Equal(2, grid.GetVGridLineIds().Count);
        Assert.Single(grid.GetUGridLineIds());
        // Three columns by two rows give six panels.
        Assert.Equal(6, grid.GetPanelIds().Count);
        // Each inner line gets a mullion on each piece between the crossing lines: 2 x 2 up, 3 along.
        Assert.Equal(7, grid.GetMullionIds().Count);
        Assert.Single(grid.GetMullionIds().Select(id => ((Mullion)doc.GetElement(id)).MullionType.Id).Distinct());
        // The grid width is in millimetres and the wall line in feet, hence the 304.8.
        Assert.Equal(facade.Width, ((LocationCurve)wall.Location).Curve.Length * 304.8, 3);
    }

    [Fact]
    public void EditCurtainHandsTheWallsGridOverSoApplyingItUnchangedKeepsIt()
    {
        Document doc = Curtains(out Wall basic);
        // Four vertical mullion codes cover three columns (two edges plus two inner lines); three
        // horizontal codes cover two rows.
        FacadeGrid cells = new() { Width = 4000, ColumnWidths = [1000, 1500, 1500], RowHeights = [1200, 1800], Cells = [.. Enumerable.Repeat("Glass", 6)],
            VerticalMullions = [.. Enumerable.Repeat("R60x150", 4)], HorizontalMullions = [.. Enumerable.Repeat("R60x150", 3)] };
        Wall wall = Build(doc, cells, new XYZ(0, 3 / Ft, 0), XYZ.BasisX, (Level)doc.GetElement(basic.LevelId));

        Wall applied = FastCurtainSettings.ApplyCurtain(doc, FastCurtainSettings.EditCurtain(doc, wall));

        // Applying the edited grid replaces the wall, so the original must no longer exist.
        Assert.Null(doc.GetElement(wall.Id));
        CurtainGrid grid = applied.CurtainGrid;
        // Inner vertical lines fall at the running sums of the column widths: 1000 and 1000 + 1500
        // = 2500 mm.
        Assert.Equal(new[] { 1000.0, 2500.0 }, grid.GetVGridLineIds().Select(id => Math.Round(((CurtainGridLine)doc.GetElement(id)).FullCurve.GetEndPoint(0).X * 304.8)).Order());
        Assert.Single(grid.GetUGridLineIds());
        Assert.Equal(6, grid.GetPanelIds().Count);
        Assert.Equal(7, grid.GetMullionIds().Count);
        // CurtainPanelHost holds static values that would otherwise carry into later tests.
        CurtainPanelHost.SecondaryElementId = CurtainPanelHost.PrimaryElementId = null;
        CurtainPanelHost.AnchorPoint = null;
    }

    [Fact]
    public void ApplyAfterTheEditedWallIsGoneBuildsItAgainAlongItsLine()
    {
        Document doc = Curtains(out Wall basic);
        // An empty grid is enough here; only the wall's line along Y matters.
        Wall wall = Build(doc, new FacadeGrid(), new XYZ(2 / Ft, 1 / Ft, 0), XYZ.BasisY, (Level)doc.GetElement(basic.LevelId));
        FacadeGrid edited = FastCurtainSettings.EditCurtain(doc, wall);
        using (Transaction t = new Transaction(doc, "delete"))
        {
            t.Start();
            doc.Delete(wall.Id);
            t.Commit();
        }

        // The edited wall no longer exists, yet Apply must rebuild the wall along its recorded
        // line.
        Wall applied = FastCurtainSettings.ApplyCurtain(doc, edited);

        Assert.True(((Line)((LocationCurve)applied.Location).Curve).Direction.IsAlmostEqualTo(XYZ.BasisY));
        CurtainPanelHost.SecondaryElementId = CurtainPanelHost.PrimaryElementId = null;
        CurtainPanelHost.AnchorPoint = CurtainPanelHost.AnchorDirection = null;
    }

    [Fact]
    public void CreateGivesEachSectionItsProfileMullionTheDoorItsHandleHeightAndStandsBehindTheFaceOrInTheWall()
    {
        Document doc = Curtains(out Wall basic);
        Family door = doc.AddElement(new Family { Name = "Curtain Door" });
        // A door type in the curtain panel category with a Handle_Height length parameter, to
        // receive the grid's HandleDepth.
        doc.AddElement(new FamilySymbol { Family = door, FamilyName = "Curtain Door", Name = "Door", Category = Category.GetCategory(doc, BuiltInCategory.OST_CurtainWallPanels) })
            .AddParameter("Handle_Height", StorageType.Double, SpecTypeId.Length);
        doc.ActiveView = new View3D(doc) { ViewDirection = XYZ.BasisY.Negate() };
        // What each family document that closes has drawn.
        List<(string, string)> drawn = [];
        // Records each closing document's title and the curve types of its detail lines, showing
        // which profile families were drawn and how.
        doc.Application.DocumentClosing += (_, e) => drawn.Add((e.Document.Title,
            string.Join(",", new FilteredElementCollector(e.Document).OfClass(typeof(DetailCurve)).Select(c => ((DetailCurve)c).GeometryCurve.GetType().Name))));
        // Two mullion codes, R50x150 and C80, each need a profile family. FaceOffsetOverride is 60
        // and HandleDepth 1100.
        FacadeGrid grid = new() { Width = 2000, ColumnWidths = [1000, 1000], RowHeights = [1200, 1800], Cells = ["Door1", "Glass", "Glass", "Glass"],
            VerticalMullions = ["R50x150", "C80", "R50x150"], HorizontalMullions = ["R50x150", "R50x150", "R50x150"], HandleDepth = 1100, FaceOffsetOverride = 60 };
        // Sets the static host level, anchor point and X direction that ApplyCurtain uses to place
        // a grid, then applies it.
        Wall Create(double y)
        {
            CurtainPanelHost.SecondaryElementId = null;
            CurtainPanelHost.PrimaryElementId = basic.LevelId;
            CurtainPanelHost.AnchorPoint = new XYZ(1 / Ft, y / Ft, 0);
            CurtainPanelHost.AnchorDirection = XYZ.BasisX;
            return FastCurtainSettings.ApplyCurtain(doc, grid);
        }

        // A face 3 m out, seen from -Y; then one on the front face of the 200 mm wall.
        Wall alone = Create(3), inWall = Create(-0.1);

        // The face clicked at y = 3 m, seen from −Y, puts the wall 60 mm behind it: 3 + 0.06 =
        // 3.06 m.
        Assert.Equal(3.06 / Ft, ((LocationCurve)alone.Location).Curve.GetEndPoint(0).Y, 6);
        // On the wall's front face at y = −0.1 m the curtain wall is expected at y = 0 instead.
        Assert.Equal(0, ((LocationCurve)inWall.Location).Curve.GetEndPoint(0).Y, 6);
        List<MullionType> types = [.. alone.CurtainGrid.GetMullionIds().Concat(inWall.CurtainGrid.GetMullionIds()).Select(id => ((Mullion)doc.GetElement(id)).MullionType).Distinct()];
        // Both walls share the same two mullion codes, so only two mullion types are expected.
        Assert.Equal(2, types.Count);
        foreach (MullionType type in types)
        {
            Family profile = ((FamilySymbol)doc.GetElement(type.get_Parameter(BuiltInParameter.MULLION_PROFILE).AsElementId())).Family;
            // Each mullion type's profile must be a family named like the type, in the profile
            // families category.
            Assert.Equal((type.Name, (long)BuiltInCategory.OST_ProfileFamilies), (profile.Name, profile.FamilyCategory.Id.Value));
        }
        // Each profile family was built once, the round one from two half circles.
        Assert.Equal(types.Select(t => (t.Name, t.Name.StartsWith("Round") ? "Arc,Arc" : "Line,Line,Line,Line")).Order(), drawn.Order());
        // The only panel type that is a FamilySymbol is the door; the test expects a single one.
        FamilySymbol handle = inWall.CurtainGrid.GetPanelIds().Select(id => doc.GetElement(doc.GetElement(id).GetTypeId())).OfType<FamilySymbol>().Single();
        // The door's Handle_Height, read in feet and shown in millimetres, must equal the grid's
        // HandleDepth of 1100.
        Assert.Equal((door, 1100.0), (handle.Family, Math.Round(handle.LookupParameter("Handle_Height").AsDouble() * 304.8, 6)));
        CurtainPanelHost.SecondaryElementId = CurtainPanelHost.PrimaryElementId = null;
        CurtainPanelHost.AnchorPoint = CurtainPanelHost.AnchorDirection = null;
    }
}
