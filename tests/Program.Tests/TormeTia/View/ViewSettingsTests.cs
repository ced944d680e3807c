using Xunit;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using DoorGeometry;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace Program.Tests.TormeTia.View;

/// <summary>What Transfer View, View Range and Filter Point do to a stand-in model, below their windows.</summary>
public class ViewSettingsTests
{
    readonly Document doc = new();
    readonly Level ground, first;

    public ViewSettingsTests()
    {
        ground = Level.Create(doc, 0);
        first = Level.Create(doc, UnitConversion.ToInternalMillimeters(3000));
    }

    ViewPlan Plan(string name, Level level) => doc.AddElement(new ViewPlan { LevelId = level.Id, Name = name });

    [Fact]
    public void AViewsSettingsAreCopiedToAnother()
    {
        ViewPlan source = Plan("Source", ground), target = Plan("Target", first);
        ElementId walls = Category.GetCategory(doc, BuiltInCategory.OST_Walls).Id;
        source.SetCategoryHidden(walls, true);
        ParameterFilterElement filter = ParameterFilterElement.Create(doc, "Pipes", [walls], new ElementParameterFilter(new List<FilterRule>()));
        source.AddFilter(filter.Id);
        source.SetFilterVisibility(filter.Id, false);
        target.ViewTemplateId = Plan("Template", ground).Id;

        // A target under a template is skipped unless the template may be removed.
        Assert.Equal(1, ViewCopier.CopyViewSettings(doc, source, target, new ViewCopier.CopyOptions()).ErrorCount);
        ViewCopier.CopyResult result = ViewCopier.CopyViewSettings(doc, source, target, new ViewCopier.CopyOptions { RemoveViewTemplates = true });

        Assert.Equal(0, result.ErrorCount);
        Assert.Equal(1, result.FiltersCopied);
        Assert.True(result.CategoriesCopied > 0);
        Assert.Equal(ElementId.InvalidElementId, target.ViewTemplateId);
        Assert.True(target.GetCategoryHidden(walls));
        Assert.False(target.GetFilterVisibility(filter.Id));
    }

    [Fact]
    public void AViewRangeIsReadAndWrittenToTheCheckedPlans()
    {
        ViewPlan plan = Plan("Ground", ground), other = Plan("First", first);
        PlanViewRangeSettings settings = PlanViewRangeSettings.FromViewPlan(doc, plan);

        Assert.False(settings.IsFloorPlanView);
        Assert.Equal(["Ground", "First"], settings.Views.Select(v => v.Name));
        Assert.Equal(("current", 1200.0), (settings.Ranges[1].LevelKind, Math.Round(settings.Ranges[1].Offset, 6)));

        settings.Ranges[0].LevelKind = "above";
        settings.Ranges[0].Offset = 0;
        settings.Ranges[1].Offset = 1500;
        settings.Ranges[3].LevelKind = PlanViewRangeSettings.UnlimitedMarker;
        settings.ApplyToViews(doc, [RevitHelpers.GetIdValue(other.Id)]);

        PlanViewRange range = other.GetViewRange();
        Assert.Equal(PlanViewRange.LevelAbove, range.GetLevelId(PlanViewPlane.TopClipPlane));
        Assert.Equal(1500, UnitConversion.FromInternalMillimeters(range.GetOffset(PlanViewPlane.CutPlane)), 6);
        Assert.Equal(PlanViewRange.Unlimited, range.GetLevelId(PlanViewPlane.ViewDepthPlane));
        // The plan that was not checked keeps Revit's default.
        Assert.Equal(1200, UnitConversion.FromInternalMillimeters(plan.GetViewRange().GetOffset(PlanViewPlane.CutPlane)), 6);
    }

    [Fact]
    public void APointFilterKeepsTheCloudsPointsInTheRectangle()
    {
        View3D view = doc.AddElement(new View3D { Name = "3D" });
        PointCloudInstance cloud = PointCloudInstance.Create(doc, "scan",
            from x in Enumerable.Range(0, 10) from y in Enumerable.Range(0, 10) select new CloudPoint(x, y, 0, 0));
        // Looking down: the rectangle from (2, 2) to (4.5, 3.5) holds 3 x 2 points.
        PointFilter filter = new(view, new XYZ(2, 2, 0), new XYZ(4.5, 3.5, 0));

        Assert.Equal(6, filter.ApplyFilter(doc, cloud, PointFilterMode.Isolate));
        Assert.Equal(SelectionFilterAction.Isolate, cloud.FilterAction);
        Assert.Equal(-1, new PointFilter(view, new XYZ(20, 20, 0), new XYZ(30, 30, 0)).ApplyFilter(doc, cloud, PointFilterMode.Highlight));
        Assert.Throws<UtilityException>(() => new PointFilter(view, new XYZ(2, 2, 0), new XYZ(2, 5, 0)));
    }
}
