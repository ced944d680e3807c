/*
 * Runs the scan and build tools through ToolDispatcher.Handle on a Model holding point clouds made
 * from points in mm. It checks the JSON answers against the geometry those points describe.
 * WallAndCrate gives a cloud that matches one modelled element plus one unmodelled box. Build
 * swaps in the App's pipe and duct builders and runs on a model from MepModel's Create.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Bridge;
using QuateRix.Core;
using QuateRix.Protocol;
using System.Text.Json;
using Xunit;
using static Program.Tests.TormeTia.Mep.MepModel;

namespace Program.Tests.Ai;

/// <summary>The link's scan tools on stand-in point clouds, through ToolDispatcher.Handle.
/// make_pipe and make_duct build through TormeTia, whose settings set the unit mode: run apart from the other tests that change it.</summary>
[Collection("TormeTia units")]
public class ScanToolTests
{
    /// <summary>
    /// A query box in mm around the WallAndCrate cloud: both the wall, at x 0 to 5000, and the
    /// crate, at x 6000 to 7000, lie inside it.
    /// </summary>
    static readonly (string, object)[] Room = [("minX", -1000), ("minY", -1000), ("minZ", -500), ("maxX", 9000), ("maxY", 6000), ("maxZ", 4000)];

    [Fact]
    public void Make_object_builds_a_family_of_its_parts_with_material_and_connector_and_reshapes_it()
    {
        using var m = new Model();
        var floor = Level.Create(m.Doc, 0);
        Level.Create(m.Doc, Model.Ft(3000));
        // Parts are separated by semicolons, and options follow a bar. The box is centre 1000 2000
        // 500 with sizes 800 600 1000, so it spans x 600 to 1400, y 1700 to 2300 and z 0 to 1000.
        // The cylinder runs on the vertical axis up to z 1600, which sets the max z checked below.
        var made = m.Json("make_object", ("name", "Tank"), ("category", "Furniture"),
            ("parts", "box 1000 2000 500 800 600 1000 | name=Base | mat=Galvanised steel #B4B9BE; cyl 1000 2000 1000 1000 2000 1600 300 | est | conn=pipe"));
        var tank = (FamilyInstance)m.Doc.GetElement(new ElementId(made.GetProperty("id").GetInt64()));
        Assert.Equal(BuiltInCategory.OST_Furniture, tank.Category.BuiltInCategory);
        // The instance is placed at the centre in plan, 1000 2000, at z 0, on the level at 0.
        Assert.True(((LocationPoint)tank.Location).Point.IsAlmostEqualTo(new XYZ(Model.Ft(1000), Model.Ft(2000), 0)));
        Assert.Equal(floor.Id, tank.LevelId);
        Assert.Equal([600.0, 1700, 0], made.GetProperty("min").EnumerateArray().Select(v => v.GetDouble()));
        Assert.Equal([1400.0, 2300, 1600], made.GetProperty("max").EnumerateArray().Select(v => v.GetDouble()));
        Assert.Contains("estimated: Part 2", tank.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        var end = Assert.Single(tank.MEPModel.ConnectorManager.Connectors.Cast<Connector>());
        Assert.Equal((Domain.DomainPiping, 150.0), (end.Domain, Math.Round(end.Radius * 304.8, 3)));
        // The pipe connector sits at the top end of the cylinder, z 1600, within 1 mm.
        Assert.True(end.Origin.IsAlmostEqualTo(new XYZ(Model.Ft(1000), Model.Ft(2000), Model.Ft(1600)), Model.Ft(1)));
        var steel = new FilteredElementCollector(m.Doc).OfClass(typeof(Material)).Cast<Material>().Single(x => x.Name == "Galvanised steel");
        Assert.Equal((0xB4, 0xB9, 0xBE), (steel.Color.Red, steel.Color.Green, steel.Color.Blue));
        var body = ((GeometryInstance)tank.get_Geometry(new Options()).Single()).GetInstanceGeometry().OfType<Solid>()
            .Single(s => s.Faces.Cast<Face>().All(f => f.MaterialElementId == steel.Id));
        // body.Volume is in cubic feet, and times 28.316846592 gives litres. The 800 x 600 x 1000
        // mm box is 480 litres, so the solid whose faces all carry the steel material is the Base
        // part alone.
        Assert.Equal(480, body.Volume * 28.316846592, 1);
        // Calling again with the same name reshapes the existing instance. There is still one
        // FamilyInstance with the same id, and the cylinder of size 200 now ends at z 1200 with a
        // connector radius of 100.
        m.Call("make_object", ("name", "Tank"), ("category", "Furniture"), ("parts", "box 1000 2000 400 800 600 800; cyl 1000 2000 800 1000 2000 1200 200 | conn=pipe"));
        Assert.Equal(tank.Id, Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance))).Id);
        Assert.Equal(100, Assert.Single(tank.MEPModel.ConnectorManager.Connectors.Cast<Connector>()).Radius * 304.8, 3);
        Assert.Equal(1200, tank.get_BoundingBox(null).Max.Z * 304.8, 3);
    }

    /// <summary>
    /// Each row makes make_object throw ArgumentException with a message containing the given text.
    /// No FamilyInstance is left in the document afterwards.
    /// </summary>
    [Theory]
    [InlineData("Kitchen sinks", "box 0 0 0 1 1 1", "unknown category")]
    [InlineData("Furniture", "cone 0 0 0 1", "part 1")]
    [InlineData("Furniture", "ext 0 100 : 0 0, 100 0", "too few points")]
    [InlineData("Furniture", "ext 0 100 : @0 0, 100 0, 0 100", "between two points")]
    public void Make_object_refuses_what_it_cannot_build(string category, string parts, string why)
    {
        using var m = new Model();
        Assert.Contains(why, Assert.Throws<ArgumentException>(() => m.Call("make_object", ("name", "X"), ("category", category), ("parts", parts))).Message);
        Assert.Empty(new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)));
    }

    /// <summary>A modelled wall the scan sees, and a box the scan sees that nobody modelled.</summary>
    static Model WallAndCrate()
    {
        var m = new Model();
        // The modelled wall is centred at 2500 100 1500 with sizes 5000 200 3000, so it spans x 0
        // to 5000, y 0 to 200 and z 0 to 3000, the same as the wall points below.
        m.Call("make_object", ("name", "Wall 1"), ("category", "Generic Models"), ("parts", "box 2500 100 1500 5000 200 3000"));
        // Of the wall's surface points on a 50 mm grid, only the two long faces at y 0 and y 200
        // are kept. The crate keeps all six of its faces.
        var wall = Model.BoxSurface(0, 0, 0, 5000, 200, 3000, 50).Where(p => p.Item2 == 0 || p.Item2 == 200);
        var crate = Model.BoxSurface(6000, 3000, 0, 7000, 4000, 1000, 50);
        m.Cloud(wall.Concat(crate));
        return m;
    }

    [Fact]
    public void Check_coverage_explains_the_wall_and_finds_the_crate_nobody_modelled()
    {
        using var m = WallAndCrate();
        var c = m.Json("check_coverage", Room);
        // The explained share must fall between 75 and 90 percent, and missing must be its
        // complement within 1.
        Assert.InRange(c.GetProperty("explainedPct").GetDouble(), 75, 90);
        Assert.Equal(100 - c.GetProperty("explainedPct").GetDouble(), c.GetProperty("missingPct").GetDouble(), 1);
        var wall = Assert.Single(c.GetProperty("perElement").EnumerateArray());
        Assert.Equal("fits", wall.GetProperty("verdict").GetString());
        var place = c.GetProperty("unexplained")[0];
        // The first unexplained region is reported starting at x 6000 and z 0, like the crate, but
        // at y 2000 rather than the crate's 3000.
        Assert.Equal([6000.0, 2000, 0], place.GetProperty("min").EnumerateArray().Select(v => v.GetDouble()));
        // A query box with no points in it throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => m.Call("check_coverage", ("minX", 0), ("minY", 10000), ("minZ", 0), ("maxX", 1000), ("maxY", 11000), ("maxZ", 1000)));
    }

    [Fact]
    public void Qa_check_passes_a_wall_on_the_scan_and_lists_the_unexplained_crate()
    {
        using var m = WallAndCrate();
        var qa = m.Json("qa_check", Room);
        Assert.Equal(1, qa.GetProperty("quateRixFit").GetProperty("fits").GetInt32());
        Assert.Equal("pass", qa.GetProperty("verdict").GetString());
        // The crate's six faces on a 50 mm grid hold 441 points each, so the region easily passes
        // 1000 points.
        Assert.True(qa.GetProperty("unexplained")[0].GetProperty("points").GetInt32() > 1000);
    }

    [Fact]
    public void Check_model_groups_warnings_and_counts_quaterix_elements()
    {
        using var m = WallAndCrate();
        var box = m.Box(BuiltInCategory.OST_Furniture, 0, 0, 0, 100, 100, 100);
        using (var t = new Transaction(m.Doc, "warn"))
        {
            t.Start();
            // The same failure is posted twice on one element and is grouped into a single warning
            // with count 2.
            m.Doc.PostFailure(new FailureMessage("Elements overlap").SetFailingElements([box.Id]));
            m.Doc.PostFailure(new FailureMessage("Elements overlap").SetFailingElements([box.Id]));
            t.Commit();
        }
        var c = m.Json("check_model");
        var warning = Assert.Single(c.GetProperty("warnings").EnumerateArray());
        Assert.Equal(2, warning.GetProperty("count").GetInt32());
        var made = Assert.Single(c.GetProperty("quateRixElements").EnumerateArray());
        // The furniture box made directly with Box is not counted. The one entry is the
        // make_object wall, in Generic Models.
        Assert.Equal(("Generic Models", 1), (made.GetProperty("category").GetString(), made.GetProperty("count").GetInt32()));
    }

    [Fact]
    public void Measure_fits_the_diameter_of_a_scanned_pipe()
    {
        using var m = new Model();
        var pipe = new List<(double, double, double)>();
        // Points on half a circle of radius 100 mm around x 2000 y 1000, every 3 degrees, for z
        // 900 to 1100 in 5 mm steps. The fitted diameter is still 200 although only half the pipe
        // is seen.
        for (double z = 900; z <= 1100; z += 5)
            for (int a = 0; a < 180; a += 3)
                pipe.Add((2000 + 100 * Math.Cos(a * Math.PI / 180), 1000 + 100 * Math.Sin(a * Math.PI / 180), z));
        m.Cloud(pipe);
        var circle = m.Json("measure", ("x", 2000), ("y", 1000), ("z", 1000), ("size", 600)).GetProperty("circle");
        Assert.Equal(200, circle.GetProperty("diameter").GetDouble(), 0);
        // Far from the points, circle comes back as JSON null and not as an exception.
        Assert.Equal(JsonValueKind.Null, m.Json("measure", ("x", 0), ("y", 0), ("z", 0)).GetProperty("circle").ValueKind);
    }

    [Fact]
    public void Scan_levels_finds_the_floor_heights_of_two_slabs()
    {
        using var m = new Model();
        var slabs = new List<(double, double, double)>();
        for (double x = 0; x < 4000; x += 50)
            for (double y = 0; y < 4000; y += 50) { slabs.Add((x, y, 0)); slabs.Add((x, y, 3000)); }
        // A few stray points below and above, as a real scan has.
        slabs.AddRange([(0, 0, -300), (0, 0, 3300)]);
        // Two slabs of 80 x 80 points each, at z 0 and z 3000, plus one stray point below and one
        // above. Only the two slab heights are reported, rounding to 0 and 3000.
        m.Cloud(slabs);
        var heights = m.Json("scan_levels", ("minX", -100), ("minY", -100), ("minZ", -500), ("maxX", 4100), ("maxY", 4100), ("maxZ", 3500))
            .GetProperty("surfaces").EnumerateArray().Select(s => s.GetProperty("z").GetDouble()).ToList();
        Assert.Equal([0.0, 3000], heights.Select(h => Math.Round(h)));
        // A box with no points in it throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => m.Call("scan_levels", ("minX", 9000), ("minY", 9000), ("minZ", 0), ("maxX", 9100), ("maxY", 9100), ("maxZ", 100)));
    }

    [Fact]
    public void Export_points_writes_every_point_in_the_box()
    {
        using var m = new Model();
        // 200 points every 20 mm along x. The box reaches x 1990, so the points from 0 to 1980
        // fall inside, which is 100 of them.
        m.Cloud(Enumerable.Range(0, 200).Select(i => (i * 20.0, 0.0, 0.0)));
        string file = Path.Combine(Path.GetTempPath(), "qrx-" + Guid.NewGuid().ToString("N") + ".f32");
        try
        {
            var answer = m.Json("export_points", ("file", file), ("spacing", 5), ("minX", -10), ("minY", -10), ("minZ", -10), ("maxX", 1990), ("maxY", 10), ("maxZ", 10));
            Assert.Equal(100, answer.GetProperty("points").GetInt32());
            // The file holds 12 bytes per exported point: 100 points make 1200 bytes.
            Assert.Equal(100 * 12, new FileInfo(file).Length);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Analyze_ornament_finds_a_turned_baluster()
    {
        using var m = new Model();
        var baluster = new List<(double, double, double)>();
        for (double z = 0; z <= 800; z += 4)
        {
            // The radius swells from 50 mm at both ends to 75 mm at mid-height along a half sine.
            // Points are placed every 4 mm in height and every 4 degrees around the axis at 1000
            // 1000.
            double r = 50 + 25 * Math.Sin(z / 800 * Math.PI);
            for (int a = 0; a < 360; a += 4)
                baluster.Add((1000 + r * Math.Cos(a * Math.PI / 180), 1000 + r * Math.Sin(a * Math.PI / 180), z));
        }
        m.Cloud(baluster);
        var fit = m.Json("analyze_ornament", ("minX", 850), ("minY", 850), ("minZ", -10), ("maxX", 1150), ("maxY", 1150), ("maxZ", 810));
        Assert.Equal("revolve", fit.GetProperty("kind").GetString());
        // The fit is a revolve, and its part text starts with the axis position 1000 1000.
        Assert.StartsWith("rev 1000 1000", fit.GetProperty("parts").GetString());
        // Called without a box, the tool refuses with ArgumentException.
        Assert.Contains("box round ONE detail", Assert.Throws<ArgumentException>(() => m.Call("analyze_ornament")).Message);
    }

    [Fact]
    public void Import_photo_stations_places_an_e57s_panoramas_by_the_cloud()
    {
        using var m = new Model();
        // The cloud is placed 10000 mm along x. The station written at 2, 3, 1.5 comes out at
        // 12000, 3000, 1500 mm, so station positions are read as metres and shifted by the cloud's
        // placement.
        var placement = Transform.CreateTranslation(new XYZ(Model.Ft(10000), 0, 0));
        m.Cloud([(0, 0, 0)], placement);
        string e57 = Path.Combine(Path.GetTempPath(), "qrx-" + Guid.NewGuid().ToString("N") + ".e57");
        try
        {
            E57Images.WriteForTest(e57, [([0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9], 8, 4, "Station 1", 2.0, 3.0, 1.5, [1.0, 0, 0, 0])]);
            var imported = m.Json("import_photo_stations", ("path", e57));
            Assert.Equal(1, imported.GetProperty("imported").GetInt32());
            var station = Assert.Single(m.Json("list_photo_stations").GetProperty("stations").EnumerateArray());
            Assert.Equal([12000.0, 3000, 1500], station.GetProperty("position").EnumerateArray().Select(v => v.GetDouble()));
            // A path to a file that does not exist is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => m.Call("import_photo_stations", ("path", e57 + ".txt")));
        }
        finally
        {
            File.Delete(e57);
            // Import keeps its data in a folder under LocalApplicationData named after the
            // document title, which the finally removes.
            string kept = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TormeTia", "AI", "models", m.Doc.Title + ".quaterix");
            if (Directory.Exists(kept)) Directory.Delete(kept, true);
        }
    }

    [Fact]
    public void A_work_shared_model_reads_LorreNias_stations_beside_its_central_model()
    {
        using var m = new Model();
        string folder = Directory.CreateTempSubdirectory("qrx-").FullName;
        try
        {
            // PathName points at a local file and CentralPath at Tower.rvt in the same folder. The
            // stations saved under Tower.boards beside the central file are the ones
            // list_photo_stations returns.
            File.WriteAllText(m.Doc.PathName = Path.Combine(folder, "Tower_local.rvt"), "");
            (m.Doc.IsWorkshared, m.Doc.CentralPath) = (true, Path.Combine(folder, "Tower.rvt"));
            new QuateRix.Core.StationStore(Path.Combine(folder, "Tower.boards", "Pano360"), "LorreNia").Save([new RevitBoard.Checks.PanoStation { Id = "s1", Name = "Hall", Placed = true }]);
            Assert.Equal("Hall", Assert.Single(m.Json("list_photo_stations").GetProperty("stations").EnumerateArray()).GetProperty("name").GetString());
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>A TormeTia build tool called through the link on the MEP model of the scan, with insulation types; the first fitCheck entry.</summary>
    static (Document Doc, JsonElement Fit) Build(string tool, IEnumerable<XYZ> scan, params (string Key, string Value)[] args)
    {
        // The App's pipe and duct builders are set to the workflow methods before the call, so
        // make_pipe and make_duct build through them.
        QuateRix.Revit.App.MakePipes = DoorGeometry.PipeWorkflow.BuildPipes;
        QuateRix.Revit.App.MakeRuns = DoorGeometry.DuctWorkflow.BuildRuns;
        UIDocument uidoc = Create(scan);
        // Adds the insulation types that the ins= option in the build arguments can use.
        uidoc.Document.AddElement(new PipeInsulationType { Name = "Fiberglass" });
        uidoc.Document.AddElement(new DuctInsulationType { Name = "Duct Wrap" });
        var answer = ToolDispatcher.Handle(new UIApplication(uidoc.Document.Application) { ActiveUIDocument = uidoc }, new PipeRequest { Tool = tool, Args = args.ToDictionary(a => a.Key, a => a.Value) });
        // Returns the document together with the first fitCheck entry, so callers can look up the
        // built element by its id.
        return (uidoc.Document, JsonDocument.Parse(answer.Text).RootElement.GetProperty("fitCheck")[0]);
    }

    [Fact]
    public void Make_pipe_checks_the_insulated_outside_against_the_scan()
    {
        // A 100 mm pipe with 30 mm insulation: the scan sees a 160 mm tube.
        var (_, fit) = Build("make_pipe", Run(0, 2, 1, 0.16), ("pipes", "0 0 1000 2000 0 1000 160 | ins=30 | dn=100"));
        // The insulated outside, 100 + 2 x 30 = 160 mm, is compared to the 0.16 m scanned tube,
        // and the two agree.
        Assert.Equal("fits the scan", fit.GetProperty("verdict").GetString());
    }

    [Fact]
    public void Make_duct_builds_inside_the_insulation_and_checks_its_outside_against_the_scan()
    {
        // A 550 x 350 mm scanned outside with 25 mm insulation: a 500 x 300 duct.
        var (doc, fit) = Build("make_duct", Run(0, 3, 2, 0, 0.55, 0.35), ("runs", "0 0 2000 3000 0 2000 550 350 | ins=25 | exact"));
        // The built duct is found by the id in fitCheck. Its size is the scanned outside less the
        // insulation on each side: 550 - 2 x 25 = 500 and 350 - 2 x 25 = 300.
        var duct = (Duct)doc.GetElement(new ElementId(fit.GetProperty("id").GetInt64()));
        Assert.Equal((500.0, 300.0), (Math.Round(duct.Width * 304.8), Math.Round(duct.Height * 304.8)));
        Assert.Equal("fits the scan", fit.GetProperty("verdict").GetString());
    }
}
