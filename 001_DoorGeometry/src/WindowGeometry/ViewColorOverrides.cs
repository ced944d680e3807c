using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace WindowGeometry;

/// <summary>Colors elements in a view by category + family (+ type) through view filters, or by category through category overrides.</summary>
public static class ViewColorOverrides
{
    public const string FilterNamePrefix = "TormeTia Color - ";

    private static readonly System.Guid TormeTiaSchemaGuid = new System.Guid("8a4e91ea-1b9b-48c9-987e-e8bdafba463b");

    private static readonly BuiltInParameter[] FamilyParameterIds = { BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, BuiltInParameter.ALL_MODEL_FAMILY_NAME };

    private static readonly BuiltInParameter[] TypeParameterIds = { BuiltInParameter.SYMBOL_NAME_PARAM, BuiltInParameter.ALL_MODEL_TYPE_NAME };

    /// <summary>Explains why the view's graphics cannot be overridden here, or null if they can.</summary>
    public static string? CheckViewAllowsOverride(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View? view, Autodesk.Revit.DB.BuiltInParameter whatTemplateControls, string what)
    {
        if (view == null || view.IsTemplate)
        {
            return "Open a view (not a view template).";
        }

        if (!view.AreGraphicsOverridesAllowed())
        {
            return $"The view '{view.Name}' does not allow graphic overrides (a schedule, sheet or similar view).";
        }

        // The template is checked only when it exists; the view is allowed if the template does
        // not control this parameter.
        if (view.ViewTemplateId != Autodesk.Revit.DB.ElementId.InvalidElementId && document.GetElement(view.ViewTemplateId) is Autodesk.Revit.DB.View template
            && !template.GetNonControlledTemplateParameterIds().Contains(new Autodesk.Revit.DB.ElementId(whatTemplateControls)))
        {
            return $"The view template '{template.Name}' controls {what} of the view '{view.Name}'. TormeTia does not change view templates: remove the template from the view (View Template: None) or untick {what} in the template, then try again.";
        }

        return null;
    }

    /// <summary>Builds the list: one entry per category + family (+ type, if filtering by family and type).</summary>
    public static List<OverrideEntry> GroupElementsByFilterKey(Autodesk.Revit.DB.Document document, IEnumerable<Autodesk.Revit.DB.Element> elements, bool filterByFamilyAndType)
    {
        var accumulators = new Dictionary<string, OverrideEntry>();
        foreach (var element in elements)
        {
            var elementType = document.GetElement(element.GetTypeId()) as Autodesk.Revit.DB.ElementType;
            if (element.Category == null || elementType == null)
            {
                continue;
            }

            var familyMethod = elementType.FamilyName ?? "";
            var typeTest = filterByFamilyAndType ? (elementType.Name ?? "") : "";
            // The key joins the category id value, family name and type name with '|'; without
            // type it ends in "|", e.g. "123|Door|". Elements with no category or no type are left
            // out of every group.
            var key = RevitHelpers.GetIdValue(element.Category.Id).ToString() + "|" + familyMethod + "|" + typeTest;
            if (!accumulators.TryGetValue(key, out var group))
            {
                group = new OverrideEntry
                {
                    Description = key,
                    Name = familyMethod,
                    Subtitle = typeTest,
                    PatternId = element.Category.Id,
                    Comment = element.Category.Name,
                };
                group.Notes = group.DisplayName;
                accumulators[key] = group;
            }

            group.ElementIds.Add(element.Id);
        }

        // Groups are sorted by category name, then by display name ignoring case, using the
        // current culture.
        var groups = accumulators
            .Values.OrderBy(g => g.Comment)
            .ThenBy(g => g.DisplayName, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var column in groups)
        {
            // Label holds the reason Revit cannot filter the group, or null if it can.
            column.Label = DetectGroupFilterLimitation(document, column, filterByFamilyAndType);
        }

        return groups;
    }

    /// <summary>Explains why Revit cannot filter by a rule (its native filters are limited), or null if it can.</summary>
    private static string? DetectGroupFilterLimitation(Autodesk.Revit.DB.Document document, OverrideEntry column, bool filterByFamilyAndType)
    {
        var filterable = Autodesk.Revit.DB.ParameterFilterUtilities.GetFilterableParametersInCommon(document, new List<Autodesk.Revit.DB.ElementId> { column.PatternId });
        if (ResolveRuleParameterId(filterable, FamilyParameterIds) == null)
        {
            return "Revit cannot filter " + column.Comment + " by Family Name";
        }

        if (filterByFamilyAndType && ResolveRuleParameterId(filterable, TypeParameterIds) == null)
        {
            return "Revit cannot filter " + column.Comment + " by Type Name";
        }

        return null;
    }

    /// <summary>Returns the first of the given built-in parameters that is in the filterable list, or null.</summary>
    private static ElementId? ResolveRuleParameterId(ICollection<ElementId> filterable, BuiltInParameter[] candidates)
    {
        foreach (var parameter in candidates)
        {
            var id = new ElementId(parameter);
            if (filterable.Contains(id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>A valid Revit filter name: invalid symbols replaced by '_', at most 250 characters.</summary>
    public static string SanitizeName(string raw)
    {
        var name = (raw ?? "").Trim();
        const string invalid = "\\:{}[]|;<>?`~";
        foreach (var symbol in invalid)
        {
            name = name.Replace(symbol, '_');
        }

        // Names longer than 250 characters are cut, e.g. a 260-character name keeps its first 250;
        // an empty or null input gives an empty name.
        return name.Length <= 250 ? name : name.Substring(0, 250);
    }

    /// <summary>Every filter of the document by name, true if TormeTia made it: marked on some view, or named with the TormeTia prefix.</summary>
    public static Dictionary<string, bool> GetColorFilterStates(Autodesk.Revit.DB.Document document)
    {
        var markedIds = new HashSet<long>();
        foreach (var view in new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>())
        {
            foreach (var markedId in ReadViewMarks(view, "Filters"))
            {
                markedIds.Add(markedId);
            }
        }

        var lookup = new Dictionary<string, bool>();
        foreach (var element in new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
        {
            // If two filters share a name, the one read last decides the value.
            lookup[element.Name] = markedIds.Contains(RevitHelpers.GetIdValue(element.Id)) || element.Name.StartsWith(FilterNamePrefix, System.StringComparison.Ordinal);
        }

        return lookup;
    }

    /// <summary>Creates (or updates) the rule as a filter on the view, makes it visible and applies its overrides.</summary>
    public static void ApplyColorFilter(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view, OverrideEntry column, string filterName, List<string> shownWarnings)
    {
        var applicableCategoryIds = new List<Autodesk.Revit.DB.ElementId> { column.PatternId };
        var filterableParameters = Autodesk.Revit.DB.ParameterFilterUtilities.GetFilterableParametersInCommon(document, applicableCategoryIds);
        // If the family parameter is not filterable the resolver returns null;
        // DetectGroupFilterLimitation reports this as the group's Label beforehand.
        var rules = new List<Autodesk.Revit.DB.FilterRule> { RevitHelpers.CreateEqualsRule(ResolveRuleParameterId(filterableParameters, FamilyParameterIds), column.Name) };
        // An empty Subtitle means the group was built without type, so only the family rule is
        // used.
        if (column.Subtitle != "")
        {
            rules.Add(RevitHelpers.CreateEqualsRule(ResolveRuleParameterId(filterableParameters, TypeParameterIds), column.Subtitle));
        }

        var elementFilter = new Autodesk.Revit.DB.ElementParameterFilter(rules);
        var existing = new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().FirstOrDefault(e => e.Name == filterName);
        if (existing != null)
        {
            // An existing filter is rewritten only if TormeTia made it: marked on some view or
            // named with the prefix. Any other filter of that name stops the apply with an error.
            var tormeTiaLookup = GetColorFilterStates(document);
            if (!tormeTiaLookup.TryGetValue(filterName, out var ours) || !ours)
            {
                throw new UtilityException(string.Format("A filter named '{0}' already exists and was not made by Color by Filter: type another name.", filterName));
            }

            // Restrict the filter to the rule's category and replace its rules.
            if (existing.GetCategories().Count != 1 || !existing.GetCategories().Contains(column.PatternId))
            {
                existing.SetCategories(applicableCategoryIds);
            }

            // The new rules replace all rules of the existing filter, so a filter renamed onto
            // another group takes that group's rules.
            existing.SetElementFilter(elementFilter);
        }
        else
        {
            existing = Autodesk.Revit.DB.ParameterFilterElement.Create(document, filterName, applicableCategoryIds, elementFilter);
        }

        if (!view.IsFilterApplied(existing.Id))
        {
            view.AddFilter(existing.Id);
        }

        // Visibility is forced on every time, so a filter the user had hidden in this view shows
        // again.
        view.SetFilterVisibility(existing.Id, true);
        view.SetFilterOverrides(existing.Id, column.Overrides.ToOverrideSettings(document, shownWarnings));
        // The filter id is recorded on the view so Reset Colors finds it even if it was given a
        // name without the prefix.
        MarkViewAsTormeTia(view, "Filters", existing.Id, true);
    }

    /// <summary>Applies the overrides to the category in the view and marks the category as colored by TormeTia.</summary>
    public static void ApplyCategoryOverride(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view, Autodesk.Revit.DB.ElementId categoryId, GraphicOverride edit, List<string> shownWarnings)
    {
        view.SetCategoryOverrides(categoryId, edit.ToOverrideSettings(document, shownWarnings));
        // The category is recorded so Reset Colors clears only categories TormeTia colored.
        MarkViewAsTormeTia(view, "Categories", categoryId, true);
    }

    /// <summary>Removes from the view everything TormeTia colored: its filters, its category overrides and its mark. Filters no other view uses are deleted.</summary>
    public static void ResetViewColors(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view, out int removedFilters, out int removedFilterButBase, out int resetCategories)
    {
        // Counts: removedFilters is every filter taken off this view; removedFilterButBase is only
        // those also deleted from the document; resetCategories is only marked categories that
        // still exist and can be overridden here.
        removedFilters = removedFilterButBase = resetCategories = 0;
        var markedFilterIds = new HashSet<long>(ReadViewMarks(view, "Filters"));
        // A filter counts as TormeTia's if its id is marked on this view or its name starts with
        // the prefix, so prefixed filters are removed even when the mark is missing.
        var myFilters = view.GetFilters().Select(document.GetElement).OfType<Autodesk.Revit.DB.ParameterFilterElement>()
            .Where(f => markedFilterIds.Contains(RevitHelpers.GetIdValue(f.Id)) || f.Name.StartsWith(FilterNamePrefix, System.StringComparison.Ordinal)).ToList();
        foreach (var filter in myFilters)
        {
            view.RemoveFilter(filter.Id);
            removedFilters++;
        }

        foreach (var beenth in ReadViewMarks(view, "Categories"))
        {
            var categoryId = ToElementId(beenth);
            // The mark can hold ids of categories that no longer exist or cannot be overridden in
            // this view; these are skipped and not counted.
            if (Autodesk.Revit.DB.Category.GetCategory(document, categoryId) != null && view.IsCategoryOverridable(categoryId))
            {
                // An empty OverrideGraphicSettings resets every override on the category,
                // including any the user set beside TormeTia's.
                view.SetCategoryOverrides(categoryId, new Autodesk.Revit.DB.OverrideGraphicSettings());
                resetCategories++;
            }
        }

        // The mark is cleared before the deletion pass, so this view no longer lists the filters
        // it is about to delete.
        ClearViewMarks(view);
        // Delete the removed filters that no other view still applies.
        if (myFilters.Count > 0)
        {
            // Every other view is checked, templates included, so a filter still applied by a
            // template or another view is kept.
            var stillApplied = new FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.View))
                .Cast<Autodesk.Revit.DB.View>()
                .Where(v => v.Id != view.Id)
                .ToList();
            foreach (var removedTest in myFilters)
            {
                // A filter is deleted only if no other view applies it; with no other views in the
                // document, All is true and every removed filter is deleted.
                var abandoned = stillApplied.All(v =>
                {
                    try
                    {
                        return !v.AreGraphicsOverridesAllowed() || !v.IsFilterApplied(removedTest.Id);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException)
                    {
                        // A view that cannot be asked counts as not using the filter.
                        return true;
                    }
                });
                // Filters used elsewhere stay in the document and are only detached from this
                // view.
                if (abandoned)
                {
                    document.Delete(removedTest.Id);
                    removedFilterButBase++;
                }
            }
        }
    }

    /// <summary>True if the category has any graphic override in the view: colors, weights, patterns, transparency or halftone.</summary>
    public static bool HasGraphicOverrides(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.ElementId categoryId)
    {
        var overrides = view.GetCategoryOverrides(categoryId);
        return overrides.ProjectionLineColor.IsValid
            || overrides.CutLineColor.IsValid
            || overrides.ProjectionLineWeight > 0
            || overrides.CutLineWeight > 0
            || overrides.SurfaceForegroundPatternId != Autodesk.Revit.DB.ElementId.InvalidElementId
            || overrides.SurfaceBackgroundPatternId != Autodesk.Revit.DB.ElementId.InvalidElementId
            || overrides.CutForegroundPatternId != Autodesk.Revit.DB.ElementId.InvalidElementId
            || overrides.CutBackgroundPatternId != Autodesk.Revit.DB.ElementId.InvalidElementId
            || overrides.SurfaceForegroundPatternColor.IsValid
            || overrides.CutForegroundPatternColor.IsValid
            || overrides.Transparency > 0
            || overrides.Halftone;
    }

    /// <summary>Checks if the view already has a category override from TormeTia.</summary>
    public static bool IsCategoryOverridden(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.ElementId categoryId) => ReadViewMarks(view, "Categories").Contains(RevitHelpers.GetIdValue(categoryId));

    // --- TormeTia mark on a view ----------------------------------------------------------------
    // The ids of the filters and categories TormeTia colored are stored on the view in extensible storage.

    private static Schema TormeTiaMarkSchema()
    {
        // The schema is built once per session; later calls find it by its GUID.
        var schema = Schema.Lookup(TormeTiaSchemaGuid);
        if (schema != null)
        {
            return schema;
        }

        var builder = new SchemaBuilder(TormeTiaSchemaGuid);
        builder.SetSchemaName("TormeTiaColors");
        builder.SetVendorId("TORMETIA");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetDocumentation("What TormeTia's Color by Filter / Color by Category put on this view, for Reset Colors.");
        builder.AddSimpleField("Filters", typeof(string));
        builder.AddSimpleField("Categories", typeof(string));
        return builder.Finish();
    }

    /// <summary>Reads the given category/filter ids from the view (empty if there are none).</summary>
    private static List<long> ReadViewMarks(Autodesk.Revit.DB.View view, string field)
    {
        // Reading never creates the schema; if it is not there yet, no view has a mark and the
        // result is empty.
        var schema = Schema.Lookup(TormeTiaSchemaGuid);
        if (schema == null)
        {
            return new List<long>();
        }

        var entity = view.GetEntity(schema);
        if (!entity.IsValid())
        {
            return new List<long>();
        }

        var list = new List<long>();
        // Ids are stored comma-separated in invariant culture; empty and unparsable parts are
        // skipped, so a damaged mark drops only those entries.
        foreach (var part in (entity.Get<string>(field) ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (long.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id))
            {
                list.Add(id);
            }
        }

        return list;
    }

    /// <summary>Adds or removes one id in the mark and writes the whole mark back.</summary>
    private static void MarkViewAsTormeTia(Autodesk.Revit.DB.View view, string field, Autodesk.Revit.DB.ElementId elementId, bool mark)
    {
        var schema = TormeTiaMarkSchema();
        var entity = view.GetEntity(schema);
        if (!entity.IsValid())
        {
            entity = new Entity(schema);
        }

        var ids = ReadViewMarks(view, field);
        var idLong = RevitHelpers.GetIdValue(elementId);
        // Adding an id already present leaves the list unchanged, so re-applying the same filter
        // never repeats an id.
        if (mark && !ids.Contains(idLong))
        {
            ids.Add(idLong);
        }
        else if (!mark)
        {
            ids.Remove(idLong);
        }

        // The whole field is rewritten from the list, and the other field is kept because the
        // entity is reused.
        entity.Set(field, string.Join(",", ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        view.SetEntity(entity);
    }

    /// <summary>Wipes the entire mark.</summary>
    private static void ClearViewMarks(Autodesk.Revit.DB.View view)
    {
        var schema = Schema.Lookup(TormeTiaSchemaGuid);
        // DeleteEntity runs only when the view has an entity, so a view without a mark is left
        // untouched.
        if (schema != null && view.GetEntity(schema).IsValid())
        {
            view.DeleteEntity(schema);
        }
    }

    private static Autodesk.Revit.DB.ElementId ToElementId(long value)
    {
        return new Autodesk.Revit.DB.ElementId(value);
    }
}
