/*
 * Checks three behaviours: copying one plan view's filters, overrides and hidden categories onto
 * another, the template rule that governs such copies, and reading a plan's view range and writing
 * it to other plans. Each test builds its own Document with a level and two plans, so no state is
 * shared between tests.
 */
using Autodesk.Revit.DB;
using WindowGeometry;
using Xunit;

namespace Program.Tests.TormeTia.Base;

public class ViewSettingsTests
{
    /// <summary>
    /// Adds a plan on the given level through doc.AddElement and returns it, so each test gets
    /// plans already registered in its document.
    /// </summary>
    private static ViewPlan Plan(Document doc, Level level, string name) => doc.AddElement(new ViewPlan { LevelId = level.Id, Name = name });

    [Fact]
    public void AViewsLookIsCopiedToAnotherView()
    {
        Document doc = new Document();
        Level level = Level.Create(doc, 0);
        ViewPlan source = Plan(doc, level, "A"), target = Plan(doc, level, "B");
        ElementId doors = new ElementId(BuiltInCategory.OST_Doors);
        ParameterFilterElement filter = ParameterFilterElement.Create(doc, "Red doors", new List<ElementId> { doors },
            new ElementParameterFilter(new List<FilterRule>()));
        source.AddFilter(filter.Id);
        source.SetFilterOverrides(filter.Id, new OverrideGraphicSettings().SetHalftone(true));
        source.SetCategoryHidden(doors, true);

        // Default options are used, so the counts and overrides checked below come from the
        // copier's own defaults.
        ViewCopier.CopyResult result = ViewCopier.CopyViewSettings(doc, source, target, new ViewCopier.CopyOptions());

        Assert.Equal(1, result.FiltersCopied);
        Assert.True(target.GetFilterOverrides(filter.Id).Halftone);
        Assert.True(target.GetCategoryHidden(doors));
    }

    [Fact]
    public void AViewWithATemplateIsSkippedUnlessItsTemplateMayGo()
    {
        Document doc = new Document();
        Level level = Level.Create(doc, 0);
        ViewPlan source = Plan(doc, level, "A"), target = Plan(doc, level, "B");
        // The target now uses a template. Under default options the copy is refused and reported
        // as one error.
        target.ViewTemplateId = doc.AddElement(new ViewPlan { IsTemplate = true, Name = "T" }).Id;

        Assert.Equal(1, ViewCopier.CopyViewSettings(doc, source, target, new ViewCopier.CopyOptions()).ErrorCount);
        Assert.NotEqual(ElementId.InvalidElementId, target.ViewTemplateId);
        // Only with RemoveViewTemplates does the copy clear the target's template, which the next
        // assertion checks.
        ViewCopier.CopyViewSettings(doc, source, target, new ViewCopier.CopyOptions { RemoveViewTemplates = true });
        Assert.Equal(ElementId.InvalidElementId, target.ViewTemplateId);
    }

    [Fact]
    public void AViewRangeIsReadAndWrittenToOtherPlans()
    {
        Document doc = new Document();
        Level ground = Level.Create(doc, 0);
        Level.Create(doc, 10);
        ViewPlan source = Plan(doc, ground, "Ground"), other = Plan(doc, ground, "Ground copy");
        PlanViewRange range = source.GetViewRange();
        range.SetLevelId(PlanViewPlane.CutPlane, PlanViewRange.Current);
        // The offset is set in feet: 1200 mm / 304.8 mm per foot. The settings read it back as
        // 1200, so they report millimetres.
        range.SetOffset(PlanViewPlane.CutPlane, 1200 / 304.8);
        source.SetViewRange(range);

        PlanViewRangeSettings settings = PlanViewRangeSettings.FromViewPlan(doc, source);
        // Both plans on the ground level are listed, the source and its copy.
        Assert.Equal(2, settings.Views.Count);
        // Ranges are stored in PlaneOrder's order, so the cut plane's entry is found by its index
        // there.
        int cut = Array.IndexOf(PlanViewRangeSettings.PlaneOrder, PlanViewPlane.CutPlane);
        Assert.Equal(1200, settings.Ranges[cut].Offset, 6);
        settings.Ranges[cut].Offset = 1500;
        // Writes 1500 mm to the other plan by its id value, which should store 1500 / 304.8 feet.
        settings.ApplyToViews(doc, new[] { other.Id.Value });

        Assert.Equal(1500 / 304.8, other.GetViewRange().GetOffset(PlanViewPlane.CutPlane), 9);
        Assert.False(PlanViewRangeSettings.FromViewPlan(doc, other).IsCeilingPlanView);
    }
}
