/*
 * Exercises the add-in's Revit side end to end. One shared UIApplication session and one
 * RevitViewpointHost are started once, through App.Startup, for the whole class. Each test builds
 * its own model (a level and an isometric 3D view), then calls host methods that answer through a
 * callback. Ask turns those callbacks into return values. The helpers Wall, Box and Scan make
 * walls, extruded DirectShape boxes and point clouds read from .fcdev files, each inside a
 * committed transaction via Change. Because the session and host are static, every test's
 * constructor must make its own model the session's active document.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Cancellation;
using RevitBoard.Checks;
using RevitBoard.Viewpoints;
using Xunit;

namespace Program.Tests.Addin;

// The Revit side of the LorreNia windows, through RevitViewpointHost on stand-in models.
public sealed class AddinTests : IDisposable
{
    /// <summary>
    /// Feet per millimetre: Revit lengths are in feet, so a value in millimetres times Mm is feet,
    /// e.g. 200 * Mm ≈ 0.656 ft.
    /// </summary>
    const double Mm = 1 / 304.8;
    // One Revit session, as in Revit: the host's external event belongs to it; each test opens its own model.
    static readonly UIApplication session = new UIApplication(new Application { Username = "ann" });
    /// <summary>
    /// Static initialisers run in textual order, so session is already set when Start passes it to
    /// Startup.
    /// </summary>
    static readonly RevitViewpointHost host = Start();

    /// <summary>
    /// Runs the add-in's startup once for the class and then reads the host's shared instance.
    /// </summary>
    static RevitViewpointHost Start()
    {
        RevitBoard.Addin.App.Startup(new UIControlledApplication(session));      // registers the .fcdev engine
        return RevitViewpointHost.Instance;
    }

    /// <summary>
    /// A fresh temporary folder per test keeps one test's scan files, maps and meshes apart from
    /// another's; Dispose deletes it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("addin-").FullName;
    readonly Document doc;
    readonly UIDocument ui;
    Level level = null!;
    View3D view = null!;

    /// <summary>
    /// Each test gets its own model, made the active document of the shared session. The view is
    /// activated only after the transaction that created it has committed.
    /// </summary>
    public AddinTests()
    {
        doc = new Document(session.Application) { Title = "Tower", PathName = Path.Combine(dir, "Tower.rvt") };
        ui = new UIDocument(doc);
        session.ActiveUIDocument = ui;
        Change(() =>
        {
            level = Level.Create(doc, 0);
            view = View3D.CreateIsometric(doc, new ViewFamilyType(doc, ViewFamily.ThreeDimensional).Id);
            view.Name = "{3D}";
        });
        ui.ActiveView = view;
    }

    /// <summary>
    /// A failed folder delete is swallowed, so a file still held open does not fail the test.
    /// </summary>
    public void Dispose()
    {
        doc.Close();
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// Model changes in the helpers and tests go through here. If change throws, Commit is skipped,
    /// the using disposes the transaction and the exception reaches the caller; the last test
    /// relies on that.
    /// </summary>
    void Change(Action change)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        change();
        t.Commit();
    }

    /// <summary>
    /// Host methods report through a completion callback. Ask passes one that stores the answer and
    /// asserts it ran before Ask returns, so a host method that never answers synchronously fails
    /// the test instead of yielding default.
    /// </summary>
    static T Ask<T>(Action<Action<T>> call)
    {
        T answer = default!;
        bool answered = false;
        call(a => { answer = a; answered = true; });
        Assert.True(answered);
        return answer;
    }

    /// <summary>
    /// Coordinates are in feet at z = 0 on the test level. Each call makes a new single-layer
    /// structural wall type widthMm thick; the tests read the default 200 mm wall along y = 0 as
    /// having faces at y = ±100 mm.
    /// </summary>
    Wall Wall(double x0, double y0, double x1, double y1, double widthMm = 200, double heightMm = 3000)
    {
        Wall wall = null!;
        Change(() =>
        {
            var type = new WallType(doc, "Wall " + widthMm, WallKind.Basic, CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, widthMm * Mm, ElementId.InvalidElementId));
            wall = Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), type.Id, level.Id, heightMm * Mm, 0, false, false);
        });
        return wall;
    }

    /// <summary>
    /// Extrudes the square through the four bottom corners at min.Z up by max.Z − min.Z. The index
    /// (i + 1) % 4 closes the loop from the fourth corner back to the first.
    /// </summary>
    DirectShape Box(BuiltInCategory category, XYZ min, XYZ max)
    {
        DirectShape shape = null!;
        Change(() =>
        {
            shape = DirectShape.CreateElement(doc, new ElementId(category));
            var c = new[] { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) };
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
            shape.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, max.Z - min.Z) });
        });
        return shape;
    }

    /// <summary>A scan written as an .fcdev file and placed in the model through the engine.</summary>
    PointCloudInstance Scan(List<XYZ> points)
    {
        // A GUID in the name lets one test place several scans without file clashes.
        string path = Path.Combine(dir, "scan-" + Guid.NewGuid().ToString("N") + ".fcdev");
        // Points are flattened to x, y, z floats, and every point gets the same grey colour.
        DeviationFile.Write(path, 0, 0, 0, points.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToList(), points.Select(_ => 0x808080).ToList());
        PointCloudInstance cloud = null!;
        // The type is tied to the engine's identifier and the file, and placed with the identity
        // transform, so the scan's coordinates are model coordinates.
        Change(() => cloud = PointCloudInstance.Create(doc, PointCloudType.Create(doc, CloudChecks.EngineIdentifier, path).Id, Transform.Identity));
        return cloud;
    }

    [Fact]
    public void A_viewpoint_captured_then_applied_brings_back_view_camera_and_section_box_and_Back_undoes_it()
    {
        // The forward direction (1, 0, 0) is what the restore is later checked against.
        view.SetOrientation(new ViewOrientation3D(new XYZ(-10, -10, 10), new XYZ(0, 0, 1), new XYZ(1, 0, 0)));
        var box = new BoundingBoxXYZ { Min = new XYZ(-1, -2, -3), Max = new XYZ(1, 2, 3) };
        view.SetSectionBox(box);
        CaptureResult shot = Ask<CaptureResult>(host.Capture);
        Assert.Null(shot.Error);
        Assert.True(shot.Camera.SectionBoxActive);

        // Elsewhere: a plan is open and the 3D view looks the other way without a box.
        ViewPlan plan = null!;
        // The plan becomes active and the 3D view is turned and loses its box, so a correct
        // restore must switch the view and reset both the camera and the section box.
        Change(() => plan = ViewPlan.Create(doc, new ViewFamilyType(doc, ViewFamily.FloorPlan).Id, level.Id));
        view.SetOrientation(new ViewOrientation3D(XYZ.Zero, new XYZ(0, 0, 1), new XYZ(0, 1, 0)));
        view.IsSectionBoxActive = false;
        ui.ActiveView = plan;
        Assert.Contains("3D", Ask<CaptureResult>(host.Capture).Error);             // no 3-D view: nothing to keep

        // Only the captured camera is passed; a null answer means the restore succeeded.
        Assert.Null(Ask<string>(done => host.Restore(new Viewpoint { Camera = shot.Camera }, done)));
        Assert.Equal(view.Id, ui.ActiveView.Id);
        Assert.True(new XYZ(1, 0, 0).IsAlmostEqualTo(view.GetOrientation().ForwardDirection));
        Assert.True(view.IsSectionBoxActive && view.GetSectionBox().Max.IsAlmostEqualTo(box.Max));
        Assert.True(host.CanGoBack);

        // The marker a picture shows: a ball in the box, gone again with null.
        Vec V(double x, double y, double z) => new Vec(x, y, z);
        // Box of half-size 1 centred on (5, 5, 5): the marker ball has radius 1. It is the only
        // DirectShape in this model, which is why Single below works.
        host.ShowMarker(new Box { Origin = V(5, 5, 5), BasisX = V(1, 0, 0), BasisY = V(0, 1, 0), BasisZ = V(0, 0, 1), Min = V(-1, -1, -1), Max = V(1, 1, 1) }, null, true);
        var ball = (Solid)((DirectShape)new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Single()).get_Geometry(new Options()).Single();
        Assert.InRange(ball.Volume, 3.9, 4.19);                                      // 4/3 π, faceted
        host.ShowMarker(null, null);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)));

        // Back returns to the plan that was active before the restore; with a single step
        // recorded, a second Back has nothing to undo and answers with an error.
        Assert.Null(Ask<string>(host.Back));
        Assert.Equal(plan.Id, ui.ActiveView.Id);
        Assert.False(host.CanGoBack);
        Assert.NotNull(Ask<string>(host.Back));                                    // once only
    }

    [Fact]
    public void Clash_test_finds_the_duct_through_the_wall_not_the_clear_one_and_a_near_one_by_clearance()
    {
        // A 20 ft wall along y = 0, faces at y = ±100 mm.
        Wall(0, 0, 20, 0);
        Box(BuiltInCategory.OST_DuctCurves, new XYZ(5, -2, 3), new XYZ(6, 2, 4));                 // through the wall
        Box(BuiltInCategory.OST_DuctCurves, new XYZ(5, 3, 3), new XYZ(6, 5, 4));                  // clear of it
        // Its near side at y = 130 mm against the wall face at 100 mm leaves the 30 mm gap.
        var near = Box(BuiltInCategory.OST_DuctCurves, new XYZ(10, 130 * Mm, 3), new XYZ(11, 2, 4));   // 30 mm off its face
        // Grids along x = 5.5 and y = 1 cross inside the first duct's footprint, which is where
        // the reported location comes from.
        Change(() => { Grid.Create(doc, Line.CreateBound(new XYZ(5.5, -10, 0), new XYZ(5.5, 10, 0))); Grid.Create(doc, Line.CreateBound(new XYZ(-5, 1, 0), new XYZ(25, 1, 0))); });

        var categories = Ask<List<ClashCategory>>(host.ListClashCategories);
        Assert.Equal(ClashGroups.Hvac, categories.Single(c => c.Id == (long)BuiltInCategory.OST_DuctCurves).Group);
        var test = new ClashTest { Kind = ClashKind.Hard, A = { (long)BuiltInCategory.OST_DuctCurves }, B = { (long)BuiltInCategory.OST_Walls } };
        var hard = Ask<ClashCellResult>(done => host.RunClashTest(test, 100, done));
        var found = Assert.Single(hard.Found);
        // Three ducts on side A, one wall on side B, but only the crossing duct clashes.
        Assert.Equal((3, 1), (hard.ElementsA, hard.ElementsB));
        Assert.InRange(found.Center.X, 5, 6);
        Assert.Equal("Grid 1 / 2", found.Location);

        // The window's Select button, and what Revit then reports as selected.
        Assert.Null(Ask<string>(done => host.SelectElements(new[] { found.A.UniqueId, found.B.UniqueId }, done)));
        var selected = Ask<SelectionInfo>(host.ReadSelection);
        Assert.Equal(new[] { found.A.Id, found.B.Id }, selected.Elements.Select(e => e.Id));
        Assert.Equal(level.Name, selected.Level);
        // An id that matches no element is answered with an error rather than an empty selection.
        Assert.NotNull(Ask<string>(done => host.SelectElements(new[] { "gone" }, done)));

        // The same test rerun as clearance reports only the near duct; the duct passing through
        // the wall is not among its findings.
        test.Kind = ClashKind.Clearance;
        var clearance = Ask<ClashCellResult>(done => host.RunClashTest(test, 100, done));
        var close = Assert.Single(clearance.Found);
        Assert.Equal(near.UniqueId, close.A.UniqueId);
        Assert.InRange(close.DistanceMm, 29, 31);
    }

    [Fact]
    public void A_hard_clash_carries_how_deep_the_two_bodies_run_into_each_other()
    {
        Wall(0, 0, 20, 0);                                                            // its faces at y = ±100 mm
        // The duct spans y = 0..2 ft and the wall y = −100..100 mm, so they overlap from 0 to 100
        // mm.
        Box(BuiltInCategory.OST_DuctCurves, new XYZ(5, 0, 3), new XYZ(6, 2, 4));      // 100 mm into it
        var test = new ClashTest { Kind = ClashKind.Hard, A = { (long)BuiltInCategory.OST_DuctCurves }, B = { (long)BuiltInCategory.OST_Walls } };
        Assert.InRange(Assert.Single(Ask<ClashCellResult>(done => host.RunClashTest(test, 100, done)).Found).DistanceMm, 99, 101);
    }

    [Fact]
    public void A_hard_clash_finds_a_modelled_pipe_running_through_a_wall()
    {
        Wall wall = Wall(0, 0, 20, 0);
        Pipe pipe = null!;
        // The pipe crosses from y = −2 to 2 ft at z = 3 ft, inside the 3000 mm (≈9.8 ft) high
        // wall.
        Change(() => pipe = Pipe.Create(doc, doc.AddElement(new PipingSystemType()).Id, doc.AddElement(new PipeType()).Id, level.Id, new XYZ(5, -2, 3), new XYZ(5, 2, 3)));
        var test = new ClashTest { Kind = ClashKind.Hard, A = { (long)BuiltInCategory.OST_PipeCurves }, B = { (long)BuiltInCategory.OST_Walls } };
        var found = Assert.Single(Ask<ClashCellResult>(done => host.RunClashTest(test, 100, done)).Found);
        Assert.Equal((pipe.UniqueId, wall.UniqueId), (found.A.UniqueId, found.B.UniqueId));
    }

    [Fact]
    public void A_clearance_test_finds_a_duct_crossing_30_mm_above_a_pipe()
    {
        Change(() =>
        {
            Pipe pipe = Pipe.Create(doc, doc.AddElement(new PipingSystemType()).Id, doc.AddElement(new PipeType()).Id, level.Id, new XYZ(0, 0, 3), new XYZ(10, 0, 3));
            pipe.Diameter = 100 * Mm;                                                   // its top 50 mm above its axis
            var duct = Autodesk.Revit.DB.Mechanical.Duct.Create(doc, new Autodesk.Revit.DB.Mechanical.MechanicalSystemType(doc).Id, doc.AddElement(new Autodesk.Revit.DB.Mechanical.DuctType()).Id,
                level.Id, new XYZ(5, -5, 3 + 180 * Mm), new XYZ(5, 5, 3 + 180 * Mm));
            duct.Width = 400 * Mm;
            duct.Height = 200 * Mm;                                                     // its underside 80 mm above the pipe's axis
        });
        // Gap traced: underside at +80 mm minus pipe top at +50 mm gives 30 mm. That is within the
        // 50 mm limit, so it is found; with a 20 mm limit it is not.
        var test = new ClashTest { Kind = ClashKind.Clearance, DistanceMm = 50, A = { (long)BuiltInCategory.OST_PipeCurves }, B = { (long)BuiltInCategory.OST_DuctCurves } };
        Assert.InRange(Assert.Single(Ask<ClashCellResult>(done => host.RunClashTest(test, 100, done)).Found).DistanceMm, 27, 33);
        test.DistanceMm = 20;
        Assert.Empty(Ask<ClashCellResult>(done => host.RunClashTest(test, 100, done)).Found);
    }

    [Fact]
    public void Gap_check_finds_the_gap_between_a_ceiling_and_the_wall_it_stops_short_of()
    {
        Wall(0, 0, 20, 0);                                  // its north face at y = 100 mm
        Ceiling ceiling = null!;
        Change(() =>
        {
            // The ceiling edge at y = 140 mm faces the wall's north face at 100 mm, leaving a 40
            // mm gap.
            var c = new[] { new XYZ(2, 140 * Mm, 0), new XYZ(12, 140 * Mm, 0), new XYZ(12, 10, 0), new XYZ(2, 10, 0) };
            ceiling = Ceiling.Create(doc, new List<CurveLoop> { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList()) },
                new CeilingType(doc).Id, level.Id);
            ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(2700 * Mm);
        });

        var result = Ask<GapCheckResult>(done => host.RunGapCheck(new GapCheckOptions(), done));
        Assert.Null(result.Error);
        Assert.Equal((1, 1), (result.Ceilings, result.Walls));
        var gap = Assert.Single(result.Findings);
        Assert.Equal(FindingKind.Gap, gap.Kind);
        // MeanGap is in feet; dividing by Mm gives millimetres.
        Assert.InRange(gap.MeanGap / Mm, 39, 41);
        Assert.Equal(ceiling.UniqueId, gap.Ceiling.UniqueId);
    }

    [Fact]
    public void A_gap_widening_along_the_ceiling_edge_is_marked_by_a_wedge_that_fills_it()
    {
        Wall(0, 0, 20, 0);                                  // its north face at y = 100 mm
        Change(() =>
        {
            // Over its 10 ft edge the gap runs from 5 mm up to 40 mm.
            var c = new[] { new XYZ(2, 105 * Mm, 0), new XYZ(12, 140 * Mm, 0), new XYZ(12, 10, 0), new XYZ(2, 10, 0) };   // 5 mm off at one end, 40 at the other
            Ceiling.Create(doc, new List<CurveLoop> { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList()) },
                new CeilingType(doc).Id, level.Id).get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(2700 * Mm);
        });
        var gap = Assert.Single(Ask<GapCheckResult>(done => host.RunGapCheck(new GapCheckOptions(), done)).Findings);
        // Fill turns the finding into an issue whose Marker box the host draws as a wedge.
        var issue = new GapIssue();
        issue.Fill(gap);
        host.ShowMarker(issue.Marker, null);
        var wedge = (Solid)((DirectShape)new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Single()).get_Geometry(new Options()).Single();
        // The wedge is a trapezoid prism: length × mean of the two end gaps (here (5 + 40) / 2 =
        // 22.5 mm) × the marker's height.
        Assert.Equal(gap.Length * (gap.StartGap + gap.EndGap) / 2 * (issue.Marker.Max.Z - issue.Marker.Min.Z), wedge.Volume, 1e-3);
        host.ShowMarker(null, null);
    }

    [Fact]
    public void Deviation_map_of_a_scanned_wall_counts_the_bands_finds_the_red_place_and_recolours()
    {
        Wall wall = Wall(0, 0, 10, 0);
        var points = new List<XYZ>();
        // A grid of points 0.1 ft apart on the wall's south side. They sit 3 mm off the face, or
        // 40 mm off past x = 7.
        for (double x = 1; x < 9; x += 0.1)
            for (double z = 1; z < 2.5; z += 0.1)
                points.Add(new XYZ(x, -(100 + (x > 7 ? 40 : 3)) * Mm, z));     // off the south face: 3 mm, 40 mm past x = 7
        Scan(points);
        // The author is the board's own display name, so the listing by author at the end finds
        // this map.
        string me = RevitBoard.Storage.BoardSettings.Load().EffectiveDisplayName;
        var request = new DeviationRequest
        {
            Folder = dir, Author = me, Mode = DeviationMode.Bands, GoodMm = 10, WarnMm = 25, SearchMm = 100, SpacingMm = 1,
            MaxPoints = 100_000, GoodColour = 0x00FF00, WarnColour = 0xFFFF00, BadColour = 0xFF0000, HeatRangeMm = 50
        };

        var map = Ask<DeviationResult>(done => host.MakeDeviationMap(request, done));
        Assert.Null(map.Error);
        Assert.Equal(points.Count, map.PointsKept);
        // 3 mm falls under GoodMm = 10 and 40 mm over WarnMm = 25, so no point lands in the middle
        // band and Good + Bad covers every kept point.
        Assert.Equal(points.Count(p => p.X > 7), map.Bad);
        Assert.Equal(map.PointsKept, map.Good + map.Bad);
        Assert.Equal(wall.UniqueId, Assert.Single(map.PerElement).UniqueId);
        var red = Assert.Single(map.Regions, r => r.Kind == RegionKind.Red);
        Assert.True(red.MinX > 6.9 && red.MaxMm > 39);
        Assert.True(File.Exists(map.FilePath) && doc.GetElement(new ElementId(long.Parse(map.MapId))) is PointCloudType);

        // Recolouring in heat mode replaces the map's type but keeps the band counts of the first
        // map.
        request.Mode = DeviationMode.Heat;
        var heat = Ask<DeviationResult>(done => host.RecolourDeviationMap(request, map, done));
        Assert.Null(heat.Error);
        Assert.Null(doc.GetElement(new ElementId(long.Parse(map.MapId))));          // the old map replaced
        Assert.Equal((map.Good, map.Bad), (heat.Good, heat.Bad));
        Assert.True(DeviationFile.Read(heat.FilePath, out _, out _, out _, out _, out int[] colours));
        Assert.DoesNotContain(request.GoodColour, colours);                          // heat colours, not bands

        // A sync with central warns of one's own map and, answered by default, goes ahead.
        Assert.False(session.Application.RaiseDocumentSynchronizingWithCentral(doc, true));
        // Shown is locked because TaskDialog.Show adds to it under the same lock.
        lock (TaskDialog.Shown) Assert.Contains(TaskDialog.Shown, text => text.Contains("You still have 1 TormeTia check point cloud(s)"));

        // Removing the one remaining map leaves the author with no check clouds in the model.
        Assert.Null(Ask<string>(done => host.RemoveLorreNiaClouds(new[] { heat.MapId }, done)));
        Assert.Empty(CloudChecks.ListLorreNiaCloudTypes(doc, me));
    }

    [Fact]
    public void A_red_place_of_30_points_or_more_is_listed_as_the_Deviation_window_says()
    {
        Wall(0, 0, 10, 0);
        var points = new List<XYZ>();
        for (double x = 1; x < 9; x += 0.1)
            for (double z = 1; z < 2.5; z += 0.1)
                points.Add(new XYZ(x, -(100 + (x > 8.45 && z < 1.75 ? 40 : 3)) * Mm, z));     // 40 mm off on a patch of under 50 points
        Scan(points);
        var request = new DeviationRequest { Folder = dir, Author = "Ann", Mode = DeviationMode.Bands, GoodMm = 10, WarnMm = 25, SearchMm = 100, SpacingMm = 1, MaxPoints = 100_000 };
        var map = Ask<DeviationResult>(done => host.MakeDeviationMap(request, done));
        Assert.Equal(points.Count(p => p.Y < -120 * Mm), Assert.Single(map.Regions, r => r.Kind == RegionKind.Red).Points);
    }

    [Fact]
    public void Point_filter_keeps_the_column_of_a_scanned_room()
    {
        var points = new List<XYZ>();
        // Feet per metre, so the sizes below read in metres.
        double m = 1 / 0.3048;
        for (int i = 0; i < 120; i++)
            for (int j = 0; j < 120; j++) { points.Add(new XYZ(i * 0.05 * m, j * 0.05 * m, 0)); points.Add(new XYZ(i * 0.05 * m, j * 0.05 * m, 2.7 * m)); }
        // 52 layers, 50 mm apart up to 2.6 m, each with 8 points on each of 4 faces: 1664 points.
        // The corners of the square at (3, 3)–(3.4, 3.4) m are each counted once.
        int columnPoints = 52 * 8 * 4;                     // a 400 mm square column, its faces every 50 mm
        for (int k = 1; k <= 52; k++)
            for (int i = 0; i < 8; i++)
                foreach (var (x, y) in new[] { (3 + i * 0.05, 3.0), (3.4, 3 + i * 0.05), (3.4 - i * 0.05, 3.4), (3.0, 3.4 - i * 0.05) })
                    points.Add(new XYZ(x * m, y * m, k * 0.05 * m));
        Scan(points);
        var request = new FilterRequest { Folder = dir, Author = "Ann", Kinds = { ObjectKind.Column }, ReadSpacingMm = 1, MaxPoints = 200_000 };

        var result = Ask<FilterResult>(done => host.MakeFilteredCloud(request, done));
        Assert.Null(result.Error);
        // Up to a quarter more than the column (2080 points) may be kept.
        Assert.InRange(result.Kept, columnPoints, columnPoints * 5 / 4);            // with the floor and ceiling right at its faces
        Assert.Contains("Columns 1", result.Steps);
        // The written file carries a kind byte per kept point, all of which must be Column.
        Assert.True(DeviationFile.Read(result.FilePath, out _, out _, out _, out _, out int[] kept, out _, out byte[] kinds, out _));
        Assert.All(kinds, k => Assert.Equal((byte)ObjectKind.Column, k));
        Assert.Equal(result.Kept, kept.Length);
    }

    [Fact]
    public void The_360_link_meshes_the_model_round_its_centre_and_lists_the_frames_of_the_scans()
    {
        Wall wall = Wall(0, 0, 10, 0);
        PointCloudInstance cloud = Scan(new List<XYZ> { XYZ.Zero, new XYZ(1, 1, 1) });
        XYZ origin = ElementMeshBuilder.ComputeCentroid(doc);
        // The centroid is the middle of the only wall: 5 ft along it, on its axis, half of its
        // 3000 mm height.
        Assert.True(origin.IsAlmostEqualTo(new XYZ(5, 0, 1500 * Mm)));
        var builder = new ElementMeshBuilder(doc, origin);
        foreach (Element e in ElementMeshBuilder.GetModelElements(doc)) builder.AddElement(e);
        var mesh = builder.ExportMesh(Path.Combine(dir, "mesh-1.bin"));
        // Each of the box's six faces has its own four vertices and two triangles of three
        // indices: 6 × 4 = 24 and 6 × 2 × 3 = 36.
        Assert.Equal((24, 36), (mesh.VertexCount, mesh.IndexCount));            // six faces, two triangles each
        Assert.Equal(wall.Id.Value, Assert.Single(mesh.Elements).Id);
        Assert.True(File.Exists(mesh.File));
        // The scan's frame comes first, then one with the id internal.
        Assert.Equal(new[] { cloud.Id.ToString(), "internal" }, PanoFrameFactory.CollectPanoFrames(doc).Select(f => f.Id));
    }

    [Fact]
    public void The_checks_refuse_without_clouds_or_kinds()
    {
        Wall(0, 0, 10, 0);
        // The model holds a wall but no scan, so the deviation map refuses.
        var deviation = Ask<DeviationResult>(done => host.MakeDeviationMap(new DeviationRequest { Folder = dir, MaxPoints = 1000 }, done));
        Assert.Equal("No point cloud is shown in the active view.", deviation.Error);
        // The filter request ticks neither noise removal nor any kind of object.
        var filter = Ask<FilterResult>(done => host.MakeFilteredCloud(new FilterRequest { Folder = dir }, done));
        Assert.Equal("Tick Remove noise or at least one kind of object.", filter.Error);
        Assert.Empty(Ask<List<CloudInfo>>(host.ListPointClouds));
    }

    [Fact]
    public void The_engine_serves_a_written_map_through_a_filter_and_refuses_a_missing_one()
    {
        // 100 points along x at 0.1 ft steps, from 0 to 9.9.
        var points = Enumerable.Range(0, 100).Select(i => new XYZ(i * 0.1, 0, 0)).ToList();
        PointCloudInstance cloud = Scan(points);
        var type = (PointCloudType)doc.GetElement(cloud.GetTypeId());
        Assert.Equal(PointCloudColorEncoding.ARGB, type.ColorEncoding);
        // Two planes with opposite normals keep the slab 2.05 ≤ x ≤ 4.05.
        var inside = PointCloudFilterFactory.CreateMultiPlaneFilter(new List<Plane>
        {
            Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(2.05, 0, 0)), Plane.CreateByNormalAndOrigin(-XYZ.BasisX, new XYZ(4.05, 0, 0))
        });
        using (PointCollection read = cloud.GetPoints(inside, 0, 1000))
            Assert.Equal(20, read.Count);                                        // x = 2.1 .. 4.0
        // The instance's box reaches the last point at x = 9.9.
        Assert.True(Math.Abs(cloud.get_BoundingBox(null).Max.X - 9.9) < 0.01);

        // For a missing file the engine gives no access object. Creating a type for it throws
        // inside Change, so that transaction is never committed.
        Assert.Null(new DeviationCloudEngine().CreatePointCloudAccess(Path.Combine(dir, "gone.fcdev")));
        Assert.ThrowsAny<Exception>(() => Change(() => PointCloudType.Create(doc, CloudChecks.EngineIdentifier, Path.Combine(dir, "gone.fcdev"))));
    }
}
