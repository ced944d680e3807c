using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Views;
using Framing;
using WindowGeometry;

namespace RevitCommands;

/// <summary>
/// Move Beam. Pick a straight structural framing member (a single pre-selected one is used), then click the
/// arrows shown on it: a plain click moves a whole step, Shift + click a tenth. An arrow at an end moves that
/// end, the beam arrows move the whole member, and the roll arrows turn its cross-section. Every step is its
/// own transaction inside a transaction group; Undo on the floating panel takes the last step back, Cancel
/// puts the member back as it was, and Esc or Finish keeps the moves.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MoveBeamCommand : RevitCommandBase
{
    /// <summary>The transaction name; it shows in Revit's Edit menu.</summary>
    private const string TransactionName = "Move Beam";

    /// <summary>50 mm: the shortest the member may be made.</summary>
    private const double MinLengthMm = 50.0;

    /// <summary>The part of a step that a Shift + click moves.</summary>
    private const double ShiftStepFraction = 0.1;

    [DllImport("user32.dll", EntryPoint = "GetKeyState")]
    private static extern short KeyState(int vKey);

    /// <summary>
    /// GetKeyState sets the high bit (0x8000) of its result while the key is down; 0x10 is the
    /// Windows virtual-key code for Shift. The state is read when the call is made, not when the
    /// click happened.
    /// </summary>
    private static bool ShiftHeld() => (KeyState(0x10) & 0x8000) != 0;

    protected override Result ExecuteCore(UIApplication commandData)
    {
        UIDocument uiDoc = commandData.ActiveUIDocument;
        Document doc = uiDoc.Document;
        if (uiDoc.ActiveView is not View3D)
            throw new UtilityException("Open a 3D view, then run Move Beam.");

        var settings = FitSettings.Load();
        FamilyInstance member = PickMember(uiDoc);
        // A member that is not a LocationCurve, or whose curve is not a Line, gives null here, so
        // arcs and point-based instances are refused.
        var line = (member.Location as LocationCurve)?.Curve as Line;
        if (line is null)
            throw new UtilityException(
                "This member has no straight location line; Move Beam works on straight beams and "
                + "braces.");

        var session = new BeamAdjuster(doc, member);
        Log.Info(
            $"Move Beam: {member.Id} '{member.Symbol.FamilyName} : {member.Name}', "
            + $"{UnitConversion.FromInternalMillimeters(line.Length):0} mm long, ends {Describe(line.GetEndPoint(0))} / "
            + $"{Describe(line.GetEndPoint(1))}, roll {session.GetRollDegrees():0.#} deg, joins "
            + $"{JoinAllowance(member, 0)} / {JoinAllowance(member, 1)}, step "
            + $"{settings.AdjustBeamStepMm} mm / {settings.AdjustBeamRollDegrees} deg");

        var service = MoveArrowServer.Attach(uiDoc);
        if (service is null)
            throw new UtilityException(
                "Revit's 3D drawing service is not available: the arrows cannot be shown.");

        var pickSession = PipeFitPicker.StartPickSession(uiDoc,
            PipeFitPicker.GetPointCloudInstances(doc, uiDoc.ActiveView), settings, true);

        PickToolbarWindow? toolbar = null;
        try
        {
            toolbar = new PickToolbarWindow(commandData.MainWindowHandle, "Move Beam", "↶ Undo step", true);
            toolbar.PositionOverRevit();
        }
        catch (Exception ex)
        {
            // Without the floating panel the run still works: Esc ends it.
            Log.Warn($"Move Beam: no floating panel ({ex.Message}); Esc finishes");
            // A null toolbar is allowed everywhere below: every use is null-conditional, and a
            // missing panel reads as PickToolbarAction.None, which is treated as Esc.
            toolbar = null;
        }

        // The transaction group holds the run's steps: Cancel rolls it back, Finish assimilates it.
        TransactionGroup? group = new(doc, $"TormeTia: {TransactionName}");
        group.Start();

        try
        {
            // The group is passed by ref because DragBeam may roll it back, dispose it and set it
            // to null. The finally block then sees null and does not touch a disposed group.
            return DragBeam(commandData, session, service, toolbar, settings, ref group);
        }
        finally
        {
            toolbar?.Close();
            // The group is still Started only when DragBeam left by an exception. Cancel, Finish
            // and Esc have already rolled it back or assimilated it.
            if (group is not null
                && group.GetStatus() == TransactionStatus.Started)
                group.RollBack();
            group?.Dispose();
            // The arrows are cleared and the view redrawn on every way out, so no arrows are left
            // on screen after the command ends.
            service.Reset();
            MoveArrowServer.RefreshView(uiDoc);
            pickSession.Dispose();
        }
    }

    /// <summary>
    /// The interaction loop. Each pick takes one arrow click and hands it on; Esc, Finish or Cancel
    /// ends the run and Undo steps it back one arrow at a time. A click that is not on an arrow just says
    /// so and the pick is taken again. Shift makes a step a tenth of the setting.
    /// </summary>
    private static Result DragBeam(
        UIApplication commandData,
        BeamAdjuster session,
        MoveArrowServer service,
        PickToolbarWindow? toolbar,
        FitSettings settings,
        ref TransactionGroup? group)
    {
        UIDocument uiDoc = commandData.ActiveUIDocument;
        var view = (View3D)uiDoc.ActiveView;
        string prompt = $"Click an arrow: {LengthUnits.FormatMillimetres(settings.AdjustBeamStepMm, "0.#")} a click, "
                        + $"{settings.AdjustBeamRollDegrees:0.#}° a roll, Shift + click a tenth";

        while (true)
        {
            Line line = session.GetBeamLine();
            // The arrows are placed again on every pass, because the previous step may have moved
            // the ends, rolled the member or reset the shape size.
            service.SetEndpoints(line.GetEndPoint(0), line.GetEndPoint(1), session.GetShapeSize(), true);
            MoveArrowServer.RefreshView(uiDoc);
            // The message is cleared each pass, and the panel's Undo is enabled only while a step
            // is on the history stack.
            toolbar?.ShowMessage(string.Empty, session.HasUndoSteps());
            toolbar?.PickPoint();
            XYZ pick;
            try
            {
                pick = uiDoc.Selection.PickPoint(
                    ObjectSnapTypes.None,
                    $"{TransactionName}  ·  {prompt.TrimEnd('.')}  ·  {session.DescribeChanges().TrimEnd('.')}  "
                    + "(Esc or Finish when done)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // PickPoint ends with the same cancel exception for Esc and for a panel button.
                // The panel's current action tells them apart, and None means Esc.
                var action = toolbar?.CurrentAction ?? PickToolbarAction.None;
                Log.Info(
                    $"Move Beam: pick ended ({(action == PickToolbarAction.None ? "Esc key" : "panel: " + action)})");

                if (action == PickToolbarAction.Undo)
                {
                    // Undo steps back one arrow click.
                    prompt = session.UndoStep() ? "Last step undone" : "Nothing to undo";
                    // Undo keeps the loop going; the result of the undo becomes the next prompt.
                    continue;
                }

                if (action == PickToolbarAction.Cancel)
                {
                    // Rolling back the group undoes every step transaction, including the
                    // disallowed joins. Without a group, each step was committed on its own, so
                    // CancelAll writes the start state back in a new transaction.
                    if (group is not null)
                        group.RollBack(); // the group's transactions are undone - the member shows as found
                    else
                        session.CancelAll();
                    Log.Info("Move Beam: cancelled, the member is back as it was");
                    return Result.Cancelled;
                }

                // Esc or Finish: keep the finished moves.
                if (group is not null)
                {
                    // With no changes the group is rolled back rather than assimilated, so an
                    // empty run leaves no entry in Revit's undo list.
                    if (session.HasAnyChanges())
                        group.Assimilate();
                    else
                        group.RollBack();
                }

                Log.Info($"Move Beam: finished, {session.DescribeChanges()}");
                // A run that changed nothing reports Cancelled even when it ended by Finish.
                return session.HasAnyChanges() ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException opEx)
            {
                // Where Revit refuses the pick inside the open group, drop the group and go on
                // with each step as its own Undo.
                if (group is not null && !session.HasAnyChanges())
                {
                    Log.Warn($"Move Beam: no pick inside a transaction group ({opEx.Message}); " +
                             "each step is its own Undo");
                    group.RollBack();
                    group.Dispose();
                    group = null;
                    continue;
                }

                Log.Warn($"Move Beam: pick refused: {opEx.Message}");
                throw new UtilityException(
                    $"Revit cannot take clicks in this view now ({opEx.Message}). " +
                    "Turn the view a little and run Move Beam again.");
            }

            // Shift is read after PickPoint returns, so it reflects the key at that moment.
            bool shift = ShiftHeld();
            AdjustmentState? arrow = service.PickArrow(view, pick, out string arrowReport);
            Log.Info($"Move Beam: click at {Describe(pick)}{(shift ? " (Shift)" : "")}: {arrowReport}");

            if (arrow is null)
            {
                prompt = "No arrow there: click on an arrow";
                continue;
            }

            // A plain pick is one whole step; Shift is a tenth.
            double scale = shift ? ShiftStepFraction : 1.0;
            // Clockwise is a positive angle and anticlockwise a negative one. For example, with a
            // 15° setting, Shift + clockwise rolls +1.5°.
            prompt = arrow.Direction == AdjustDirection.Clockwise
                     || arrow.Direction == AdjustDirection.CounterClockwise
                ? session.RollBeam(
                    (arrow.Direction == AdjustDirection.Clockwise ? 1 : -1)
                    * settings.AdjustBeamRollDegrees * scale)
                : session.AdjustBeam(
                    arrow.Index, arrow.Direction, UnitConversion.ToInternalMillimeters(settings.AdjustBeamStepMm * scale));
        }
    }

    /// <summary>The member to adjust: the single straight framing member already selected, or else one
    /// the user picks. Cancelling the pick ends the command.</summary>
    private static FamilyInstance PickMember(UIDocument uiDoc)
    {
        var document = uiDoc.Document;
        var selected = uiDoc.Selection.GetElementIds()
            .Select(id => document.GetElement(id))
            .Where(IsStraightFramingMember)
            .Cast<FamilyInstance>()
            .ToList();
        // Exactly one qualifying element must be selected. Zero, or two or more, falls through to
        // an interactive pick.
        if (selected.Count == 1)
            return selected[0];

        try
        {
            Reference pick = uiDoc.Selection.PickObject(
                ObjectType.Element, new BeamSelectionFilter(), $"{TransactionName}  ·  Select the beam or brace to adjust");
            // The cast holds because BeamSelectionFilter lets through only FamilyInstance framing
            // members.
            return (FamilyInstance)document.GetElement(pick);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            throw new UtilityException("Nothing selected.");
        }
    }

    /// <summary>A beam or brace: a structural-framing instance with a straight location line.</summary>
    internal static bool IsStraightFramingMember(Element? element) =>
        element is FamilyInstance fi
        && fi.Category is not null
        && (BuiltInCategory)fi.Category.Id.Value == BuiltInCategory.OST_StructuralFraming
        && (fi.Location as LocationCurve)?.Curve is Line;

    /// <summary>"allowed" / "disallowed" for the structural framing join at one end of the member.</summary>
    private static string JoinAllowance(FamilyInstance member, int endIndex) =>
        StructuralFramingUtils.IsJoinAllowedAtEnd(member, endIndex) ? "allowed" : "disallowed";

    /// <summary>A copy of a line.</summary>
    private static Line CopyOf(Line line) => Line.CreateBound(line.GetEndPoint(0), line.GetEndPoint(1));

    /// <summary>The point in millimetres, for saying where an end went.</summary>
    private static string Describe(XYZ point) =>
        $"({UnitConversion.FromInternalMillimeters(point.X):0}, {UnitConversion.FromInternalMillimeters(point.Y):0}, "
        + $"{UnitConversion.FromInternalMillimeters(point.Z):0}) mm";

    /// <summary>
    /// The member being adjusted, as working state: its line and roll as picked, the steps taken since
    /// (each the line and roll it had before), and the ends whose joins a step disallowed. One arrow click
    /// is one transaction.
    /// </summary>
    private sealed class BeamAdjuster
    {
        private readonly Document _doc;
        private readonly FamilyInstance _member;
        private readonly Line _startLine;
        private readonly double _startRoll;
        private readonly Stack<KeyValuePair<Line, double>> _history = new();
        private readonly List<int> _unjoinedEnds = new();
        /// <summary>
        /// A negative value marks the size as not measured. Any real size is positive, because
        /// MeasureShapeSize never returns 0 or less.
        /// </summary>
        private double _shapeSize = -1.0; // unknown until measured

        public BeamAdjuster(Document doc, FamilyInstance member)
        {
            _doc = doc;
            _member = member;
            // _member must be assigned before this line, since GetBeamLine reads it.
            _startLine = GetBeamLine();
            _startRoll = RollRadians();
        }

        /// <summary>A copy of the member's location line as it is now.</summary>
        public Line GetBeamLine() => CopyOf((Line)((LocationCurve)_member.Location).Curve);

        /// <summary>The member's Cross-Section Rotation parameter, if it has one.</summary>
        private Parameter? RollParameter() => _member.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);

        /// <summary>The member's roll in radians, 0 when it has no roll parameter.</summary>
        private double RollRadians()
        {
            if (RollParameter() == null)
                return 0.0;
            return RollParameter()!.AsDouble();
        }

        /// <summary>The member's roll in degrees.</summary>
        public double GetRollDegrees() => RollRadians() * 180.0 / Math.PI;

        /// <summary>The member's cross-section size, measured once and again after a roll or restore.</summary>
        public double GetShapeSize()
        {
            if (_shapeSize < 0.0)
                _shapeSize = MeasureShapeSize();
            return _shapeSize;
        }

        /// <summary>True while there is a step to undo.</summary>
        public bool HasUndoSteps() => _history.Count > 0;

        /// <summary>True while the run has changed anything: a step taken or a join disallowed.</summary>
        public bool HasAnyChanges() => _history.Count > 0 || _unjoinedEnds.Count > 0;

        /// <summary>What the member is now, for the command's prompt and the log.</summary>
        public string DescribeChanges()
        {
            Line line = GetBeamLine();
            return $"End 1 moved {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(line.GetEndPoint(0).DistanceTo(_startLine.GetEndPoint(0))), "0.#")}, "
                + $"end 2 moved {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(line.GetEndPoint(1).DistanceTo(_startLine.GetEndPoint(1))), "0.#")}, "
                + $"length {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(line.Length), "0")}, roll {GetRollDegrees():0.#}°.";
        }

        /// <summary>
        /// Moves one end (0 or 1) or the whole member (2) by one step along the arrow's direction - one
        /// transaction. A move that would leave the member shorter than the minimum is not made.
        /// </summary>
        public string AdjustBeam(int endIndex, AdjustDirection direction, double stepFeet)
        {
            Line line = GetBeamLine();
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            // For a whole-member move, the arrow direction is taken as for end 1 (index 1), and
            // both ends get the same step.
            XYZ step = MoveArrowServer.ArrowDirection(start, end, endIndex == 2 ? 1 : endIndex, direction) * stepFeet;

            // With index 2, both ends move by the same vector, so the length is unchanged and the
            // minimum-length check can only refuse end moves.
            if (endIndex != 1) start += step; // end 0 moves, or both
            if (endIndex != 0) end += step; // end 1 moves, or both

            // For example, a 60 mm member whose end is pulled in by 20 mm would be 40 mm, under 50
            // mm. The step is refused before any transaction is opened, and no history is pushed.
            if (start.DistanceTo(end) < UnitConversion.ToInternalMillimeters(MinLengthMm))
                return $"Not moved: it would be shorter than {LengthUnits.FormatMillimetres(MinLengthMm, "0")}.";

            string what = endIndex == 2 ? "Beam" : $"End {endIndex + 1}";
            // Only the ends being moved have their joins disallowed, both ends for a whole-member
            // move. Otherwise a join could pull a moved end back.
            string? refusal = TryApply(
                endIndex == 2 ? new[] { 0, 1 } : new[] { endIndex },
                () => ((LocationCurve)_member.Location).Curve = Line.CreateBound(start, end),
                line,
                "Move Beam step");
            if (refusal is not null)
                return refusal;

            Log.Info(string.Format(
                "Move Beam: {0} {1} {2:0.##} mm -> ends {3} / {4}", what.ToLowerInvariant(), direction,
                UnitConversion.FromInternalMillimeters(stepFeet), Describe(start), Describe(end)));
            return $"{what} moved {direction.ToString().ToLowerInvariant()} "
                   + $"{LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(stepFeet), "0.#")}.";
        }

        /// <summary>
        /// Turns the member about its own line by the given degrees (one transaction). The angle is kept
        /// above -180° and at most 180°.
        /// </summary>
        public string RollBeam(double degrees)
        {
            Parameter? rotation = RollParameter();
            if (rotation == null || rotation.IsReadOnly)
                return "This member cannot be rolled (no Cross-Section Rotation).";

            double start = RollRadians();
            // The angle is wrapped into (-180°, 180°]. For example, 170° + 20° = 190° becomes
            // -170°, and exactly -180° becomes 180°.
            double value = start + (degrees * Math.PI / 180.0);
            while (value > Math.PI) value -= 2 * Math.PI;
            while (value <= -Math.PI) value += 2 * Math.PI;

            string? refusal = TryApply(
                Array.Empty<int>(), () => rotation.Set(value), GetBeamLine(), "Move Beam roll");
            if (refusal is not null)
                return refusal;

            // A roll changes the extent of the cross-section from the line, so the cached size is
            // dropped and measured again on the next pass.
            _shapeSize = -1; // the cross-section is measured again after a roll

            Log.Info($"Move Beam: roll {degrees:+0.##;-0.##} deg -> {GetRollDegrees():0.##} deg");
            return $"Rolled {degrees:+0.#;-0.#}° (now {GetRollDegrees():0.#}°).";
        }

        /// <summary>
        /// Makes one transaction: disallows the joins at the named ends that still allow one, regenerates,
        /// applies the change and regenerates again. Returns null when the change is made and recorded as
        /// an undo step, or what Revit refused when it is not - the transaction is then rolled back.
        /// </summary>
        private string? TryApply(int[] endIndexes, Action apply, Line readBack, string label)
        {
            // The roll and line are captured before the transaction, so the history entry holds
            // the state before this step.
            double roll = RollRadians();
            Line first = readBack;
            var held = new List<int>();

            using (Transaction tis = new(_doc, "TormeTia: " + label))
            {
                tis.Start();
                try
                {
                    foreach (int endIndex in endIndexes)
                    {
                        // Only ends that still allowed a join are disallowed and recorded. A later
                        // cancel then re-allows only those ends, never one that was disallowed
                        // before the run.
                        if (StructuralFramingUtils.IsJoinAllowedAtEnd(_member, endIndex))
                        {
                            StructuralFramingUtils.DisallowJoinAtEnd(_member, endIndex);
                            held.Add(endIndex);
                        }
                    }

                    // The regenerate after disallowing lets the join release the end before the
                    // new line is set. Otherwise the join could drag the end back.
                    if (held.Count > 0)
                        _doc.Regenerate();

                    apply();
                    _doc.Regenerate();
                    tis.Commit();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failure inside the transaction rolls it back, which also restores any join
                    // disallowed here. The method returns before anything is recorded, so history
                    // and _unjoinedEnds stay unchanged.
                    if (tis.GetStatus() == TransactionStatus.Started)
                        tis.RollBack();
                    Log.Warn("Move Beam: Revit refused the step: " + ex.Message);
                    return "Revit refused this step: " + ex.Message;
                }
            }

            foreach (int endIndex in held)
                Log.Info($"Move Beam: join at end {endIndex + 1} disallowed so that it stays where it is put");

            _unjoinedEnds.AddRange(held);
            // History is pushed only after a successful commit, so every entry matches a committed
            // step.
            _history.Push(new KeyValuePair<Line, double>(first, roll));
            return null;
        }

        /// <summary>
        /// Takes the last step back, to the line and roll it had before. Returns false when there is
        /// nothing to undo.
        /// </summary>
        public bool UndoStep()
        {
            if (_history.Count == 0)
                return false;

            KeyValuePair<Line, double> previous = _history.Pop();
            // Undo restores the line and roll but leaves the joins disallowed. _unjoinedEnds keeps
            // them, so HasAnyChanges can stay true after every step is undone.
            Apply(previous.Key, previous.Value, "TormeTia: Move Beam undo step", rejoinAfter: false);
            Log.Info(
                $"Move Beam: step undone -> ends {Describe(previous.Key.GetEndPoint(0))} / "
                + $"{Describe(previous.Key.GetEndPoint(1))}, roll {GetRollDegrees():0.##} deg");
            return true;
        }

        /// <summary>Puts the member back as it was picked: its line, its roll, and any join the run
        /// disallowed is allowed again.</summary>
        public void CancelAll()
        {
            // History and the ended joins are cleared after the restore, even when Apply logged a
            // failure.
            Apply(_startLine, _startRoll, "TormeTia: Move Beam cancel", rejoinAfter: true);
            _history.Clear();
            _unjoinedEnds.Clear();
        }

        /// <summary>One transaction putting the member back to a line and roll and, only on a full
        /// cancel, allowing the joins the run disallowed.</summary>
        private void Apply(Line target, double roll, string name, bool rejoinAfter)
        {
            using (Transaction tis = new(_doc, name))
            {
                tis.Start();
                try
                {
                    ((LocationCurve)_member.Location).Curve = Line.CreateBound(target.GetEndPoint(0), target.GetEndPoint(1));
                    Parameter? rotation = RollParameter();
                    // The roll is written only when it really differs (more than 1e-9 rad), which
                    // avoids a needless parameter change.
                    if (rotation != null && !rotation.IsReadOnly && Math.Abs(rotation.AsDouble() - roll) > 1.0e-9)
                        rotation.Set(roll);
                    if (rejoinAfter)
                    {
                        // Distinct guards against an end listed twice, so AllowJoinAtEnd is called
                        // once per end.
                        foreach (int endIndex in _unjoinedEnds.Distinct())
                            StructuralFramingUtils.AllowJoinAtEnd(_member, endIndex);
                    }
                    _doc.Regenerate();
                    tis.Commit();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    if (tis.GetStatus() == TransactionStatus.Started)
                        tis.RollBack();
                    // A failed restore is logged and not thrown, so Undo or Cancel still returns
                    // normally.
                    Log.Warn("Move Beam: could not put the member back: " + ex.Message);
                }
            }

            // The restored line or roll may differ from the measured one, so the cached size is
            // dropped either way.
            _shapeSize = -1; // the cross-section is measured again
        }

        /// <summary>
        /// How far the member's fine geometry reaches from its own line; 100 mm when the shape cannot be
        /// read, is empty, or reaches 1500 mm or more.
        /// </summary>
        private double MeasureShapeSize()
        {
            Line line = GetBeamLine();
            XYZ origin = line.GetEndPoint(0);
            XYZ direction = line.Direction;
            double size = 0.0;
            try
            {
                var options = new Options { DetailLevel = ViewDetailLevel.Fine };
                foreach (Solid solid in EnumerateSolids(_member.get_Geometry(options)))
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        foreach (XYZ point in edge.Tessellate())
                        {
                            XYZ offset = point - origin;
                            // This is the distance of the point from the member's infinite line:
                            // the offset minus its projection on the direction. For example, a
                            // point 3 ft along the line and 4 ft off it gives 4 ft.
                            size = Math.Max(size, (offset - direction * offset.DotProduct(direction)).GetLength());
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Warn("Move Beam: could not read the member's shape: " + ex.Message);
            }

            double limit = UnitConversion.ToInternalMillimeters(1500.0);
            // The negated comparisons also send NaN to the fallback. A shape that could not be
            // read, is empty (size 0) or reaches 1500 mm or more gives 100 mm.
            if (!(size > 1e-6) || !(size < limit))
                return UnitConversion.ToInternalMillimeters(100.0);
            return size;
        }

        /// <summary>The solids with volume in a geometry element, also those inside its instances.</summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement? geometry)
        {
            if (geometry == null)
                yield break;

            foreach (GeometryObject item in geometry)
            {
                // Solids of zero volume, such as empty placeholder solids, are skipped. A solid is
                // not searched further once returned.
                if (item is Solid solid && solid.Volume > 0.0)
                {
                    yield return solid;
                    continue;
                }

                if (item is GeometryInstance instance)
                {
                    // Instance geometry is used so the points are in model coordinates, the same
                    // space as the member's line.
                    foreach (Solid nested in EnumerateSolids(instance.GetInstanceGeometry()))
                        yield return nested;
                }
            }
        }
    }

    /// <summary>Lets only straight structural framing members be picked.</summary>
    private sealed class BeamSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => IsStraightFramingMember(elem);

        /// <summary>
        /// Only whole elements can be picked, never sub-element references.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
