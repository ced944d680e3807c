using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Protocol;

namespace Bridge;

/// <summary>
/// The stage's QA check. It compares the QuateRix elements in the scan box with the
/// scan and records which ones are off it. It collects Revit's warnings on QuateRix
/// elements and the clashes of QuateRix elements with the rest of the model, and it
/// counts what was made against the plan's inventory. The verdict is stored on the
/// plan, and every new problem becomes an issue for its role.
/// </summary>
internal static class QaCheckRunner
{
    public static PipeResponse RunQaCheck(Document doc, PipeRequest req)
    {
        var sw = Stopwatch.StartNew();
        var plan = ProjectPlan.LoadPlan(doc);
        var stage = plan?.Current;
        if (plan is not null && req.Has("stage"))
        {
            // A requested stage that is not in the plan is an error rather than a silent fall back
            // to the current stage.
            stage = plan.FindStage((int)req.Num("stage", 0)) ?? throw new ArgumentException($"no stage {req.Get("stage", null)} in the plan");
        }
        // A stage that needs no QA is dropped here, so the verdict below is reported but not
        // stored on the plan.
        if (stage is not null && !stage.NeedsQa) stage = null; // a stage with no check: nothing to record
        // The tolerance is clamped to 2..200 mm, so a request of 1 becomes 2 and 500 becomes 200;
        // the plan's value, then 30, is the default.
        double tol = Math.Max(2, Math.Min(200, req.Num("tolerance", plan?.Tolerance ?? 30)));
        var (min, max) = ElementCommands.ResolveScanBox(doc, req);

        // The near distance is twice the tolerance but at least 100 mm (tol 30 gives 100, tol 80
        // gives 160); spacing is at least 3 and the point cap stays within 10 000..2 000 000.
        var cmp = CoverageReport.AnalyzeCoverage(doc, doc,
            min, max, tol, Math.Max(tol * 2, 100), Math.Max(3, req.Num("spacing", 20)),
            (int)Math.Max(10000, Math.Min(2000000, req.Num("maxPoints", 600000))),
            null, 2000);
        var sb = new JsonWriter().BeginObject(null).WritePoint("min", min).WritePoint("max", max).WriteValue("toleranceMm", tol)
            .WriteValue("points", cmp.PointCount).WriteValue("elements", cmp.ElementCount)
            .WriteValue("explainedPct", cmp.ExplainedPct).WriteValue("missingPct", cmp.MissingPct);

        // Distances the scan itself gives: the best evidence that this Revit model
        // is the building (and which element is out of place).
        var problems = new List<(string Kind, Element? Element, string Text, string Ids)>();
        var quateRix = cmp.Elements.Where(r => IsManagedElement(r.Element)).ToList();
        int fit = 0, check = 0, missed = 0;
        foreach (var r in quateRix)
        {
            // NaN median means no scan point fell on the element; it is counted apart and is
            // neither a fit nor a problem.
            if (double.IsNaN(r.MedianMm)) { missed++; continue; }
            // Half the tolerance or less is a fit, up to the full tolerance is "check", beyond it
            // is a problem. With tol 30: 12 mm fits, 25 mm is check, 31 mm is off.
            if (r.MedianMm <= tol / 2) { fit++; continue; }
            if (r.MedianMm <= tol) { check++; continue; }
            problems.Add(("off", r.Element,
                $"{r.Element.Category?.Name} {Units.ElementIdValue(r.Element.Id)} is off the scan: median {r.MedianMm:0.0} mm, p90 {r.P90Mm:0.0} mm (tolerance {tol:0}){(r.OffFraction > 0.3 ? $"; {r.OffFraction:P0} of its points 50 mm+ off it (an opening, clutter or a missed element beside it?)" : "")}: re-measure and fix, or explain", Units.ElementIdValue(r.Element.Id).ToString(CultureInfo.InvariantCulture)));
        }
        sb.BeginObject("quateRixFit").WriteValue("elements", quateRix.Count).WriteValue("fits", fit).WriteValue("check", check).WriteValue("off", problems.Count).WriteValue("noScanOnIt", missed).EndObject();

        // Revit's own complaints about QuateRix elements (warnings that match a QuateRix element).
        var inBox = new HashSet<ElementId>(new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(min, max))).Where(e => CoverageReport.IsScannable(e) && IsManagedElement(e)).Select(e => e.Id));
        int warningKinds = 0;
        foreach (var g in doc.GetWarnings().GroupBy(w => w.GetDescriptionText()))
        {
            // Only the ids in the scan box that are QuateRix elements count; a warning kind touching
            // none of them is skipped.
            var ids = g.SelectMany(w => w.GetFailingElements().Concat(w.GetAdditionalElements())).Where(inBox.Contains).Distinct().ToList();
            if (ids.Count == 0) continue;
            warningKinds++;
            // One problem per warning text, listing at most 20 ids; its element is the first
            // matching id.
            problems.Add(("warning", doc.GetElement(ids[0]), $"Revit warning on QuateRix elements ({g.Count()}x): {g.Key}", string.Join(",", ids.Take(20).Select(Units.ElementIdValue))));
        }

        // Clashes of QuateRix elements: actual solid overlaps, bounding box as a cheap pre-filter.
        int clashChecked = 0, clashes = 0;
        var seen = new HashSet<(long, long)>();
        // At most clashLimit elements of the box are clash-checked, clamped to 10..2000 with 600
        // by default; elements past it are never tested.
        foreach (var id in inBox.Take((int)Math.Max(10, Math.Min(2000, req.Num("clashLimit", 600)))))
        {
            var el = doc.GetElement(id);
            if (el is null || el is InsulationLiningBase) continue;
            var bb = el.get_BoundingBox(null);
            if (bb is null) continue;
            clashChecked++;
            IList<Element> hits;
            try
            {
                // The bounding-box filter runs first as a quick cut, so the solid intersection
                // test only runs on elements near this one.
                hits = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .Excluding(new[] { id })
                    .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max)))
                    .WherePasses(new ElementIntersectsElementFilter(el)).ToList();
            }
            catch (Exception ex) { Log.Write($"qa_check clash {Units.ElementIdValue(id)}: {ex.Message}"); continue; }
            foreach (var other in hits)
            {
                if (!CoverageReport.IsScannable(other) || other is InsulationLiningBase) continue;
                // Joined, hosted or connected pairs touch by design and are not reported.
                if (Connected(doc, el, other)) continue; // joined/hosted/connected: the intersection is the design, not a clash
                // The pair key puts the smaller id first, so A-B found from A and B-A found from B
                // count as one clash.
                var key = (Math.Min(Units.ElementIdValue(el.Id), Units.ElementIdValue(other.Id)), Math.Max(Units.ElementIdValue(el.Id), Units.ElementIdValue(other.Id)));
                if (!seen.Add(key)) continue;
                clashes++;
                // Every distinct clash is counted, but only the first 40 become problems.
                if (clashes <= 40) problems.Add(("clash", el, $"Clash: {el.Category?.Name} {Units.ElementIdValue(el.Id)} runs into {other.Category?.Name} {Units.ElementIdValue(other.Id)}{(IsManagedElement(other) ? "" : " (not QuateRix's: move yours, do not touch it)")}", Units.ElementIdValue(el.Id) + "," + Units.ElementIdValue(other.Id)));
            }
        }
        sb.BeginObject("clashes").WriteValue("quateRixElementsChecked", clashChecked).WriteValue("found", clashes).EndObject().WriteValue("revitWarningKinds", warningKinds);

        // What is missing from the building (the plan's inventory describes it):
        // the count per category next to what was asked for.
        if (plan is not null && plan.Inventory.Count > 0)
        {
            // The count covers only the QuateRix elements inside the scan box, grouped by category
            // name without regard to case.
            var made = inBox.Select(i => doc.GetElement(i)).Where(e => e is not null).GroupBy(e => e.Category?.Name ?? "?")
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            sb.BeginArray("inventory");
            foreach (var (cat, want) in plan.Inventory)
            {
                int have = made.TryGetValue(cat, out var n) ? n : 0;
                // A planned count of zero gives a null percentage instead of dividing by zero.
                sb.BeginObject(null).WriteValue("category", cat).WriteValue("expected", want).WriteValue("made", have).WriteValue("pct", want > 0 ? Math.Round(100.0 * have / want) : (double?)null).EndObject();
            }
            sb.EndArray().WriteValue("inventoryNote", "counts in this box only; a big gap = objects still to model, or the inventory was wrong (fix it with project_plan action=inventory and say why)");
        }

        // The verdict closes the stage's check: record it where the team looks
        // (project_plan next_step, the stage's issues) and stamp it on the plan.
        int newIssues = 0;
        bool passed = problems.Count == 0;
        if (plan is not null && stage is not null)
        {
            foreach (var (kind, el, text, ids) in problems)
            {
                string discipline = el is null ? stage.Role : DisciplineOf(el, plan);
                // On stage 5 or a "bim" stage the issue goes to the stage of the element's role;
                // otherwise it stays on the checked stage.
                int sti = stage.Number == 5 || stage.Role == "bim" ? StageForRole(discipline, plan, stage.Number) : stage.Number;
                // If the role's stage number is not in the plan, the issue stays on the checked
                // stage.
                if (plan.FindStage(sti) is null) sti = stage.Number; // no stage for that role: it goes on the checked stage
                string contains = kind + ":" + ids;
                // The link is kind plus ids, so re-running the check on an unchanged problem finds
                // the open issue and adds nothing; a changed id list makes a new issue.
                if (plan.Tasks.Any(i => i.Open && i.Kind == "issue" && i.Link == contains)) continue; // the same problem: keep one entry, not one per check
                var issue = ProjectPlan.AddTask(plan, sti, discipline, "issue", text, ids, contains);
                newIssues++;
                ProjectPlan.LogEntry(doc, plan, sti, discipline, "issue", "Issue " + issue.Id + " (qa_check): " + text, ids);
            }
            bool openLeft = plan.TasksOf(stage).Any(t => t.Open); // a stage that already carries open issues is not closed by passing the check
            // Passing needs both no problem in this run and no open task on the stage, so an
            // earlier unresolved issue keeps the verdict at fail.
            passed = problems.Count == 0 && !openLeft;
            // The off count here is worked out as the rest after fits, checks and no-scan, so it
            // counts only off-scan elements, not warnings or clashes.
            string when = $"{DateTime.Now:yyyy-MM-dd HH:mm} explained {cmp.ExplainedPct:0.0} %, QuateRix elements {quateRix.Count} (fits {fit}, check {check}, off {quateRix.Count - fit - check - missed}, no scan {missed}), warnings {warningKinds}, clashes {clashes}";
            stage.QaStatus = passed ? "pass" : "fail";
            stage.QaNote = when;
            ProjectPlan.SavePlan(plan);
            ProjectPlan.LogEntry(doc, plan, stage.Number, "bim", passed ? "done" : "issue",
                $"qa_check {(passed ? "passed" : "failed")}: {when}", "");
            sb.WriteValue("stage", stage.Number).WriteValue("verdict", passed ? "pass: the stage's check is done" : $"fail: {newIssues} new issue(s){(openLeft ? ", open issues in the stage" : "")}; next_step gives them to their roles");
        }
        else sb.WriteValue("verdict", passed ? "pass" : "fail").WriteValue("note", plan is null ? "no plan: nothing recorded (project_plan action=start keeps the stages and issues)" : "this stage has no check (or every stage is closed): nothing recorded");
        sb.BeginArray("problems");
        // At least 5 rows are listed, 40 by default; the verdict still reflects every problem.
        foreach (var (kind, _, text, ids) in problems.Take((int)Math.Max(5, req.Num("rows", 40))))
            sb.BeginObject(null).WriteValue("kind", kind).WriteValue("text", text).WriteValue("ids", ids).EndObject();
        sb.EndArray().BeginArray("unexplained");
        foreach (var u in cmp.Clusters.Take(10))
            sb.BeginObject(null).WriteValue("points", u.PointCount).WriteValue("pct", u.Percent).WriteValue("min", u.MinCorner).WriteValue("max", u.MaxCorner).EndObject();
        sb.EndArray().WriteValue("unexplainedNote", "scan with no element near it: still to model, or clutter left out on purpose; look at the big ones before the stage closes").WriteValue("ms", sw.ElapsedMilliseconds);
        Log.Write($"qa_check: stage {stage?.Number}, {problems.Count} problem(s), {newIssues} new issue(s), {sw.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(sb.EndObject().ToString());
    }

    /// <summary>
    /// An element is QuateRix's if its comments start with "QuateRix", it is a DirectShape with that
    /// application id, or its family name starts with "QuateRix".
    /// </summary>
    internal static bool IsManagedElement(Element e) =>
        (e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "").StartsWith("QuateRix", StringComparison.Ordinal)
        || e is DirectShape ds && ds.ApplicationId == "QuateRix"
        || e is FamilyInstance fi && (fi.Symbol?.FamilyName?.StartsWith("QuateRix") ?? false);

    /// <summary>The role an issue on this element goes to, by its category.</summary>
    private static string DisciplineOf(Element element, ProjectPlan.Plan plan)
    {
        switch (Units.CategoryOf(element.Category))
        {
            case BuiltInCategory.OST_Walls:
            case BuiltInCategory.OST_Windows:
            case BuiltInCategory.OST_Doors:
            case BuiltInCategory.OST_Floors:
            case BuiltInCategory.OST_Roofs:
            case BuiltInCategory.OST_Ceilings:
            case BuiltInCategory.OST_Stairs:
            case (BuiltInCategory)(-2000175):
                return "architecture";
            case BuiltInCategory.OST_StructuralColumns:
            case BuiltInCategory.OST_StructuralFraming:
            case BuiltInCategory.OST_StructuralFoundation:
                return "structure";
            case BuiltInCategory.OST_Levels:
            case BuiltInCategory.OST_Grids:
                return "pointcloud";
            case BuiltInCategory.OST_GenericModel:
            case BuiltInCategory.OST_Furniture:
            case BuiltInCategory.OST_Casework:
                // Generic, furniture and casework go to mep only when the plan's disciplines
                // setting mentions mep.
                return plan.GetSetting("disciplines", "").Contains("mep") ? "mep" : "architecture";
            default:
                // Any category not listed above goes to mep.
                return "mep";
        }
    }

    private static int StageForRole(string role, ProjectPlan.Plan plan, int fallback) =>
        plan.Stages.FirstOrDefault(s => s.Role == role)?.Number ?? fallback;

    /// <summary>True when the two elements are joined, hosted one in the other,
    /// or their MEP connectors touch: an intersection of those is the design
    /// (a wall against its roof, a door in its wall, two pipes ending on one
    /// fitting, a panel on its niche fitting), not a clash.</summary>
    private static bool Connected(Document doc, Element a, Element b)
    {
        // A failing join query is treated as not joined, and the host and connector tests still
        // run.
        try { if (JoinGeometryUtils.AreElementsJoined(doc, a, b)) return true; }
        catch { }
        if ((a as FamilyInstance)?.Host?.Id == b.Id || (b as FamilyInstance)?.Host?.Id == a.Id) return true;
        var cs = ConnectorsOf(a);
        if (cs is null) return false;
        // Only a's connectors are walked; a pair is connected when any connector they link to is
        // owned by b.
        foreach (Connector c in cs)
            foreach (Connector r in c.AllRefs)
                if (r.Owner != null && r.Owner.Id == b.Id) return true;
        return false;
    }

    private static ConnectorSet? ConnectorsOf(Element e) =>
        e is MEPCurve mc ? mc.ConnectorManager?.Connectors
        : e is FamilyInstance fi ? fi.MEPModel?.ConnectorManager?.Connectors
        : null;
}
