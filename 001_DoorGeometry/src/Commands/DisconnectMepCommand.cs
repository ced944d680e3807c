using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WindowGeometry;

namespace Commands
{
    /// <summary>
    /// Disconnects an MEP end: breaks every connection at the connector you click near.
    ///
    /// A connector may be joined to several others, so all of them are disconnected at once.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DisconnectMepCommand : RevitCommandBase
    {
        private const string CommandName = "Disconnect MEP";

        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = ui.Document;

            // A connector counts only when it has a peer on another element; a link to an MEP
            // system alone does not make it pickable.
            Func<Connector, bool> hasWire = connector => ConnectorHelper.GetConnectedPeers(connector).Count > 0;
            // Holds no connector state, so one instance serves every pick in this command.
            var filter = new ConnectorHelper.ConnectorSelectionFilter(hasWire);
            int count = 0;
            while (true)
            {
                Reference picked = ConnectorHelper.PickReference(ui, filter,
                    (count > 0 ? count + " disconnected. " : "") + CommandName + ": click near the end to disconnect (Esc to finish)");
                if (picked == null)
                {
                    break;
                }

                Element element = doc.GetElement(picked);
                // The same predicate as the filter, so the nearest connector chosen is one that
                // actually has a peer to break.
                Connector connector = ConnectorHelper.FindNearestConnector(element, picked.GlobalPoint, hasWire);
                if (connector == null)
                {
                    // No connected end was found near the click: say so rather than ignore the click.
                    TaskDialog.Show(CommandName, "Click nearer the end to disconnect (in a 3D view if Revit gives no click point here).");
                    continue;
                }

                // The peer list is taken before disconnecting, so the log below can still name
                // every element that was detached.
                List<Connector> wires = ConnectorHelper.GetConnectedPeers(connector);
                using (Transaction t = new Transaction(doc, "TormeTia: " + CommandName))
                {
                    t.Start();
                    // All peers go in one transaction, so one undo restores every connection of
                    // this end.
                    foreach (Connector wire in wires) connector.DisconnectFrom(wire);
                    t.Commit();
                }

                count++;
                Log.Info($"{CommandName}: {ConnectorHelper.DescribeConnector(element, connector)} from {string.Join(", ", wires.Select(w => ConnectorHelper.DescribeConnector(w.Owner, w)))}");
            }

            Log.Info($"{CommandName}: {count} disconnected");
            return count > 0 ? Result.Succeeded : Result.Cancelled;
        }
    }
}
