using System.Linq;
using Accounts;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DoorGeometry;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Services;
using App.Commands;
using Commands;
using WindowGeometry;

namespace Commands
{
	// Edit a door (the Fast Door family or any other): the door panel is preloaded with its size so
	// you can change it and Apply.
	[Transaction(TransactionMode.Manual)]
	public class FastDoorEditCommand : RevitCommandBase
	{
		private const string ToolName = "Fast Door";
		private const double Tolerance = 0.005;
		private const int Limit = 600000;

		public DoorAction Settings;

		// Click one door in the active view; Esc cancels.
		private static Result PickAndEditDoor(UIDocument uiDocument)
		{
			Document document = uiDocument.Document;
			Reference reference;
			try
			{
				// PickObject throws OperationCanceledException when the user presses Esc, so the
				// cancel path returns Cancelled instead of letting the exception escape the
				// command.
				reference = uiDocument.Selection.PickObject(ObjectType.Element, new DoorSelectionFilter(), "Fast Door  ·  Click the door to edit (Esc to stop)");
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				return Result.Cancelled;
			}
			// The cast is only sound because DoorSelectionFilter admits FamilyInstance elements
			// alone.
			EditDoor(document, (FamilyInstance)document.GetElement(reference));
			return Result.Succeeded;
		}

		// Preload the door panel with the door: its own size + Door Type when it is a Fast Door,
		// otherwise its Width / Height and the name only.
		public static void EditDoor(Document document, FamilyInstance door)
		{
			DoorSizes doorSizes = FastDoorTools.ReadDoorSizes(door, out var isFastDoor);
			// Host is not always a Wall, so wall may be null; the selected element id and wall
			// width both fall back for that case.
			Wall wall = door.Host as Wall;
			DoorPanelController.dlh = null;
			DoorPanelController.selectedTypeId = door.Id;
			DoorPanelController.dlk = null;
			DoorPanelController.selectedElementId = wall?.Id;
			DoorPanelController.selectedPoint = door.FacingOrientation;
			DoorPanelController.isSnapped = true;
			DoorPanelController.isPreviewing = isFastDoor;
			// Without a host wall the panel gets a 150 mm wall width; otherwise the wall's width
			// is converted from internal units to millimetres.
			double wallWidth = ((wall != null) ? UnitConversion.FromInternalMillimeters(wall.Width) : 150.0);
			Log.Info($"{"Fast Door"}: Edit Door {RevitHelpers.GetIdValue(door.Id)} '{door.Symbol.FamilyName} : {door.Symbol.Name}' ({(isFastDoor ? "a Fast Door family" : "another family: Width / Height and the name only")}): {doorSizes}");
			// Only a Fast Door carries a design key; other families clear doorKind so stale values
			// from an earlier edit are not kept.
			DoorPanelController.doorKind = (isFastDoor ? doorSizes.DesignKey : null);
			DoorPanelController.Panel()?.A(doorSizes, isFastDoor, wallWidth);
			DoorPanelController.SendInput(isFastDoor ? ("Editing " + door.Symbol.FamilyName + " : " + door.Symbol.Name + ". Change it, then Apply.") : ("Editing " + door.Symbol.FamilyName + " (not a Fast Door): Width, Height and the name only."), true);
		}

		// The name of the first loaded linked model that has a wall near a point.
		private static string FindLinkNameAt(Document document, XYZ point)
		{
			// Search half-size is 1000 mm, so the box around the point is 2 m on each side.
			double range = UnitConversion.ToInternalMillimeters(1000.0);
			foreach (RevitLinkInstance item in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
			{
				Document linkDocument = item.GetLinkDocument();
				// Unloaded links have no document and are skipped.
				if (linkDocument == null)
				{
					continue;
				}
				// The point is in host coordinates; the inverse of the link's total transform
				// brings it into the link's own coordinates before the box test.
				XYZ localPoint = item.GetTotalTransform().Inverse.OfPoint(point);
				Outline outline = new Outline(localPoint - new XYZ(range, range, range), localPoint + new XYZ(range, range, range));
				if (new FilteredElementCollector(linkDocument).OfClass(typeof(Wall)).WherePasses(new BoundingBoxIntersectsFilter(outline))
					.Any())
				{
					return item.Name;
				}
			}
			// Null means no loaded link has a wall whose bounding box meets the box around the
			// point.
			return null;
		}

		public sealed class DoorSelectionFilter : ISelectionFilter
		{
			public bool AllowElement(Element element)
			{
				if (element is FamilyInstance && element.Category != null)
				{
					// Only family instances whose category id matches this value are pickable.
					return RevitHelpers.GetIdValue(element.Category) == -2000023L;
				}
				return false;
			}

			public bool AllowReference(Reference reference, XYZ position)
			{
				// Returning false makes the filter accept whole elements only, never sub-element
				// references.
				return false;
			}
		}

		private sealed class StraightWallSelectionFilter : ISelectionFilter
		{
			public bool AllowElement(Element element)
			{
				Wall wall = element as Wall;
				if (wall != null && wall.WallType.Kind == WallKind.Basic)
				{
					// Only basic walls with a straight location line pass; curved, stacked and
					// curtain walls are rejected.
					return (wall.Location as LocationCurve)?.Curve is Line;
				}
				return false;
			}

			public bool AllowReference(Reference reference, XYZ position)
			{
				return false;
			}
		}
	}
}
namespace FamilyTransfer
{
	[Transaction(TransactionMode.Manual)]
	public class FittingKindZeroCommand : FittingCommandBase
	{
		protected override MepKind GetFittingKind()
		{
			return MepKind.Pipe;
		}
	}

	[Transaction(TransactionMode.Manual)]
	public class FittingKindOneCommand : FittingCommandBase
	{
		protected override MepKind GetFittingKind()
		{
			return MepKind.RoundDuct;
		}
	}

	[Transaction(TransactionMode.Manual)]
	public class FittingKindTwoCommand : FittingCommandBase
	{
		protected override MepKind GetFittingKind()
		{
			return MepKind.Conduit;
		}
	}

	[Transaction(TransactionMode.Manual)]
	public class FittingKindThreeCommand : FittingCommandBase
	{
		protected override MepKind GetFittingKind()
		{
			return MepKind.RectangularDuct;
		}
	}

	[Transaction(TransactionMode.Manual)]
	public class FittingKindFourCommand : FittingCommandBase
	{
		protected override MepKind GetFittingKind()
		{
			return MepKind.CableTray;
		}
	}
}
