/*
 * Lets the user join pairs of open MEP ends in a loop. The first pick stays fixed. The second
 * element is turned so its end faces the first, twisted to line up rectangular sides, then moved
 * onto it: either straight onto it and connected, or moved out by a gap and joined by a transition
 * fitting when the sizes differ. Each pair runs in its own transaction. Connect returns null on
 * success or a message that the loop shows before asking for the next pair. The isOpenEnd
 * predicate is shared by the pick filter and the nearest-connector search, so both agree on which
 * ends count.
 */
using System;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using App.Commands;
using DoorGeometry;
using WindowGeometry;

namespace Commands
{
	/// <summary>
	/// Connect MEP: click A and B near their open ends; B is turned and moved
	/// onto A and connected, or a transition is placed between different sizes.
	/// </summary>
	[TransactionAttribute(TransactionMode.Manual)]
	public class ConnectMepCommand : RevitCommandBase
	{
		private const string CommandName = "Connect MEP";

		protected override Result ExecuteCore(UIApplication uiapp)
		{
			UIDocument uidoc = uiapp.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
			Document doc = uidoc.Document;
			// An open end is an End-type connector with no connected peers; the same test decides
			// both what can be clicked and which connector is chosen near the click.
			Func<Connector, bool> isOpenEnd = c => c.ConnectorType == ConnectorType.End && ConnectorHelper.GetConnectedPeers(c).Count == 0;
			var filter = new ConnectorHelper.ConnectorSelectionFilter(isOpenEnd);

			int connected = 0;
			while (true)
			{
				// The prompt carries the running count, for example "2 connected. " after two
				// successful pairs.
				string prefix = connected > 0 ? connected.ToString() + " connected. " : "";
				Reference first = ConnectorHelper.PickReference(uidoc, filter, prefix + "Connect MEP: click A near its open end (A stays; Esc to finish)");
				// A null first pick ends the whole session.
				if (first == null)
					break;

				Reference second = ConnectorHelper.PickReference(uidoc, filter, "Connect MEP: click B near its open end (B moves to A; Esc to start again)");
				// A null second pick connects nothing and loops back to asking for A.
				if (second != null)
				{
					string error = Connect(doc, first, second, isOpenEnd);
					if (error == null)
					{
						connected++;
					}
					else
					{
						Log.Info("Message to the user: " + error);
						TaskDialog.Show(CommandName, error);
					}
				}
			}

			Log.Info($"{CommandName}: {connected} connected");
			// Cancelled is returned when no pair was connected, even if errors were shown.
			return connected > 0 ? Result.Succeeded : Result.Cancelled;
		}

		private static string Connect(Document doc, Reference refA, Reference refB, Func<Connector, bool> isOpenEnd)
		{
			Element elemA = doc.GetElement(refA);
			Element elemB = doc.GetElement(refB);
			// Clicking the same element twice is rejected before any connector search.
			if (elemA.Id == elemB.Id)
				return "Click two different elements.";

			// The click point picks the open connector nearest to where each element was clicked;
			// a null from either search returns the hint below.
			Connector connA = ConnectorHelper.FindNearestConnector(elemA, refA.GlobalPoint, isOpenEnd);
			Connector connB = ConnectorHelper.FindNearestConnector(elemB, refB.GlobalPoint, isOpenEnd);
			if (connA == null || connB == null)
				return "Click nearer an open end (in a 3D view if Revit gives no click point here).";

			if (connA.Domain != connB.Domain)
				return "The two ends are of different kinds (" + connA.Domain.ToString() + ", " + connB.Domain.ToString() + "): connect a pipe to a pipe, a duct to a duct.";

			// Ends count as the same size when they share a shape and differ by less than 0.5 mm:
			// round shapes compare radius, all other shapes compare width and height.
			double tolerance = UnitConversion.ToInternalMillimeters(0.5);
			bool sameSize = connA.Shape == connB.Shape
				&& (connA.Shape == ConnectorProfileType.Round
					? Math.Abs(connA.Radius - connB.Radius) < tolerance
					: Math.Abs(connA.Width - connB.Width) < tolerance && Math.Abs(connA.Height - connB.Height) < tolerance);

			Log.Info(string.Format("{0}: A {1} at {2}, B {3} at {4}, {5:0} mm apart{6}",
				CommandName,
				ConnectorHelper.DescribeConnector(elemA, connA),
				BeamSectionHelpers.FormatPointMm(connA.Origin),
				ConnectorHelper.DescribeConnector(elemB, connB),
				BeamSectionHelpers.FormatPointMm(connB.Origin),
				UnitConversion.FromInternalMillimeters(connA.Origin.DistanceTo(connB.Origin)),
				sameSize ? "" : ", other sizes: a transition"));

			using (Transaction trans = new Transaction(doc, "TormeTia: Connect MEP"))
			{
				trans.Start();
				try
				{
					// BasisZ points out of each end, so B must end up pointing along facing, the
					// reverse of A's direction.
					XYZ dirA = connA.CoordinateSystem.BasisZ;
					XYZ dirB = connB.CoordinateSystem.BasisZ;
					XYZ facing = -dirA;
					double angle = dirB.AngleTo(facing);
					// B is turned about an axis through its own connector origin by the angle
					// between its direction and facing.
					if (angle > 1e-06)
					{
						XYZ axis = dirB.CrossProduct(facing);
						// A zero cross product with a nonzero angle means the ends already point
						// the same way (about 180 degrees off), so any perpendicular axis serves.
						if (axis.GetLength() < 1e-09)
							axis = GetPerpendicular(dirB);
						ElementTransformUtils.RotateElement(doc, elemB.Id, Line.CreateUnbound(connB.Origin, axis.Normalize()), angle);
						doc.Regenerate();
						// The connector read before the turn holds old geometry, so it is fetched
						// again by id after Regenerate.
						connB = RefreshConnector(elemB, connB);
					}

					if (connA.Shape == ConnectorProfileType.Rectangular && connB.Shape == ConnectorProfileType.Rectangular)
					{
						XYZ sideA = connA.CoordinateSystem.BasisX;
						XYZ sideB = connB.CoordinateSystem.BasisX;
						// Signed angle from B's side to A's side about facing, built from sine and
						// cosine. For example, sideB along X, sideA along Y and facing along Z
						// give cross Z, sine 1 and cosine 0, so twist is 90 degrees.
						double twist = Math.Atan2(sideB.CrossProduct(sideA).DotProduct(facing), sideB.DotProduct(sideA));
						if (Math.Abs(twist) > 1e-06)
						{
							ElementTransformUtils.RotateElement(doc, elemB.Id, Line.CreateUnbound(connB.Origin, facing), twist);
							doc.Regenerate();
							connB = RefreshConnector(elemB, connB);
						}
					}

					// The gap leaves room for a transition. A 200 mm round end gives size 200 and
					// 2×200 = 400 mm, above the 300 mm floor; a 100 mm end gets the 300 mm floor.
					double gap = 0d;
					if (!sameSize)
					{
						double size = Math.Max(GetConnectorSize(connA), GetConnectorSize(connB));
						gap = Math.Max(UnitConversion.ToInternalMillimeters(300d), 2d * size);
					}

					// dirA was taken before the turns and A never moves, so B's origin lands on
					// A's origin, plus the gap along A's outward direction.
					ElementTransformUtils.MoveElement(doc, elemB.Id, connA.Origin + dirA * gap - connB.Origin);
					doc.Regenerate();
					connB = RefreshConnector(elemB, connB);

					if (sameSize)
					{
						connA.ConnectTo(connB);
					}
					else if (doc.Create.NewTransitionFitting(connA, connB) == null)
					{
						trans.RollBack();
						return "Revit placed no transition between these sizes: check the type's routing preferences.";
					}

					trans.Commit();
					// The logged angle is the first turn only; any twist is not included.
					Log.Info(string.Format("{0}: B turned {1:0.#} deg and moved onto A, {2}",
						CommandName, angle * 180d / Math.PI, sameSize ? "connected" : "transition placed"));
					return null;
				}
				catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
					|| ex is Autodesk.Revit.Exceptions.ArgumentException
					|| ex is Autodesk.Revit.Exceptions.InvalidOperationException)
				{
					// Rollback is attempted only while the transaction is still open, because the
					// exception may come after it ended.
					if (trans.HasStarted() && !trans.HasEnded())
						trans.RollBack();
					Log.Warn("Connect MEP: Revit refused: " + ex.Message);
					return "Revit could not connect these ends: " + ex.Message + "\n\nNothing was changed.";
				}
			}
		}

		private static Connector RefreshConnector(Element element, Connector connector)
		{
			// If no connector with the same id is found, the old object is returned unchanged.
			return ConnectorHelper.EnumerateConnectors(element).FirstOrDefault(c => c.Id == connector.Id) ?? connector;
		}

		private static double GetConnectorSize(Connector connector)
		{
			// Rectangular and other shapes use their larger side, round ones the diameter.
			if (connector.Shape != ConnectorProfileType.Round)
				return Math.Max(connector.Width, connector.Height);
			return connector.Radius * 2d;
		}

		private static XYZ GetPerpendicular(XYZ direction)
		{
			// The reference axis is chosen so it is not nearly parallel to the direction: X when
			// the direction is within about 25 degrees of vertical (|Z| ≥ 0.9), Z otherwise, so
			// the cross product is never near zero.
			if (!(Math.Abs(direction.Z) < 0.9))
				return direction.CrossProduct(XYZ.BasisX);
			return direction.CrossProduct(XYZ.BasisZ);
		}
	}
}
