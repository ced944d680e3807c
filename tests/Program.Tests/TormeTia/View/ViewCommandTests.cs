using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;
using App.Commands;
using App.Imports;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Commands;
using Framing;
using WindowGeometry;

namespace Program.Tests.TormeTia.View;

/// <summary>The View &amp; Points commands below their windows, on stand-in documents.</summary>
[Collection("TormeTia units")]
public class ViewCommandTests
{
    readonly Document doc = new();
    readonly Level ground, first;

    public ViewCommandTests()
    {
        ground = Level.Create(doc, 0);
        first = Level.Create(doc, 10);
    }

    UIApplication App(Autodesk.Revit.DB.View? active)
    {
        UIApplication app = new(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
        doc.ActiveView = active;
        return app;
    }

    /// <summary>The command body under the licence gate (the gate's own tests are the base's).</summary>
    static Result Run(RevitCommandBase command, UIApplication app)
    {
        try { return (Result)typeof(RevitCommandBase).GetMethod("ExecuteCore", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(command, [app])!; }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException!); throw; }
    }

    Pipe NewPipe(XYZ start, XYZ end)
    {
        PipeType type = doc.AddElement(new PipeType { Name = "PVC" });
        return Pipe.Create(doc, new PipingSystemType(doc).Id, type.Id, ground.Id, start, end);
    }

    [Fact]
    public void SwitchingLevelKeepsThePipeWhereItIs()
    {
        Pipe pipe = NewPipe(new XYZ(0, 0, 3), new XYZ(5, 0, 3));
        ElementLevelAccessor accessor = ElementLevelAccessor.Create(doc, pipe);
        Assert.Null(accessor.Label);
        // Walls and hosted instances are left to Revit: the command refuses them.
        Wall wall = doc.AddElement(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        Assert.StartsWith("walls, columns", ElementLevelAccessor.Create(doc, wall).Label);
        Assert.StartsWith("hosted", ElementLevelAccessor.Create(doc, doc.AddElement(new FamilyInstance { Host = wall })).Label);

        using Transaction t = new(doc, "switch");
        t.Start();
        Assert.Null(SwitchLevelCommand.SwitchElement(doc, accessor, first));
        t.Commit();

        Assert.Equal(first.Id, pipe.ReferenceLevel.Id);
        Assert.True(((LocationCurve)pipe.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 0, 3)));
    }

    [Fact]
    public void ASectionBoxIsASliceAroundTheCutThroughTheElement()
    {
        Pipe pipe = NewPipe(new XYZ(0, 0, 3), new XYZ(10, 0, 3));
        XYZ normal = SectionCommand.CutNormal(SectionCommand.ElementAxis(pipe), 1);
        SectionSettings settings = new() { PlaneIndex = 1, SliceThickness = 100 };

        BoundingBoxXYZ box = SectionCommand.BuildSectionBox(pipe, new XYZ(4, 0, 3), normal, settings, 0);

        // The cross section of a pipe along X is square to X, at the click, 100 mm each side.
        Assert.True(normal.IsAlmostEqualTo(XYZ.BasisX));
        Assert.True(box.Transform.Origin.IsAlmostEqualTo(new XYZ(4, 0, 3)));
        Assert.Equal(UnitConversion.ToInternalMillimeters(100), box.Max.Z, 9);
        Assert.Equal(-UnitConversion.ToInternalMillimeters(100), box.Min.Z, 9);
        // A riser is cut level, a long section of it stands square to X.
        Assert.True(SectionCommand.CutNormal(XYZ.BasisZ, 1).IsAlmostEqualTo(XYZ.BasisZ));
        Assert.True(SectionCommand.CutNormal(XYZ.BasisZ, 0).IsAlmostEqualTo(XYZ.BasisX));
    }

    [Fact]
    public void APointDistanceIsFormattedInMillimetresOrInTheProjectsUnits()
    {
        LengthUnits.UnitMode(LengthUnits.MetricMode);
        try
        {
            Assert.Equal("1234.5 mm", DimPointFormatter.FormatLength(doc, UnitConversion.ToInternalMillimeters(1234.5)));
        }
        finally
        {
            LengthUnits.UnitMode(LengthUnits.AutoMode);
        }
        // Auto follows the project, adding the unit symbol its format leaves out.
        Assert.Equal("609.6 mm", DimPointFormatter.FormatLength(doc, 2.0));
        doc.SetUnits(new Units(UnitSystem.Imperial));
        Assert.Equal("1' - 6\"", DimPointFormatter.FormatLength(doc, 1.5));
    }

    [Fact]
    public void DimPointMeasuresPairsOfCloudPointsUntilEsc()
    {
        View3D view = doc.AddElement(new View3D { Name = "3D" });
        PointCloudInstance cloud = PointCloudInstance.Create(doc, "scan",
            from x in Enumerable.Range(0, 11) from y in Enumerable.Range(0, 2) from z in Enumerable.Range(0, 2) select new CloudPoint(x, y, z, 0));
        UIApplication app = App(view);
        // Clicks on the work plane through the cloud (Pick without highlight, the default).
        app.ActiveUIDocument.Selection.Picks.Enqueue(new XYZ(1, 0, 0));
        app.ActiveUIDocument.Selection.Picks.Enqueue(new XYZ(4, 0, 0));

        Assert.Equal(Result.Succeeded, Run(new DimPointFormatter(), app));
        // Esc before the first pair is measured cancels.
        Assert.Equal(Result.Cancelled, Run(new DimPointFormatter(), app));
    }

    [Fact]
    public void PointInfoDescribesWhereAPointLies()
    {
        PointCloudInstance cloud = PointCloudInstance.Create(doc, "scan", [new CloudPoint(1, 1, 12, 0x0000FF)]);

        PointRecord record = PointInfoTools.DescribePoint(doc, [cloud], new XYZ(1, 1, 12), 1);

        Assert.Equal((first.Name, 2.0, false), (record.LevelBelow, record.HeightAboveLevel!.Value, record.IsUnderLowestLevel));
        Assert.Equal(("scan", 0.0, 0x0000FF), (record.CloudName, record.NearestDistance!.Value, record.ColorRgb));
        Assert.True(record.RealCoordinates!.IsAlmostEqualTo(new XYZ(1, 1, 12)));
        // Below the lowest level the point still reports it, as under it.
        Assert.True(PointInfoTools.DescribePoint(doc, [cloud], new XYZ(1, 1, -3), 2).IsUnderLowestLevel);
    }

    [Fact]
    public void ColoursByFilterAndByCategoryAreResetTogether()
    {
        ViewPlan plan = doc.AddElement(new ViewPlan { LevelId = ground.Id, Name = "Plan" });
        Pipe pipe = NewPipe(XYZ.Zero, new XYZ(5, 0, 0));
        ((ElementType)doc.GetElement(pipe.GetTypeId())).FamilyName = "Pipe Types";
        List<string> warnings = [];

        OverrideEntry group = Assert.Single(ViewColorOverrides.GroupElementsByFilterKey(doc, [pipe], true));
        group.Overrides = GraphicOverride.CreateWithColor(PaletteColors.GetColor(0));
        ViewColorOverrides.ApplyColorFilter(doc, plan, group, ViewColorOverrides.FilterNamePrefix + group.Notes, warnings);
        ElementId walls = Category.GetCategory(doc, BuiltInCategory.OST_Walls).Id;
        ColorByCategoryCommand.Apply(doc, plan, [new Accounts.ElementEntry { Element = walls }], GraphicOverride.CreateWithColor(PaletteColors.GetColor(1)), false);

        Assert.Single(plan.GetFilters());
        Assert.True(ViewColorOverrides.IsCategoryOverridden(plan, walls));
        ViewColorOverrides.ResetViewColors(doc, plan, out int filters, out int deleted, out int categories);

        Assert.Equal((1, 1, 1), (filters, deleted, categories));
        Assert.Empty(plan.GetFilters());
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)));
        Assert.False(ViewColorOverrides.HasGraphicOverrides(plan, walls));
        // A view whose template controls its filters is refused.
        plan.ViewTemplateId = doc.AddElement(new ViewPlan { Name = "Template", IsTemplate = true }).Id;
        Assert.StartsWith("The view template 'Template' controls Filters", ViewColorOverrides.CheckViewAllowsOverride(doc, plan, BuiltInParameter.VIS_GRAPHICS_FILTERS, "Filters"));
    }

    [Fact]
    public void HideShowCadHidesTheImportsThenShowsThem()
    {
        ViewPlan plan = doc.AddElement(new ViewPlan { LevelId = ground.Id, Name = "Plan" });
        ImportInstance cad = doc.AddElement(new ImportInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        UIApplication app = App(plan);

        Run(new CadHideShowCommand(), app);
        Assert.True(cad.IsHidden(plan));
        Run(new CadHideShowCommand(), app);
        Assert.False(cad.IsHidden(plan));
    }

    public static TheoryData<RevitCommandBase, string, string> Refusals => new()
    {
        // Command, the view it is run in, the start of its refusal (the others open a window in the
        // same method, which these tests cannot load: their refusals are tested below it).
        { new DimPointFormatter(), "plan", "Open a 3D view" },
        { new ResetColorsCommand(), "sheet", "Open a view that has colours" },
        { new PdfHideShowCommand(), "plan", "This view has no PDF" },
        { new CadHideShowCommand(), "template", "Open a plan, section, sheet or 3D view" },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void EachCommandRefusesAnUnsuitableView(RevitCommandBase command, string kind, string refusal)
    {
        Autodesk.Revit.DB.View? view = kind switch
        {
            "plan" => doc.AddElement(new ViewPlan { LevelId = ground.Id, Name = "Plan" }),
            "template" => doc.AddElement(new View3D { Name = "3D", IsTemplate = true }),
            _ => doc.AddElement(new Autodesk.Revit.DB.View { Name = "Sheet", ViewType = ViewType.DrawingSheet })
        };
        UIApplication app = App(view);

        UtilityException e = Assert.Throws<UtilityException>(() => Run(command, app));
        Assert.StartsWith(refusal, e.Message);
    }
}
