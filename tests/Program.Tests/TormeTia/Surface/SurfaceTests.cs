/*
 * Tests the surface tools on a project made in the constructor, with every coordinate given in
 * metres through At and held in feet. A scanned ground and six queued clicks drive Pick to Surface
 * and Edit Surface. Other tests run Fast Surface's job, fit and apply steps on a sloped scan and
 * check its preview drawing. The rest cover building a point set from clicks, editing floors and
 * roofs in place or rebuilding them, converting a floor to a toposolid, and the element filter.
 * xUnit makes a new class instance for each test, so each test gets its own document and level.
 */
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;
using WindowGeometry;
using Xunit;

namespace Program.Tests.TormeTia.Surface;

/// <summary>Fast Surface, Pick to Surface and Edit Surface below their windows, on a stand-in project (metres in, feet inside).</summary>
public class SurfaceTests
{
    /// <summary>
    /// Metres per foot; At divides by it, and results are multiplied by it to get metres back.
    /// </summary>
    const double Ft = 0.3048;
    readonly Document doc = new Document(new Autodesk.Revit.ApplicationServices.Application());
    readonly Level level;
    readonly FitSettings settings = new FitSettings();

    /// <summary>
    /// The level is at elevation 0, so TopAt reduces to the floor's offset plus the vertex height.
    /// </summary>
    public SurfaceTests() { level = Level.Create(doc, 0); }

    static XYZ At(double x, double y, double z) => new XYZ(x / Ft, y / Ft, z / Ft);

    /// <summary>
    /// Each ring is closed by joining its last point back to its first. The first ring is the
    /// boundary, and a second ring becomes an opening, as the opening checks below show.
    /// </summary>
    Floor MakeFloor(params XYZ[][] rings)
    {
        // A new type is made on each call with a null structure; only its id is used.
        FloorType type = new FloorType(doc, "Generic 150", null);
        List<CurveLoop> loops = rings.Select(ring =>
        {
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < ring.Length; i++) loop.Append(Line.CreateBound(ring[i], ring[(i + 1) % ring.Length]));
            return loop;
        }).ToList();
        return Floor.Create(doc, loops, type.Id, level.Id);
    }

    /// <summary>The height of a floor's top at one of its shape points, in metres.</summary>
    double TopAt(Floor floor, SlabShapeVertex vertex) =>
        (level.Elevation + floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble() + vertex.Position.Z) * Ft;

    /// <summary>Scanned ground rising from 1 m, 50 mm a metre along X and 20 along Y: a point every 100 mm over 6 × 4 m.</summary>
    static double Ground(XYZ p) => 1 + 0.05 * p.X * Ft + 0.02 * p.Y * Ft;

    /// <summary>The scan, a 3-D view, and clicks as Revit gives them on the work plane across the scan's middle (1.19 m); the fourth is off the scan.</summary>
    UIDocument GroundScanAndClicks(out List<PointCloudInstance> clouds)
    {
        // 61 × 41 points at 0.1 m spacing cover x 0 to 6 m and y 0 to 4 m. Each point sits at
        // Ground's height for its plan position. p is in feet, so Ground's result in metres is
        // divided by Ft again. The work-plane height of 1.19 m is Ground at the centre (3, 2): 1 +
        // 0.15 + 0.04.
        clouds = new() { PointCloudInstance.Create(doc, "scan", from i in Enumerable.Range(0, 61) from j in Enumerable.Range(0, 41)
            let p = At(i * 0.1, j * 0.1, 0) select new CloudPoint((float)p.X, (float)p.Y, (float)(Ground(p) / Ft), 0)) };
        doc.ActiveView = new View3D(doc);
        UIDocument ui = new UIDocument(doc);
        // Clicks are dequeued in this order. The fourth, at (20, 20), lies off the 6 × 4 m scan,
        // which is why the messages name pick 4.
        foreach ((double x, double y) in new[] { (0.5, 0.5), (5.5, 0.5), (5.5, 3.5), (20.0, 20.0), (0.5, 3.5), (3.0, 2.0) })
            ui.Selection.Picks.Enqueue(At(x, y, 1.19));
        // Clearing the shown dialogs leaves only this test's messages for the Contains checks.
        TaskDialog.Shown.Clear();
        return ui;
    }

    /// <summary>
    /// Exposes ExecuteCore so a test can run the command's body with a UIApplication it builds
    /// itself.
    /// </summary>
    sealed class EditSurface : EditSurfaceCommand { public Result Run(UIApplication app) => ExecuteCore(app); }

    [Fact]
    public void PickToSurfaceClicksOnTheWorkPlaneLandOnTheScanAndAClickOffItIsTold()
    {
        UIDocument ui = GroundScanAndClicks(out List<PointCloudInstance> clouds);
        List<XYZ> points = new();
        // The session is disposed as soon as picking ends, before the floor is built.
        using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(ui, clouds, settings))
            SurfaceTools.PickPoints("Pick to Surface", ui, clouds, settings, session, points, null);
        FloorType type = new FloorType(doc, "Generic 150", null);
        // The five points become the floor's shape points.
        Floor floor = (Floor)SurfaceBuilder.CreateFloor(doc, new SymbolReference(type.Id, type.Name), new PointSet(points, settings.SurfaceMinPointSpacingMm, settings.SurfaceMinPointSpacingMm), level);

        // Six clicks were queued, but the off-scan one is skipped and reported, leaving five.
        Assert.Equal(5, points.Count);
        // Each shape vertex must lie within 5 mm of the ground at its plan position.
        Assert.All(floor.GetSlabShapeEditor().SlabShapeVertices, v => Assert.Equal(Ground(v.Position), TopAt(floor, v), 0.005));
        Assert.Contains(TaskDialog.Shown, text => text.StartsWith("Pick to Surface: No point cloud point was found at pick 4."));
    }

    [Fact]
    public void EditSurfaceClicksOnTheWorkPlaneShapeTheFloorOnTheScanAndAClickOffItIsTold()
    {
        // The clicks near the corners move them.
        Floor floor = MakeFloor(new[] { At(0.3, 0.3, 0), At(5.7, 0.3, 0), At(5.7, 3.7, 0), At(0.3, 3.7, 0) });
        // The clouds list is discarded; the command is handed only the UI application and the
        // selection.
        UIDocument ui = GroundScanAndClicks(out _);
        ui.Selection.SetElementIds(new[] { floor.Id });

        // The command takes the floor from the current selection set on the line above.
        Assert.Equal(Result.Succeeded, new EditSurface().Run(new UIApplication(doc.Application) { ActiveUIDocument = ui }));
        Assert.NotEmpty(floor.GetSlabShapeEditor().SlabShapeVertices);
        Assert.All(floor.GetSlabShapeEditor().SlabShapeVertices, v => Assert.Equal(Ground(v.Position), TopAt(floor, v), 0.005));
        Assert.Contains(TaskDialog.Shown, text => text.StartsWith("Edit Surface: No point cloud point was found at pick 4."));
    }

    [Fact]
    public void EditSurfaceMovesACornerAddsAnInnerPointAndRemovesAnOldOneInAnAreaKeepingTheFloor()
    {
        Floor floor = MakeFloor(new[] { At(0, 0, 0), At(6, 0, 0), At(6, 4, 0), At(0, 4, 0) });
        // An old inner shape point at (2, 2), which the dragged area below covers.
        floor.GetSlabShapeEditor().AddPoints(new[] { At(2, 2, 0.2) });
        UIDocument ui = GroundScanAndClicks(out List<PointCloudInstance> clouds);
        // The six default clicks are dropped and replaced by the four picks below.
        ui.Selection.Picks.Clear();
        // A corner moved, an inner point added, then the toolbar's Remove area ends the pick and a rectangle is dragged over the old inner point; the empty queue is Esc.
        foreach (object pick in new object[] { At(5.8, 3.8, 1.19), At(4, 1.5, 1.19), new Autodesk.Revit.Exceptions.OperationCanceledException("Remove area"), new PickedBox(At(2.5, 2.5, 0), At(1.5, 1.5, 0)) })
            ui.Selection.Picks.Enqueue(pick);
        // actions.Dequeue answers the toolbar queries: RemoveArea for the first, None for the
        // second.
        Queue<PickToolbarAction> actions = new(new[] { PickToolbarAction.RemoveArea, PickToolbarAction.None });

        // The last argument is a callback that does nothing here.
        Assert.Equal(Result.Succeeded, EditSurfaceCommand.EditPoints(ui, clouds, settings, floor, actions.Dequeue, (_, _, _) => { }));
        OutlineBundle outline = SurfaceEditor.GetOutline(floor);
        // The same floor element is still in the document, so it was edited rather than rebuilt.
        Assert.Same(floor, doc.GetElement(floor.Id));
        // The (6, 4) corner moved to the click at (5.8, 3.8), and the other three corners stayed.
        // Plan points are compared in metres, rounded and sorted.
        Assert.Equal(new[] { (0.0, 0.0), (0.0, 4.0), (5.8, 3.8), (6.0, 0.0) }, outline.Boundary().Select(p => (Math.Round(p.X * Ft, 3), Math.Round(p.Y * Ft, 3))).Order());
        // Only the new inner point (4, 1.5) remains, because the old (2, 2) fell inside the
        // dragged box from 1.5 to 2.5 m.
        Assert.Equal((4.0, 1.5), Assert.Single(outline.Interior().Select(p => (Math.Round(p.X * Ft, 3), Math.Round(p.Y * Ft, 3)))));
    }

    [Fact]
    public void FastSurfaceShapesAFloorToTheGroundOfASlopedScanLeavingABoxOut()
    {
        // A 10 × 8 m floor. The scan rises 40 mm per metre in x and reaches 0.5 m past each edge.
        Floor floor = MakeFloor(new[] { At(0, 0, 0), At(10, 0, 0), At(10, 8, 0), At(0, 8, 0) });
        List<CloudPoint> points = new();
        for (double x = -0.5; x <= 10.5; x += 0.2)
            for (double y = -0.5; y <= 8.5; y += 0.2)
                points.Add(new CloudPoint((float)(x / Ft), (float)(y / Ft), (float)(0.04 * x / Ft), 0));
        // A 1 m square stands 0.3 m above the ground between x 4 and 5 m and y 3 and 4 m; the fit
        // must leave it out as an object.
        for (double x = 4; x <= 5; x += 0.1)
            for (double y = 3; y <= 4; y += 0.1)
                points.Add(new CloudPoint((float)(x / Ft), (float)(y / Ft), (float)((0.04 * x + 0.3) / Ft), 0));
        List<PointCloudInstance> clouds = new() { PointCloudInstance.Create(doc, "scan", points) };
        UIDocument uiDocument = new UIDocument(doc);

        // The job, the fit and the shape change run in this order; each step takes the result of
        // the one before it.
        PointCloudJob job = FastSurfaceOperation.CreateJob(uiDocument, floor, SurfaceEditor.GetOutline(floor), clouds, settings);
        SurfaceRequest fit = FastSurfaceOperation.FitSurface(job, settings, "Auto", 20, 10000);
        FastSurfaceOperation.ApplyShape(doc, floor, fit, settings, new FailureHandler("test"));

        Assert.False(fit.Fit.LimitReached);
        // The fit's largest error stays within 20 mm.
        Assert.InRange(fit.Fit.MaxError * Ft, 0, 0.020);
        Assert.Equal(4, fit.Corners.Count);
        List<SlabShapeVertex> shape = floor.GetSlabShapeEditor().SlabShapeVertices.ToList();
        // The floor gets one shape vertex per corner and per inside point of the fit, and no more.
        Assert.Equal(fit.Corners.Count + fit.InsidePoints.Count, shape.Count);
        // Every vertex must lie within 20 mm of the 4% slope, so the box's 0.3 m rise is not
        // followed.
        Assert.All(shape, vertex => Assert.Equal(0.04 * vertex.Position.X * Ft, TopAt(floor, vertex), 0.020));
        // the whole reshape stays behind the licence, which refuses here
        Assert.Contains("not signed in", Assert.Throws<UtilityException>(() => FastSurfaceOperation.ReshapeSurface(uiDocument, fit, settings)).Message);
    }

    /// <summary>Where the crosses of a colour were drawn (in metres, to the micrometre): a cross is six vertices, the first two across X.</summary>
    static List<(double, double, double)> Crosses(Func<ColorWithTransparency, bool> colour) =>
        DrawContext.FlushedVertices.Where(v => colour(v.Color)).Chunk(6).Select(cross => (cross[0].Position + cross[1].Position) / 2 * Ft)
            .Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6))).ToList();

    [Fact]
    public void FastSurfacesGroundBoxDrawsTheGroundSamplesGreenAndTheObjectsLeftOutRedBesideTheFit()
    {
        // A hand-built fit with three corners and one inside point (four blue crosses), one ground
        // sample and one object point.
        SurfaceRequest fit = new SurfaceRequest();
        fit.Corners.AddRange(new[] { At(0, 0, 1), At(6, 0, 1), At(6, 4, 1) });
        fit.InsidePoints.Add(At(4, 1, 1));
        fit.Scan.GroundSamples.Add(new Vector3D(2, 1, 1.1));
        fit.Scan.ObjectPoints.Add(new Vector3D(3, 2, 1.5));
        Accounts.SurfacePreview preview = Accounts.SurfacePreview.Open(doc);
        try
        {
            // Draws once with the ground shown and once without. The four blue fit crosses appear
            // both times; the green ground sample and the red object point appear only when the
            // ground is shown.
            foreach (bool ground in new[] { true, false })
            {
                preview.Update(fit, ground);
                // The vertex list is cleared before each render so only that pass is counted.
                DrawContext.FlushedVertices.Clear();
                preview.RenderScene(new View3D(doc), DisplayStyle.Shading);

                Assert.Equal(4, Crosses(c => c.Blue > 0).Count);
                Assert.Equal(ground ? new[] { (2.0, 1.0, 1.1) } : [], Crosses(c => c.Red + c.Blue == 0));
                Assert.Equal(ground ? new[] { (3.0, 2.0, 1.5) } : [], Crosses(c => c.Green + c.Blue == 0));
            }
        }
        finally
        {
            // Closed in finally so the preview is released even when an assertion fails.
            preview.Close();
        }
    }

    [Fact]
    public void FastSurfaceRefusesAFloorWithNoScanOverIt()
    {
        // A triangle 50 m out, while the scan's three points lie near the origin, so no scan point
        // falls over the floor.
        Floor floor = MakeFloor(new[] { At(50, 50, 0), At(60, 50, 0), At(60, 60, 0) });
        List<PointCloudInstance> clouds = new() { PointCloudInstance.Create(doc, "scan", new[] { new CloudPoint(0, 0, 0, 0), new CloudPoint(1, 0, 0, 0), new CloudPoint(0, 1, 0, 0) }) };
        PointCloudJob job = FastSurfaceOperation.CreateJob(new UIDocument(doc), floor, SurfaceEditor.GetOutline(floor), clouds, settings);

        Assert.Contains("No scan points", Assert.Throws<UtilityException>(() => FastSurfaceOperation.FitSurface(job, settings, "Flat", 20, 2000)).Message);
    }

    [Fact]
    public void PickToSurfaceMakesAToposolidThroughTheGroundPointsDroppingARepeatAndAPointOnTheEdge()
    {
        // The fifth click repeats the first, and (3, 0.01) sits 10 mm inside the bottom edge. The
        // plan keeps the four corners as the hull and (3, 2) as its only inside point, enclosing 6
        // × 4 = 24 m².
        XYZ[] clicks = { At(0, 0, 1), At(6, 0, 1.2), At(6, 4, 1.6), At(0, 4, 1.4), At(0, 0, 1), At(3, 2, 1.5), At(3, 0.01, 1.1) };
        PointSet plan = new PointSet(clicks, 1, 20);
        ToposolidType type = new ToposolidType(doc, "Site");
        SymbolReference symbol = new SymbolReference(type.Id, type.Name);

        Element solid = SurfaceBuilder.CreateToposolidFlat(doc, symbol, plan, level);

        Assert.Equal(4, plan.GetHullPoints().Count);
        Assert.True(At(3, 2, 1.5).IsAlmostEqualTo(Assert.Single(plan.GetInsidePoints())));
        Assert.Equal((1, 1), (plan.GetDuplicateCount(), plan.GetNearEdgeCount()));
        Assert.Equal(24, plan.GetArea() * Ft * Ft, 6);
        Assert.IsType<Toposolid>(solid);
        IList<SlabShapeVertex> shape = ((Toposolid)solid).GetSlabShapeEditor().SlabShapeVertices;
        Assert.All(plan.GetPoints(), point => Assert.Contains(shape, vertex => vertex.Position.IsAlmostEqualTo(point)));
        // CreateToposolidFlat above builds directly, but the UI path through
        // CreateSurfaceFromPicks throws a not-signed-in error.
        Assert.Contains("not signed in", Assert.Throws<UtilityException>(() =>
            SurfaceBuilder.CreateSurfaceFromPicks(new UIDocument(doc), SurfaceKind.Toposolid, symbol, plan, settings)).Message);
    }

    [Fact]
    public void EditSurfaceMovesAFloorsBoundaryOntoTheClicksKeepsItsOpeningAndShapesItsTop()
    {
        // A 10 × 8 m floor with a 1 m square opening.
        Floor floor = MakeFloor(new[] { At(0, 0, 0), At(10, 0, 0), At(10, 8, 0), At(0, 8, 0) }, new[] { At(4, 3, 0), At(5, 3, 0), At(5, 4, 0), At(4, 4, 0) });
        // A five-point boundary with heights from 0.2 to 0.8 m, plus one inner point at 0.3 m.
        XYZ[] boundary = { At(0, 0, 0.2), At(12, 0, 0.2), At(12, 8, 0.6), At(6, 10, 0.8), At(0, 8, 0.6) };
        PointSet points = new PointSet(boundary, new[] { At(2, 2, 0.3) });

        string summary = SurfaceEditor.EditSurface(new UIDocument(doc), floor, points, settings, out ElementId edited);
        OutlineBundle outline = SurfaceEditor.GetOutline(floor);

        Assert.Equal(floor.Id, edited);
        Assert.Contains("edited in place", summary);
        // The floor's outline takes the boundary points in the order given.
        Assert.Equal(boundary.Select(p => (p.X, p.Y)), outline.Boundary().Select(p => (p.X, p.Y)));
        Assert.Equal(4, Assert.Single(outline.Openings()).Count);
        // The vertex at x 2 m gets its top at the inner point's 0.3 m.
        Assert.Equal(0.3, TopAt(floor, floor.GetSlabShapeEditor().SlabShapeVertices.Single(v => v.Position.X == At(2, 2, 0).X)), 6);
    }

    [Fact]
    public void EditSurfaceMakesAFootprintRoofWithNoEditableSketchAgainWithItsTypeAndComments()
    {
        RoofType type = new RoofType(doc, "Warm Roof");
        CurveArray footprint = new CurveArray();
        XYZ[] corners = { At(0, 0, 0), At(6, 0, 0), At(6, 4, 0), At(0, 4, 0) };
        for (int i = 0; i < 4; i++) footprint.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        FootPrintRoof roof = doc.Create.NewFootPrintRoof(footprint, level, type, out _);
        roof.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("north wing");
        // The footprint is widened to 7 m in x, with heights of 3 and 3.5 m.
        PointSet points = new PointSet(new[] { At(0, 0, 3), At(7, 0, 3), At(7, 4, 3.5), At(0, 4, 3.5) }, new List<XYZ>());

        // This roof has no editable sketch, so it is deleted and made again under a new id. Its
        // type and comments carry over, and its level offset puts it at 3 m.
        string summary = SurfaceEditor.EditSurface(new UIDocument(doc), roof, points, settings, out ElementId made);

        Assert.Contains("made again", summary);
        Assert.Null(doc.GetElement(roof.Id));
        FootPrintRoof again = Assert.IsType<FootPrintRoof>(doc.GetElement(made));
        Assert.Equal(type.Id, again.GetTypeId());
        Assert.Equal("north wing", again.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        Assert.Equal(3, (level.Elevation + again.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).AsDouble()) * Ft, 6);
    }

    [Fact]
    public void ConvertMakesAToposolidOnAFloorsOutlineKeepingItsOpeningAndDeletesTheFloor()
    {
        Floor floor = MakeFloor(new[] { At(0, 0, 0), At(10, 0, 0), At(10, 8, 0), At(0, 8, 0) }, new[] { At(4, 3, 0), At(5, 3, 0), At(5, 4, 0), At(4, 4, 0) });
        ToposolidType type = new ToposolidType(doc, "Site");

        // On success the returned text is non-empty, the floor is gone, and the new toposolid
        // keeps the type and the opening.
        string made = SlabConverter.Convert(new UIDocument(doc), floor, SurfaceKind.Toposolid, new SymbolReference(type.Id, type.Name), settings, out ElementId createdId);

        Assert.False(string.IsNullOrEmpty(made));
        Assert.Null(doc.GetElement(floor.Id));
        Toposolid solid = Assert.IsType<Toposolid>(doc.GetElement(createdId));
        Assert.Equal(type.Id, solid.GetTypeId());
        Assert.Single(SurfaceEditor.GetOutline(solid).Openings());
    }

    [Fact]
    public void AnElementThatIsNoSurfaceCannotBePickedNorEdited()
    {
        Floor floor = MakeFloor(new[] { At(0, 0, 0), At(4, 0, 0), At(4, 4, 0) });
        // An empty wall added straight to the document, without geometry.
        Element wall = doc.AddElement(new Wall());
        PointSet points = new PointSet(new[] { At(0, 0, 0), At(4, 0, 0), At(4, 4, 0) }, new List<XYZ>());

        // The filter accepts the floor and refuses the wall, and EditSurface throws when given the
        // wall.
        Assert.True(new OutlineElementFilter().AllowElement(floor));
        Assert.False(new OutlineElementFilter().AllowElement(wall));
        Assert.Contains("cannot be edited", Assert.Throws<UtilityException>(() => SurfaceEditor.EditSurface(new UIDocument(doc), wall, points, settings, out _)).Message);
    }
}
