/*
 * Each subclass supplies a category name for messages and a collector for its elements in the
 * active view. ExecuteCore rejects a missing document, view or view template, and then works only
 * on elements this view can hide or already hides. It chooses a direction and applies it to every
 * such element in one transaction, then logs the count.
 */
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WindowGeometry;
using RC = Autodesk.Revit.UI;

namespace Commands
{
    // hides the elements of one kind in the active view, or shows them again
    // when none of them is left showing.
    public abstract class HideShowCommand : RevitCommandBase
    {
        protected abstract string CategoryName { get; }

        protected abstract List<Element> CollectElements(Document doc, View view);

        protected override RC.Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;
            View view = ui.ActiveView;
            if (view == null || view.IsTemplate) throw new UtilityException("Open a plan, section, sheet or 3D view, then click Hide / Show " + CategoryName + ".");

            // Keeps elements that are already hidden as well as those that can be hidden, so that
            // a fully hidden set can still be shown again.
            List<Element> elements = CollectElements(doc, view).Where(e => e.CanBeHidden(view) || e.IsHidden(view)).ToList();
            if (elements.Count == 0) throw new UtilityException("This view has no " + CategoryName + ".");

            List<ElementId> toHide = elements.Where(e => !e.IsHidden(view)).Select(e => e.Id).ToList();
            List<ElementId> toShow = elements.Where(e => e.IsHidden(view)).Select(e => e.Id).ToList();
            // Any element still showing means hiding. With 3 elements and 1 showing, that 1 is
            // hidden. The next run finds none showing, so all 3 are unhidden.
            bool hiding = toHide.Count > 0;

            // The transaction name doubles as the undo entry and reflects the chosen direction.
            using (Transaction tx = new Transaction(doc, (hiding ? "TormeTia: hide " : "TormeTia: show ") + CategoryName))
            {
                tx.Start();
                if (hiding) view.HideElements(toHide);
                else view.UnhideElements(toShow);
                tx.Commit();
            }

            Log.Info($"Hide / Show {CategoryName}: view '{view.Name}': {(hiding ? "hid" : "showed")} {(hiding ? toHide.Count : toShow.Count)} of {elements.Count}");

            return RC.Result.Succeeded;
        }
    }
}
