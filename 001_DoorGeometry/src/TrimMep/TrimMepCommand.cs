/*
 * Runs an interactive loop: the user picks two straight MEP segments of the same kind, and the
 * second is trimmed and joined to the first with an elbow. ExecuteCore collects each pair through
 * PickSegment and the selection filter, passes it to Trim, and shows any notice Trim returns at
 * the start of the next prompt; errors go to a dialog that can end the loop. RunInTransaction
 * wraps one attempt in a transaction. Inside it, RotateToCommonPlane rolls a rectangular section
 * to match the kept one, and BreakAt splits a segment. FindTransition and TakeOutPiece place a
 * transition next to an elbow, using sub-transactions so that each failed attempt is undone on its
 * own. SizeSignature reads and copies the size parameters that a transition needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TormeTia.Revit.Infrastructure;
using Framing;
using RevitCommands;
using WindowGeometry;

namespace TrimMep;

/// <summary>"Trim MEP": the user clicks the segment to keep (it keeps its axis), then the segment to
///  adjust; the clicked part of the second one is kept and its other end is brought to the first one
///  with an elbow. Repeats until the user presses Esc.</summary>
[Transaction(TransactionMode.Manual)]
public partial class TrimMepCommand : RevitCommandBase
{
    private const string CommandTitle = "Trim MEP";
    /// <summary>
    /// Shortest length, in millimetres, that the run must keep beyond a transition piece;
    /// FindTransition stops trying longer pieces once the remainder would fall below it.
    /// </summary>
    private const double MinimumRemainderMm = 50;
    /// <summary>
    /// Largest gap, in millimetres, that TakeOutPiece accepts between the moved transition and the
    /// elbow, and between the transition's outlet and the run's axis.
    /// </summary>
    private const double LandingToleranceMm = 1;
    private const double ClearanceMm = 0.05;
    /// <summary>
    /// A roll smaller than this many degrees counts as aligned; it is compared in radians after
    /// multiplying by π/180.
    /// </summary>
    private const double RollToleranceDeg = 0.1;

    /// <summary>Lengths of the straight piece tried, one after another, to make room for a transition.</summary>
    private static readonly double[] TransitionPieceLengthsMm = { 150, 300, 500, 800, 1200 };

    protected override Result ExecuteCore(UIApplication commandData)
    {
        UIDocument? uiDocument = commandData.ActiveUIDocument;
        if (uiDocument is null) throw new UtilityException("Open a project first.");

        Document document = uiDocument.Document;
        FitSettings settings = FitSettings.Load();
        // Counts finished trims, so that stopping with Esc reports Succeeded rather than Cancelled
        // once at least one went through.
        int trimmed = 0;
        // Holds the text returned by the last successful Trim; it is shown ahead of the next
        // first-pick prompt and cleared after a failure.
        string? notice = null;

        while (true)
        {
            PickedSegment first, second;
            try
            {
                // The first pick passes null, so any suitable segment is allowed; the second pick
                // passes the first segment, so the filter excludes it and all other kinds.
                first = PickSegment(uiDocument,
                    (notice != null ? notice + "  ·  " : "") + CommandTitle
                    + "  ·  Click the pipe, duct, cable tray or conduit to keep (fixed: it keeps its axis); Esc to finish", null);
                second = PickSegment(uiDocument,
                    CommandTitle + "  ·  Click the " + MoveMepCommand.DescribeKind(first.Segment)
                    + " to adjust (the part you click is kept, its other end goes to the first one with an elbow); Esc to cancel",
                    first.Segment);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // PickObject throws on Esc, so cancelling either pick lands here; cancelling the
                // second pick drops the first.
                return trimmed > 0 ? Result.Succeeded : Result.Cancelled;
            }

            // A null result means the trim went through.
            string? error = Trim(document, first, second, settings, out notice);

            if (error is null)
            {
                trimmed++;
                continue;
            }

            notice = null;
            Log.Info("Message to the user: " + error);

            // The dialog's answer decides whether to pick again; false ends the loop.
            if (!MessageDialog.ShowMessage(commandData.MainWindowHandle, error, CommandTitle, PipeIllustrations.CreateLegend())) break;
        }

        return trimmed > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>Runs one attempt in its own transaction. The step returns null on success or a message
    ///  for the user; on a message (or when Revit refuses the commit) nothing is changed.</summary>
    private static TrimOutcome RunInTransaction(Document document, Func<TrimOutcome, string?> step)
    {
        TrimOutcome result = new TrimOutcome();
        // The handler is attached to the transaction before Start; its LastError is what explains
        // a refused commit further down.
        FailureHandler failures = new FailureHandler(CommandTitle);

        using (var transaction = new Transaction(document, "TormeTia: Trim MEP"))
        {
            failures.Attach(transaction);
            transaction.Start();

            try
            {
                // The step gets the outcome object so it can fill in more than the message, which
                // comes from its return value.
                result.Message = step(result);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException)
            {
                // Only Revit API exceptions and InvalidOperationException become a user message;
                // any other exception leaves this method.
                Log.Info("Trim MEP: Revit refused: " + ex.GetType().Name + ": " + ex.Message);
                result.Message = ex.Message;
            }

            if (result.Message is not null)
            {
                // Nothing has been committed yet, so rolling back undoes everything the step did.
                transaction.RollBack();
                return result;
            }

            List<string> documentChanges = [];
            // Collects the id, category and name of each element added while Commit runs; they are
            // used only for the log below.
            EventHandler<DocumentChangedEventArgs> changed = (sender, args) =>
            {
                foreach (ElementId id in args.GetAddedElementIds())
                {
                    Element? added = document.GetElement(id);
                    documentChanges.Add(id?.ToString() + " " + (added?.Category?.Name ?? "?") + ": " + (added?.Name ?? "?"));
                }
            };
            document.Application.DocumentChanged += changed;

            TransactionStatus status;
            try
            {
                status = transaction.Commit();
            }
            finally
            {
                // Detached in finally, so the handler never stays subscribed, even when Commit
                // throws.
                document.Application.DocumentChanged -= changed;
            }

            Log.Info("Trim MEP: the commit added " + (documentChanges.Count == 0
                ? "nothing" : documentChanges.Count + " element(s): " + string.Join("; ", documentChanges)));

            // A commit that does not reach Committed is turned into a message, so the caller
            // treats it like a failed step.
            if (status != TransactionStatus.Committed)
                result.Message = "Revit did not accept it" + (failures.LastError is { } why ? ": " + why : ".");
        }

        return result;
    }

    /// <summary>Rolls the <paramref name="reduced"/> segment about its axis (through <paramref name="down"/>)
    ///  so that its section at <paramref name="link"/> lines up with the section of <paramref name="keeper"/>.
    ///  Returns the roll in radians; 0 when the sections are round, already aligned, the kept end is
    ///  connected or Revit did not roll it.</summary>
    private static double RotateToCommonPlane(Document document, MEPCurve keeper, MEPCurve reduced,
        XYZ link, XYZ down)
    {
        // The first end connector of the kept segment supplies its section axes; the reduced
        // segment's end connector nearest link supplies its own.
        Connector? kept = keeper.ConnectorManager.Connectors.Cast<Connector>()
            .FirstOrDefault(c => c.ConnectorType == ConnectorType.End);
        Connector? deleted = MatchingSide(reduced, link);

        // A round section looks the same at any roll, so there is nothing to align.
        if (kept is null || deleted is null
            || kept.Shape == ConnectorProfileType.Round || deleted.Shape == ConnectorProfileType.Round)
            return 0;

        // wall is the reduced segment's axis and bend is the normal of the plane through both
        // axes; parallel axes give a zero cross product and no plane, hence the early return.
        XYZ wall = ((Line)((LocationCurve)reduced.Location).Curve).Direction;
        XYZ bend = ((Line)((LocationCurve)keeper.Location).Curve).Direction.CrossProduct(wall);

        if (bend.GetLength() < 1e-9) return 0;

        bend = bend.Normalize();

        Transform keptBasis = kept.CoordinateSystem;
        // broadSide picks whichever of the kept section's X or Y axes lies closer to the bend
        // normal; the reduced section's same axis is then compared, so the sections are aligned
        // side for side. initial is only logged.
        bool broadSide = Math.Abs(keptBasis.BasisX.DotProduct(bend)) >= Math.Abs(keptBasis.BasisY.DotProduct(bend));
        double initial = Math.Acos(Math.Min(1.0, Math.Abs((broadSide ? keptBasis.BasisX : keptBasis.BasisY).DotProduct(bend))));

        double angle = DeltaAngle(deleted.CoordinateSystem, broadSide, bend, wall);
        Log.Info($"Trim MEP: sections: {keeper.Id}'s {(broadSide ? "X" : "Y")} side {Deg(initial):0.0} deg off the bend's normal, {reduced.Id}'s {Deg(angle):0.0} deg");

        if (Math.Abs(angle) < RollToleranceDeg * Math.PI / 180) return 0;

        // When the reduced segment's end near down is joined to another element, the section is
        // left as it is and the roll is reported as 0.
        if (KeptSide(reduced, MatchingSide(reduced, down)) is { } held)
        {
            Log.Info("Trim MEP: " + reduced.Id + "'s section not rolled: its kept end is connected to " + held);
            return 0;
        }

        // Rotates about a line through down, parallel to the segment's axis, then regenerates so
        // the connector coordinate systems reflect the roll.
        ElementTransformUtils.RotateElement(document, reduced.Id, Line.CreateUnbound(down, wall), angle);
        document.Regenerate();

        double after = DeltaAngle(MatchingSide(reduced, link).CoordinateSystem, broadSide, bend, wall);

        // If the remaining offset barely changed, the rotation had no effect on the section.
        if (Math.Abs(after - angle) < RollToleranceDeg * Math.PI / 180)
        {
            Log.Info("Trim MEP: Revit did not roll " + reduced.Id
                + "'s section (still " + Deg(after).ToString("0.0") + " deg off)");
            return 0;
        }

        // A roll in the wrong sense leaves about twice the offset, so the segment is turned back
        // by twice the angle, a net roll of −angle. Example: 30° is needed and the first roll
        // leaves 60°; turning −60° gives a net −30°, and −30° is returned.
        if (Math.Abs(after) > RollToleranceDeg * Math.PI / 180)
        {
            ElementTransformUtils.RotateElement(document, reduced.Id, Line.CreateUnbound(down, wall), -(2 * angle));
            document.Regenerate();

            after = DeltaAngle(MatchingSide(reduced, link).CoordinateSystem, broadSide, bend, wall);
            angle = -angle;
        }

        Log.Info($"Trim MEP: {reduced.Id}'s section rolled {Deg(angle):0.0} deg about its axis ({Deg(after):0.00} deg left)");
        return angle;
    }

    /// <summary>Signed, axis-projected angle between a connector's flat direction and a direction
    ///  (⊥ the axis) — the roll of a section / fitting end about the shaft. 0 if either is degenerate.</summary>
    private static double DeltaAngle(Transform basis, bool broadSide, XYZ direction, XYZ axis)
    {
        // Both directions are projected onto the plane normal to the axis, so only the roll about
        // the axis counts.
        XYZ flat = broadSide ? basis.BasisX : basis.BasisY;
        flat -= axis * flat.DotProduct(axis);
        XYZ toBend = direction - axis * direction.DotProduct(axis);

        if (flat.GetLength() < 1e-9 || toBend.GetLength() < 1e-9) return 0;

        // Atan2 of the cross product's axial component and the dot product gives the signed angle
        // from flat to toBend about the axis.
        double delta = Math.Atan2(flat.CrossProduct(toBend).DotProduct(axis), flat.DotProduct(toBend));

        while (delta > Math.PI / 2) delta -= Math.PI;
        while (delta <= -Math.PI / 2) delta += Math.PI;

        // The loops above fold the angle into (−90°, 90°], since a rectangular section repeats
        // after a half turn: 100° becomes −80°, and −90° becomes 90°.
        return delta;
    }

    /// <summary>
    /// Returns the id and name of the first other element that the given connector is joined to,
    /// ignoring reference connectors; returns null when the connector is null or has no such link.
    /// </summary>
    private static string? KeptSide(MEPCurve element, Connector? held)
    {
        if (held is null) return null;

        Connector? away = held.AllRefs.Cast<Connector>().FirstOrDefault(c =>
            c.Owner is not null && c.Owner.Id != element.Id && c.ConnectorType != ConnectorType.Reference);

        return away is null ? null : away.Owner.Id + " '" + away.Owner.Name + "'";
    }

    /// <summary>Breaks the segment at <paramref name="point"/> and returns the new part beyond it. Pipes and
    ///  ducts use Revit's own break; other segments are copied and both copies are cut to the point.</summary>
    private static MEPCurve BreakAt(Document document, MEPCurve element, XYZ point)
    {
        if (element is Pipe)
            return (MEPCurve)document.GetElement(PlumbingUtils.BreakCurve(document, element.Id, point));

        if (element is Autodesk.Revit.DB.Mechanical.Duct)
            return (MEPCurve)document.GetElement(Autodesk.Revit.DB.Mechanical.MechanicalUtils.BreakCurve(document, element.Id, point));

        // For other kinds, the segment keeps endA..point and a copy takes point..endB; the copy's
        // offset of one unit up is discarded as soon as its curve is set.
        Line line = (Line)((LocationCurve)element.Location).Curve;
        XYZ endA = line.GetEndPoint(0);
        XYZ endB = line.GetEndPoint(1);
        // endKnown is the connector at endB, the end that is handed over to the new part.
        Connector? endKnown = MatchingSide(element, endB);

        // what is connected at the far end moves over to the new part
        List<Connector> released = endKnown is null
            ? []
            : [.. endKnown.AllRefs.Cast<Connector>().Where(c => c.Owner is not null
                && c.Owner.Id != element.Id && c.ConnectorType != ConnectorType.Reference)];

        // Neighbours at endB are disconnected here and reconnected to the copy's end after
        // regeneration, so that the joints follow the far end.
        foreach (Connector other in released)
            endKnown.DisconnectFrom(other);

        ElementId copyId = ElementTransformUtils.CopyElement(document, element.Id, XYZ.BasisZ).First();
        MEPCurve newElement = (MEPCurve)document.GetElement(copyId);

        ((LocationCurve)element.Location).Curve = Line.CreateBound(endA, point);
        ((LocationCurve)newElement.Location).Curve = Line.CreateBound(point, endB);
        document.Regenerate();

        // The copy's connector at endB is looked up only after Regenerate, once its geometry is in
        // the new position.
        Connector? endNew = MatchingSide(newElement, endB);

        foreach (Connector other in released)
        {
            endNew.ConnectTo(other);
            Log.Info($"Trim MEP: end of {newElement.Id} now connected to {other.Owner.Id} '{other.Owner.Name}' (was {element.Id}'s)");
        }

        return newElement;
    }

    /// <summary>
    /// Returns the larger of the two endpoints' distances from the axis line, that is, how far the
    /// segment strays from it at worst; 0 for a segment lying on that line.
    /// </summary>
    private static double AlongAxis(Line axis, MEPCurve element)
    {
        Line locationCurve = (Line)((LocationCurve)element.Location).Curve;

        return Math.Max(AlongAxis(axis, locationCurve.GetEndPoint(0)),
            AlongAxis(axis, locationCurve.GetEndPoint(1)));
    }

    /// <summary>Distance of a point from the (unbounded) line of <paramref name="axis"/>.</summary>
    private static double AlongAxis(Line axis, XYZ point)
    {
        XYZ start = axis.GetEndPoint(0);
        XYZ direction = axis.Direction;
        // foot is the projection of the point onto the line, so the distance to it is
        // perpendicular. Example: an axis along X through the origin and the point (3, 4, 0) give
        // foot (3, 0, 0) and a result of 4.
        XYZ foot = start + direction * (point - start).DotProduct(direction);

        return point.DistanceTo(foot);
    }

    /// <summary>
    /// Cuts every link from the given connector to other elements, skipping reference connectors
    /// and the element itself, and returns how many links were cut; 0 for a null connector.
    /// </summary>
    private static int DisconnectFromEverything(MEPCurve element, Connector? end)
    {
        if (end is null) return 0;

        int done = 0;

        // AllRefs is copied with ToList before disconnecting, so the loop does not walk a set that
        // changes as links are removed.
        foreach (Connector other in end.AllRefs.Cast<Connector>().ToList())
        {
            if (other.Owner is null || other.Owner.Id == element.Id
                || other.ConnectorType == ConnectorType.Reference) continue;

            Log.Info($"Trim MEP: end of {element.Id} disconnected from {other.Owner.Id} '{other.Owner.Name}'");
            end.DisconnectFrom(other);
            done++;
        }

        return done;
    }

    /// <summary>
    /// Picks the end connector nearest the given point, which is how this code tells a segment's
    /// ends apart; null if the segment has no end connectors.
    /// </summary>
    private static Connector? MatchingSide(MEPCurve element, XYZ like)
        => element.ConnectorManager.Connectors.Cast<Connector>()
            .Where(c => c.ConnectorType == ConnectorType.End)
            .OrderBy(c => c.Origin.DistanceTo(like)).FirstOrDefault();

    /// <summary>Whether one of the segment's connectors is connected to <paramref name="piece"/>.</summary>
    private static bool HasAPieceOnIt(MEPCurve element, FamilyInstance piece)
        => element.ConnectorManager.Connectors.Cast<Connector>().Any(connector =>
            connector.IsConnected && connector.AllRefs.Cast<Connector>().Any(c => c.Owner is not null && c.Owner.Id == piece.Id));

    /// <summary>
    /// True when the segment is joined to piece directly, or through exactly one fitting in between
    /// that is itself joined to piece; longer chains are not followed.
    /// </summary>
    private static bool TouchesViaFitting(MEPCurve element, FamilyInstance piece)
    {
        if (HasAPieceOnIt(element, piece)) return true;

        foreach (Connector bridge in element.ConnectorManager.Connectors.Cast<Connector>()
                     .Where(c => c.IsConnected))
        foreach (Connector neighbour in bridge.AllRefs.Cast<Connector>())
        {
            if (neighbour.Owner is not FamilyInstance fitting || fitting.Id == piece.Id) continue;
            if (fitting.MEPModel?.ConnectorManager is null) continue;

            if (!IsHanging(fitting, piece)) continue;

            Log.Info($"Trim MEP: {element.Id} reaches {piece.Id} through {fitting.Id} '{fitting.Symbol?.FamilyName}: {fitting.Name}'");
            return true;
        }

        return false;
    }

    /// <summary>Whether one of the fitting's connectors is connected to <paramref name="piece"/>.</summary>
    private static bool IsHanging(FamilyInstance fitting, FamilyInstance piece)
    {
        ConnectorSet? connectors = fitting.MEPModel?.ConnectorManager?.Connectors;

        return connectors is not null
            && connectors.Cast<Connector>().Any(connector =>
                connector.IsConnected && connector.AllRefs.Cast<Connector>().Any(c => c.Owner is not null && c.Owner.Id == piece.Id));
    }

    /// <summary>Makes room for a transition on the <paramref name="element"/> run next to the elbow: a piece
    ///  of the run's old size is split off at the elbow, the rest of the run takes the new type and sizes and
    ///  a transition fitting joins the two. Ever longer pieces are tried. Returns null on success (with the
    ///  length of the piece left in place in <paramref name="gapMm"/>), otherwise the reason.</summary>
    private static string? FindTransition(Document document, FamilyInstance piece, MEPCurve element, SizeSignature sizes,
        ElementId? overrideType, out FamilyInstance? transition, out double gapMm)
    {
        transition = null;
        gapMm = 0;
        Connector? elbowEnd = null;
        Connector? runEnd = null;

        // Every elbow connector is scanned; if several are joined to end connectors of the run,
        // the last one found wins.
        foreach (Connector connector in piece.MEPModel.ConnectorManager.Connectors)
        {
            Connector? match = connector.AllRefs.Cast<Connector>().FirstOrDefault(c =>
                c.Owner is not null && c.Owner.Id == element.Id && c.ConnectorType == ConnectorType.End);

            if (match is not null)
            {
                elbowEnd = connector;
                runEnd = match;
            }
        }

        if (elbowEnd is null)
            return "transition: the elbow is not connected to the second run";

        Line elementLine = (Line)((LocationCurve)element.Location).Curve;
        // normal tells whether the run's start point is the end at the elbow; it keeps the run's
        // own direction when the run is shortened below.
        bool normal = elementLine.GetEndPoint(0).DistanceTo(elbowEnd.Origin) <= elementLine.GetEndPoint(1).DistanceTo(elbowEnd.Origin);
        XYZ joint = elementLine.GetEndPoint(normal ? 0 : 1);
        XYZ farEnd = elementLine.GetEndPoint(normal ? 1 : 0);
        XYZ direction = (farEnd - joint).Normalize();
        double length = joint.DistanceTo(farEnd);
        double minimum = UnitConversion.ToInternalMillimeters(MinimumRemainderMm);
        string? error = null;

        // Example: for a 400 mm run, a 150 mm piece leaves 250 mm and is tried; 300 mm leaves 100
        // mm and is tried if the first fails; 500 mm would leave −100 mm, under 50 mm, so the
        // search stops.
        foreach (double pieceMm in TransitionPieceLengthsMm)
        {
            double pieceLength = UnitConversion.ToInternalMillimeters(pieceMm);

            if (length - pieceLength < minimum)
            {
                // ??= keeps the reason from an earlier failed attempt instead of replacing it with
                // the length reason.
                error ??= "the second run is too short to make room";
                break;
            }

            // Each attempt runs in its own sub-transaction, so a failed one is rolled back without
            // undoing earlier work in the outer transaction.
            using var step = new SubTransaction(document);
            step.Start();

            try
            {
                // The elbow connector and the run's end are found again on each attempt, by
                // position or by a link to the run, so they come from the model as it stands after
                // the previous rollback.
                elbowEnd = piece.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First(c =>
                    c.Origin.DistanceTo(joint) < 1e-6
                    || c.AllRefs.Cast<Connector>().Any(r => r.Owner is not null && r.Owner.Id == element.Id));
                runEnd = MatchingSide(element, joint);

                // cut lies pieceLength from the elbow along the run; the copy spans joint..cut and
                // keeps the old size, while the original is shortened to cut..farEnd.
                XYZ cut = joint + direction * pieceLength;
                MEPCurve straight = (MEPCurve)document.GetElement(
                    ElementTransformUtils.CopyElement(document, element.Id, XYZ.BasisZ).First());

                ((LocationCurve)straight.Location).Curve = Line.CreateBound(joint, cut);
                elbowEnd.DisconnectFrom(runEnd);
                ((LocationCurve)element.Location).Curve = normal ? Line.CreateBound(cut, farEnd) : Line.CreateBound(farEnd, cut);

                // The run takes the new type only when one is given. Its sizes are applied in any
                // case, and a size that cannot be set throws, which the catch below turns into a
                // failed attempt.
                if (overrideType != null)
                {
                    element.ChangeTypeId(overrideType);
                    document.Regenerate();
                }

                sizes.ApplySizes(element);
                document.Regenerate();

                // The old-size piece is joined to the elbow, then Revit is asked for a transition
                // between the piece's cut end and the run's cut end.
                MatchingSide(straight, joint).ConnectTo(elbowEnd);
                FamilyInstance? fitting = document.Create.NewTransitionFitting(MatchingSide(straight, cut), MatchingSide(element, cut));
                document.Regenerate();

                // An attempt counts only if the transition is joined to both the piece and the
                // run, and the piece is joined to the elbow; otherwise it is undone and the next
                // length is tried.
                if (fitting is null || !HasAPieceOnIt(straight, fitting) || !HasAPieceOnIt(element, fitting)
                    || !HasAPieceOnIt(straight, piece))
                {
                    error = fitting is null ? "Revit placed none" : "it is not connected to both runs";
                    step.RollBack();
                    Log.Info($"Trim MEP: transition with a {pieceMm:0} mm piece: {error}");
                    continue;
                }

                double straightLength = ((Line)((LocationCurve)straight.Location).Curve).Length;
                Log.Info($"Trim MEP: transition '{fitting.Symbol?.FamilyName}: {fitting.Name}' placed with a {pieceMm:0} mm piece ({ToMm(straightLength):0} mm of it left)");

                // If the piece can be taken out, the transition sits on the elbow and the gap is
                // 0; otherwise the piece's remaining length in millimetres is reported.
                gapMm = TakeOutPiece(document, piece, elbowEnd, fitting, straight, element, farEnd) ? 0 : ToMm(straightLength);
                step.Commit();
                transition = fitting;
                return null;
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException)
            {
                error = ex.Message;
                step.RollBack();
                Log.Info($"Trim MEP: transition with a {pieceMm:0} mm piece refused: {error}");
            }
        }

        return "transition: " + (error ?? "no room");
    }

    /// <summary>Deletes the straight piece between the elbow and the transition, moves the transition onto
    ///  the elbow and extends the run to it. On failure the piece stays and false is returned.</summary>
    private static bool TakeOutPiece(Document document, FamilyInstance elbow, Connector elbowEnd, FamilyInstance transition,
        MEPCurve straight, MEPCurve run, XYZ farEnd)
    {
        using var step = new SubTransaction(document);
        step.Start();

        try
        {
            // The transition's connectors are found through their links before anything is
            // disconnected; their Ids are kept so they can be found again after the move.
            Connector? towardsPiece = ConnectorTowards(transition, straight);
            Connector? towardsRun = ConnectorTowards(transition, run);

            if (towardsPiece is null || towardsRun is null)
                throw new System.InvalidOperationException("the transition's connectors were not found");

            int pieceSideId = towardsPiece.Id;
            int runSideId = towardsRun.Id;

            // The piece is cut free at both ends and the run is released from the transition, so
            // the transition can be moved on its own.
            DisconnectFromEverything(straight, MatchingSide(straight, elbowEnd.Origin));
            DisconnectFromEverything(straight, MatchingSide(straight, towardsPiece.Origin));
            MatchingSide(run, towardsRun.Origin).DisconnectFrom(towardsRun);

            // move carries the transition's piece-side connector onto the elbow's connector; it is
            // computed before the piece is deleted.
            XYZ move = elbowEnd.Origin - towardsPiece.Origin;
            document.Delete(straight.Id);
            ElementTransformUtils.MoveElement(document, transition.Id, move);
            document.Regenerate();

            towardsPiece = ConnectorById(transition, pieceSideId);
            towardsRun = ConnectorById(transition, runSideId);

            LocationCurve location = (LocationCurve)run.Location;
            Line runLine = (Line)location.Curve;
            XYZ runDirection = runLine.Direction;
            // newEnd is the projection of the transition's run-side connector onto the run's axis,
            // so the run is lengthened along its own line; reversed keeps the run's start-to-end
            // order.
            XYZ newEnd = farEnd + runDirection * (towardsRun.Origin - farEnd).DotProduct(runDirection);
            bool reversed = runLine.GetEndPoint(0).DistanceTo(farEnd) > runLine.GetEndPoint(1).DistanceTo(farEnd);
            location.Curve = reversed ? Line.CreateBound(newEnd, farEnd) : Line.CreateBound(farEnd, newEnd);
            document.Regenerate();

            towardsPiece.ConnectTo(elbowEnd);
            towardsRun.ConnectTo(MatchingSide(run, newEnd));
            document.Regenerate();

            // offAxisMm is how far the transition's outlet lies from the run's new end;
            // landingGapMm is how far its inlet lies from the elbow connector.
            double offAxisMm = ToMm(towardsRun.Origin.DistanceTo(newEnd));
            double landingGapMm = ToMm(ConnectorById(transition, pieceSideId).Origin.DistanceTo(elbowEnd.Origin));
            bool joined = IsHanging(elbow, transition) && HasAPieceOnIt(run, transition);

            Log.Info($"Trim MEP: piece taken out: transition moved {ToMm(move.GetLength()):0} mm onto the elbow (gap {landingGapMm:0.00} mm), B's end {offAxisMm:0.00} mm off its axis; joined {joined}");

            // A failed check throws, and the catch turns that into a rollback of this
            // sub-transaction, which leaves the piece in place.
            if (!joined || landingGapMm > LandingToleranceMm || offAxisMm > LandingToleranceMm)
                throw new System.InvalidOperationException("the transition did not land on the elbow");

            step.Commit();
            return true;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException)
        {
            step.RollBack();
            Log.Info("Trim MEP: the straight piece stays between the elbow and the transition (" + ex.Message + ")");
            return false;
        }
    }

    /// <summary>
    /// Returns the fitting connector whose links include the given curve; null if the fitting is
    /// not joined to it.
    /// </summary>
    private static Connector? ConnectorTowards(FamilyInstance fitting, MEPCurve curve)
        => fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
            .FirstOrDefault(connector => connector.AllRefs.Cast<Connector>().Any(c => c.Owner is not null && c.Owner.Id == curve.Id));

    /// <summary>
    /// Throws if no connector of the fitting has that id.
    /// </summary>
    private static Connector ConnectorById(FamilyInstance fitting, int id)
        => fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First(c => c.Id == id);

    /// <summary>Lets the user click a segment; the click point tells which part of it is kept.</summary>
    internal static PickedSegment PickSegment(UIDocument uiDocument, string message, MEPCurve? first)
    {
        // PickObject throws OperationCanceledException when the user presses Esc; ExecuteCore
        // catches it.
        Reference reference = uiDocument.Selection.PickObject(ObjectType.Element, new SegmentSelectionFilter(first), message);
        MEPCurve element = (MEPCurve)uiDocument.Document.GetElement(reference);

        // A missing click point is only logged; ClickPoint then stays null for the caller to
        // handle.
        if (reference.GlobalPoint is null)
            Log.Info("Trim MEP: Revit gave no click point for " + element.Id + "; the longer part is kept");

        return new PickedSegment(element, reference.GlobalPoint);
    }

    private static Line Bounded(Line line)
        => Line.CreateBound(line.GetEndPoint(0), line.GetEndPoint(1));

    private static double ToMm(double internalLength)
        => UnitConversion.FromInternalMillimeters(internalLength);

    private static double Deg(double radians)
        => radians * 180 / Math.PI;

    /// <summary>
    /// Formats a point's coordinates in whole millimetres.
    /// </summary>
    private static string FormatPoint(XYZ point)
        => string.Format("({0:0}, {1:0}, {2:0})", ToMm(point.X), ToMm(point.Y), ToMm(point.Z));

    /// <summary>
    /// Holds the result of one RunInTransaction call; a null Message means both the step and the
    /// commit succeeded.
    /// </summary>
    private sealed class TrimOutcome
    {
        public string? Message;
        public bool Committed;
        public bool Cancelled;
        public double FirstDistance;
        public double SecondDistance;
    }

    /// <summary>The size parameters of a segment and their values, to compare segments and copy sizes.</summary>
    private sealed class SizeSignature
    {
        private const double ToleranceMm = 0.5;

        private readonly BuiltInParameter[] parameters;
        private readonly double[] values;
        private readonly bool round;

        private SizeSignature(bool round, BuiltInParameter[] parameters, double[] values)
        {
            this.round = round;
            this.parameters = parameters;
            this.values = values;
        }

        public bool IsRound => round;

        /// <summary>
        /// Pipes, conduits and cable trays use their own size parameters; other segments use the
        /// generic diameter when round, otherwise width and height. A missing parameter reads as 0.
        /// </summary>
        public static SizeSignature ForCurve(MEPCurve curve)
        {
            bool isRound = MoveMepCommand.TryGetDiameter(curve, out double _);
            BuiltInParameter[] parameters = curve is Pipe ? [BuiltInParameter.RBS_PIPE_DIAMETER_PARAM]
                : curve is Conduit ? [BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM]
                : curve is CableTray ? [BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM]
                : isRound ? [BuiltInParameter.RBS_CURVE_DIAMETER_PARAM]
                : [BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM];

            return new SizeSignature(isRound, parameters,
                parameters.Select(p => curve.get_Parameter(p)?.AsDouble() ?? 0).ToArray());
        }

        /// <summary>
        /// Two signatures match when both or neither are round, they hold the same number of
        /// parameters, and every value differs by at most 0.5 mm.
        /// </summary>
        public bool MatchesSizes(SizeSignature other)
        {
            double limit = UnitConversion.ToInternalMillimeters(ToleranceMm);

            return IsRound == other.IsRound && parameters.Length == other.parameters.Length
                && values.Zip(other.values, (a, b) => Math.Abs(a - b)).All(difference => difference <= limit);
        }

        /// <summary>
        /// Copies the values in the stored order; the first parameter that is missing, read-only or
        /// refused throws InvalidOperationException, and values set before it stay set.
        /// </summary>
        public void ApplySizes(MEPCurve curve)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                Parameter? parameter = curve.get_Parameter(parameters[i]);

                if (parameter is null || parameter.IsReadOnly || !parameter.Set(values[i]))
                    throw new System.InvalidOperationException("could not set the size of " + curve.Id + " (" + parameters[i] + ")");
            }
        }
    }

    /// <summary>
    /// Pairs a picked segment with the point where it was clicked; the point is null when Revit
    /// gave none.
    /// </summary>
    internal sealed class PickedSegment(MEPCurve segment, XYZ? clickPoint)
    {
        public MEPCurve Segment { get; } = segment;

        public XYZ? ClickPoint { get; } = clickPoint;
    }

    /// <summary>Allows straight MEP segments that are not placeholders; for the second pick only another
    ///  segment of the same kind as the first.</summary>
    private sealed class SegmentSelectionFilter(MEPCurve? first) : ISelectionFilter
    {
        /// <summary>
        /// Rejects non-MEP elements, curved segments and placeholders. For the second pick it also
        /// rejects the first segment itself and any segment of a different runtime type, such as a
        /// duct after a pipe.
        /// </summary>
        public bool AllowElement(Element element)
        {
            if (element is not MEPCurve curve || !MoveMepCommand.IsMepCurve(curve)
                || (curve.Location as LocationCurve)?.Curve is not Line) return false;
            if (curve is Pipe { IsPlaceholder: true } or Autodesk.Revit.DB.Mechanical.Duct { IsPlaceholder: true }) return false;

            return first is null || curve.Id != first.Id && curve.GetType() == first.GetType();
        }

        /// <summary>
        /// No references are accepted, so only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
