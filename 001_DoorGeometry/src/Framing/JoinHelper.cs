/*
 * Joins, unjoins or switches join order in bulk between elements of one category and elements of
 * another, inside a single transaction. For each member, Join looks for hosts whose bounding boxes
 * touch the member's box grown by 1 mm, while the other actions start from the joins that already
 * exist. PairKey stops a pair from being handled twice, HandlePair applies the action, and the
 * outcome of each pair is counted in a JoinSummary. Warnings raised during the transaction are
 * deleted so that Revit does not stop to show them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using WindowGeometry;

namespace Framing;

/// <summary>
/// Batch joining, unjoining and join-order switching between two categories
/// </summary>
internal static class JoinHelper
{
    /// <summary>
    ///   <see cref="BuiltInCategory"/>-s offered for batch joining.
    /// </summary>
    public static readonly BuiltInCategory[] JoinCategories =
    [
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_Windows
    ];
    
    /// <summary>
    ///   Elements of the specified category in <paramref name="doc"/>: the whole document when
    ///   <paramref name="view"/> is <c>null</c>, restricted to the view otherwise. Only placed elements
    ///   with a bounding box are returned; family instances nested inside another family
    ///   (<see cref="FamilyInstance.SuperComponent"/>) are skipped.
    /// </summary>
    public static List<Element> CollectElements(Document doc, View view, BuiltInCategory category) =>
    [
        ..(view is null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id))
            .OfCategory(category)
            .WhereElementIsNotElementType()
            .Where(member => member.get_BoundingBox(null) is not null && member is not FamilyInstance { SuperComponent: not null })
    ];
    
    /// <param name="MemberCategory">Category of the elements to process.</param>
    /// <param name="HostCategory">Category of the elements they are paired with.</param>
    /// <param name="view">The view the search is limited to, <c>null</c> for the whole document.</param>
    /// <param name="mode">What to do with each pair.</param>
    public static JoinSummary JoinElements(Document doc, View view, BuiltInCategory MemberCategory, BuiltInCategory HostCategory, JoinAction mode)
    {
        // The labels are filled in first, so an empty result still reports which categories were
        // compared.
        var report = new JoinSummary { CategoryLabel = LabelUtils.GetLabelFor(MemberCategory), OtherLabel = LabelUtils.GetLabelFor(HostCategory) };

        var members = CollectElements(doc, view, MemberCategory);
        var hostIds = new HashSet<ElementId>(CollectElements(doc, view, HostCategory).Select(m => m.Id));
        // Returns before any transaction is opened when either category has no placed elements.
        if (members.Count == 0 || hostIds.Count == 0) return report;

        // Growing each box by 1 mm lets faces that only touch still count as bounding-box hits.
        var nudge = UnitConversion.ToInternalMillimeters(1); // tolerance for touching faces
        using (var tx = new Transaction(doc, "TormeTia: Batch " + mode))
        {
            var failureOptions = tx.GetFailureHandlingOptions();
            // The preprocessor has to be attached before Start to take effect for this
            // transaction.
            failureOptions.SetFailuresPreprocessor(new WarningDismisser());
            tx.SetFailureHandlingOptions(failureOptions);
            tx.Start();

            // Needed when both categories are the same, because each element is then both member
            // and host and would otherwise see the same pair twice.
            var handled = new HashSet<long>(); // already processed pairs, order-independent key
            foreach (var member in members)
            {
                IEnumerable<ElementId> others;
                if (mode == JoinAction.Join)
                {
                    var box = member.get_BoundingBox(null);
                    var expanded = new Outline(box.Min - new XYZ(nudge, nudge, nudge), box.Max + new XYZ(nudge, nudge, nudge));
                    others = hostIds.Count == 0 ? [] : new FilteredElementCollector(doc, hostIds).WherePasses(new BoundingBoxIntersectsFilter(expanded)).ToElementIds();
                }
                else
                    others = JoinGeometryUtils.GetJoinedElements(doc, member).Where(hostIds.Contains).ToList();

                foreach (var otherId in others)
                {
                    // Skips self-pairs, which can occur when the two categories are the same.
                    if (otherId == member.Id || !handled.Add(PairKey(member.Id, otherId))) continue;
                    var other = doc.GetElement(otherId);
                    try
                    {
                        HandlePair(doc, member, other, mode, report);
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // A join Revit rejects with one of these two exception types is counted as
                        // refused. Any other exception leaves the using block without Commit, and
                        // disposing the started transaction rolls back the whole batch.
                        report.RefusedCount++;
                    }
                }
            }

            tx.Commit();
        }

        Log.Info(
            $"Batch Join: {mode} {report.CategoryLabel} | {report.OtherLabel} ({(view is null ? "project" : "view '" + view.Name + "'")}): {report.DoneCount} done, {report.AlreadyJoinedCount} already, {report.OrderSwitchedCount} order switched, {report.RefusedCount} refused");
        return report;
    }

    private static void HandlePair(Document doc, Element member, Element other, JoinAction mode, JoinSummary report)
    {
        var joined = JoinGeometryUtils.AreElementsJoined(doc, member, other);
        switch (mode)
        {
            case JoinAction.Join:
                if (joined)
                    report.AlreadyJoinedCount++;
                else
                {
                    // Bounding boxes can overlap without any solids touching, so the real geometry
                    // is checked before joining.
                    var intersects = new FilteredElementCollector(doc, new[] { other.Id })
                        .WherePasses(new ElementIntersectsElementFilter(member)).Any();
                    // A pair that does not intersect is neither counted nor switched.
                    if (!intersects) return;
                    JoinGeometryUtils.JoinGeometry(doc, member, other);
                    report.DoneCount++;
                }

                // Joined pairs, whether new or already joined, are switched so that the member
                // cuts the host; each switch is counted separately from DoneCount.
                if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, member, other))
                {
                    JoinGeometryUtils.SwitchJoinOrder(doc, member, other);
                    report.OrderSwitchedCount++;
                }
                break;
            case JoinAction.Unjoin:
                // Acts only on joined pairs and leaves the rest uncounted.
                if (joined)
                {
                    JoinGeometryUtils.UnjoinGeometry(doc, member, other);
                    report.DoneCount++;
                }
                break;
            case JoinAction.SwitchOrder:
                if (joined)
                {
                    JoinGeometryUtils.SwitchJoinOrder(doc, member, other);
                    report.DoneCount++;
                }
                break;
        }
    }

    /// <summary>Deletes the warnings raised in the transaction (e.g. join failures).</summary>
    private sealed class WarningDismisser : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            // Only warnings are deleted; errors stay and go through Revit's normal failure
            // handling.
            foreach (var failure in failures.GetFailureMessages())
                if (failure.GetSeverity() == FailureSeverity.Warning) failures.DeleteWarning(failure);
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Order-independent key of a member/host pair.</summary>
    private static long PairKey(ElementId a, ElementId b)
    {
        long aId = RevitHelpers.GetIdValue(a), bId = RevitHelpers.GetIdValue(b);
        // The smaller id is multiplied by 1000000007 and the larger is added, so (12, 5) and (5,
        // 12) both give 5*1000000007 + 12 = 5000000047.
        return aId < bId ? aId * 1000000007 + bId : bId * 1000000007 + aId;
    }

    /// <summary>
    /// Counts filled in by JoinElements and HandlePair; DoneCount counts joins, unjoins or switches
    /// depending on the action, and RefusedCount counts pairs Revit rejected.
    /// </summary>
    public sealed class JoinSummary
    {
        public string CategoryLabel;
        public string OtherLabel;
        public int DoneCount;
        public int AlreadyJoinedCount;
        public int OrderSwitchedCount;
        public int RefusedCount;
    }

    /// <summary>
    /// Chooses the branch in HandlePair and appears in the transaction name and the log line.
    /// </summary>
    public enum JoinAction
    {
        Join = 0,
        Unjoin = 1,
        SwitchOrder = 2,
    }
}
