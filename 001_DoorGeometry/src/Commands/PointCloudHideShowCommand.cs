/*
 * The command decides whether point clouds in the active view count as hidden, either by the Point
 * Clouds category or by every cloud being hidden as an element. It then either shows or hides them
 * inside one transaction. Hide and Show return a short note on the route taken, which goes into
 * the log line. PointCloudToggle.ApplyVisibility runs only after the transaction has committed.
 * AreCloudsHidden exposes the same hidden test to other callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Framing;
using WindowGeometry;
using RC = Autodesk.Revit.UI;

namespace Commands
{
    /// <summary>
    /// Hide / show point clouds in the active view. The Point Clouds category
    /// is hidden first; where the view refuses that, the clouds are hidden as
    /// elements instead. Showing clears the category and any clouds hidden as
    /// elements.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PointCloudHideShowCommand : RevitCommandBase
    {
        /// <summary>
        /// Category id that SetCategoryHidden and GetCategoryHidden use for every cloud at once.
        /// </summary>
        private static readonly ElementId PointCloudsCategory = new ElementId(BuiltInCategory.OST_PointClouds);

        protected override RC.Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;
            View view = ui.ActiveView;
            // Views that refuse graphics overrides are turned away before any category visibility
            // is read or set.
            if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed()) throw new UtilityException("Open a plan, section or 3D view, then click Hide / Show Points.");

            List<PointCloudInstance> clouds = PointClouds(doc);
            bool showing = PointCloudsHidden(view, clouds);
            // When the category is hidden the command still runs with zero clouds, so it can clear
            // the category. With no clouds and nothing hidden there is nothing to do.
            if (!showing && clouds.Count == 0) throw new UtilityException("This project has no point cloud.");

            string how;
            using (Transaction tx = new Transaction(doc, showing ? "TormeTia: show point clouds" : "TormeTia: hide point clouds"))
            {
                tx.Start();
                // The returned note describes what was changed, for the log line below.
                how = showing ? Show(doc, view, clouds) : Hide(view, clouds);
                tx.Commit();
            }

            // The template is looked up only to name it in the log. It is null when the view has
            // none.
            View template = doc.GetElement(view.ViewTemplateId) as View;
            Log.Info($"Hide / Show Points: '{doc.Title}', view '{view.Name}'{(template != null ? " (template '" + template.Name + "')" : "")}, {clouds.Count} point cloud(s): {how}");
            PointCloudToggle.ApplyVisibility(view);

            return RC.Result.Succeeded;
        }

        public static bool AreCloudsHidden(View view)
        {
            Document doc = view.Document;

            return PointCloudsHidden(view, PointClouds(doc));
        }

        private static bool PointCloudsHidden(View view, List<PointCloudInstance> clouds)
        {
            if (view.GetCategoryHidden(PointCloudsCategory)) return true;

            // The count check matters because All is true on an empty list. Without it, a project
            // with no clouds would count as hidden and the command would try to show.
            return clouds.Count > 0 && clouds.All(c => c.IsHidden(view));
        }

        private static List<PointCloudInstance> PointClouds(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>().ToList();
        }

        // hide, by the supported route: the category first
        private static string Hide(View view, List<PointCloudInstance> clouds)
        {
            try
            {
                // Revit throws ApplicationException when this view will not hide the category.
                // That is caught below and triggers the per-element route.
                view.SetCategoryHidden(PointCloudsCategory, true);

                return "category hidden";
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException e)
            {
                // the category is refused in this view - hide each cloud that can
                // be hidden on its own instead
                List<ElementId> ids = clouds.Where(c => c.CanBeHidden(view) && !c.IsHidden(view)).Select(c => c.Id).ToList();
                // When no cloud can be hidden on its own, neither route works, so Revit's refusal
                // message is passed on.
                if (ids.Count == 0) throw new UtilityException("Revit does not let this view hide the point clouds: " + e.Message);

                view.HideElements(ids);

                return $"category refused ({e.Message}), {ids.Count} cloud(s) hidden as elements";
            }
        }

        // show - the category first, then the clouds left hidden as elements
        private static string Show(Document doc, View view, List<PointCloudInstance> clouds)
        {
            List<string> notes = [];
            // The category is touched only when it is hidden, so a view that never had it hidden
            // raises no error here.
            if (view.GetCategoryHidden(PointCloudsCategory))
            {
                try
                {
                    view.SetCategoryHidden(PointCloudsCategory, false);
                    notes.Add("category shown");
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException e)
                {
                    // A view template is the reported cause when there is one. Otherwise Revit's
                    // own message is used.
                    View template = doc.GetElement(view.ViewTemplateId) as View;
                    throw new UtilityException(template != null
                        ? $"The view template '{template.Name}' hides point clouds. Turn on Point Clouds in that template (Visibility/Graphics), or remove the template from this view."
                        : "Revit does not let this view show the point clouds: " + e.Message);
                }
            }

            // This runs after the category step, so clouds hidden one by one through Hide's
            // fallback are unhidden too.
            List<ElementId> hidden = clouds.Where(c => c.IsHidden(view)).Select(c => c.Id).ToList();
            if (hidden.Count > 0) { view.UnhideElements(hidden); notes.Add($"{hidden.Count} cloud(s) shown as elements"); }

            return string.Join(", ", notes);
        }
    }
}
