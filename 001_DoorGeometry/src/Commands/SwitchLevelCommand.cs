/*
 * Moves the selected model elements to another level while keeping them in place, all inside one
 * Revit transaction. ExecuteCore reads the levels sorted by elevation and takes the current
 * selection, or asks the user to pick. It wraps each element in an ElementLevelAccessor, whose
 * non-null Label gives the reason that element is skipped. A modal window then picks the target
 * level and the elements, and each of them goes through SwitchElement. SwitchElement runs in its
 * own SubTransaction nested in the outer transaction, so a refused element is undone alone.
 * ElementGeometry snapshots taken before and after the change tell whether the element, or any MEP
 * element joined to its connectors, has shifted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Framing;
using WindowGeometry;

namespace Commands
{
    /// <summary>
    /// Moves the selected elements to another level while keeping them where they are. An element that
    /// would still move, or whose connected elements would move, is rolled back and reported.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SwitchLevelCommand : RevitCommandBase
    {
        private const string CommandName = "Switch Level";
        /// <summary>
        /// Slack in millimetres. It is converted to internal units by the Tolerance property and
        /// used both for the jump check and for the movement checks.
        /// </summary>
        private const double ToleranceMm = 1.0;

        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uiDocument = app.ActiveUIDocument;
            if (uiDocument == null)
                throw new UtilityException("Open a project first.");
            Document document = uiDocument.Document;
            if (document.IsFamilyDocument)
                throw new UtilityException("Switch Level works in a project, not in the family editor.");
            List<Level> levels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            // With fewer than two levels there is no other level to move to.
            if (levels.Count < 2)
                throw new UtilityException("The project needs at least two levels.");
            // The existing selection is used first. Annotations, types and levels are filtered
            // out, so that a selection of only such elements falls through to the picking prompt.
            List<Element> picked = uiDocument.Selection.GetElementIds()
                .Select(document.GetElement)
                .Where(e => e != null && IsModelElement(e))
                .ToList();
            // If the user cancels the picking prompt, PickObjects throws instead of returning an
            // empty list. That exception is left to the caller.
            if (picked.Count == 0)
                picked = uiDocument
                    .Selection.PickObjects(
                        ObjectType.Element,
                        new SelectionFilter(),
                        "Switch Level: select the elements (drag a window for many), then click Finish"
                    )
                    .Select(r => document.GetElement(r))
                    .Where(e => e != null)
                    .ToList();
            if (picked.Count == 0)
                return Result.Cancelled;
            // Every picked element gets an accessor, including those that cannot change level.
            // Their Labels feed the log, the error if none qualify, and the final Skipped summary.
            List<ElementLevelAccessor> accessors = picked.Select(e => ElementLevelAccessor.Create(document, e)).ToList();
            Log.Info(
                $"{CommandName}: {accessors.Count} element(s) selected, {accessors.Count(a => a.Label == null)} can change level; levels: {string.Join(", ", levels.Select(l => l.Name + " " + UnitConversion.FromInternalMillimeters(l.Elevation).ToString("0")))}"
            );
            foreach (ElementLevelAccessor skippedAccessor in accessors.Where(a => a.Label != null))
                Log.Info($"{CommandName}: {skippedAccessor.Describe()} skipped: {skippedAccessor.Label}");
            // This stops early only when every accessor carries a Label. At most six distinct
            // reasons are shown.
            if (accessors.All(a => a.Label != null))
                throw new UtilityException(
                    "None of the selected elements can change level here:\n"
                        + string.Join("\n", accessors.Select(a => a.Label).Distinct().Take(6))
                );
            // A null window means the dialog was dismissed, which is treated as a cancel rather
            // than an error.
            LevelSwitchWindow window = LevelSwitchWindow.ShowModal(app.MainWindowHandle, accessors, levels);
            if (window == null)
                return Result.Cancelled;
            Level target = window.TargetLevel();
            List<ElementLevelAccessor> chosen = window.SelectedElements();
            Log.Info($"{CommandName}: to '{target.Name}' ({UnitConversion.FromInternalMillimeters(target.Elevation):0} mm), {chosen.Count} element(s)");
            int changed = 0;
            List<string> failures = new();
            // Attached before Start so that failures raised during Commit are captured, and
            // LastError can then explain a rejected commit.
            FailureHandler failureHandler = new(CommandName);
            using (Transaction transaction = new(document, "TormeTia: Switch Level"))
            {
                failureHandler.Attach(transaction);
                transaction.Start();
                foreach (ElementLevelAccessor accessor in chosen)
                {
                    // A null return means the element stayed on the new level without moving. Any
                    // string is the reason its own subtransaction was rolled back.
                    string? failure = SwitchElement(document, accessor, target);
                    if (failure == null)
                        changed++;
                    else
                        failures.Add($"{accessor.Describe()}: {failure}");
                }
                // When every element was refused, the outer transaction is rolled back so that no
                // empty undo entry is left. At most eight reasons reach the error message.
                if (changed == 0)
                {
                    transaction.RollBack();
                    throw new UtilityException("No element could change level:\n" + string.Join("\n", failures.Take(8)));
                }
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new UtilityException($"Revit did not accept the change{(failureHandler.LastError != null ? ": " + failureHandler.LastError : ".")}");
            }
            // Skipped counts the accessors rejected before the dialog, separately from the
            // failures found while switching.
            int skipped = accessors.Count(a => a.Label != null);
            Log.Info($"{CommandName}: done: {changed} changed, {failures.Count} failed, {skipped} skipped");
            // A dialog appears only when something was refused or skipped. A clean run ends
            // silently apart from the log.
            if (failures.Count > 0 || skipped > 0)
            {
                string message = $"{changed} element(s) moved to level '{target.Name}' and kept in place.";
                if (failures.Count > 0)
                    message +=
                        "\n\nNot changed (they would have moved):\n"
                        + string.Join("\n", failures.Take(10))
                        + (failures.Count > 10 ? "\n..." : "");
                if (skipped > 0)
                    message +=
                        "\n\nSkipped: "
                        + string.Join(
                            "; ",
                            accessors.Where(a => a.Label != null)
                                .GroupBy(a => a.Label)
                                .Select(g => g.Count() + " " + g.Key)
                        );
                Log.Info("Message to the user: " + message);
                TaskDialog.Show(CommandName, message);
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Sets the new level on one element and compensates any jump, first through its offset and then
        /// by moving it back; returns why the change was undone, or null when it was kept.
        /// </summary>
        internal static string? SwitchElement(Document document, ElementLevelAccessor accessor, Level target)
        {
            Element element = accessor.Element;
            List<Element> connected = ConnectedElements(element);
            // The before snapshots are keyed by ElementId, and they cover the element and every
            // connected neighbour. The comparisons after the change read the same keys.
            Dictionary<ElementId, ElementGeometry> before = new[] { element }
                .Concat(connected)
                .ToDictionary(e => e.Id, ElementGeometry.FromElement);
            SubTransaction subTransaction = new(document);
            try
            {
                subTransaction.Start();
                try
                {
                    accessor.SetLevel(target);
                    document.Regenerate();
                    // Jump is the shift of the bottom point caused by the level change alone.
                    // Example: a bottom at 3000 mm that reads 3500 mm after SetLevel gives a jump
                    // of +500 mm.
                    double jump = ElementGeometry.FromElement(element).BottomZ - before[element.Id].BottomZ;
                    string action = "kept by Revit";
                    if (Math.Abs(jump) > Tolerance)
                    {
                        // The offset is corrected first by the opposite amount, -500 mm in the
                        // example. If the accessor has no offset to adjust, it returns false and
                        // the whole jump is left to the move step below.
                        if (accessor.OffsetParameters(-jump))
                        {
                            document.Regenerate();
                            action = $"offset changed by {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(-jump), "0.0")}";
                        }
                        // The jump is measured again after the offset change. Any residue above
                        // tolerance is removed by a vertical move; for example, a remaining +2 mm
                        // is moved down by 2 mm.
                        double remaining = ElementGeometry.FromElement(element).BottomZ - before[element.Id].BottomZ;
                        if (Math.Abs(remaining) > Tolerance)
                        {
                            ElementTransformUtils.MoveElement(document, element.Id, new XYZ(0, 0, -remaining));
                            document.Regenerate();
                            action += $"; moved back {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(-remaining), "0.0")}";
                        }
                    }
                    // Moved is the largest distance between matching snapshot points, so a
                    // sideways shift counts as well as a vertical one.
                    double moved = before[element.Id].MaxDistanceTo(ElementGeometry.FromElement(element));
                    // Neighbours are checked against the same one-millimetre tolerance. Only the
                    // first one that moved is reported.
                    Element? movedNeighbour = connected.FirstOrDefault(e => before[e.Id].MaxDistanceTo(ElementGeometry.FromElement(e)) > Tolerance);
                    ElementId levelId = accessor.GetLevelId();
                    Log.Info(
                        $"{CommandName}: {accessor.Describe()}: level '{accessor.Level?.Name ?? "?"}' -> '{target.Name}' (now {(levelId == target.Id ? "set" : "NOT set")}), jump {UnitConversion.FromInternalMillimeters(jump):0.0} mm, {action}; offset {FormatOffset(accessor.Elevation)} -> {FormatOffset(accessor.ReadFirstValue())}; moved {UnitConversion.FromInternalMillimeters(moved):0.00} mm{(movedNeighbour == null ? "" : ", connected " + movedNeighbour.Id + " moved " + UnitConversion.FromInternalMillimeters(before[movedNeighbour.Id].MaxDistanceTo(ElementGeometry.FromElement(movedNeighbour))).ToString("0.0") + " mm")}"
                    );
                    // The checks run in a fixed order. An unchanged level id is reported first,
                    // then movement of the element, then movement of a neighbour. Null means the
                    // element passed all three.
                    string? refusal =
                        levelId != target.Id
                            ? "Revit kept its old level"
                            : moved > Tolerance
                                ? $"it would move {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(moved), "0.0")}"
                                : movedNeighbour != null
                                    ? "the element connected to it (" + movedNeighbour.Id + ") would move"
                                    : null;
                    if (refusal != null)
                    {
                        subTransaction.RollBack();
                        return refusal;
                    }
                    subTransaction.Commit();
                    return null;
                }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
                {
                    // Only Revit ApplicationExceptions and InvalidOperationExceptions are turned
                    // into a per-element refusal. Any other exception leaves the method and ends
                    // the whole command.
                    subTransaction.RollBack();
                    Log.Info($"{CommandName}: {accessor.Describe()}: refused: {ex.GetType().Name}: {ex.Message}");
                    return "Revit refused: " + ex.Message;
                }
            }
            finally
            {
                subTransaction?.Dispose();
            }
        }

        /// <summary>
        /// One millimetre of slack, so rounding in the geometry is not mistaken for a jump.
        /// </summary>
        private static double Tolerance => UnitConversion.ToInternalMillimeters(ToleranceMm);

        /// <summary>
        /// Null shows as "-". That is how the log marks an element with no readable offset.
        /// </summary>
        private static string FormatOffset(double? value) => value is { } ? UnitConversion.FromInternalMillimeters(value.Value).ToString("0.0") : "-";

        /// <summary>
        /// Every element joined directly to one of the connectors of <paramref name="element"/>.
        /// </summary>
        private static List<Element> ConnectedElements(Element element)
        {
            // Connectors are read from an MEPCurve directly, or from a FamilyInstance's MEPModel.
            // Any other element has none and yields an empty list.
            ConnectorSet? connectors = element is MEPCurve mepCurve
                ? mepCurve.ConnectorManager?.Connectors
                : (element as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
            if (connectors == null)
                return new();
            // AllRefs of a connected connector holds the connectors it joins to. Their owners are
            // collected, excluding the element itself and MEPSystem owners. Owners are
            // deduplicated by id, since several connectors can reach the same neighbour.
            return connectors.Cast<Connector>()
                .SelectMany(c => c.IsConnected ? c.AllRefs.Cast<Connector>() : Enumerable.Empty<Connector>())
                .Select(c => c.Owner)
                .Where(o => o != null && o.Id != element.Id && o is not MEPSystem)
                .GroupBy(o => o.Id)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Only model-category instances pass. Element types and levels are excluded even though
        /// they can carry a model category.
        /// </summary>
        private static bool IsModelElement(Element e) => e.Category != null && e.Category.CategoryType == CategoryType.Model && e is not ElementType && e is not Level;

        private sealed class SelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => IsModelElement(e);

            /// <summary>
            /// Returning false rejects picks of sub-element references, so only whole elements can
            /// be picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// A snapshot of an element's position, kept as an ordered list of points. It holds the
        /// bounding box Min and Max when a box exists, then the location point or both curve end
        /// points.
        /// </summary>
        private sealed class ElementGeometry
        {
            private readonly XYZ[] points;

            private ElementGeometry(XYZ[] points) => this.points = points;

            /// <summary>
            /// Points[0] is the bounding box minimum when a box exists, otherwise the location
            /// point or the curve start. An element with neither reads as zero.
            /// </summary>
            public double BottomZ => points.Length == 0 ? 0.0 : points[0].Z;

            public static ElementGeometry FromElement(Element element)
            {
                List<XYZ> result = new();
                // A null view asks for the model bounding box rather than one seen in a particular
                // view.
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null)
                {
                    result.Add(box.Min);
                    result.Add(box.Max);
                }
                if (element.Location is LocationPoint locationPoint)
                    result.Add(locationPoint.Point);
                else if (element.Location is LocationCurve locationCurve)
                {
                    result.Add(locationCurve.Curve.GetEndPoint(0));
                    result.Add(locationCurve.Curve.GetEndPoint(1));
                }
                return new ElementGeometry(result.ToArray());
            }

            public double MaxDistanceTo(ElementGeometry other)
            {
                // Points are compared pairwise by position. A change in point count, such as a
                // bounding box appearing or vanishing, returns MaxValue, so the caller sees it as
                // a move beyond tolerance.
                if (points.Length != other.points.Length)
                    return double.MaxValue;
                // With no points at all, DefaultIfEmpty makes the distance zero instead of letting
                // Max throw.
                return points.Zip(other.points, (p, q) => p.DistanceTo(q)).DefaultIfEmpty(0.0).Max();
            }
        }
    }
}
