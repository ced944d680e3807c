/*
 * Three tests colour a door in a plan view and check the outcome in an in-memory Document. The
 * first test colours the door's filter group red through a view parameter filter and its category
 * green. It then resets the view and expects one removal, one deletion and one reset. The second
 * test keys the group on instance-level family and type name parameters instead of type-level
 * ones. The third test expects a refusal when the chosen filter name already belongs to a filter
 * the tool did not make.
 */
using Accounts;
using Autodesk.Revit.DB;
using Commands;
using WindowGeometry;
using Xunit;

namespace Program.Tests.TormeTia.Base;

using View = Autodesk.Revit.DB.View;

public class ColorTests
{
    [Fact]
    public void ColoursByFilterAndByCategoryAreSetThenReset()
    {
        Document doc = new Document();
        View view = doc.AddElement(new ViewPlan { Name = "Plan" });
        ElementType type = doc.AddElement(new ElementType { Name = "900 x 2100", FamilyName = "Single door" });
        // The type's family and type name parameters carry built-in ids. With them the door forms
        // a single group whose Label is null.
        type.AddParameter("Family Name", StorageType.String, builtIn: BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM).Set("Single door");
        type.AddParameter("Type Name", StorageType.String, builtIn: BuiltInParameter.SYMBOL_NAME_PARAM).Set("900 x 2100");
        Element door = doc.AddElement(new Element { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors) });
        door.ChangeTypeId(type.Id);

        // One door in, so exactly one group out; the true flag is passed as is.
        List<OverrideEntry> groups = ViewColorOverrides.GroupElementsByFilterKey(doc, new[] { door }, true);
        Assert.Single(groups);
        Assert.Null(groups[0].Label);
        groups[0].Overrides = GraphicOverride.CreateWithColor(0xFF0000);
        List<ElementEntry> categories = ColorByCategoryCommand.CollectCategories(doc, view);
        // The doors entry is looked up by the door's category id, and its index is expected to be
        // 1.
        ElementEntry doors = categories.Single(c => c.Element == door.Category.Id);
        Assert.Equal(1, doors.index);
        using (Transaction t = new Transaction(doc, "colour"))
        {
            t.Start();
            // The filter name is FilterNamePrefix plus the group's display name. The change runs
            // between Start and Commit of a transaction.
            ViewColorOverrides.ApplyColorFilter(doc, view, groups[0], ViewColorOverrides.FilterNamePrefix + groups[0].DisplayName, new List<string>());
            t.Commit();
        }
        // The category colour is green, 0x00FF00, with the last flag false.
        ColorByCategoryCommand.Apply(doc, view, new List<ElementEntry> { doors }, GraphicOverride.CreateWithColor(0x00FF00), false);

        // Single also asserts that the view holds exactly one filter after both steps.
        ParameterFilterElement filter = (ParameterFilterElement)doc.GetElement(view.GetFilters().Single());
        Assert.True(filter.GetElementFilter().PassesFilter(door));
        Assert.Equal(255, view.GetFilterOverrides(filter.Id).ProjectionLineColor.Red);
        Assert.True(ViewColorOverrides.IsCategoryOverridden(view, door.Category.Id));

        int removed, deleted, reset;
        using (Transaction t = new Transaction(doc, "reset"))
        {
            t.Start();
            // One filter and one category were coloured above, so each of the three counts must
            // come back as 1.
            ViewColorOverrides.ResetViewColors(doc, view, out removed, out deleted, out reset);
            t.Commit();
        }
        Assert.Equal((1, 1, 1), (removed, deleted, reset));
        Assert.Empty(view.GetFilters());
        // After the reset the door category has no graphic override left in the view.
        Assert.False(ViewColorOverrides.HasGraphicOverrides(view, door.Category.Id));
    }

    [Fact]
    public void AGroupIsFilteredByTheInstanceFamilyAndTypeNamesWhereTheTypeOnesAreNotFilterable()
    {
        Document doc = new Document();
        View view = doc.AddElement(new ViewPlan { Name = "Plan" });
        ElementType type = doc.AddElement(new ElementType { Name = "900 x 2100", FamilyName = "Single door" });
        // The door's type carries no name parameters here. The family and type names sit on the
        // instance through the ALL_MODEL parameters, and the built filter must still pass the
        // door.
        Element door = doc.AddElement(new Element { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors) });
        door.ChangeTypeId(type.Id);
        door.AddParameter("Family Name", StorageType.String, builtIn: BuiltInParameter.ALL_MODEL_FAMILY_NAME).Set("Single door");
        door.AddParameter("Type Name", StorageType.String, builtIn: BuiltInParameter.ALL_MODEL_TYPE_NAME).Set("900 x 2100");

        OverrideEntry group = Assert.Single(ViewColorOverrides.GroupElementsByFilterKey(doc, new[] { door }, true));
        group.Overrides = GraphicOverride.CreateWithColor(0xFF0000);
        using (Transaction t = new Transaction(doc, "colour"))
        {
            t.Start();
            ViewColorOverrides.ApplyColorFilter(doc, view, group, ViewColorOverrides.FilterNamePrefix + group.DisplayName, new List<string>());
            t.Commit();
        }

        Assert.Null(group.Label);
        Assert.True(((ParameterFilterElement)doc.GetElement(view.GetFilters().Single())).GetElementFilter().PassesFilter(door));
    }

    [Fact]
    public void AFilterOfAnotherAuthorIsNotOverwritten()
    {
        Document doc = new Document();
        View view = doc.AddElement(new ViewPlan { Name = "Plan" });
        // This filter is named without FilterNamePrefix, so the tool must treat it as not its own.
        ParameterFilterElement.Create(doc, "Mine", new List<ElementId> { new ElementId(BuiltInCategory.OST_Doors) }, new ElementParameterFilter(new List<FilterRule>()));
        OverrideEntry group = new OverrideEntry { Name = "Single door", PatternId = new ElementId(BuiltInCategory.OST_Doors), Overrides = GraphicOverride.CreateWithColor(0xFF0000) };

        // Passing that name as the target makes ApplyColorFilter throw UtilityException instead of
        // replacing the filter.
        Assert.Throws<App.Commands.UtilityException>(() => ViewColorOverrides.ApplyColorFilter(doc, view, group, "Mine", new List<string>()));
    }
}
