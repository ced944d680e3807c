/*
 * Joins pairs of open duct or pipe ends with a Revit transition fitting, and keeps asking for
 * pairs until the first pick is cancelled. ExecuteCore runs a loop of two picks. Both picks pass
 * through a selection filter that only admits elements with an unconnected HVAC or piping end
 * connector. Join turns each pick into the open connector nearest its click point, checks that the
 * two ends share a domain, and places the fitting in its own transaction. Join returns null on
 * success, or a message that the loop shows in a dialog. A running count goes into the next prompt
 * and decides the command result.
 */
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WindowGeometry;

namespace Commands
{
    /// <summary>
    /// Places a Revit transition fitting between two open duct or pipe ends picked on screen.
    ///
    /// Click the first element near its open end, then the second near its open end; the open
    /// end nearest each click is joined. A duct and a pipe cannot be joined.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ConnectDuctCommand : RevitCommandBase
    {
        private const string CommandName = "Connect Duct";

        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;

            // The filter keeps no state, so one instance serves every pick of the loop.
            var filter = new ConnectDuctSelectionFilter();
            int count = 0;
            // Prefixes the next first-pick prompt; after two joins it reads "Joined 2. ". It is
            // cleared when the second pick is cancelled or a join fails, though count itself keeps
            // its value.
            string status = "";
            while (true)
            {
                Reference first = Pick(ui, filter, status + CommandName + ": click the first element near the open end to join (Esc to finish)");
                if (first == null) break;

                // Esc here only drops the first pick and returns to the first prompt; it does not
                // end the command.
                Reference second = Pick(ui, filter, CommandName + ": click the second element near its open end (Esc to start again)");
                if (second == null) { status = ""; continue; }

                string problem = Join(doc, first, second);
                if (problem == null) { count++; status = "Joined " + count + ". "; continue; }

                Log.Info("Message to the user: " + problem);
                TaskDialog.Show(CommandName, problem);
                status = "";
            }

            Log.Info($"{CommandName}: {count} joined");
            // Cancelled whenever nothing was joined, even if the user picked pairs that all
            // failed.
            return count > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>Picks one element, or null when the pick is cancelled.</summary>
        private static Reference Pick(UIDocument ui, ISelectionFilter filter, string prompt)
        {
            // PickObject throws OperationCanceledException on Esc, and turning that into null lets
            // the loop tell a cancel from a pick.
            try
            {
                return ui.Selection.PickObject(ObjectType.Element, filter, prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>Joins the open end of one element to the open end of another; null when joined.</summary>
        private static string Join(Document doc, Reference first, Reference second)
        {
            Element firstElement = doc.GetElement(first);
            Element secondElement = doc.GetElement(second);
            // Both picks on one element are refused before any connector lookup.
            if (firstElement.Id == secondElement.Id) return "Click two different elements.";

            Connector openA = OpenConnector(firstElement, first.GlobalPoint);
            Connector openB = OpenConnector(secondElement, second.GlobalPoint);
            // Null on either side means that element has no unconnected HVAC or piping end
            // connector.
            if (openA == null || openB == null) return "One of the elements has no open end left.";
            // The filter admits ducts and pipes alike, so a mixed pair can reach this point and is
            // stopped here.
            if (openA.Domain != openB.Domain)
            {
                return "The two ends belong to different systems (" + openA.Domain + ", "
                    + openB.Domain + "): a transition needs two ducts or two pipes.";
            }

            // The distance between the two origins is converted from internal units to
            // millimetres, for the log only.
            Log.Info($"Connect Duct: {DescribeConnector(firstElement, openA)} to {DescribeConnector(secondElement, openB)}, {UnitConversion.FromInternalMillimeters(openA.Origin.DistanceTo(openB.Origin)):0} mm apart");

            FamilyInstance transition;
            // Each join has its own transaction, so a failure undoes only that join and earlier
            // joins stay committed.
            using (Transaction t = new Transaction(doc, "TormeTia: Connect Duct"))
            {
                t.Start();
                try
                {
                    transition = doc.Create.NewTransitionFitting(openA, openB);
                    // A null fitting is rolled back, so nothing from this attempt is committed.
                    if (transition == null) { t.RollBack(); return "Revit placed no transition between these ends."; }
                    t.Commit();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    // Rolls back only a transaction that is still open.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    Log.Warn("Connect Duct: Revit refused the transition: " + ex.Message);
                    return "Revit could not place a transition here: " + ex.Message
                        + "\n\nThe two ends should face each other on one line, with room between them, and the routing preferences of the type need a transition.";
                }
                catch (System.ArgumentException ex)
                {
                    // ArgumentException is handled exactly like the Revit exception above and
                    // returns the same message.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    Log.Warn("Connect Duct: Revit refused the transition: " + ex.Message);
                    return "Revit could not place a transition here: " + ex.Message
                        + "\n\nThe two ends should face each other on one line, with room between them, and the routing preferences of the type need a transition.";
                }
            }
            // transition is always assigned here, because every failure path returns inside the
            // using block.
            Log.Info("Connect Duct: transition " + transition.Id.Value + " placed");
            return null;
        }

        /// <summary>The open connector of an element nearest its pick point.</summary>
        private static Connector OpenConnector(Element element, XYZ pick)
        {
            Connector best = null;
            double bestDistance = double.MaxValue;
            foreach (Connector connector in OpenConnectors(element))
            {
                // With no pick point every distance is 0, so the first open connector is kept.
                double distance = pick == null ? 0 : connector.Origin.DistanceTo(pick);
                // Strict less-than keeps the earlier connector on a tie; for ends 0.5 and 2.0 feet
                // from the click, the 0.5 one wins.
                if (distance < bestDistance) { best = connector; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>Every duct or pipe end connector of an element that is not connected yet.</summary>
        private static IEnumerable<Connector> OpenConnectors(Element element)
        {
            ConnectorSet set = element is MEPCurve curve
                ? curve.ConnectorManager?.Connectors
                : (element as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
            if (set == null) yield break;
            foreach (Connector connector in set)
            {
                // Only End connectors that are not yet connected count; Curve connectors are
                // skipped, unlike in ConnectorHelper.EnumerateConnectors.
                if (connector.ConnectorType != ConnectorType.End || connector.IsConnected) continue;
                // Connectors of any other domain are skipped, which limits the command to ducts
                // and pipes.
                if (connector.Domain != Domain.DomainHvac && connector.Domain != Domain.DomainPiping) continue;
                yield return connector;
            }
        }

        /// <summary>"Duct 123456 (300x200)" for the log.</summary>
        private static string DescribeConnector(Element element, Connector connector)
        {
            // Round ends print D and their diameter, an Invalid shape prints ?, and any other
            // shape prints width x height; a 300 by 200 mm duct gives "300x200".
            string size = connector.Shape == ConnectorProfileType.Round
                ? "D" + UnitConversion.FromInternalMillimeters(connector.Radius * 2).ToString("0")
                : connector.Shape == ConnectorProfileType.Invalid
                    ? "?" : UnitConversion.FromInternalMillimeters(connector.Width).ToString("0") + "x" + UnitConversion.FromInternalMillimeters(connector.Height).ToString("0");
            return $"{element.Category?.Name} {element.Id.Value} ({size})";
        }

        /// <summary>Lets only elements with an open duct or pipe end be picked.</summary>
        private sealed class ConnectDuctSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Any stops at the first open end it finds, so the filter does not walk every
            /// connector.
            /// </summary>
            public bool AllowElement(Element e) => OpenConnectors(e).Any();
            /// <summary>
            /// Every reference on an allowed element is accepted, so AllowElement alone decides
            /// what can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => true;
        }
    }
}
