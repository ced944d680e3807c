/*
 * Reads the worksharing tooltip data (creator, last changer, current owner) of every non-type
 * element that has a category and is either in a model category or a view, and tallies the names
 * per user. The collection, the main read loop and a second read over the active view's elements
 * are each timed separately with one restarted stopwatch. Per-user counts are logged, sorted by
 * how much each user created, and a short dialog gives the totals. GetTally lazily adds a
 * UserTally to the dictionary that the read loop fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Commands;
using WindowGeometry;

namespace TrimMep;

/// <summary>
/// Read-only test of the user names Revit keeps in a workshared model: for each
/// model element and view it reads the creator, the user who last changed it and
/// the current owner, counts them per user, logs the counts and the read times
/// and shows a summary. Nothing is changed.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class WorksharingUserReport : RevitCommandBase
{
    private const string User = "User (test)";
    private const string NoName = "(no name)";
    /// <summary>
    /// Most view names kept per user for the log.
    /// </summary>
    private const int ReviewListSize = 15;

    protected override Autodesk.Revit.UI.Result ExecuteCore(UIApplication uIApplication)
    {
        Autodesk.Revit.DB.Document document = uIApplication.ActiveUIDocument.Document;
        View activeView = document.ActiveView;
        Log.Info(string.Format("{0}: document '{1}', workshared {2}, Revit user '{3}', active view '{4}' ({5})", "User (test)", document.Title, document.IsWorkshared, uIApplication.Application.Username, ((Element)activeView).Name, activeView.ViewType));
        // This check runs before any collection or reading, so the loops below only ever run on a
        // workshared model.
        if (!document.IsWorkshared)
        {
            Log.Info("User (test): not workshared: Revit keeps no user names");
            throw new UtilityException("This model is not workshared: Revit keeps no user names in it. Run the test in a central model (or its local copy).");
        }
        // The central path is only for the log, so a failure to read it is logged and the test
        // carries on.
        try
        {
            ModelPath worksharingCentralModelPath = document.GetWorksharingCentralModelPath();
            Log.Info("User (test): central model " + ((worksharingCentralModelPath != null) ? ModelPathUtils.ConvertModelPathToUserVisiblePath(worksharingCentralModelPath) : "none") + ", this file " + (string.IsNullOrEmpty(document.PathName) ? "not saved" : document.PathName));
        }
        catch (Exception ex)
        {
            Log.Info("User (test): central model path not read: " + ex.Message);
        }
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Elements with no category are dropped. A view is kept even when its category is not a
        // model category.
        List<Element> elements = Enumerable.ToList(Enumerable.Where(new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements(), (Element e) => e.Category != null && (e.Category.CategoryType == CategoryType.Model || e is View)));
        double collectMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        // Names that differ only in letter case share one tally.
        Dictionary<string, UserTally> tallies = new Dictionary<string, UserTally>(StringComparer.OrdinalIgnoreCase);
        int elementCount = 0;
        int viewCount = 0;
        int failedCount = 0;
        string firstFailure = null;
        Dictionary<ViewType, int> viewsByType = new Dictionary<ViewType, int>();
        // Restarting here keeps the collection time out of readMilliseconds.
        stopwatch.Restart();
        foreach (Element item in elements)
        {
            WorksharingTooltipInfo worksharingTooltipInfo;
            // An element whose read throws is skipped entirely and counted as failed. Only the
            // first failure's id and message are kept for the log.
            try
            {
                worksharingTooltipInfo = WorksharingUtils.GetWorksharingTooltipInfo(document, item.Id);
            }
            catch (Exception readError)
            {
                failedCount++;
                if (firstFailure == null)
                {
                    firstFailure = item.Id?.ToString() + ": " + readError.GetType().Name + ": " + readError.Message;
                }
                continue;
            }
            // Empty names fall under one shared "(no name)" key. The dialog's user count leaves
            // that key out.
            string creator = (string.IsNullOrEmpty(worksharingTooltipInfo.Creator) ? "(no name)" : worksharingTooltipInfo.Creator);
            string lastChangedBy = (string.IsNullOrEmpty(worksharingTooltipInfo.LastChangedBy) ? "(no name)" : worksharingTooltipInfo.LastChangedBy);
            if (item is View view)
            {
                // Templates are read and then skipped, so they count neither as views nor as
                // failures.
                if (view.IsTemplate)
                {
                    continue;
                }
                viewCount++;
                viewsByType[view.ViewType] = viewsByType.TryGetValue(view.ViewType, out var value) ? (value + 1) : 1;
                UserTally userTally = GetTally(creator, tallies);
                userTally.ViewsCreated++;
                // ViewsCreated counts every view, but only the first 15 names per creator are kept
                // for the log.
                if (userTally.ViewNames.Count < ReviewListSize)
                {
                    userTally.ViewNames.Add($"'{view.Name}' ({view.ViewType}{((lastChangedBy != creator) ? (", last changed by " + lastChangedBy) : "")})");
                }
                GetTally(lastChangedBy, tallies).ViewsLastChanged++;
            }
            else
            {
                elementCount++;
                GetTally(creator, tallies).ElementsCreated++;
                GetTally(lastChangedBy, tallies).ElementsLastChanged++;
                // Ownership is tallied only for model elements with a non-empty owner, so an
                // unowned element adds to no tally.
                if (!string.IsNullOrEmpty(worksharingTooltipInfo.Owner))
                {
                    GetTally(worksharingTooltipInfo.Owner, tallies).ElementsOwned++;
                }
            }
        }
        double readMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        stopwatch.Restart();
        int activeViewCount = 0;
        // This pass only measures timing. It has no category filter, discards the results, ignores
        // failures, and counts successful reads only.
        foreach (ElementId elementId in new FilteredElementCollector(document, activeView.Id).WhereElementIsNotElementType().ToElementIds())
        {
            try
            {
                WorksharingUtils.GetWorksharingTooltipInfo(document, elementId);
                activeViewCount++;
            }
            catch (Exception)
            {
            }
        }
        double activeViewMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        // The per-item cost is readMilliseconds × 1000 / items. For example, 400 ms over 800 items
        // gives 500.0 µs each. When nothing was read, 0 is logged instead of dividing by zero.
        Log.Info(string.Format("{0}: {1} model element(s) + {2} view(s) read in {3:0} ms ({4:0.0} µs each; collecting {5:0} ms), {6} failed{7}", "User (test)", elementCount, viewCount, readMilliseconds, (elementCount + viewCount > 0) ? (readMilliseconds * 1000.0 / (elementCount + viewCount)) : 0.0, collectMilliseconds, failedCount, (firstFailure != null) ? (" (first: " + firstFailure + ")") : ""));
        Log.Info($"{"User (test)"}: active view only: {activeViewCount} element(s) read in {activeViewMilliseconds:0} ms");
        Log.Info("User (test): views by type: " + string.Join(", ", Enumerable.Select(Enumerable.OrderByDescending(viewsByType, (KeyValuePair<ViewType, int> kv) => kv.Value), (KeyValuePair<ViewType, int> kv) => kv.Key.ToString() + " " + kv.Value)));
        // Users are ordered by ElementsCreated + ViewsCreated, highest first. A name seen only as
        // last changer or owner sorts to the end.
        foreach (KeyValuePair<string, UserTally> entry in Enumerable.OrderByDescending(tallies, (KeyValuePair<string, UserTally> kv) => kv.Value.ElementsCreated + kv.Value.ViewsCreated))
        {
            UserTally tally = entry.Value;
            Log.Info(string.Format("{0}: user '{1}': created {2} element(s), last changed {3}, owns {4} now; views created {5}, last changed {6}", "User (test)", entry.Key, tally.ElementsCreated, tally.ElementsLastChanged, tally.ElementsOwned, tally.ViewsCreated, tally.ViewsLastChanged));
            if (tally.ViewNames.Count > 0)
            {
                Log.Info($"{"User (test)"}:   views created by '{entry.Key}' (first {tally.ViewNames.Count}): {string.Join("; ", tally.ViewNames)}");
            }
        }
        // Milliseconds are divided by 1000 to show seconds. A name counts once even if it appears
        // in several roles.
        TaskDialog.Show("User (test)", $"{Enumerable.Count(tallies.Keys, (string k) => k != "(no name)")} user name(s) found.\n{elementCount} model elements and {viewCount} views read in {readMilliseconds / 1000.0:0.0} s; the active view alone in {activeViewMilliseconds / 1000.0:0.00} s.\n\nNothing was changed. Send the log (Log button) to check the names and the timing.");
        return Autodesk.Revit.UI.Result.Succeeded;
    }

    /// <summary>
    /// Returns the tally for key, first adding a new empty one to the dictionary if the key is
    /// missing. The assignment expression yields the tally just stored.
    /// </summary>
    private static UserTally GetTally(string key, Dictionary<string, UserTally> tallies)
    {
        if (!tallies.TryGetValue(key, out var value))
        {
            return tallies[key] = new UserTally();
        }
        return value;
    }

    /// <summary>
    /// One record per user name. The same name can gain counts as creator, last changer and owner
    /// from different elements, or from the same element.
    /// </summary>
    private sealed class UserTally
    {
        public int ElementsCreated;

        public int ElementsLastChanged;

        public int ElementsOwned;

        public int ViewsCreated;

        public int ViewsLastChanged;

        public readonly List<string> ViewNames = new List<string>();
    }
}
