/*
 * Three Revit commands colour the active view or reset it, and each follows the same path: check
 * that a project is open and the view allows the change, show a dialog (cancelling returns
 * Cancelled), then apply in one transaction. Color by Filter groups the selected or picked
 * elements through a callback the dialog calls, and makes one view filter per unlabelled group.
 * Color by Category lists the document's categories with counts from the view and overrides the
 * chosen ones. Reset removes what both set. Warnings gathered while applying are shown after the
 * commit, and the command still returns Succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WindowGeometry;

namespace Commands
{
    /// <summary>Colour the selected elements by family (or family and type) through view filters.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ColorByFilterCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;
            View view = ui.ActiveView;
            // The view must allow filter overrides; a non-null refusal text is raised as a
            // UtilityException so the user sees why.
            string refusal = ViewColorOverrides.CheckViewAllowsOverride(doc, view, BuiltInParameter.VIS_GRAPHICS_FILTERS, "Filters");
            if (refusal != null) throw new UtilityException(refusal);
            // The current selection, else the elements the user picks now.
            List<Element> elements = ui.Selection.GetElementIds().Select(doc.GetElement).Where(e => e != null).ToList();
            // With nothing preselected, the user picks the elements now.
            if (elements.Count == 0)
                elements = ui.Selection.PickObjects(ObjectType.Element, "Select the elements to colour, then Finish").Select(doc.GetElement).ToList();
            // Read once before the dialog opens, so the name callback below answers true or false
            // for a filter in this map and null for any other name.
            Dictionary<string, bool> ours = ViewColorOverrides.GetColorFilterStates(doc);
            // The dialog calls the first callback to regroup the elements whenever it asks for
            // by-family or by-family-and-type grouping; its starting colour is palette entry 0.
            ColorByFilterDialog dialog = ColorByFilterDialog.Show(app.MainWindowHandle,
                byType => ViewColorOverrides.GroupElementsByFilterKey(doc, elements, byType),
                name => ours.TryGetValue(name, out bool made) ? made : (bool?)null, false, ViewColorOverrides.FilterNamePrefix,
                GraphicOverride.CreateWithColor(PaletteColors.GetColor(0)), ColorCommandHelpers.PatternNames(doc), view.Name);
            if (dialog == null) return Result.Cancelled;
            List<string> warnings = new List<string>();
            using (Transaction t = new Transaction(doc, "TormeTia: Color by Filter"))
            {
                t.Start();
                // Only groups whose Label is null get a filter, named by the dialog's prefix plus
                // the group's Notes and passed through SanitizeName.
                foreach (OverrideEntry group in dialog.GetPendingGroups.Where(g => g.Label == null))
                    ViewColorOverrides.ApplyColorFilter(doc, view, group, ViewColorOverrides.SanitizeName(dialog.GetPrefix + group.Notes), warnings);
                t.Commit();
            }
            // The count logged is of all pending groups, including labelled ones that got no
            // filter.
            Log.Info($"Color by Filter: {dialog.GetPendingGroups.Count} group(s) in '{view.Name}'" + (warnings.Count > 0 ? "; " + string.Join("; ", warnings) : ""));
            if (warnings.Count > 0) TaskDialog.Show("TormeTia", "Coloured, but: " + string.Join("; ", warnings) + ".");
            return Result.Succeeded;
        }
    }

    /// <summary>Colour whole categories in the active view through category overrides.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ColorByCategoryCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;
            View view = ui.ActiveView;
            string refusal = ViewColorOverrides.CheckViewAllowsOverride(doc, view, BuiltInParameter.VIS_GRAPHICS_MODEL, "Visibility/Graphics");
            if (refusal != null) throw new UtilityException(refusal);
            ColorByCategoryDialog dialog = ColorByCategoryDialog.ShowColorDialog(app.MainWindowHandle, CollectCategories(doc, view),
                GraphicOverride.CreateWithColor(PaletteColors.GetColor(0)), false, ColorCommandHelpers.PatternNames(doc), view.Name);
            if (dialog == null) return Result.Cancelled;
            List<string> warnings = Apply(doc, view, dialog.GetSelectedCategories(), dialog.GetView(), dialog.GetEachOwnColour());
            if (warnings.Count > 0) TaskDialog.Show("TormeTia", "Coloured, but: " + string.Join("; ", warnings) + ".");
            return Result.Succeeded;
        }

        /// <summary>One row per category of the document: its name, model or not, how many elements
        /// the view shows, and why it cannot be overridden here (null when it can).</summary>
        internal static List<ElementEntry> CollectCategories(Document doc, View view)
        {
            // Counts the non-type elements the view shows, keyed by category id value; a category
            // with no elements in the view is missing here and gets 0 from TryGetValue below.
            Dictionary<long, int> counts = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null).GroupBy(e => RevitHelpers.GetIdValue(e.Category)).ToDictionary(g => g.Key, g => g.Count());
            // Only model and annotation categories are listed. label stays null when the view can
            // override the category. isNew is true when the view has graphic overrides for it that
            // IsCategoryOverridden does not report. Rows are sorted by name, ignoring case.
            return doc.Settings.Categories.Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model || c.CategoryType == CategoryType.Annotation)
                .Select(c => new ElementEntry
                {
                    note = c.Name,
                    Element = c.Id,
                    hasRule = c.CategoryType == CategoryType.Model,
                    index = counts.TryGetValue(RevitHelpers.GetIdValue(c), out int n) ? n : 0,
                    label = view.IsCategoryOverridable(c.Id) ? null : "Revit does not let this view override it",
                    isNew = !ViewColorOverrides.IsCategoryOverridden(view, c.Id) && ViewColorOverrides.HasGraphicOverrides(view, c.Id)
                })
                .OrderBy(e => e.note, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Overrides the categories in one transaction: one colour, or each its own from the palette.</summary>
        internal static List<string> Apply(Document doc, View view, List<ElementEntry> categories, GraphicOverride colour, bool eachOwnColour)
        {
            List<string> warnings = new List<string>();
            using (Transaction t = new Transaction(doc, "TormeTia: Color by Category"))
            {
                t.Start();
                // With eachOwnColour, the category at index i takes palette colour i over the
                // dialog's other settings, so list order decides colours: the third category gets
                // GetColor(2).
                for (int i = 0; i < categories.Count; i++)
                    ViewColorOverrides.ApplyCategoryOverride(doc, view, categories[i].Element, eachOwnColour ? colour.WithColor(PaletteColors.GetColor(i)) : colour, warnings);
                t.Commit();
            }
            // Singular for one: "1 category", otherwise "categories".
            Log.Info($"Color by Category: {categories.Count} categor{(categories.Count == 1 ? "y" : "ies")} in '{view.Name}'");
            return warnings;
        }
    }

    /// <summary>Remove the colours Color by Filter and Color by Category set in the active view.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ResetColorsCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;
            View view = ui.ActiveView;
            // Templates, a missing view and views that forbid graphic overrides are rejected
            // before any transaction starts.
            if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed()) throw new UtilityException("Open a view that has colours from Color by Filter or Color by Category.");
            int filters, deleted, categories;
            using (Transaction t = new Transaction(doc, "TormeTia: Reset Colors"))
            {
                t.Start();
                // The three counts come back as out values inside the transaction and are read
                // after the commit.
                ViewColorOverrides.ResetViewColors(doc, view, out filters, out deleted, out categories);
                t.Commit();
            }
            Log.Info($"Reset Colors: '{view.Name}': {filters} filter(s) removed ({deleted} deleted), {categories} categor{(categories == 1 ? "y" : "ies")} reset");
            // When nothing was removed the user is told so, yet the command still returns
            // Succeeded.
            if (filters + categories == 0) TaskDialog.Show("TormeTia", "This view has no colours from Color by Filter or Color by Category.");
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Fill pattern names for both colour dialogs, without duplicates, sorted by the default string
    /// order.
    /// </summary>
    internal static class ColorCommandHelpers
    {
        /// <summary>The fill pattern names the colour panel offers.</summary>
        public static IList<string> PatternNames(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).ToElements().Select(e => e.Name).Distinct().OrderBy(n => n).ToList();
    }
}
