/*
 * Drives the wall, column and beam builders against synthetic scans from Scene, with clicks queued
 * on the document's selection. The wall tests run the commands through small subclasses and check
 * the single wall they leave. The column and beam tests call the read, fit and place steps
 * directly, using family types given b and h length parameters. The refusal cases check the
 * exception message and that nothing was built.
 */
using App.Commands;
using Accounts;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using FamilyTransfer;
using QuateRix.Revit;
using TormeTia.Revit.Infrastructure;
using Xunit;
using static Program.Tests.TormeTia.Build.Scene;

namespace Program.Tests.TormeTia.Build;

public class WallColumnTests
{
    /// <summary>
    /// Exposes ExecuteCore so the test can run the command against the UIApplication it built.
    /// </summary>
    sealed class FastWall : FastWallCommand { public Result Run(UIApplication app) => ExecuteCore(app); }

    sealed class PickToWall : PickToWallCommand { public Result Run(UIApplication app) => ExecuteCore(app); }

    /// <summary>
    /// Assert.Single fails unless exactly one wall exists, so it also checks that no extra walls
    /// were made.
    /// </summary>
    static Wall OnlyWall(Document doc) => Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>());

    [Fact]
    public void PickToWallBuildsAWallOfTheMeasuredThicknessBetweenTheClicks()
    {
        UIApplication ui = Project(Scene.Wall(0.25), out Document doc);
        // Both clicks are at y = 0.125 m, mid-thickness of the 0.25 m scanned wall, 0.3 m in from
        // each end.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(At(0.3, 0.125));
        ui.ActiveUIDocument.Selection.Picks.Enqueue(At(3.7, 0.125));

        Assert.Equal(Result.Succeeded, new PickToWall().Run(ui));

        Wall wall = OnlyWall(doc);
        Assert.Equal("Wall-250-mm", wall.WallType.Name);
        // The width must match the scanned 0.25 m within 0.5 mm, and the line length the clicks'
        // 3.7 − 0.3 = 3.4 m.
        Assert.Equal(0.25, wall.Width * Ft, 0.0005);
        Curve line = ((LocationCurve)wall.Location).Curve;
        Assert.Equal(3.4, line.Length * Ft, 0.05);
        Assert.Equal(0.125, line.GetEndPoint(0).Y * Ft, 0.005);
    }

    [Fact]
    public void FastWallFollowsTheWallAroundOneClickAndReusesItsType()
    {
        UIApplication ui = Project(Scene.Wall(0.2), out Document doc);
        // A single click at mid-thickness; the expected 4 m length is the whole scanned wall, not
        // a span between clicks.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(At(2, 0.1));

        Assert.Equal(Result.Succeeded, new FastWall().Run(ui));

        Wall wall = OnlyWall(doc);
        Assert.Equal("Wall-200-mm", wall.WallType.Name);
        Assert.Equal(4, ((LocationCurve)wall.Location).Curve.Length * Ft, 0.05);
        // Two wall types are expected: Scene's "Generic - 200 mm" and the one "Wall-200-mm" made
        // here.
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount());
    }

    [Fact]
    public void FastWallSeenFromTheSidePutsTheClickOnTheFaceItShows()
    {
        UIApplication ui = Project(Scene.Wall(0.2), out Document doc);
        // The view now looks along −Y at the wall's face instead of down from above.
        doc.ActiveView = new View3D(doc) { ViewDirection = XYZ.BasisY.Negate() };
        // The click lands on the work plane across the view, through the middle of the scan.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(new XYZ(2 / Ft, 0.1 / Ft, 1.4 / Ft));

        Assert.Equal(Result.Succeeded, new FastWall().Run(ui));

        Wall wall = OnlyWall(doc);
        Assert.Equal("Wall-200-mm", wall.WallType.Name);
        Assert.Equal(4, ((LocationCurve)wall.Location).Curve.Length * Ft, 0.05);
    }

    [Fact]
    public void AClickOnNoWallIsRefusedAndBuildsNothing()
    {
        UIApplication ui = Project(Scene.Wall(0.2), out Document doc);
        // y = 3 m is nowhere near either face at y = 0 or y = 0.2, so the command must throw and
        // build no wall.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(At(2, 3));

        Assert.Throws<UtilityException>(() => new FastWall().Run(ui));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Wall)));
    }

    [Fact]
    public void QuateRixWallsStayBehindTheLicence()
    {
        UIApplication ui = Project(Scene.Wall(0.2), out _);
        WallOrder order = new WallOrder();
        order.Walls.Add(new WallLine { A = At(0, 0), B = At(4, 0), Top = 3 / Ft, Thickness = 0.2 / Ft });

        // The builder is expected to fail with a "not signed in" message, whatever the order
        // holds.
        Assert.Contains("not signed in", Assert.Throws<UtilityException>(() => WallFloorBuilder.BuildWalls(ui.ActiveUIDocument, order)).Message);
    }

    static (UIApplication, Document, ColumnFitOptions) ColumnProject(bool withType)
    {
        // The scan is a 0.4 × 0.6 m column turned 30° about (5, 5). The single column type either
        // matches it (400 × 600) or does not (300 × 300), depending on withType.
        UIApplication ui = Project(Scene.Column(0.4, 0.6, 30), out Document doc);
        Family family = doc.AddElement(new Family { Name = "Concrete Column" });
        family.Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns);
        FamilySymbol type = doc.AddElement(new FamilySymbol { Family = family, Name = withType ? "C-400x600-mm" : "C-300x300-mm", Category = family.Category });
        type.AddParameter("b", StorageType.Double, SpecTypeId.Length).Set((withType ? 0.4 : 0.3) / Ft);
        type.AddParameter("h", StorageType.Double, SpecTypeId.Length).Set((withType ? 0.6 : 0.3) / Ft);
        return (ui, doc, new ColumnFitOptions { Family = "Concrete Column", WidthParam = "b", DepthParam = "h" });
    }

    /// <summary>
    /// Builds a sampler and a pick session over the active view's point clouds. It reads the column
    /// at 1.2 m, the height where Scene's Section Box is cut, and places the result.
    /// </summary>
    static ElementId ReadAndPlace(UIApplication ui, Document doc, ColumnFitOptions options, string command)
    {
        FitSettings settings = new FitSettings();
        PointSampler sampler = PipeFitPicker.CreateSampler(PipeFitPicker.GetPointCloudInstances(doc, doc.ActiveView), settings);
        PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(ui.ActiveUIDocument, PipeFitPicker.GetPointCloudInstances(doc, doc.ActiveView), settings, true);
        BoxFitting.ScanReport report = ColumnSizeCommand.ReadColumn(ui.ActiveUIDocument, session, options, 1.2 / Ft, sampler, settings, command);
        return ColumnSizeCommand.PlaceColumn(doc, report, options, command, out _, out _);
    }

    [Fact]
    public void FastColumnPlacesTheNearestTypeAtTheMeasuredTurn()
    {
        (UIApplication ui, Document doc, ColumnFitOptions options) = ColumnProject(true);
        ui.ActiveUIDocument.Selection.Picks.Enqueue(At(5, 5));

        FamilyInstance column = (FamilyInstance)doc.GetElement(ReadAndPlace(ui, doc, options, "Fast Column"));

        Assert.Equal("C-400x600-mm", column.Symbol.Name);
        XYZ point = ((LocationPoint)column.Location).Point;
        Assert.Equal(5, point.X * Ft, 0.005);
        Assert.Equal(5, point.Y * Ft, 0.005);
        // The 400 mm side (b, the type's x) lies along the scan's 400 mm side, turned 30°.
        XYZ across = column.GetTransform().BasisX;
        // IEEERemainder by π accepts the type's x axis pointing either way along the 30° side,
        // within 0.01 rad.
        Assert.Equal(0, Math.IEEERemainder(Math.Atan2(across.Y, across.X) - Math.PI / 6, Math.PI), 0.01);
    }

    [Theory]
    [InlineData("Fast Column", 8.0, "No ring of points")]
    [InlineData("Pick to Column", 5.0, "not signed in")]
    public void AColumnNotThereOrOfANewSizeIsRefused(string command, double x, string message)
    {
        (UIApplication ui, Document doc, ColumnFitOptions options) = ColumnProject(false);
        // Pick to Column: two opposite corners and a third of the 400 x 600 outline (turned 30°), a size with no type yet.
        foreach ((double u, double v) in new[] { (-0.2, -0.3), (0.2, 0.3), (0.2, -0.3) })
        {
            // Each outline corner (u, v) is turned 30° and moved to (x, 5). With x = 8 the Fast
            // Column click lands 3 m from the scanned column.
            double a = Math.PI / 6;
            ui.ActiveUIDocument.Selection.Picks.Enqueue(At(x + u * Math.Cos(a) - v * Math.Sin(a), 5 + u * Math.Sin(a) + v * Math.Cos(a)));
        }

        Assert.Contains(message, Assert.Throws<UtilityException>(() => ReadAndPlace(ui, doc, options, command)).Message);
        // Neither refusal may leave a family instance behind.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)));
    }

    [Theory]
    // Two clicks on the beam's underside: of 200 x 400, 300 x 600 and 400 x 800, the 300 x 600 fits.
    [InlineData(0.3, 2.4, "B-300x600")]
    // Two clicks on the slab alone, beyond the beam's end.
    [InlineData(2.4, 3.0, null)]
    public void FastBeamTakesTheTypeWhoseSectionFitsBestAndRefusesClicksOnNoBeam(double x, double z, string? type)
    {
        // Both clicks are at height z and 1.4 m apart along X; the points between them come from
        // the scan.
        Document doc = BeamProject(x, z, out Vector3D first, out Vector3D second, out IReadOnlyList<Vector3D> points);
        // Wrapped in a Func so the same call can be used for the throwing case and the name case.
        Func<object> fit = () => RevitCommands.FastBeamCommand.FitBestType(RevitCommands.FastBeamCommand.CollectCandidates(doc), first, second, points).Item1.Template.Key.Name;

        if (type == null)
            Assert.Contains("No beam was found", Assert.Throws<UtilityException>(fit).Message);
        else
            Assert.Equal(type, fit());
    }

    [Fact]
    public void FastBeamCentresItsSectionOnTheFittedLine()
    {
        Document doc = BeamProject(0.3, 2.4, out Vector3D first, out Vector3D second, out IReadOnlyList<Vector3D> points);
        (RevitCommands.FastBeamCommand.BeamCandidate best, BeamPlacement.FitResult fit) = RevitCommands.FastBeamCommand.FitBestType(RevitCommands.FastBeamCommand.CollectCandidates(doc), first, second, points);

        // The level is looked up at the 2.4 m underside, and the fitted end points are converted
        // to model coordinates for the beam's line.
        FamilyInstance beam = Framing.FramingHelpers.CreateBeam(doc, best.Template.Key, LevelFinder.FindLevelByElevation(doc, 2.4 / Ft), PipeFitPicker.ToModel(fit.Start), PipeFitPicker.ToModel(fit.End), 0, true);

        // The line runs through the middle of the 600 deep section (2.4 to 3 m): z Justification Center (1), not
        // Origin (2), which puts the family's origin (the top of a framing family) on it, the beam 300 mm low.
        Assert.Equal(2.7, ((LocationCurve)beam.Location).Curve.GetEndPoint(0).Z * Ft, 0.01);
        Assert.Equal(1, beam.get_Parameter(BuiltInParameter.Z_JUSTIFICATION).AsInteger());
    }

    /// <summary>The beam scene with framing types of 200 x 400, 300 x 600 and 400 x 800, and the points between two clicks 1.4 m apart.</summary>
    static Document BeamProject(double x, double z, out Vector3D first, out Vector3D second, out IReadOnlyList<Vector3D> points)
    {
        // Only the document is kept; the UIApplication that Project returns is not needed here.
        Project(Scene.Beam(), out Document doc);
        Family family = doc.AddElement(new Family { Name = "Concrete Beam" });
        family.Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming);
        foreach ((double b, double h) in new[] { (0.2, 0.4), (0.3, 0.6), (0.4, 0.8) })
        {
            // Names follow b and h in millimetres, for example 0.3 and 0.6 give "B-300x600", the
            // name the fit test expects.
            FamilySymbol symbol = doc.AddElement(new FamilySymbol { Family = family, Name = $"B-{b * 1000}x{h * 1000}", Category = family.Category });
            symbol.AddParameter("b", StorageType.Double, SpecTypeId.Length).Set(b / Ft);
            symbol.AddParameter("h", StorageType.Double, SpecTypeId.Length).Set(h / Ft);
        }
        first = new(x, 5, z);
        second = new(x + 1.4, 5, z);
        // The sampler is built with default settings; these are the same points that FitBestType
        // receives.
        points = PipeFitPicker.CreateSampler(PipeFitPicker.GetPointCloudInstances(doc, doc.ActiveView), new FitSettings())(first, second, 1.0);
        return doc;
    }
}
