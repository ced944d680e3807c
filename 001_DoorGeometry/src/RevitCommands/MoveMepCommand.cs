/*
 * Lets the user pick one straight pipe, duct, conduit or cable tray and slide either end along the
 * run's own axis in fixed steps by clicking arrows drawn in a 3D view. ExecuteCore checks the
 * view, chooses the element, attaches the arrow drawing service and a pick session, tries to open
 * a floating panel, and starts a transaction group. Run then loops: it draws arrows at the current
 * ends, waits for a point pick, matches the point to an arrow and asks MoveSession to move that
 * end. MoveSession keeps the earlier centrelines and the connector pairs it broke, so Undo and
 * Cancel can restore them. The finally block in ExecuteCore closes the panel, rolls back a group
 * still open, clears the arrows and disposes the pick session.
 */
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Views;
using Framing;
using WindowGeometry;

namespace RevitCommands;

/// <summary>
/// Move <b>MEP</b> —
/// slides one end of a selected pipe, duct, conduit or cable tray along its
/// own direction while the other end stays put.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MoveMepCommand : RevitCommandBase
{
    private const string CommandName = "Move MEP";
    /// <summary>
    /// Checked in AdjustEnd after conversion to internal units; a step that would leave the run
    /// shorter than this is refused and nothing changes.
    /// </summary>
    private const double MinimumLength = 20.0;   // millimetres

    protected override Result ExecuteCore(
        UIApplication application)
    {
        var uidoc = application.ActiveUIDocument;
        var document = uidoc.Document;
        // Checked up front so the cast to View3D in Run cannot fail.
        if (uidoc.ActiveView is not View3D)
            throw new UtilityException(
                "Open a 3D view, then run Move MEP.");

        var settings = FitSettings.Load();
        var element = SelectMepCurve(uidoc);
        // The result is null when the location is not a LocationCurve or the curve is an arc, so
        // curved runs are rejected here.
        var line = (element.Location
            as LocationCurve)?.Curve as Line;
        if (line is null)
            throw new UtilityException(
                "This element has no straight centreline; Move MEP " +
                "works on straight runs.");
        // A fixed copy of the starting centreline; MoveSession measures each end's travel from it
        // and Cancel restores it.
        var start = BoundLine(line);
        // The setting is in millimetres; the step is used in Revit's internal length units from
        // here on.
        var step = UnitConversion.ToInternalMillimeters(settings.AdjustMepStepMm);
        Log.Info(
            string.Format(
                "Move MEP: {0} {1} '{2}', {3:0} mm long, " +
                "section {4}, ends {5} / {6}, step {7} mm",
                DescribeKind(element), element.Id, element.Name,
                UnitConversion.FromInternalMillimeters(start.Length),
                DescribeSize(element),
                FormatPoint(start.GetEndPoint(0)),
                FormatPoint(start.GetEndPoint(1)),
                settings.AdjustMepStepMm));

        // Checked before the group or panel exist, so a failure here leaves nothing to undo.
        var arrows3D = MoveArrowServer.Attach(uidoc);
        if (arrows3D is null)
            throw new UtilityException(
                "Revit's 3D drawing service is not available: " +
                "the arrows cannot be shown.");
        // Held for the whole command and disposed in the finally block.
        var approved = PipeFitPicker.StartPickSession(
            uidoc,
            PipeFitPicker.GetPointCloudInstances(
                document, uidoc.ActiveView),
            settings,
            true);
        PickToolbarWindow? panel = null;
        try
        {
            panel = new PickToolbarWindow(
                application.MainWindowHandle,
                CommandName,
                "↶ Undo step",
                true);
            panel.PositionOverRevit();
        }
        catch (Exception failure)
        {
            // A missing panel is not fatal: without it every cancelled pick is read as Finish, so
            // Esc ends the command with the moves kept.
            Log.Warn(
                "Move MEP: no floating panel (" +
                failure.Message + "); Esc finishes");
            panel = null;
        }
        // Every step transaction falls inside this group; it is passed to Run by ref because Run
        // may drop it and set it to null.
        var group = new TransactionGroup(
            document, "TormeTia: Move MEP");
        group.Start();
        var moves = new MoveSession(document, element, start);
        try
        {
            return Run(application, moves, arrows3D,
                panel, step,
                settings.AdjustMepStepMm, ref group);
        }
        finally
        {
            panel?.Close();
            // Still Started only when Run left by an exception or without closing the group;
            // rolling it back undoes every step made inside it.
            if (group is not null && group.GetStatus()
                == TransactionStatus.Started)
                group.RollBack();
            group?.Dispose();
            arrows3D.Reset();
            MoveArrowServer.RefreshView(uidoc);
            approved.Dispose();
        }
    }

    private static Result Run(
        UIApplication application,
        MoveSession moves,
        MoveArrowServer arrows3D,
        PickToolbarWindow? panel,
        double step,
        double stepMillimetres,
        ref TransactionGroup? group)
    {
        var uidoc = application.ActiveUIDocument;
        var view = (View3D)uidoc.ActiveView;
        var note = string.Format(
            "Click an arrow: {0} a click (Settings)",
            LengthUnits.FormatMillimetres(stepMillimetres, "0.#"));
        // Each pass redraws the arrows from the centreline Revit holds now, so a refused move or
        // an undo is shown as it really stands.
        while (true)
        {
            var now = moves.CurrentLine();
            arrows3D.SetEndpoints(
                now.GetEndPoint(0), now.GetEndPoint(1),
                moves.Radius, false);
            MoveArrowServer.RefreshView(uidoc);
            // Clears the panel message and enables its Undo button only while a step is on the
            // stack.
            panel?.ShowMessage("", moves.CanUndo);
            panel?.PickPoint();
            XYZ picked;
            try
            {
                // Panel buttons and Esc both end this pick with OperationCanceledException; the
                // panel's CurrentAction tells them apart below.
                picked = uidoc.Selection.PickPoint(
                    ObjectSnapTypes.None,
                    string.Format(
                        "{0}  ·  {1}  ·  {2}  (Esc or Finish when done)",
                        "Move MEP",
                        note.TrimEnd('.'),
                        moves.Summary().TrimEnd('.')));
            }
            catch (Autodesk.Revit.Exceptions
                .OperationCanceledException)
            {
                var action = panel is null
                    ? PickToolbarAction.Finish
                    : panel.CurrentAction;
                Log.Info(
                    $"Move MEP: pick ended ({(action == PickToolbarAction.Finish
                        ? "Esc key" : "panel: " + action)})");
                if (action == PickToolbarAction.Undo)
                {
                    // Undo does not end the loop; the note reports the outcome in the next prompt.
                    note = moves.Undo()
                        ? "Last step undone" : "Nothing to undo";
                    continue;
                }
                if (action == PickToolbarAction.Cancel)
                {
                    // With a group, one rollback discards every move and disconnection; once the
                    // group has been dropped, MoveSession.Cancel restores the line and reconnects
                    // the pairs in new transactions.
                    if (group is not null) group.RollBack();
                    else moves.Cancel();
                    Log.Info(
                        "Move MEP: cancelled, the element is back " +
                        "as it was");
                    return Result.Cancelled;
                }
                if (group is not null)
                {
                    // Assimilate merges the step transactions into one Undo entry named after the
                    // group; with nothing changed the group is rolled back instead.
                    if (moves.HasChanges) group.Assimilate();
                    else group.RollBack();
                }
                Log.Info(
                    $"Move MEP: finished, {moves.Summary()}");
                // Finishing without a move or disconnection counts as Cancelled.
                return moves.HasChanges
                    ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions
                .InvalidOperationException failure)
            {
                // When Revit refuses the pick while the group is open and nothing has changed yet,
                // the group is dropped and the loop retries without it, so each later step becomes
                // its own Undo entry; once changes exist the command stops and the finally block
                // rolls the group back.
                if (group is not null && !moves.HasChanges)
                {
                    Log.Warn(
                        "Move MEP: no pick inside a transaction group (" +
                        failure.Message + "); each step is its own Undo");
                    group.RollBack();
                    group.Dispose();
                    group = null;
                    continue;
                }
                Log.Warn(
                    "Move MEP: pick refused: " + failure.Message);
                throw new UtilityException(
                    "Revit cannot take clicks in this view now (" +
                    failure.Message + "). Turn the view a little " +
                    "and run Move MEP again.");
            }

            // PickArrow reports the arrow's end index and direction, or null, and gives a reason
            // text that is only logged.
            var hit = arrows3D.PickArrow(view, picked, out var why);
            Log.Info(
                $"Move MEP: click at {FormatPoint(picked)}: {why}");
            if (hit is null)
                note = "No arrow there: click on an arrow";
            else
                note = moves.AdjustEnd(
                    hit.Index, hit.Direction, step);
        }
    }

    /// <summary>The one MEP element to adjust: the selection, else a
    /// pick.</summary>
    private static MEPCurve SelectMepCurve(UIDocument uidoc)
    {
        var document = uidoc.Document;
        // Only a pre-selection holding exactly one matching element is used; none or several fall
        // through to an interactive pick.
        var candidates = uidoc.Selection.GetElementIds()
            .Select(id => document.GetElement(id))
            .Where(element => IsMepCurve(element))
            .Cast<MEPCurve>()
            .ToList();
        if (candidates.Count == 1)
            return candidates[0];
        try
        {
            var picked = uidoc.Selection.PickObject(
                ObjectType.Element,
                new MepSelectionFilter(),
                "Move MEP  ·  Select the pipe, duct, conduit or " +
                "cable tray to adjust");
            // MepSelectionFilter admits only the four MEPCurve types, so this cast holds.
            return (MEPCurve)document.GetElement(picked);
        }
        catch (Autodesk.Revit.Exceptions
            .OperationCanceledException)
        {
            // Esc during this pick ends the command before any group or panel is created.
            throw new UtilityException("Nothing selected.");
        }
    }

    /// <summary>What may be adjusted: pipes, ducts, conduits and
    /// cable trays.</summary>
    internal static bool IsMepCurve(Element? element) =>
        element is Pipe or Duct or Conduit or CableTray;

    /// <summary>
    /// Any element that is not a pipe, duct or conduit is reported as a cable tray, which matches
    /// only when callers pass elements that IsMepCurve accepts.
    /// </summary>
    internal static string DescribeKind(MEPCurve element) => element switch
    {
        Pipe => "pipe",
        Duct => "duct",
        Conduit => "conduit",
        _ => "cable tray"
    };

    internal static string DescribeSize(MEPCurve element)
    {
        // Round runs read, for example, "Ø 110.0 mm"; the others use width by height, for example
        // "300 x 200 mm".
        if (TryGetDiameter(element, out var diameter))
            return "Ø " + UnitConversion.FromInternalMillimeters(diameter)
                .ToString("0.0") + " mm";
        return UnitConversion.FromInternalMillimeters(element.Width).ToString("0") +
            " x " +
            UnitConversion.FromInternalMillimeters(element.Height).ToString("0") +
            " mm";
    }

    /// <summary>The diameter of a round element; false where the
    /// element has none and is sized by width and height
    /// instead.</summary>
    internal static bool TryGetDiameter(
        MEPCurve element, out double diameter)
    {
        // A diameter of zero or less, or an InvalidOperationException on reading Diameter, yields
        // false and makes callers use width and height.
        diameter = 0;
        try
        {
            diameter = element.Diameter;
            return diameter > 0;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>A bound copy of the centreline.</summary>
    private static Line BoundLine(Line line) => Line.CreateBound(
        line.GetEndPoint(0), line.GetEndPoint(1));

    /// <summary>
    /// Coordinates are rounded to whole millimetres and only feed log lines.
    /// </summary>
    private static string FormatPoint(XYZ point) =>
        $"({UnitConversion.FromInternalMillimeters(point.X):0}, " +
        $"{UnitConversion.FromInternalMillimeters(point.Y):0}, " +
        $"{UnitConversion.FromInternalMillimeters(point.Z):0}) mm";

    /// <summary>The end moves made on one element, with the
    /// connections they broke, so that each step can be undone and the
    /// whole can be cancelled.</summary>
    private sealed class MoveSession
    {
        private readonly Document document;
        private readonly MEPCurve element;
        private readonly Line originalLine;
        /// <summary>
        /// Each entry is the centreline as it was before one successful step; the top is what Undo
        /// restores.
        /// </summary>
        private readonly Stack<Line> moves = new();
        // The connector pairs disconnected by the moves, so a cancel
        // can connect them again.
        private readonly List<KeyValuePair<Connector, Connector>>
            Pulled = new();

        public MoveSession(
            Document document, MEPCurve element, Line line)
        {
            this.document = document;
            this.element = element;
            originalLine = line;
        }

        /// <summary>The centreline as Revit holds it now.</summary>
        public Line CurrentLine() =>
            BoundLine((Line)((LocationCurve)element.Location).Curve);

        /// <summary>
        /// Used to size the arrows; a 300 x 200 duct gets half the larger side, 150 mm in internal
        /// units.
        /// </summary>
        public double Radius =>
            TryGetDiameter(element, out var diameter)
                ? diameter / 2
                : Math.Max(element.Width, element.Height) / 2;

        public bool CanUndo => moves.Count > 0;

        /// <summary>
        /// Stays true after every step is undone if connections were broken, because Undo restores
        /// geometry only and never reconnects.
        /// </summary>
        public bool HasChanges => moves.Count > 0 || Pulled.Count > 0;

        /// <summary>
        /// Each end's travel is the straight distance from its original position, so moving out 50
        /// mm and then back 20 mm reads 30 mm.
        /// </summary>
        public string Summary()
        {
            var now = CurrentLine();
            return $"End 1 moved " +
                $"{LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(now.GetEndPoint(0).DistanceTo(originalLine.GetEndPoint(0))), "0")}" +
                $", end 2 moved " +
                $"{LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(now.GetEndPoint(1).DistanceTo(originalLine.GetEndPoint(1))), "0")}" +
                $", length " +
                $"{LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(now.Length), "0")}.";
        }

        /// <summary>Move one end along its axis by <paramref name="feet"/>.</summary>
        public string AdjustEnd(int endIndex, AdjustDirection direction,
            double feet)
        {
            var now = CurrentLine();
            // A direction vector for the chosen end and arrow; scaled by the step, it shifts only
            // that end.
            var axis = MoveArrowServer.ArrowDirection(
                now.GetEndPoint(0), now.GetEndPoint(1),
                endIndex, direction);
            var delta = axis * feet;
            var start = now.GetEndPoint(0);
            var end = now.GetEndPoint(1);
            if (endIndex == 0) start += delta;
            else end += delta;
            // The check runs before anything is touched; a 60 mm run shortened by a 50 mm step
            // would be 10 mm and is refused.
            if (start.DistanceTo(end) <
                UnitConversion.ToInternalMillimeters(MinimumLength))
                return "Not moved: it would be shorter than " +
                    LengthUnits.FormatMillimetres(MinimumLength, "0") + ".";
            // Whatever is connected at the moving end is disconnected in
            // the same transaction as the move, and the pairs are kept
            // so a cancel can connect them again.
            var pulled = LooseNear(now.GetEndPoint(endIndex));
            if (pulled.Count > 0)
            {
                // Pending key messages are dropped before the modal dialog opens, and their count
                // is logged.
                var stale = PickToolbarWindow.DrainKeyMessages();
                if (stale > 0)
                    Log.Info(
                        $"Move MEP: {stale} pending key message(s) " +
                        "dropped before the message");
                var families = string.Join(", ", pulled
                    .Select(c => c.Owner.Name + " (id " + c.Owner.Id + ")")
                    .Distinct());
                Log.Info(
                    $"Move MEP: end {endIndex + 1} is connected to " +
                    $"{families}; disconnecting it");
                Autodesk.Revit.UI.TaskDialog.Show(
                    "Move MEP",
                    $"End {endIndex + 1} is connected to {families}.\n\n" +
                    "It is disconnected so that it can move. The " +
                    "fitting stays where it is; Cancel on the " +
                    "floating panel puts everything back.");
            }
            // Disconnection and move share one transaction, so if Revit refuses the move, the
            // rollback also undoes the disconnection.
            using (var resize = new Transaction(
                document, "TormeTia: Move MEP step"))
            {
                resize.Start();
                try
                {
                    foreach (var connector in pulled)
                        foreach (var other in PartnersOf(connector))
                        {
                            connector.DisconnectFrom(other);
                            Pulled.Add(new(connector, other));
                        }
                    ((LocationCurve)element.Location).Curve =
                        Line.CreateBound(start, end);
                    // Regenerating before Commit lets Revit raise its errors inside the try, where
                    // the step is rolled back and reported.
                    document.Regenerate();
                    resize.Commit();
                }
                catch (Exception failure)
                    when (failure is not OutOfMemoryException)
                {
                    if (resize.GetStatus() == TransactionStatus.Started)
                        resize.RollBack();
                    Log.Warn(
                        "Move MEP: Revit refused the move: " +
                        failure.Message);
                    return "Revit refused this move: " + failure.Message;
                }
            }
            // Pushed only after a committed move, so a refused move leaves the undo stack as it
            // was.
            moves.Push(now);
            Log.Info(
                $"Move MEP: end {endIndex + 1} {direction} " +
                $"{UnitConversion.FromInternalMillimeters(feet):0.#} mm -> " +
                $"ends {FormatPoint(start)} / {FormatPoint(end)}");
            return $"End {endIndex + 1} moved {direction.ToString().ToLowerInvariant()} " +
                $"{LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(feet), "0.#")}.";
        }

        /// <summary>Put the last move back; false — with the move kept
        /// — if it cannot.</summary>
        public bool Undo()
        {
            // Peek comes first and Pop only after the line is applied, so a failed undo keeps the
            // step for another try.
            if (moves.Count == 0) return false;
            var back = moves.Peek();
            if (!ApplyLine(back, "TormeTia: Move MEP undo step"))
                return false;
            moves.Pop();
            return true;
        }

        public void Cancel()
        {
            // The result of ApplyLine is not checked; reconnection runs in its own transaction,
            // and each pair that fails is logged while the rest are still tried.
            ApplyLine(originalLine, "TormeTia: Move MEP cancel");
            using var reconnect = new Transaction(
                document, "TormeTia: Move MEP reconnect");
            reconnect.Start();
            foreach (var pair in Pulled)
                try
                {
                    pair.Key.ConnectTo(pair.Value);
                }
                catch (Exception failure)
                    when (failure is not OutOfMemoryException)
                {
                    Log.Warn(
                        "Move MEP: could not reconnect to " +
                        pair.Value.Owner.Id + ": " + failure.Message);
                }
            reconnect.Commit();
        }

        /// <summary>
        /// Sets the centreline in one named transaction and returns false, rolled back, when Revit
        /// refuses it.
        /// </summary>
        private bool ApplyLine(Line line, string name)
        {
            using var resize = new Transaction(document, name);
            resize.Start();
            try
            {
                ((LocationCurve)element.Location).Curve = line;
                resize.Commit();
                return true;
            }
            catch (Exception failure)
                when (failure is not OutOfMemoryException)
            {
                if (resize.GetStatus() == TransactionStatus.Started)
                    resize.RollBack();
                Log.Warn(
                    "Move MEP: could not set the element back: " +
                    failure.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes End connectors that are connected, lie within 5 mm of the given point, and have at
        /// least one partner that PartnersOf keeps.
        /// </summary>
        private List<Connector> LooseNear(XYZ end)
        {
            var found = new List<Connector>();
            foreach (Connector c in element.ConnectorManager.Connectors)
                if (c.ConnectorType == ConnectorType.End && c.IsConnected
                    && c.Origin.DistanceTo(end) < UnitConversion.ToInternalMillimeters(5)
                    && PartnersOf(c).Count > 0)
                    found.Add(c);
            return found;
        }

        private List<Connector> PartnersOf(Connector connector)
        {
            var found = new List<Connector>();
            // Skips ownerless connectors, connectors on this same element, and Reference
            // connectors, leaving only real partners to disconnect.
            foreach (Connector other in connector.AllRefs)
            {
                if (other.Owner is null
                    || other.Owner.Id == element.Id
                    || other.ConnectorType == ConnectorType.Reference)
                    continue;
                found.Add(other);
            }
            return found;
        }
    }

    /// <summary>Only pipes, ducts, conduits and cable trays may be
    /// picked.</summary>
    private sealed class MepSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) =>
            MoveMepCommand.IsMepCurve(element);

        /// <summary>
        /// Returning false blocks the pick of faces, edges and points, so only whole elements can
        /// be selected.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) =>
            false;
    }
}
