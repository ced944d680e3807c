/*
 * Exercises the door and window tools against a project with one 200 mm wall along X: building
 * families and types from size models, placing them hosted in the wall, reading an opening from a
 * scanned face, and editing placed elements. Types are found or created per size. A repeated call
 * returns the same symbol, a changed size adds a type to the same family, and a changed design
 * such as infill or rows leads to a new family. Before the edit tests call ApplyEdit, they set the
 * static panel fields doorKind and statusMessage to the element's design key.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using TormeTia.Revit.Services;
using Xunit;
using static Program.Tests.TormeTia.Door.Site;

namespace Program.Tests.TormeTia.Door;

public class DoorWindowTests
{
    [Fact]
    public void FastDoorBuildsAFamilyOfTheKindWithATypePerSizeAndWallAndPlacesItInTheWall()
    {
        Document doc = Project(out Wall wall);
        DoorFrameModel model = new DoorFrameModel { Sizes = new DoorSizes { Leaves = 2, Width = 1600, Height = 2100, RoughWidth = 1700, RoughHeight = 2150, Infill = "Glass", Columns = 2 }, DefaultWallThickness = 200 };

        // The first call has nothing to reuse, so it makes a family whose name starts with
        // FP_Door_SW2 for this two-leaf glazed design.
        FamilySymbol first = DoorBuilder.FindOrCreateDoorSymbol(doc, model, out string made);
        // Only the width changes, so the second call must add a type to the existing family rather
        // than make another family.
        model.Sizes.Width = 1400;
        FamilySymbol second = DoorBuilder.FindOrCreateDoorSymbol(doc, model, out string added);
        // The model is unchanged since the last call, so this call finds the 1400 wide type again
        // and reports it with a message starting "type".
        FamilySymbol again = DoorBuilder.FindOrCreateDoorSymbol(doc, model, out string reused);
        using (Transaction t = new Transaction(doc, "door"))
        {
            t.Start();
            // The symbol is activated inside the transaction before NewFamilyInstance places it.
            second.Activate();
            // Coordinates are in feet, so 2 m along the wall becomes 2 / 0.3048 ≈ 6.56 ft.
            FamilyInstance door = doc.Create.NewFamilyInstance(new XYZ(2 / Ft, 0, 0), second, wall, null, StructuralType.NonStructural);
            t.Commit();
            Assert.Same(wall, door.Host);
        }

        Assert.StartsWith("new family FP_Door_SW2", made);
        Assert.StartsWith("new type", added);
        Assert.StartsWith("type", reused);
        Assert.Same(second, again);
        Assert.Same(first.Family, second.Family);
        // Type names are "width x height" in millimetres, sorted here so the order of creation
        // does not matter.
        Assert.Equal(new[] { "1400 x 2100", "1600 x 2100" }, first.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id).Name).OrderBy(n => n));
        // Wall_Thickness is stored in internal feet and converted back to millimetres, where it
        // must equal DefaultWallThickness (200) to 6 decimals.
        Assert.Equal(200, App.Commands.UnitConversion.FromInternalMillimeters(second.LookupParameter("Wall_Thickness").AsDouble()), 6);
        // The frame, the two glazed leaves and their handles are solids of the family.
        Assert.True(first.Geometry.OfType<Solid>().Count() > 10);
    }

    /// <summary>A scanned wall face at the depth (m, 5 mm deep), 2 to 4 m along and 0.6 to 2.6 m up, with a 1.2 x 1.4 m hole from 0.9 m
    /// up, 2.4 m along; 7 mm apart, under the settings' point limit.</summary>
    static IEnumerable<(double, double, double)> Face(double y)
    {
        // n alternates the depth by 5 mm from point to point, so the face is not a perfect plane.
        int n = 0;
        // Points left out are those with x between 2.39 and 3.61 and z between 0.89 and 2.31. That
        // is a gap of 1.22 by 1.42 m, which the rough size ranges in the test below allow for.
        for (double x = 2; x <= 4; x += 0.007)
            for (double z = 0.6; z <= 2.6; z += 0.007)
                if (x < 2.39 || x > 3.61 || z < 0.89 || z > 2.31) yield return (x, y + 0.005 * (n++ % 2), z);
    }

    /// <summary>
    /// At -0.1 m the face lies on the side of the 200 mm wall toward -Y. At 5 m the face lies well
    /// clear of the wall.
    /// </summary>
    [Theory]
    [InlineData(-0.1, true)]
    [InlineData(5, false)]
    public void LoadReadsTheOpeningClickedInTheScanAndItsWallAndRefusesOneInNoWall(double depth, bool inTheWall)
    {
        Document doc = Project(out Wall wall);
        // x = 2.37 m is just left of the hole's edge at 2.39 m, and z = 1.6 m is mid-height of the
        // hole.
        UIDocument uidoc = Scanned(doc, Face(depth));
        // A click on the face beside the hole (picks go onto a work plane across the view, then onto the scan).
        uidoc.Selection.Picks.Enqueue(new XYZ(2.37 / Ft, depth / Ft, 1.6 / Ft));
        WindowSizes sizes = new WindowSizes();

        if (!inTheWall)
        {
            // With no wall at the clicked depth, LoadOpening throws a UtilityException instead of
            // filling the sizes.
            Assert.Contains("not in a wall", Assert.Throws<App.Commands.UtilityException>(() => EditWindowCommand.LoadOpening(uidoc, sizes)).Message);
            return;
        }
        // LoadOpening returns the host wall and fills the sizes with the measured hole. The hole
        // is about 1.22 m wide and 1.42 m high, with its sill near 0.89 m.
        Assert.Same(wall, EditWindowCommand.LoadOpening(uidoc, sizes));
        Assert.InRange(sizes.RoughWidth, 1190, 1230);
        Assert.InRange(sizes.RoughHeight, 1390, 1430);
        Assert.InRange(sizes.Sill, 880, 900);
        // A successful load leaves the wall's id in pendingPreview.
        Assert.Equal(wall.Id, WindowGeometry.PanelController.pendingPreview);
    }

    [Fact]
    public void FastWindowBuildsTheGridLayoutAndPlacesItInTheWallFacingTheScan()
    {
        Document doc = Project(out Wall wall);
        // Two rows with columns "1,2" give one cell and then two cells, three in all, matching the
        // three Cells codes. Frames of 60 mm give a width of 1800 − 60 − 60 = 1680 and a height of
        // 1500 − 120 = 1380.
        WindowSizes sizes = new WindowSizes { RoughWidth = 1800, RoughHeight = 1500, Width = 1680, Height = 1380, FrameLeft = 60, FrameRight = 60, FrameTop = 60, FrameBottom = 60, Kind = "TR2", Rows = 2, RowColumns = "1,2", Cells = "FIX,CSL,CSR" };

        // The window is placed 3 m along the wall and 0.9 m up, facing -Y.
        FamilyInstance window = EditWindowCommand.PlaceWindow(doc, sizes, wall, new XYZ(3 / Ft, 0, 0.9 / Ft), XYZ.BasisY.Negate(), out string outcome);
        FamilySymbol type = window.Symbol;
        sizes.RoughWidth = 2100;
        sizes.Width = 1980;
        // With 60 mm frames kept, a rough width of 2100 gives 1980, and the type is made for a 200
        // mm wall.
        FamilySymbol wider = WindowGeometry.WindowFamilies.FindOrCreateWindowType(doc, sizes, 200, out string added);

        Assert.StartsWith("new family FP_Window_TR2", outcome);
        Assert.Equal("new type 1980 x 1380 in " + type.Family.Name, added);
        Assert.Same(type.Family, wider.Family);
        Assert.Same(wall, window.Host);
        Assert.True(window.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY.Negate()));
        // The type stores the design key followed by ";R1".
        Assert.Equal(sizes.DesignKey + ";R1", window.Symbol.LookupParameter("FastWindow_Key").AsString());
        Assert.Equal("FIX,CSL,CSR", window.Symbol.LookupParameter("Window_Cells").AsString());
        // Three cells: the frame, two sashes and their glass all stand between 0 and the rough height.
        BoundingBoxXYZ box = window.get_BoundingBox(null);
        // The bounding box spans the full rough height: 1500 mm, or 1.5 m, to 3 decimals.
        Assert.Equal(1.5, (box.Max.Z - box.Min.Z) * Ft, 3);
    }

    [Fact]
    public void EditWindowGivesAFastWindowATypeOfTheNewSizeThatReadsBackAsIt()
    {
        Document doc = Project(out Wall wall);
        // Only the kind FIX is set here, with no frames, rows or cells.
        WindowSizes sizes = new WindowSizes { RoughWidth = 1800, RoughHeight = 1500, Width = 1680, Height = 1380, Kind = "FIX" };
        FamilyInstance window = EditWindowCommand.PlaceWindow(doc, sizes, wall, new XYZ(3 / Ft, 0, 0.9 / Ft), XYZ.BasisY.Negate(), out _);
        WindowSizes read = WindowGeometry.WindowHelpers.ReadWindowSizes(window, out _);
        read.Width = 1980;

        // ApplyWindowSizes returns the type the window now uses, named from the new width and the
        // unchanged height.
        Assert.Equal("1980 x 1380", WindowGeometry.WindowHelpers.ApplyWindowSizes(doc, window, read).Name);
        // Reading the window back gives the new width and still marks it as fast.
        Assert.Equal(1980, WindowGeometry.WindowHelpers.ReadWindowSizes(window, out bool fast).Width);
        Assert.True(fast);
    }

    [Fact]
    public void EditDoorKeepsAFastDoorsFamilyForANewWidthAndTakesItToAFamilyOfAnotherInfill()
    {
        Document doc = Project(out Wall wall);
        // One leaf, 900 x 2100, without infill.
        FamilySymbol type = DoorBuilder.FindOrCreateDoorSymbol(doc, new DoorFrameModel { Sizes = new DoorSizes { Leaves = 1, Width = 900, Height = 2100, RoughWidth = 1000, RoughHeight = 2150 }, DefaultWallThickness = 200 }, out _);
        FamilyInstance door;
        using (Transaction t = new Transaction(doc, "door"))
        {
            t.Start();
            type.Activate();
            door = doc.Create.NewFamilyInstance(new XYZ(2 / Ft, 0, 0), type, wall, null, StructuralType.NonStructural);
            t.Commit();
        }
        // Edit Door stores the door's design key.
        DoorSizes sizes = FastDoorTools.ReadDoorSizes(door, out _);
        // ApplyEdit compares against doorKind: it is set to the design key read from the door.
        DoorPanelController.doorKind = sizes.DesignKey;
        sizes.Width = 1000;
        // A width change alone keeps the design key, so the door moves to a type "1000 x 2100" in
        // the same family.
        Assert.Contains("'1000 x 2100'", FastDoorEditCommand.ApplyEdit(doc, door, sizes));
        Assert.Same(type.Family, door.Symbol.Family);
        Assert.Equal(1000, FastDoorTools.ReadDoorSizes(door, out bool fast).Width);
        Assert.True(fast);
        // A different infill gives a different design key, so the next edit makes a new family.
        sizes.Infill = "Glass";

        Assert.Contains("new family", FastDoorEditCommand.ApplyEdit(doc, door, sizes));
        Assert.NotSame(type.Family, door.Symbol.Family);
        // The key read back from the edited door matches the sizes that were applied.
        Assert.Equal(sizes.DesignKey, FastDoorTools.ReadDoorSizes(door, out _).DesignKey);
    }

    [Fact]
    public void EditWindowKeepsAFastWindowsFamilyForANewWidthAndTakesItToAFamilyOfAnotherGrid()
    {
        Document doc = Project(out Wall wall);
        FamilyInstance window = EditWindowCommand.PlaceWindow(doc, new WindowSizes { RoughWidth = 1800, RoughHeight = 1500, Width = 1680, Height = 1380, Kind = "FIX" }, wall, new XYZ(3 / Ft, 0, 0.9 / Ft), XYZ.BasisY.Negate(), out _);
        FamilySymbol type = window.Symbol;
        WindowSizes sizes = WindowGeometry.WindowHelpers.ReadWindowSizes(window, out _);
        // statusMessage holds the design key read from the window before any size change.
        WindowGeometry.PanelController.statusMessage = sizes.DesignKey;
        sizes.Width = 1980;
        EditWindowCommand.ApplyEdit(doc, window, sizes);
        Assert.Same(type.Family, window.Symbol.Family);
        // The width change keeps the family but moves the window to another type.
        Assert.NotSame(type, window.Symbol);
        // A second row changes the design key, so the next edit must make a new family.
        sizes.Rows = 2;

        Assert.Contains("new family", EditWindowCommand.ApplyEdit(doc, window, sizes));
        Assert.NotSame(type.Family, window.Symbol.Family);
        Assert.Equal(sizes.DesignKey, WindowGeometry.WindowHelpers.ReadWindowSizes(window, out _).DesignKey);
    }

    [Fact]
    public void EditWindowReadsAWindowOfAnotherFamilySoThatThePanelGivesBackItsWidthAndHeight()
    {
        Document doc = Project(out Wall wall);
        // A window type of a family built outside the tool, with only Width and Height parameters.
        FamilySymbol type = doc.AddElement(new FamilySymbol { Family = doc.AddElement(new Family { Name = "Fixed" }), Name = "0915 x 1220mm", Category = Category.GetCategory(doc, BuiltInCategory.OST_Windows) });
        // 0.915 m and 1.22 m are set in feet, as the API stores lengths.
        type.AddParameter("Width", StorageType.Double).Set(0.915 / Ft);
        type.AddParameter("Height", StorageType.Double).Set(1.22 / Ft);
        FamilyInstance window;
        using (Transaction t = new Transaction(doc, "window"))
        {
            t.Start();
            type.Activate();
            window = doc.Create.NewFamilyInstance(new XYZ(3 / Ft, 0, 0.9 / Ft), type, wall, null, StructuralType.NonStructural);
            t.Commit();
        }
        // This family carries no tool key, so fast comes back false.
        WindowSizes read = WindowGeometry.WindowHelpers.ReadWindowSizes(window, out bool fast);

        // The panel shows the rough opening and the frames, and gives back as the width the rough width less the frames (as Load does).
        Assert.False(fast);
        // The rough width less both frames gives back the 915 mm type width, to 6 decimals.
        Assert.Equal(915, read.RoughWidth - read.FrameLeft - read.FrameRight, 6);
        Assert.Equal(1220, read.RoughHeight - read.FrameTop - read.FrameBottom, 6);
    }
}
