/*
 * Calls the model tools through ToolDispatcher.Handle on a Model, then checks the JSON answer, or
 * the exception thrown, and the document afterwards. Arguments go in as key/value pairs that Model
 * turns into invariant-culture strings. Lengths in the answers are in millimetres while the
 * document holds feet, so Model.Ft converts when a test builds elements. Each test makes its own
 * Model in a using block, so its project folder and template folder are deleted at the end.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace Program.Tests.Ai;

/// <summary>The link's model tools through ToolDispatcher.Handle on a stand-in project.</summary>
public class HandlerTests
{
    [Fact]
    public void List_levels_goes_bottom_to_top()
    {
        using var m = new Model();
        // The upper level is made first, so the bottom-to-top order in the answer comes from
        // sorting by elevation, not from creation order. Its 3000 mm goes in as feet and comes
        // back as 3000.
        Level.Create(m.Doc, Model.Ft(3000)).Name = "Upper";
        Level.Create(m.Doc, 0).Name = "Ground";
        var levels = m.Json("list_levels").EnumerateArray().Select(l => (l.GetProperty("name").GetString(), l.GetProperty("elevation").GetDouble())).ToList();
        Assert.Equal([("Ground", 0), ("Upper", 3000)], levels);
    }

    [Fact]
    public void Make_level_makes_plans_and_keeps_a_level_within_5_mm()
    {
        using var m = new Model();
        // A floor plan view family type has to exist for make_level to make plans. Two levels made
        // give two plan views.
        new ViewFamilyType(m.Doc, ViewFamily.FloorPlan);
        // Levels are separated by semicolons, each given as an elevation in mm and then a name.
        // 3204 is 4 mm above 3200, inside the 5 mm tolerance, so no third level is made and the
        // answer names the existing Level 02.
        var made = m.Json("make_level", ("levels", "0 Ground; 3200 Level 02; 3204 Again")).GetProperty("levels").EnumerateArray().ToList();
        Assert.Equal(["made", "made", "already there (within 5 mm): kept"], made.Select(l => l.GetProperty("result").GetString()));
        Assert.Equal("Level 02", made[2].GetProperty("name").GetString());
        Assert.Equal(2, new FilteredElementCollector(m.Doc).OfClass(typeof(ViewPlan)).GetElementCount());
        Assert.Throws<ArgumentException>(() => m.Call("make_level", ("levels", "3200")));
    }

    [Fact]
    public void Make_grid_reports_a_taken_name_and_rolls_back_a_batch_with_a_bad_line()
    {
        using var m = new Model();
        // Each grid is a name followed by start and end x y in mm. The second line reuses the name
        // A, so it is made under another name and its result says so.
        var grids = m.Json("make_grid", ("grids", "A 0 0 10000 0; A 0 5000 10000 5000")).GetProperty("grids").EnumerateArray().ToList();
        Assert.Equal("made", grids[0].GetProperty("result").GetString());
        Assert.StartsWith("made, named", grids[1].GetProperty("result").GetString());
        // One bad line makes the whole call throw. The grid count afterwards shows that C was not
        // kept either.
        Assert.Throws<ArgumentException>(() => m.Call("make_grid", ("grids", "C 0 0 0 8000; D 0 0 0 300")));
        Assert.Equal(2, new FilteredElementCollector(m.Doc).OfClass(typeof(Grid)).GetElementCount());
    }

    [Fact]
    public void Find_elements_keeps_to_the_box_and_the_categories_asked()
    {
        using var m = new Model();
        // Two walls and one furniture box. The second wall, at x 20000, lies outside the query
        // box, which spans -100 to 5000 in x.
        var wall = m.Box(BuiltInCategory.OST_Walls, 0, 0, 0, 4000, 200, 3000);
        m.Box(BuiltInCategory.OST_Furniture, 1000, 1000, 0, 1500, 1500, 800);
        m.Box(BuiltInCategory.OST_Walls, 20000, 0, 0, 24000, 200, 3000);
        var box = new (string, object)[] { ("minX", -100), ("minY", -100), ("minZ", -100), ("maxX", 5000), ("maxY", 5000), ("maxZ", 4000) };
        // Without categories, both boxes inside the query box are counted: 2.
        Assert.Equal(2, m.Json("find_elements", box).GetProperty("count").GetInt32());
        var walls = m.Json("find_elements", [.. box, ("categories", "walls")]).GetProperty("elements").EnumerateArray().ToList();
        Assert.Equal(wall.Id.Value, Assert.Single(walls).GetProperty("id").GetInt64());
        // A misspelt category is refused with ArgumentException instead of quietly matching
        // nothing.
        Assert.Throws<ArgumentException>(() => m.Call("find_elements", [.. box, ("categories", "Wals")]));
    }

    [Fact]
    public void Get_element_lists_its_parameters_and_refuses_an_unknown_id()
    {
        using var m = new Model();
        var box = m.Box(BuiltInCategory.OST_GenericModel, 0, 0, 0, 1000, 1000, 1000);
        // Comments is set directly on the element, so the answer's parameters map can be checked
        // under its display name.
        box.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("scanned");
        var e = m.Json("get_element", ("id", box.Id.Value));
        Assert.Equal("Generic Models", e.GetProperty("category").GetString());
        Assert.Equal("scanned", e.GetProperty("parameters").GetProperty("Comments").GetString());
        // max is [x, y, z] in mm, so the box's 1000 mm height comes back as 1000.
        Assert.Equal(1000, e.GetProperty("max")[2].GetDouble());
        Assert.Throws<ArgumentException>(() => m.Call("get_element", ("id", 999999)));
    }

    [Fact]
    public void Get_element_gives_a_pipes_and_a_ducts_size_in_mm_and_their_system()
    {
        using var m = new Model();
        var level = Level.Create(m.Doc, 0);
        // A 50 mm pipe and a 400 x 200 mm rectangular duct, each in a named system. get_element
        // gives diameter, width and height in mm, which are rounded here to absorb the feet-to-mm
        // round trip.
        var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(m.Doc, new Autodesk.Revit.DB.Plumbing.PipingSystemType(m.Doc) { Name = "Domestic Cold Water" }.Id, m.Doc.AddElement(new Autodesk.Revit.DB.Plumbing.PipeType()).Id, level.Id, XYZ.Zero, new XYZ(10, 0, 3));
        pipe.Diameter = Model.Ft(50);
        var ductType = m.Doc.AddElement(new Autodesk.Revit.DB.Mechanical.DuctType { Shape = ConnectorProfileType.Rectangular });
        var duct = Autodesk.Revit.DB.Mechanical.Duct.Create(m.Doc, new Autodesk.Revit.DB.Mechanical.MechanicalSystemType(m.Doc) { Name = "Supply Air" }.Id, ductType.Id, level.Id, XYZ.Zero, new XYZ(0, 10, 3));
        duct.Width = Model.Ft(400);
        duct.Height = Model.Ft(200);
        var p = m.Json("get_element", ("id", pipe.Id.Value));
        var d = m.Json("get_element", ("id", duct.Id.Value));
        Assert.Equal((50, "Domestic Cold Water"), (Math.Round(p.GetProperty("diameter").GetDouble()), p.GetProperty("system").GetString()));
        Assert.Equal((400, 200, "Supply Air"), (Math.Round(d.GetProperty("width").GetDouble()), Math.Round(d.GetProperty("height").GetDouble()), d.GetProperty("system").GetString()));
    }

    /// <summary>
    /// Each row gives the storage type, the spec, the text sent, the expected result and the
    /// expected stored value in internal units. 304.8 mm of length stores 1.0, 90 degrees stores
    /// pi/2, and Yes on an integer stores 1. Text that does not parse leaves the stored value at 0.
    /// </summary>
    [Theory]
    [InlineData(StorageType.Double, "length", "304.8", "set (mm)", 1.0)]
    [InlineData(StorageType.Double, "angle", "90", "set (degrees)", Math.PI / 2)]
    [InlineData(StorageType.Integer, "", "Yes", "set", 1.0)]
    [InlineData(StorageType.Integer, "", "two", "not a whole number", 0.0)]
    [InlineData(StorageType.Double, "length", "x", "not a number", 0.0)]
    public void Set_parameter_converts_the_value_by_its_kind(StorageType storage, string kind, string value, string result, double stored)
    {
        using var m = new Model();
        var box = m.Box(BuiltInCategory.OST_GenericModel, 0, 0, 0, 100, 100, 100);
        var p = box.AddParameter("Size", storage, kind == "length" ? SpecTypeId.Length : kind == "angle" ? SpecTypeId.Angle : null);
        var answer = m.Json("set_parameter", ("ids", box.Id.Value), ("name", "Size"), ("value", value)).GetProperty("results")[0];
        Assert.Equal(result, answer.GetProperty("result").GetString());
        // The stored double or integer is compared to 9 decimal places.
        Assert.Equal(stored, storage == StorageType.Double ? p.AsDouble() : p.AsInteger(), 9);
    }

    [Fact]
    public void Set_parameter_leaves_read_only_and_missing_parameters()
    {
        using var m = new Model();
        var box = m.Box(BuiltInCategory.OST_GenericModel, 0, 0, 0, 100, 100, 100);
        box.AddParameter("Volume", StorageType.Double, SpecTypeId.Volume, readOnly: true);
        // ids takes a comma-separated list. Each id gets its own entry in results, in order, so an
        // id that is missing does not stop the others.
        var results = m.Json("set_parameter", ("ids", $"{box.Id.Value}, 424242"), ("name", "Volume"), ("value", "3")).GetProperty("results");
        Assert.Equal("read-only", results[0].GetProperty("result").GetString());
        Assert.Equal("no such element", results[1].GetProperty("result").GetString());
    }

    [Fact]
    public void Delete_elements_deletes_model_elements_and_refuses_the_rest()
    {
        using var m = new Model();
        var level = Level.Create(m.Doc, 0);
        var box = m.Box(BuiltInCategory.OST_GenericModel, 0, 0, 0, 100, 100, 100);
        var hosted = m.Box(BuiltInCategory.OST_GenericModel, 0, 0, 0, 100, 100, 100);
        // Setting LevelId ties this second box to the level, which is what makes delete_elements
        // refuse to delete that level.
        hosted.LevelId = level.Id;
        var cloud = m.Cloud([(0, 0, 0)]);
        // Four ids: a plain box, a level that hosts an element, a point cloud and an id that does
        // not exist. Only the box goes. The other three are listed as refused, in order, each with
        // its reason.
        var answer = m.Json("delete_elements", ("ids", $"{box.Id.Value},{level.Id.Value},{cloud.Id.Value},777777"));
        Assert.Equal(1, answer.GetProperty("elementsGone").GetInt32());
        Assert.Null(m.Doc.GetElement(box.Id));
        Assert.Equal(["this level hosts elements: delete or move them first", "a point cloud (the scan) is never deleted", "no such element"],
            answer.GetProperty("refused").EnumerateArray().Select(r => r.GetProperty("why").GetString()));
    }

    [Fact]
    public void Make_accessory_puts_its_QuateRix_note_in_the_comments_so_check_model_counts_the_valve()
    {
        using var m = new Model();
        var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(m.Doc, new Autodesk.Revit.DB.Plumbing.PipingSystemType(m.Doc) { Name = "Water" }.Id, m.Doc.AddElement(new Autodesk.Revit.DB.Plumbing.PipeType()).Id, Level.Create(m.Doc, 0).Id, XYZ.Zero, new XYZ(Model.Ft(4000), 0, 0));
        pipe.Diameter = Model.Ft(100);
        // The gate valve family is put into the document first, so make_accessory has a Gate type
        // to place.
        WindowGeometry.ValveFamilyFactory.GetOrCreateFamily(m.Doc, WindowGeometry.ValveLibrary.Get(WindowGeometry.ExportFormat.GateValve), WindowGeometry.LabelStyle.Metric, WindowGeometry.EndConnection.Flanged, WindowGeometry.OperatorType.Handwheel, out _);
        // An accessory is a pipe id, then a point in mm at x 2000, halfway along the 4000 mm pipe,
        // then a flag after the bar. check_model then finds one element the add-in made, in Pipe
        // Accessories.
        m.Call("make_accessory", ("accessories", $"{pipe.Id.Value} 2000 0 0 | est"), ("type", "Gate"));
        var made = Assert.Single(m.Json("check_model").GetProperty("quateRixElements").EnumerateArray());
        Assert.Equal(("Pipe Accessories", 1), (made.GetProperty("category").GetString(), made.GetProperty("count").GetInt32()));
    }

    [Fact]
    public void Project_log_keeps_entries_and_reads_them_back_by_status()
    {
        using var m = new Model();
        // Entries are stored in log.jsonl in the model's folder. A read filtered by status returns
        // only the matching entries, so the issue appears and the architecture entry does not.
        m.Call("project_log", ("action", "add"), ("text", "walls of storey 1"), ("role", "architecture"));
        m.Call("project_log", ("action", "add"), ("text", "a pipe is off"), ("status", "issue"));
        string issues = m.Call("project_log", ("status", "issue")).Text;
        Assert.Contains("a pipe is off", issues);
        Assert.DoesNotContain("walls of storey 1", issues);
        Assert.True(File.Exists(Path.Combine(m.Folder, "log.jsonl")));
    }

    [Fact]
    public void Project_plan_starts_once_and_next_step_gives_the_first_task()
    {
        using var m = new Model();
        // Before any plan exists, next_step answers with a do text saying there is no plan.
        Assert.Contains("No plan", m.Json("next_step").GetProperty("do").GetString());
        m.Call("project_plan", ("action", "start"), ("disciplines", "architecture, mep"), ("tolerance", 25));
        Assert.True(File.Exists(Path.Combine(m.Folder, "plan.tsv")));
        // A second start on the same model throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => m.Call("project_plan", ("action", "start")));
        var step = m.Json("next_step");
        Assert.Equal("task", step.GetProperty("step").GetString());
    }

    [Fact]
    public void The_dispatcher_needs_an_open_project_but_status_does_not()
    {
        using var m = new Model();
        // The dispatcher checks the open document before running a tool. A family document and no
        // active document each throw InvalidOperationException with their own message, while
        // status still answers.
        m.Doc.IsFamilyDocument = true;
        Assert.Contains("a family", Assert.Throws<InvalidOperationException>(() => m.Call("list_levels")).Message);
        m.Ui.ActiveUIDocument = null;
        Assert.Contains("No model is open", Assert.Throws<InvalidOperationException>(() => m.Call("list_levels")).Message);
        Assert.Contains("No model open", m.Call("status").Text);
    }

    [Fact]
    public void Model_view_leaves_no_view_behind_when_the_export_fails()
    {
        using var m = new Model();
        new ViewFamilyType(m.Doc, ViewFamily.ThreeDimensional);
        Assert.ThrowsAny<Exception>(() => m.Call("model_view", ("x", 0), ("y", 0), ("z", 0)));   // off Revit, image export throws
        // No 3D views are left after the throw, so the view made for the export was removed again.
        Assert.Equal(0, new FilteredElementCollector(m.Doc).OfClass(typeof(View3D)).GetElementCount());
    }

    [Fact]
    public void The_top_cut_is_offered_by_model_view_which_reads_it_not_by_photo_view()
    {
        // Reads the tool schemas straight from ToolCatalog, with no document needed.
        string Schema(string tool) => QuateRix.Protocol.ToolCatalog.All.Single(t => t.Name == tool).Schema;
        Assert.Contains("\"top\"", Schema("model_view"));
        Assert.DoesNotContain("\"top\"", Schema("photo_view"));
    }
}
