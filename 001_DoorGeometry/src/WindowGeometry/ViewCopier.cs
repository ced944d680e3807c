/*
 * Copies chosen parts of one Revit view's graphic state onto another view. CopyViewSettings first
 * deals with the target's view template, then works out which template parameters the source's
 * template controls. A local resolver uses that set to pick, for each group of settings, whether
 * to read from the source view or from its template. That resolver is passed to the private
 * helpers for categories, filters, links, worksets, parameters and display options. Every write
 * goes through RunSafely, so a failed write raises the shared CopyResult's error count and never
 * stops the remaining steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;

namespace WindowGeometry;

/// <summary>
/// Copies the graphic state of one view onto another view in the same document: category visibility
/// and overrides, view filters, link and workset visibility, the display options and the view's
/// template parameters. Each part is chosen in <see cref="CopyOptions"/>.
/// </summary>
/// <remarks>
/// Where the source view has a view template, every setting that template controls is read from the
/// template instead of from the source view.
/// </remarks>
public static class ViewCopier
{
    /// <summary>Which parts of a view's graphic state a copy carries.</summary>
    public sealed class CopyOptions
    {
        /// <summary>Remove the target's view template; when off, a target with a template is skipped.</summary>
        public bool RemoveViewTemplates;
        /// <summary>Category groups, point clouds and per-category visibility and overrides.</summary>
        public bool CopyCategories = true;
        /// <summary>View filters — the filter list and each filter's overrides / visibility / enabled.</summary>
        public bool CopyFilters = true;
        /// <summary>RVT-link overrides and workset visibility.</summary>
        public bool CopyLinksAndWorksets = true;
        /// <summary>Display model, sketchy lines, depth cueing, background and the template parameters.</summary>
        public bool CopyDisplayOptions = true;
    }

    /// <summary>A count of what a copy did, plus up to 12 reasons for anything that failed.</summary>
    public sealed class CopyResult
    {
        public int CategoriesCopied;
        public int FiltersCopied;
        public int ParametersCopied;
        public int LinksCopied;
        public int WorksetsCopied;
        /// <summary>
        /// Also counts the template-skip case, which copies nothing at all; the 12-message cap
        /// applies only inside RunSafely, so messages added directly by CopyViewSettings are not
        /// counted against it.
        /// </summary>
        public int ErrorCount;
        public List<string> Messages = new();
    }

    /// <summary>Whether a view is a non-template plan, section, elevation, detail or 3D view.</summary>
    public static bool IsCopyableView(View view) => view is not null && !view.IsTemplate && view.ViewType is
        ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan
        or ViewType.Section or ViewType.Elevation or ViewType.Detail
        or ViewType.ThreeD;

    /// <summary>
    /// Copies the selected graphic state from <paramref name="source"/> onto <paramref name="target"/>.
    /// Single failures are counted in <see cref="CopyResult.ErrorCount"/> and never abort the copy.
    /// </summary>
    public static CopyResult CopyViewSettings(Document document, View source, View target, CopyOptions options)
    {
        CopyResult result = new();

        // A target that still has a template is either skipped or has its template removed before
        // any setting is written.
        if (target.ViewTemplateId != ElementId.InvalidElementId)
        {
            if (!options.RemoveViewTemplates)
            {
                // Returns at once, so a skipped target gets no settings and the result carries one
                // error and this one message.
                result.Messages.Add("has view template '" + document.GetElement(target.ViewTemplateId)?.Name + "': skipped (tick 'Remove the target views' templates')");
                result.ErrorCount++;
                return result;
            }
            target.ViewTemplateId = ElementId.InvalidElementId;
            result.Messages.Add("its view template was removed");
        }
        View? sourceTemplate = source.ViewTemplateId != ElementId.InvalidElementId
            ? document.GetElement(source.ViewTemplateId) as View : null;

        // The parameters the source's template controls; those settings are read from the template.
        HashSet<long> controlledParameterIds = [];
        if (sourceTemplate is not null)
        {
            // The template's controlled parameters are its template parameter ids minus the
            // non-controlled ones, compared as id values.
            HashSet<long> nonControlledIds = new(sourceTemplate.GetNonControlledTemplateParameterIds().Select(RevitHelpers.GetIdValue));
            foreach (ElementId id in sourceTemplate.GetTemplateParameterIds())
            {
                if (!nonControlledIds.Contains(RevitHelpers.GetIdValue(id)))
                    controlledParameterIds.Add(RevitHelpers.GetIdValue(id));
            }
        }

        // Reads from the template only when there is one, the name parses as a BuiltInParameter
        // and that parameter's value is in the controlled set; otherwise it reads from the source.
        // For example, if the template controls VIS_GRAPHICS_FILTERS, the filter list comes from
        // the template.
        View ResolveView(string parameterName) =>
            sourceTemplate is null || !Enum.TryParse(parameterName, out BuiltInParameter parameter)
                || !controlledParameterIds.Contains((long)parameter) ? source : sourceTemplate;

        if (options.CopyCategories)
        {
            CopyCategories(document, ResolveView, target, result);
        }

        if (options.CopyFilters)
        {
            CopyFilters(ResolveView("VIS_GRAPHICS_FILTERS"), target, result);
        }

        if (options.CopyLinksAndWorksets)
        {
            // RVT-link overrides (per link instance).
            View linkView = ResolveView("VIS_GRAPHICS_RVT_LINKS");
            // Walks every link instance in the document, including those without overrides in the
            // chosen view.
            foreach (Element link in new FilteredElementCollector(document)
                         .OfClass(typeof(RevitLinkInstance)).ToElements())
            {
                RevitLinkGraphicsSettings? overrides = linkView.GetLinkOverrides(link.Id);
                RunSafely(() =>
                    {
                        // A null override means the chosen view has none for this link, so any
                        // override on the target is removed to match.
                        if (overrides is null) target.RemoveLinkOverrides(link.Id);
                        else target.SetLinkOverrides(link.Id, overrides);
                        result.LinksCopied++;
                    }, result);
            }

            // Workset visibility is only copied in workshared documents, and only for user
            // worksets.
            if (document.IsWorkshared)
            {
                View worksetView = ResolveView("VIS_GRAPHICS_WORKSETS");
                foreach (Workset workset in new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset))
                {
                    RunSafely(() =>
                        {
                            target.SetWorksetVisibility(workset.Id, worksetView.GetWorksetVisibility(workset.Id));
                            result.WorksetsCopied++;
                        }, result);
                }
            }
        }

        if (options.CopyDisplayOptions)
        {
            // Copies plain template parameters before the display model, sketchy lines, depth
            // cueing and background, which this call leaves out by name.
            CopyParameters(source, sourceTemplate, controlledParameterIds, target, result);
            View displayView = ResolveView("GRAPHIC_DISPLAY_OPTIONS_MODEL");
            RunSafely(() => target.SetViewDisplayModel(displayView.GetViewDisplayModel()), result);
            RunSafely(() => target.SetSketchyLines(displayView.GetSketchyLines()), result);
            // Depth cueing is copied only when both views can use it.
            if (target.CanUseDepthCueing() && displayView.CanUseDepthCueing())
                RunSafely(() => target.SetDepthCueing(displayView.GetDepthCueing()), result);
            // The background is copied only when both the target and the chosen view are 3D views.
            if (target is View3D && displayView is View3D)
                RunSafely(() => target.SetBackground(displayView.GetBackground()), result);
        }
        return result;
    }

    /// <summary>Built-in parameters the parameter copy leaves alone.</summary>
    private static readonly HashSet<string> TemplateTransferedParameterNames =
    [
        "PLAN_VIEW_RANGE", "VIEW_PHASE", "VIEW_PHASE_FILTER",
        "VIEW_UNDERLAY_BOTTOM_ID", "VIEW_UNDERLAY_TOP_ID", "VIEW_UNDERLAY_ORIENTATION", "VIEW_BACK_CLIPPING",
        "VIEWER_CROP_REGION", "VIEWER_CROP_REGION_VISIBLE", "VIEWER_ANNOTATION_CROP_ACTIVE", "VIEWER_VOLUME_OF_INTEREST_CROP",
        "VIEWER_BOUND_OFFSET_FAR", "VIEWER_BOUND_FAR_CLIPPING", "VIEWER_BOUND_ACTIVE_FAR",
        "VIEW_NAME", "VIEW_TEMPLATE", "VIEW_TEMPLATE_FOR_SCHEDULE",
        "VIEWER_MODEL_CLIP_BOX_ACTIVE",
    ];

    #region Private helpers

    /// <summary>
    /// Each category's visibility and overrides are read from the view that controls its group:
    /// model, annotation, analytical or import.
    /// </summary>
    private static void CopyCategories(Document document, Func<string, View> resolveView, View target, CopyResult result)
    {
        View modelView = resolveView("VIS_GRAPHICS_MODEL");
        View annotationView = resolveView("VIS_GRAPHICS_ANNOTATION");
        View analyticalView = resolveView("VIS_GRAPHICS_ANALYTICAL_MODEL");
        View importView = resolveView("VIS_GRAPHICS_IMPORT");
        RunSafely(() => target.AreModelCategoriesHidden = modelView.AreModelCategoriesHidden, result);
        RunSafely(() => target.AreAnnotationCategoriesHidden = annotationView.AreAnnotationCategoriesHidden, result);
        RunSafely(() => target.AreAnalyticalModelCategoriesHidden = analyticalView.AreAnalyticalModelCategoriesHidden, result);
        RunSafely(() => target.AreImportCategoriesHidden = importView.AreImportCategoriesHidden, result);
        // Point clouds are resolved on their own parameter here rather than through one of the
        // four group views.
        RunSafely(() => target.ArePointCloudsHidden = resolveView("VIS_GRAPHICS_POINT_CLOUDS").ArePointCloudsHidden, result);

        List<Category> categories = [];
        // Builds one flat list of top-level categories followed by each one's subcategories.
        foreach (Category category in document.Settings.Categories)
        {
            categories.Add(category);
            foreach (Category subcategory in category.SubCategories)
                categories.Add(subcategory);
        }
        foreach (Category category in categories)
        {
            // A subcategory takes its parent's type, so it is read from the same view as its
            // parent.
            Category parent = category.Parent ?? category;
            // Cuttable or Model categories go to the model view; any category not matched by the
            // earlier tests falls through to the import view.
            View categoryView = parent.CategoryType == CategoryType.Annotation ? annotationView
                : parent.CategoryType == CategoryType.AnalyticalModel ? analyticalView
                : parent.IsCuttable || parent.CategoryType == CategoryType.Model ? modelView
                : importView;

            // Skips any category that either view cannot hide, so no override is written for it.
            if (!categoryView.CanCategoryBeHidden(category.Id)
                || !target.CanCategoryBeHidden(category.Id)) continue;
            bool sourceHidden = categoryView.GetCategoryHidden(category.Id);
            bool targetHidden = target.GetCategoryHidden(category.Id);
            OverrideGraphicSettings ogs = categoryView.GetCategoryOverrides(category.Id);
            RunSafely(() =>
                {
                    // Hidden state is written only when it differs, but the overrides are written
                    // every time.
                    if (sourceHidden != targetHidden) target.SetCategoryHidden(category.Id, sourceHidden);
                    target.SetCategoryOverrides(category.Id, ogs);
                    result.CategoriesCopied++;
                }, result);
        }
    }

    /// <summary>
    /// The target's filters are replaced by the source's filters, kept in the source's order.
    /// </summary>
    private static void CopyFilters(View source, View target, CopyResult result)
    {
        IList<ElementId> filterOrder = source.GetOrderedFilters();
        // ToList takes a copy of the target's filter ids, because the loop removes filters from
        // that same view.
        foreach (ElementId filterId in target.GetFilters().ToList())
            RunSafely(() => target.RemoveFilter(filterId), result);
        foreach (ElementId filterId in filterOrder)
        {
            OverrideGraphicSettings overrides = source.GetFilterOverrides(filterId);
            bool visible = source.GetFilterVisibility(filterId);
            bool enabled = source.GetIsFilterEnabled(filterId);
            RunSafely(() =>
            {
                // Adding in the source's order rebuilds the same filter order on the target; a
                // failure names the filter in the message.
                target.AddFilter(filterId);
                target.SetFilterOverrides(filterId, overrides);
                target.SetFilterVisibility(filterId, visible);
                target.SetIsFilterEnabled(filterId, enabled);
                result.FiltersCopied++;
            }, result, "filter '" + source.Document.GetElement(filterId)?.Name + "'");
        }
    }

    private static void CopyParameters(View source, View? sourceTemplate, HashSet<long> controlledParameterIds,
        View target, CopyResult result)
    {
        // The ids to copy are the union of the source's and its template's template parameter ids.
        HashSet<long> parameterIds = new(source.GetTemplateParameterIds().Select(RevitHelpers.GetIdValue));
        if (sourceTemplate is not null)
            parameterIds.UnionWith(sourceTemplate.GetTemplateParameterIds().Select(RevitHelpers.GetIdValue));
        foreach (long parameterId in parameterIds)
        {
            // A built-in parameter has a negative id that matches a defined BuiltInParameter
            // value.
            if (parameterId < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)parameterId))
            {
                string builtInName = ((BuiltInParameter)(int)parameterId).ToString();
                // Skips the excluded names and anything starting with VIS_GRAPHICS or
                // GRAPHIC_DISPLAY, because the other copy steps already handle those.
                if (TemplateTransferedParameterNames.Contains(builtInName) || builtInName.StartsWith("VIS_GRAPHICS") || builtInName.StartsWith("GRAPHIC_DISPLAY"))
                    continue;
            }
            // A controlled parameter takes its value from the template, the same rule ResolveView
            // uses.
            View valueView = sourceTemplate is not null && controlledParameterIds.Contains(parameterId)
                ? sourceTemplate : source;
            Parameter? sourceParameter = ParameterValue(valueView, parameterId);
            Parameter? targetParameter = ParameterValue(target, parameterId);
            // Nothing is written when either parameter is missing, the target is read-only, the
            // storage types differ, the source has no value or the values already match.
            if (sourceParameter is null || targetParameter is null || targetParameter.IsReadOnly
                || sourceParameter.StorageType != targetParameter.StorageType
                || !sourceParameter.HasValue || !ArePrimitiveValuesDifferent(sourceParameter, targetParameter)) continue;
            RunSafely(() =>
            {
                bool assignmentSuccess;
                switch (sourceParameter.StorageType)
                {
                    case StorageType.Integer:
                        assignmentSuccess = targetParameter.Set(sourceParameter.AsInteger());
                        break;
                    case StorageType.Double:
                        assignmentSuccess = targetParameter.Set(sourceParameter.AsDouble());
                        break;
                    case StorageType.String:
                        // A null string is written as an empty string.
                        assignmentSuccess = targetParameter.Set(sourceParameter.AsString() ?? "");
                        break;
                    case StorageType.ElementId:
                        assignmentSuccess = targetParameter.Set(sourceParameter.AsElementId());
                        break;
                    default:
                        assignmentSuccess = false;
                        break;
                }
                // Only writes that Set reports as successful are counted; a false return is not
                // counted as an error.
                if (assignmentSuccess) result.ParametersCopied++;
            }, result, "'" + sourceParameter.Definition?.Name + "'");
        }
    }

    /// <summary>
    /// Catches every exception except OutOfMemoryException. Each catch adds one error, but a
    /// message is added only when a context is given and fewer than 12 messages exist.
    /// </summary>
    private static void RunSafely(Action action, CopyResult result, string? context = null)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            result.ErrorCount++;
            if (result.Messages.Count < 12 && context is not null) result.Messages.Add(context + ": " + exception.Message);
        }
    }

    /// <summary>A view's parameter by id: a built-in parameter directly, any other by searching the view's parameters.</summary>
    private static Parameter? ParameterValue(View view, long parameterId)
    {
        // Built-in parameters are read directly by enum; any other id is found by scanning the
        // view's parameters, and null comes back when there is no match.
        if (parameterId < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)parameterId))
            return view.get_Parameter((BuiltInParameter)(int)parameterId);
        foreach (Parameter parameter in view.Parameters)
            if (RevitHelpers.GetIdValue(parameter.Id) == parameterId) return parameter;
        return null;
    }

    /// <summary>
    /// Doubles closer than 1e-9 count as equal. For example, 1.0 and 1.0000000001 differ by 1e-10,
    /// so no write happens. Storage types not listed give false, so those parameters are never
    /// copied.
    /// </summary>
    private static bool ArePrimitiveValuesDifferent(Parameter sourceParameter, Parameter targetParameter) => sourceParameter.StorageType switch
    {
        StorageType.Integer => sourceParameter.AsInteger() != targetParameter.AsInteger(),
        StorageType.Double => !(Math.Abs(sourceParameter.AsDouble() - targetParameter.AsDouble()) < 1e-9),
        StorageType.String => sourceParameter.AsString() != targetParameter.AsString(),
        StorageType.ElementId => sourceParameter.AsElementId() != targetParameter.AsElementId(),
        _ => false,
    };

    #endregion
}
