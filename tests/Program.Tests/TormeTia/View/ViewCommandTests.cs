using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;
using Accounts;
using App.Commands;
using App.Imports;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using Framing;
using WindowGeometry;

namespace Program.Tests.TormeTia.View;

/// <summary>
/// The View &amp; Points commands below their windows, on stand-in documents: the branches
/// Base/ViewAndPointToolsTests, ColorTests and ViewSettingsTests leave out.
/// </summary>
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

    UIApplication App(Autodesk.Revit.DB.View active)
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

    [Fact]
    public void SwitchingLevelMovesAPipesReferenceLevelAndKeepsItInPlace()
    {
        PipeType type = doc.AddElement(new PipeType { Name = "PVC" });
        Pipe pipe = Pipe.Create(doc, new PipingSystemType(doc).Id, type.Id, ground.Id, new XYZ(0, 0, 3), new XYZ(5, 0, 3));
        ElementLevelAccessor accessor = ElementLevelAccessor.Create(doc, pipe);
        // A hosted instance follows its host: the command leaves it out.
        Assert.StartsWith("hosted", ElementLevelAccessor.Create(doc, doc.AddElement(new FamilyInstance { Host = pipe })).Label);

        using Transaction t = new(doc, "switch");
        t.Start();
        Assert.Null(SwitchLevelCommand.SwitchElement(doc, accessor, first));
        t.Commit();

        Assert.Equal(first.Id, pipe.ReferenceLevel.Id);
        Assert.True(((LocationCurve)pipe.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 0, 3)));
    }

    [Fact]
    public void DimPointMeasuresPairsOfCloudPointsUntilEsc()
    {
        View3D view = doc.AddElement(new View3D { Name = "3D" });
        PointCloudInstance.Create(doc, "scan",
            from x in Enumerable.Range(0, 11) from y in Enumerable.Range(0, 2) from z in Enumerable.Range(0, 2) select new CloudPoint(x, y, z, 0));
        UIApplication app = App(view);
        // Clicks on the work plane through the cloud (Pick without highlight, the default).
        app.ActiveUIDocument.Selection.Picks.Enqueue(new XYZ(1, 0, 0));
        app.ActiveUIDocument.Selection.Picks.Enqueue(new XYZ(4, 0, 0));

        Assert.Equal(Result.Succeeded, Run(new DimPointFormatter(), app));
        // Esc before the first pair is measured cancels.
        Assert.Equal(Result.Cancelled, Run(new DimPointFormatter(), app));
        // Outside Auto the distance is in millimetres, whatever the project shows.
        LengthUnits.UnitMode(LengthUnits.MetricMode);
        try
        {
            Assert.Equal("1234.5 mm", DimPointFormatter.FormatLength(doc, UnitConversion.ToInternalMillimeters(1234.5)));
        }
        finally
        {
            LengthUnits.UnitMode(LengthUnits.AutoMode);
        }
    }

    [Fact]
    public void Section3DShowsTheCutsOutlineAtEachPlaneItsPositionAndThickness()
    {
        View3D view = doc.AddElement(new View3D { Name = "3D" });
        Pipe pipe = Pipe.Create(doc, new PipingSystemType(doc).Id, doc.AddElement(new PipeType { Name = "PVC" }).Id, ground.Id, new XYZ(0, 0, 3), new XYZ(10, 0, 3));
        SectionSettings settings = new() { Position = 100, SliceThickness = 200 };
        SurfacePreview preview = SurfacePreview.Open(doc);
        try
        {
            foreach ((int plane, XYZ normal) in new[] { (0, -XYZ.BasisY), (1, XYZ.BasisX), (2, XYZ.BasisZ) })
            {
                settings.PlaneIndex = plane;
                SectionCommand.PreviewCut(preview, new UIDocument(doc), pipe, new XYZ(4, 0, 3), 300, settings);
                Outline shown = preview.GetBoundingBox(view);
                // The slice is 2 × 200 mm across the plane, whose middle is 100 mm from the click.
                Assert.Equal(400, UnitConversion.FromInternalMillimeters(Math.Abs((shown.MaximumPoint - shown.MinimumPoint).DotProduct(normal))), 6);
                Assert.Equal(100, UnitConversion.FromInternalMillimeters(((shown.MaximumPoint + shown.MinimumPoint) / 2 - new XYZ(4, 0, 3)).DotProduct(normal)), 6);
            }
        }
        finally
        {
            preview.Close();
        }
    }

    [Fact]
    public void TheViewRangeWritesLevelAboveAndUnlimitedToTheCheckedPlansOnly()
    {
        ViewPlan plan = doc.AddElement(new ViewPlan { LevelId = ground.Id, Name = "Ground" });
        ViewPlan other = doc.AddElement(new ViewPlan { LevelId = first.Id, Name = "First" });
        PlanViewRangeSettings settings = PlanViewRangeSettings.FromViewPlan(doc, plan);
        settings.Ranges[0].LevelKind = "above";
        settings.Ranges[3].LevelKind = PlanViewRangeSettings.UnlimitedMarker;

        settings.ApplyToViews(doc, [RevitHelpers.GetIdValue(other.Id)]);

        Assert.Equal(PlanViewRange.LevelAbove, other.GetViewRange().GetLevelId(PlanViewPlane.TopClipPlane));
        Assert.Equal(PlanViewRange.Unlimited, other.GetViewRange().GetLevelId(PlanViewPlane.ViewDepthPlane));
        Assert.Equal(PlanViewRange.Current, plan.GetViewRange().GetLevelId(PlanViewPlane.TopClipPlane));
    }

    public static TheoryData<RevitCommandBase, bool, string> Refusals => new()
    {
        // Command, run in a sheet or a template, the start of its refusal. The others open a window
        // in the same method, which these tests cannot load: their refusals are tested below it.
        { new ResetColorsCommand(), false, "Open a view that has colours" },
        { new CadHideShowCommand(), true, "Open a plan, section, sheet or 3D view" },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void ResetColorsAndHideShowRefuseASheetOrATemplate(RevitCommandBase command, bool template, string refusal)
    {
        UIApplication app = App(doc.AddElement(new Autodesk.Revit.DB.View { Name = "Sheet", ViewType = ViewType.DrawingSheet, IsTemplate = template }));

        Assert.StartsWith(refusal, Assert.Throws<UtilityException>(() => Run(command, app)).Message);
    }

    [Fact]
    public void WrongPicksAreRefused()
    {
        ViewPlan plan = doc.AddElement(new ViewPlan { LevelId = ground.Id, Name = "Plan" });
        plan.ViewTemplateId = doc.AddElement(new ViewPlan { Name = "Template", IsTemplate = true }).Id;
        // Colour by Filter in a view whose template controls its filters.
        Assert.StartsWith("The view template 'Template' controls Filters", ViewColorOverrides.CheckViewAllowsOverride(doc, plan, BuiltInParameter.VIS_GRAPHICS_FILTERS, "Filters"));
        // Filter Point: a rectangle with no width.
        Assert.Throws<UtilityException>(() => new PointFilter(doc.AddElement(new View3D()), new XYZ(2, 2, 0), new XYZ(2, 5, 0)));
    }
}
