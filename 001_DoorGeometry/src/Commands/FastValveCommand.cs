/*
 * Places valves on pipes one click at a time while the library panel stays open. ExecuteCore loops
 * on PickObject and reads the panel's current valve, system, end connection, operator and flip
 * after every click. It then calls PlaceValve. PlaceValve first checks size, range, availability
 * and room on the pipe, then gets the family and type, all before any model change. Inside one
 * transaction it creates the instance, turns it along and about the pipe, centres it, breaks the
 * pipe, reconnects both halves and adds insulation. Every problem reaches the loop as a
 * UtilityException, so one failed click is reported in the panel and picking goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace Commands;

/// <summary>
/// Fast Valve (beta): the user picks a valve in the library panel, then clicks pipes in the model.
/// At each click a valve of the chosen family, sized for the pipe, is made on the pipe, turned
/// along it and upright about it, and cut into it: two pipes with the valve connected between
/// them. If the pipe is insulated, the valve gets pipe insulation of the same thickness.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FastValveCommand : global::App.Commands.RevitCommandBase
{
    private const string ToolName = "Fast Valve";

    /// <summary>
    /// Converts millimetres to Revit internal length through UnitConversion. FromInternalMm below
    /// does the reverse.
    /// </summary>
    private static double ToInternalMm(double millimetres) => global::App.Commands.UnitConversion.ToInternalMillimeters(millimetres);

    private static double FromInternalMm(double length) => global::App.Commands.UnitConversion.FromInternalMillimeters(length);

    /// <summary>
    /// The loop runs until the panel is closed or the user presses Esc. Each pass that returns from
    /// PlaceValve counts as one placed valve.
    /// </summary>
    protected override global::Autodesk.Revit.UI.Result ExecuteCore(global::Autodesk.Revit.UI.UIApplication uiApp)
    {
        var uiDoc = uiApp.ActiveUIDocument ?? throw new global::App.Commands.UtilityException("Open a project first.");
        var doc = uiDoc.Document;
        int placed = 0;
        global::WindowGeometry.ValveLibraryLauncher.SetPreviewing(true);
        global::WindowGeometry.ValveLibraryLauncher.ShowMessage("Click pipes where the valves go. Change the valve in the library at any time; Stop or Esc to finish.", true);
        while (global::WindowGeometry.ValveLibraryLauncher.Panel != null)
        {
            // Read before the pick only to build the prompt text. It is read again after the click
            // because the user may change the valve in the panel while the pick waits.
            global::WindowGeometry.ExportRequest valve = global::WindowGeometry.ValveLibraryLauncher.Panel.SelectedValve;
            global::Autodesk.Revit.DB.Reference reference;

            try
            {
                reference = uiDoc.Selection.PickObject(
                    global::Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new PipeSelectionFilter(),
                    string.Format("{0} (Beta) · {1} ({2}{3}): click a pipe where it goes ({4} made; Esc to finish)", "Fast Valve", valve.Name, global::WindowGeometry.ValveLibraryLauncher.Panel.SelectedSystem, global::WindowGeometry.ValveLibraryLauncher.Panel.IsFlipped ? ", flipped" : "", placed)
                );
            }
            catch (global::Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                break;
            }

            // The panel can be closed while the pick is waiting, so it is checked again before any
            // of its properties are read.
            if (global::WindowGeometry.ValveLibraryLauncher.Panel == null)
                break;
            valve = global::WindowGeometry.ValveLibraryLauncher.Panel.SelectedValve;

            // The panel settings are captured once after the click, so the whole placement uses
            // one consistent choice.
            global::WindowGeometry.EndConnection endConnection = global::WindowGeometry.ValveLibraryLauncher.Panel.EndConnection;
            global::WindowGeometry.OperatorType operatorType = global::WindowGeometry.ValveLibraryLauncher.Panel.Operator;
            global::WindowGeometry.LabelStyle labelStyle = global::WindowGeometry.ValveLibraryLauncher.Panel.SelectedSystem;
            bool flipped = global::WindowGeometry.ValveLibraryLauncher.Panel.IsFlipped;
            try
            {
                // A null click point would leave no position to project onto the pipe, so the user
                // is asked to click again.
                if (reference.GlobalPoint == null)
                    throw new global::App.Commands.UtilityException("Revit gave no click point on that pipe: click it again.");
                // PipeSelectionFilter admits only Pipe elements, so the picked element is cast to
                // Pipe.
                string result = PlaceValve(doc, uiDoc.ActiveView, valve, labelStyle, endConnection, operatorType, flipped, (global::Autodesk.Revit.DB.Plumbing.Pipe)doc.GetElement(reference), reference.GlobalPoint);
                placed++;
                global::WindowGeometry.ValveLibraryLauncher.ShowMessage(string.Format("{0} valve(s) placed; last: {1}. Click the next pipe, or Stop.", placed, result), true);
            }
            catch (global::App.Commands.UtilityException ex)
            {
                global::WindowGeometry.Log.Info("Message to the user: " + ex.Message);
                global::WindowGeometry.ValveLibraryLauncher.ShowMessage(ex.Message, false);
            }
        }

        global::WindowGeometry.Log.Info($"{"Fast Valve"}: {placed} valve(s) made");
        if (placed == 0)
        {
            global::WindowGeometry.ValveLibraryLauncher.ShowMessage("Choose a valve, then Place and click pipes in the model.", true);
        }

        // The command reports Succeeded only if at least one valve was made; otherwise it reports
        // Cancelled.
        return placed > 0 ? global::Autodesk.Revit.UI.Result.Succeeded : global::Autodesk.Revit.UI.Result.Cancelled;
    }

    /// <summary>
    /// Returns a short description such as the valve name, type name and any substituted choices.
    /// Every check before the transaction throws a UtilityException that says nothing was created.
    /// </summary>
    private static string PlaceValve(global::Autodesk.Revit.DB.Document doc, global::Autodesk.Revit.DB.View view, global::WindowGeometry.ExportRequest valve, global::WindowGeometry.LabelStyle labelStyle, global::WindowGeometry.EndConnection endConnection, global::WindowGeometry.OperatorType operatorType, bool flipped, global::Autodesk.Revit.DB.Plumbing.Pipe pipe, global::Autodesk.Revit.DB.XYZ clickPoint)
    {
        // Only pipes whose location is a straight Line are handled, because the projection and the
        // cut below assume one direction.
        if (pipe.Location is not global::Autodesk.Revit.DB.LocationCurve locationCurve || locationCurve.Curve is not global::Autodesk.Revit.DB.Line line)
            throw new global::App.Commands.UtilityException("This pipe is not straight: click a straight pipe.");

        #region Where on the pipe, and how big the pipe is
        global::Autodesk.Revit.DB.XYZ start = line.GetEndPoint(0);
        global::Autodesk.Revit.DB.XYZ end = line.GetEndPoint(1);
        global::Autodesk.Revit.DB.XYZ pipeDirection = (end - start).Normalize();
        double length = start.DistanceTo(end);
        // The click is projected onto the pipe axis and clamped to [0, length]. For example, on a
        // pipe 10 long, a click projecting to -2 gives along = 0 and one projecting to 12 gives
        // 10. The room check below then rejects both.
        double along = System.Math.Max(0d, System.Math.Min(length, (clickPoint - start).DotProduct(pipeDirection)));
        global::Autodesk.Revit.DB.XYZ point = start + pipeDirection * along;
        // The diameter parameter is preferred, and the Diameter property is used when that
        // parameter is absent.
        double diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? pipe.Diameter;

        // Refuse a pipe outside the library's range, with a little slack at either end.
        global::WindowGeometry.LabelFormatter smallest = global::WindowGeometry.ValveLibrary.Sizes[0];
        global::WindowGeometry.LabelFormatter largest = global::WindowGeometry.ValveLibrary.Sizes[global::WindowGeometry.ValveLibrary.Sizes.Length - 1];
        // Sizes[0] is treated as the smallest size and the last entry as the largest. With a
        // largest Number of 300 and a smallest of 15, pipes from 12 mm to 330 mm pass this check.
        if (FromInternalMm(diameter) > largest.Number * 1.1 || FromInternalMm(diameter) < smallest.Number * 0.8)
            throw new global::App.Commands.UtilityException(string.Format("The valve library goes from {0} to {1}: this pipe is {2}. Nothing was created.", smallest.Format(labelStyle), largest.Format(labelStyle), global::WindowGeometry.LengthUnits.FormatDisplayWithUnit(doc, FromInternalMm(diameter))));

        global::WindowGeometry.LabelFormatter size = global::WindowGeometry.ValveLibrary.NearestSize(FromInternalMm(diameter));
        // valve.Priority is used as an index into Sizes for the message. A pipe whose nearest size
        // has a lower Style than that is refused.
        if (size.Style < valve.Priority)
            throw new global::App.Commands.UtilityException(string.Format("{0}s start at {1}: this pipe is {2}. Choose another valve. Nothing was created.", valve.Name, global::WindowGeometry.ValveLibrary.Sizes[valve.Priority].Format(labelStyle), size.Format(labelStyle)));

        // The resolved connection may differ from the one chosen in the panel. That difference is
        // reported in the returned text.
        global::WindowGeometry.EndConnection connection = global::WindowGeometry.ValveLibrary.ResolveConnection(valve, labelStyle, endConnection, size.Style);
        #endregion

        #region A type where the family makes one, name by class and type
        // When the exact combination is missing, the message lists the first and last sizes, in
        // Sizes order, for which any of the valve's Steps connections is available.
        if (!global::WindowGeometry.ValveLibrary.IsAvailable(valve, labelStyle, connection, size))
        {
            var available = new List<global::WindowGeometry.LabelFormatter>(global::WindowGeometry.ValveLibrary.Sizes.Where(delegate (global::WindowGeometry.LabelFormatter candidate)
            {
                return valve.Steps.Any((global::WindowGeometry.EndConnection step) => global::WindowGeometry.ValveLibrary.IsAvailable(valve, labelStyle, step, candidate));
            }));
            throw new global::App.Commands.UtilityException((available.Count == 0) ? $"{valve.Name}s are not made in {size.Format(labelStyle)}. Choose another valve. Nothing was created." : $"{valve.Name}s are made from {available[0].Format(labelStyle)} to {available[available.Count - 1].Format(labelStyle)}: this pipe is {size.Format(labelStyle)}. Choose another valve. Nothing was created.");
        }

        // The operator may also be substituted for this size, and that is reported in the same
        // way.
        global::WindowGeometry.OperatorType op = global::WindowGeometry.ValveLibrary.ResolveOperator(valve, operatorType, size.Style);
        #endregion

        #region Check that the valve fits on the pipe
        double valveLength = global::WindowGeometry.ValveLibrary.GetLength(valve, labelStyle, connection, size);
        double halfLength = ToInternalMm(valveLength / 2d);
        double clearance = ToInternalMm(20d);
        // The valve length is in millimetres, and 20 mm must remain between each valve end and
        // each pipe end. For example, a 200 mm valve on a 1000 mm pipe fits only when the click is
        // between 120 mm and 880 mm along it.
        if (along - halfLength < clearance || along + halfLength > length - clearance)
            throw new global::App.Commands.UtilityException(string.Format("No room for the {0} here: it is {1} long; click at least {2} from the pipe's ends (elbows, tees). Nothing was created.", valve.Name, global::WindowGeometry.LengthUnits.FormatDisplayWithUnit(doc, valveLength), global::WindowGeometry.LengthUnits.FormatDisplayWithUnit(doc, valveLength / 2d + 20d)));
        #endregion

        #region The family and the type
        global::Autodesk.Revit.DB.Family family;
        try
        {
            // The created flag is only logged. An existing family in the project is reused.
            family = global::WindowGeometry.ValveFamilyFactory.GetOrCreateFamily(doc, valve, labelStyle, connection, op, out var created);
            if (!created)
                global::WindowGeometry.Log.Info($"{"Fast Valve"}: family '{family.Name}' already in the project");
        }
        catch (Exception ex) when (ex is not global::App.Commands.UtilityException && ex is not System.OutOfMemoryException)
        {
            global::WindowGeometry.Log.LogError(ex, "Fast Valve family");
            throw new global::App.Commands.UtilityException($"The valve family could not be made: {ex.Message.Split('\n')[0].TrimEnd('.')}. Nothing was created.");
        }

        global::Autodesk.Revit.DB.FamilySymbol symbol = global::WindowGeometry.ValveFamilyFactory.FindFamilySymbol(doc, family, size, labelStyle);
        #endregion

        #region The pipe: its insulation (if any) and its level
        // A missing insulation parameter counts as 0, which means no valve insulation is added.
        double insulationThickness = pipe.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS)?.AsDouble() ?? 0.0;
        // Uses the pipe's reference level, or else a level found at the click elevation. If both
        // are null, the instance is created without a level.
        var level = doc.GetElement(pipe.ReferenceLevel?.Id ?? global::Autodesk.Revit.DB.ElementId.InvalidElementId) as global::Autodesk.Revit.DB.Level ?? global::DoorGeometry.BeamSectionHelpers.FindLevelAtElevation(doc, point.Z);
        #endregion

        global::WindowGeometry.Log.Info($"{"Fast Valve"}: pipe {(global::App.Commands.RevitHelpers.GetIdValue(pipe.Id))} Ø{FromInternalMm(diameter):0.#} mm ({FromInternalMm(length):0} mm long), click {FromInternalMm(along):0} mm along it -> type '{symbol.Name}' ({labelStyle}, {connection}, {op}{(flipped ? ", flipped" : "")})");

        // Every model change below happens inside this one transaction, so a failure after Start
        // leaves the model as it was.
        global::Autodesk.Revit.DB.Transaction transaction = new global::Autodesk.Revit.DB.Transaction(doc, "TormeTia: Fast Valve");
        using (transaction)
        {
        transaction.Start();
        try
        {
            // A family type must be active before Revit will place an instance of it.
            if (!symbol.IsActive)
                symbol.Activate();
            var create = doc.Create;
            global::Autodesk.Revit.DB.FamilyInstance instance = level != null
                ? create.NewFamilyInstance(point, symbol, level, global::Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                : create.NewFamilyInstance(point, symbol, global::Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // Both parameters are looked up by name and skipped if the family lacks them.
            instance.LookupParameter("Nominal Diameter")?.Set(diameter);
            instance.LookupParameter("Flip Flow")?.Set(0);

            // Turn the valve along the pipe, then about it, and only then glue the ports onto the pipe.
            var direction = flipped ? -pipeDirection : pipeDirection;
            doc.Regenerate();   // connector positions are stale until the document regenerates
            var connectors = GetPipeConnectors(instance);
            // Orienting and connecting need exactly two round piping connectors. Any other count
            // throws, and the catch below rolls the transaction back.
            if (connectors.Count != 2)
                throw new System.InvalidOperationException("the valve has " + connectors.Count + " pipe connectors");
            // Aligns the instance's X axis with the flow direction. It rotates by the angle
            // between them, about their cross product through the connectors' midpoint, so the
            // valve centre stays put. For example, X = (1,0,0) and direction = (0,1,0) give the
            // axis (0,0,1) and a quarter turn.
            global::Autodesk.Revit.DB.XYZ basisX = instance.GetTransform().BasisX;
            var centre = (connectors[0].Origin + connectors[1].Origin) / 2.0;
            var rotationAxis = basisX.CrossProduct(direction);
            // A near-zero cross product means X is already parallel or anti-parallel to the
            // direction, so the sign of the dot product decides which case applies.
            if (rotationAxis.GetLength() > 1e-6)
            {
                global::Autodesk.Revit.DB.ElementTransformUtils.RotateElement(doc, instance.Id, global::Autodesk.Revit.DB.Line.CreateUnbound(centre, rotationAxis.Normalize()), basisX.AngleTo(direction));
            }
            else if (basisX.DotProduct(direction) < 0)
            {
                // Anti-parallel: half a turn about an axis across the pipe.
                var fallbackAxis = System.Math.Abs(pipeDirection.Z) < 0.9 ? global::Autodesk.Revit.DB.XYZ.BasisZ : global::Autodesk.Revit.DB.XYZ.BasisX;
                global::Autodesk.Revit.DB.ElementTransformUtils.RotateElement(doc, instance.Id, global::Autodesk.Revit.DB.Line.CreateUnbound(centre, fallbackAxis), System.Math.PI);
            }
            // Regenerating makes the transform reflect the rotation before BasisZ is read below.
            doc.Regenerate();

            // Turn it about the pipe so its up axis points up: the model's vertical projected
            // across the pipe, or towards the viewer for a vertical pipe.
            var up = global::Autodesk.Revit.DB.XYZ.BasisZ - pipeDirection * pipeDirection.Z;
            if (up.GetLength() < 0.3)
                up = -view.ViewDirection - pipeDirection * pipeDirection.DotProduct(-view.ViewDirection);
            var valveUp = instance.GetTransform().BasisZ;
            valveUp = valveUp - pipeDirection * pipeDirection.DotProduct(valveUp);
            // If either vector nearly vanishes, for example when the view looks straight along the
            // pipe, no swing is applied.
            if (up.GetLength() > 1e-6 && valveUp.GetLength() > 1e-6)
            {
                // AngleOnPlaneTo gives a signed angle about the pipe axis, so one rotation about
                // that axis brings the valve's up vector to up.
                var swing = valveUp.Normalize().AngleOnPlaneTo(up.Normalize(), pipeDirection);
                if (System.Math.Abs(swing) > 1e-6)
                    global::Autodesk.Revit.DB.ElementTransformUtils.RotateElement(doc, instance.Id, global::Autodesk.Revit.DB.Line.CreateUnbound(centre, pipeDirection), swing);
            }
            doc.Regenerate();

            // Centre it on the click and let the ports glue on.
            connectors = GetPipeConnectors(instance);
            // Connectors are read again after the rotations. Moving by the click point minus their
            // midpoint puts the valve centre exactly on the click.
            global::Autodesk.Revit.DB.ElementTransformUtils.MoveElement(doc, instance.Id, point - (connectors[0].Origin + connectors[1].Origin) / 2.0);
            doc.Regenerate();   // the move must be real before the glue
            // These final connector positions are the ones used for the cut and the connections.
            connectors = GetPipeConnectors(instance);

            // The turn must have held: the valve lying along the pipe.
            if (System.Math.Abs((connectors[1].Origin - connectors[0].Origin).Normalize().DotProduct(pipeDirection)) < 0.999)
                throw new System.InvalidOperationException("the valve could not be turned along the pipe");

            // Cut the pipe at the point and glue the valve between the two halves
            var newPipe = (global::Autodesk.Revit.DB.Plumbing.Pipe)doc.GetElement(global::Autodesk.Revit.DB.Plumbing.PlumbingUtils.BreakCurve(doc, pipe.Id, point));
            foreach (var part in new[] { pipe, newPipe })
            {
                var partLocation = (global::Autodesk.Revit.DB.LocationCurve)part.Location;
                var partCurve = partLocation.Curve;
                // For each part, nearEnd is the endpoint at the cut and farPoint is the end that
                // is kept. The valve connector closest to farPoint is the port facing this part.
                int nearEnd = partCurve.GetEndPoint(0).DistanceTo(point) < partCurve.GetEndPoint(1).DistanceTo(point) ? 0 : 1;
                var farPoint = partCurve.GetEndPoint(1 - nearEnd);
                var valveConnector = connectors.OrderBy(_ => _.Origin.DistanceTo(farPoint)).First();
                // The curve is rebuilt from that port to the far end, keeping the original
                // endpoint order. This shortens the part by the distance from the cut to the port.
                partLocation.Curve = nearEnd == 0 ? global::Autodesk.Revit.DB.Line.CreateBound(valveConnector.Origin, farPoint) : global::Autodesk.Revit.DB.Line.CreateBound(farPoint, valveConnector.Origin);
                doc.Regenerate();   // the pipe's new length must be real before a connector is placed there
                // The pipe connector nearest the port is connected only if it is not already
                // connected.
                var pipeEnd = part.ConnectorManager.Connectors.Cast<global::Autodesk.Revit.DB.Connector>().OrderBy(_ => _.Origin.DistanceTo(valveConnector.Origin)).First();
                if (!pipeEnd.IsConnected)
                    pipeEnd.ConnectTo(valveConnector);
            }

            // An insulated pipe gets its valve insulated too: the pipe's insulation type (else the
            // project's first pipe insulation type) and the pipe's insulation thickness.
            string insulationNote = "";
            // Insulation is added only when the pipe has a thickness and the valve has no
            // insulation yet.
            if (insulationThickness > 0d && global::Autodesk.Revit.DB.InsulationLiningBase.GetInsulationIds(doc, instance.Id).Count == 0)
            {
                // The type comes from the first of the pipe's insulation elements that has a type,
                // or else the project's first PipeInsulationType. If neither exists, no insulation
                // is made and the note stays empty.
                var insulationTypeId = global::Autodesk.Revit.DB.InsulationLiningBase.GetInsulationIds(doc, pipe.Id).Select(delegate (global::Autodesk.Revit.DB.ElementId id)
                {
                    return doc.GetElement(id)?.GetTypeId();
                }).FirstOrDefault((global::Autodesk.Revit.DB.ElementId id) => id != null) ?? new global::Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(global::Autodesk.Revit.DB.Plumbing.PipeInsulationType)).FirstElementId();
                if (insulationTypeId != null && insulationTypeId != global::Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    global::Autodesk.Revit.DB.Plumbing.PipeInsulation.Create(doc, instance.Id, insulationTypeId, insulationThickness);
                    insulationNote = $", insulated {FromInternalMm(insulationThickness):0} mm";
                }
            }

            // Records the family, type and source pipe id in the instance's Comments.
            instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set($"TormeTia Fast Valve: {family.Name} {symbol.Name} on pipe {(global::App.Commands.RevitHelpers.GetIdValue(pipe.Id))}");

            var status = transaction.Commit();
            // This UtilityException is excluded by the catch filter below, so it reaches the
            // caller as it is.
            if (status != global::Autodesk.Revit.DB.TransactionStatus.Committed)
            {
                global::WindowGeometry.Log.Info($"{"Fast Valve"}: Revit did not commit the valve ({status})");
                throw new global::App.Commands.UtilityException("Revit refused the valve here and undid it. Nothing was changed.");
            }

            string systemName = pipe.MEPSystem?.Name ?? "no system";
            global::WindowGeometry.Log.Info($"{"Fast Valve"}: valve {(global::App.Commands.RevitHelpers.GetIdValue(instance.Id))} '{family.Name} : {symbol.Name}' at {(global::DoorGeometry.BeamSectionHelpers.FormatPointMm(point))}, pipe now {(global::App.Commands.RevitHelpers.GetIdValue(pipe.Id))} + {(global::App.Commands.RevitHelpers.GetIdValue(newPipe.Id))}, connected ({systemName}){insulationNote}");
            // A choice is reported only when it was non-zero and differs from the resolved one, so
            // a zero choice is never listed.
            string changes = (endConnection != connection && endConnection != 0 ? $"; {endConnection} is not made in {size.Format(labelStyle)}: {connection}" : "") + ((operatorType != op && operatorType != 0) ? $"; {operatorType} is not made in {size.Format(labelStyle)}: {op}" : "");
            if (changes.Length > 0)
                global::WindowGeometry.Log.Info($"{"Fast Valve"}: choice changed for the size{changes}");
            // The caller shows this string in the panel message.
            return System.String.Concat(valve.Name, " ", symbol.Name, changes);
        }
        catch (Exception ex) when (ex is not global::App.Commands.UtilityException && ex is not System.OutOfMemoryException)
        {
            // Rolls back only a transaction that started and has not yet ended, then rethrows as a
            // UtilityException. That ends this placement but not the picking loop.
            if (transaction.HasStarted() && !transaction.HasEnded())
                transaction.RollBack();
            global::WindowGeometry.Log.LogError(ex, "Fast Valve place");
            throw new global::App.Commands.UtilityException($"Revit refused the valve here ({ex.Message.Split('\n')[0]}). Nothing was changed.");
        }
        }
    }

    /// <summary>
    /// Lets the pick land only on Pipe elements and accepts any reference on them.
    /// </summary>
    private sealed class PipeSelectionFilter : global::Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        public bool AllowElement(global::Autodesk.Revit.DB.Element element) => element is global::Autodesk.Revit.DB.Plumbing.Pipe;
        public bool AllowReference(global::Autodesk.Revit.DB.Reference reference, global::Autodesk.Revit.DB.XYZ position) => true;
    }

    /// <summary>The valve's round piping connectors; empty when the family has no connectors.</summary>
    private static List<global::Autodesk.Revit.DB.Connector> GetPipeConnectors(global::Autodesk.Revit.DB.FamilyInstance instance)
        => instance.MEPModel?.ConnectorManager?.Connectors.Cast<global::Autodesk.Revit.DB.Connector>()
            .Where(_ => _.Domain == global::Autodesk.Revit.DB.Domain.DomainPiping && _.Shape == global::Autodesk.Revit.DB.ConnectorProfileType.Round).ToList() ?? [];
}
