using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace App.Commands
{
    /// <summary>Finds, describes and picks the duct and pipe connectors of elements.</summary>
    internal static class ConnectorHelper
    {
        /// <summary>The end and curve connectors of a duct, pipe or MEP family instance.</summary>
        public static IEnumerable<Connector> EnumerateConnectors(Element element)
        {
            ConnectorSet set = element is MEPCurve curve
                ? curve.ConnectorManager?.Connectors
                : (element as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
            if (set == null) yield break;
            foreach (Connector connector in set)
            {
                // Curve connectors are kept as well as ends, so taps on a duct or pipe side can be
                // found and disconnected.
                if (connector.ConnectorType != ConnectorType.End && connector.ConnectorType != ConnectorType.Curve) continue;
                yield return connector;
            }
        }

        /// <summary>The connectors of other elements joined to this connector; MEP systems are left out.</summary>
        public static List<Connector> GetConnectedPeers(Connector connector)
        {
            var peers = new List<Connector>();
            if (!connector.IsConnected) return peers;
            foreach (Connector other in connector.AllRefs)
            {
                // Links to the element itself and to its MEP system are skipped, so only physical
                // neighbours are returned.
                if (other.Owner == null || other.Owner.Id == connector.Owner.Id || other.Owner is MEPSystem) continue;
                if (other.ConnectorType == ConnectorType.End || other.ConnectorType == ConnectorType.Curve) peers.Add(other);
            }
            return peers;
        }

        /// <summary>The matching connector nearest the point; without a point only a single match is returned.</summary>
        public static Connector FindNearestConnector(Element element, XYZ point, Func<Connector, bool> predicate)
        {
            List<Connector> candidates = EnumerateConnectors(element).Where(predicate).ToList();
            if (candidates.Count == 0) return null;
            // Without a point the choice would be arbitrary, so null is returned when more than
            // one connector matches.
            if (point == null) return candidates.Count == 1 ? candidates[0] : null;
            // On equal distances OrderBy is stable, so the connector listed first wins.
            return candidates.OrderBy(candidate => candidate.Origin.DistanceTo(point)).First();
        }

        /// <summary>Picks one element, or null when the pick is cancelled.</summary>
        public static Reference PickReference(UIDocument ui, ISelectionFilter filter, string prompt)
        {
            try
            {
                return ui.Selection.PickObject(ObjectType.Element, filter, prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>"Duct 123456 (300x200)" for the log.</summary>
        public static string DescribeConnector(Element element, Connector connector)
        {
            string size = connector.Shape == ConnectorProfileType.Round
                ? "D" + UnitConversion.FromInternalMillimeters(connector.Radius * 2).ToString("0")
                : connector.Shape == ConnectorProfileType.Invalid
                    ? "?" : UnitConversion.FromInternalMillimeters(connector.Width).ToString("0") + "x" + UnitConversion.FromInternalMillimeters(connector.Height).ToString("0");
            return $"{element.Category?.Name} {element.Id.Value} ({size})";
        }

        /// <summary>Lets only elements with a connector that matches the predicate be picked.</summary>
        public sealed class ConnectorSelectionFilter : ISelectionFilter
        {
            private readonly Func<Connector, bool> _predicate;

            public ConnectorSelectionFilter(Func<Connector, bool> predicate)
            {
                _predicate = predicate;
            }

            public bool AllowElement(Element e) => EnumerateConnectors(e).Any(_predicate);
            /// <summary>
            /// Every reference is accepted because the element test above already decides which
            /// picks are allowed.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => true;
        }
    }
}
