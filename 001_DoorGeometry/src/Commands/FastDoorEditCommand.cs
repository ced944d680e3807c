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

		/// <summary>
		/// Runs the door panel's request: Pick scans a door (or, editing, picks the door to edit),
		/// Apply makes the door of the panel's sizes in the scanned wall (or, editing, gives the door
		/// a type of those sizes), FlipFacing / FlipHand flip the last door, Finish (Done) forgets it.
		/// </summary>
		protected override Result ExecuteCore(UIApplication app)
		{
			UIDocument uiDocument = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
			DoorPanelController.SetState(Settings);
			switch (Settings)
			{
				case DoorAction.Pick:
					return DoorPanelController.Panel?.IsSyncing == true ? PickAndEditDoor(uiDocument) : ScanDoor(uiDocument);
				case DoorAction.Apply:
					return ApplyDoor(uiDocument.Document);
				case DoorAction.FlipFacing:
				case DoorAction.FlipHand:
					DoorPanelController.SendInput(FastDoorTools.FlipDoorFacingOrHand(uiDocument.Document, DoorPanelController.selectedTypeId, Settings == DoorAction.FlipFacing), false);
					return Result.Succeeded;
				case DoorAction.Finish:
					DoorPanelController.selectedTypeId = null;
					DoorPanelController.SendInput("Done.", true);
					return Result.Succeeded;
				default:
					return Result.Cancelled;
			}
		}

		// Scan: two clicks on the frame's outer corners (bottom, then the opposite top) read the
		// opening from the scan; its sizes go to the panel and its wall is kept for Apply.
		private static Result ScanDoor(UIDocument uiDocument)
		{
			Document document = uiDocument.Document;
			TormeTia.Revit.Infrastructure.FitSettings settings = TormeTia.Revit.Infrastructure.FitSettings.Load();
			System.Collections.Generic.List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(document, uiDocument.ActiveView);
			if (clouds.Count == 0)
			{
				throw new UtilityException("The current view shows no point cloud. Open a view where the scan is visible.");
			}
			XYZ low;
			XYZ high;
			using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uiDocument, clouds, settings))
			{
				low = PipeFitPicker.PickFitPoint(uiDocument, clouds, settings, ToolName + "  ·  Click the frame's outer corner at the bottom (Esc to stop)", 1, session);
				high = PipeFitPicker.PickFitPoint(uiDocument, clouds, settings, ToolName + "  ·  Click the opposite outer corner at the top (Esc to stop)", 2, session);
			}
			Vector3D first = PipeFitPicker.ToMetres(low);
			Vector3D second = PipeFitPicker.ToMetres(high);
			BoxFitting.WindowFrame frame = BoxFitting.DoorFinder.FindDoor(first, second, PipeFitPicker.CreateSampler(clouds, settings)(first, second, (second - first).Length() / 2.0 + 0.5));
			Log.Info(ToolName + ": " + frame + (frame.Notes.Count > 0 ? " | " + string.Join(" | ", frame.Notes) : ""));
			if (!frame.IsValid)
			{
				throw new UtilityException(frame.Reason);
			}
			// The host is the straight basic wall nearest the opening's centre in plan, within its
			// thickness; failing that, a wall there in a loaded link is refused by the link's name,
			// else the user picks it.
			XYZ centre = (low + high) / 2.0;
			Wall wall = WindowGeometry.WindowHelpers.FindWallAt(document, centre, UnitConversion.ToInternalMillimeters(100.0))
				?? (FindLinkNameAt(document, centre) is string link ? throw new UtilityException("The wall at the door is in the linked model '" + link + "': a door goes in a wall of this model. Draw the wall here first.")
				: (Wall)document.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new StraightWallSelectionFilter(), ToolName + "  ·  Click the wall the door goes in (Esc to stop)")));
			Line line = (Line)((LocationCurve)wall.Location).Curve;
			DoorSizes sizes = new DoorSizes
			{
				Width = Math.Round(frame.ClearWidth * 1000.0),
				Height = Math.Round(frame.ClearHeight * 1000.0),
				RoughWidth = Math.Round(frame.OuterWidth * 1000.0),
				RoughHeight = Math.Round(frame.OuterHeight * 1000.0)
			};
			DoorPanelController.selectedTypeId = null;
			DoorPanelController.selectedHostId = wall.Id;
			DoorPanelController.selectedElementId = wall.Id;
			// The door goes on the wall's centre line below the opening's centre, at the bottom click.
			XYZ onLine = line.Project(new XYZ(centre.X, centre.Y, line.GetEndPoint(0).Z)).XYZPoint;
			DoorPanelController.selectedLocation = new XYZ(onLine.X, onLine.Y, low.Z);
			DoorPanelController.selectedPoint = PipeFitPicker.ToModel(frame.Normal).Normalize();
			DoorPanelController.isSnapped = true;
			// The scan reads only the opening: the panel's design boxes stay as the user set them, as the window scan keeps its.
			DoorPanelController.Panel?.LoadDoor(sizes, false, UnitConversion.FromInternalMillimeters(wall.Width), true);
			DoorPanelController.SendInput(ToolName + ": " + sizes.Width + " x " + sizes.Height + " mm read from the scan in wall " + RevitHelpers.GetIdValue(wall.Id) + ". Check the sizes, then Apply.", true);
			return Result.Succeeded;
		}

		// Apply: editing, the door gets a type of the panel's sizes; else the door of those sizes
		// is made (its family found or built) and placed in the scanned wall, flipped as shown.
		private static Result ApplyDoor(Document document)
		{
			DoorSizes sizes = DoorPanelController.Panel?.CurrentDoorSizes ?? throw new UtilityException("The panel's sizes do not read: correct them first.");
			if (DoorPanelController.selectedTypeId != null && document.GetElement(DoorPanelController.selectedTypeId) is FamilyInstance edited)
			{
				DoorPanelController.SendInput(ApplyEdit(document, edited, sizes), true);
				return Result.Succeeded;
			}
			Wall wall = (DoorPanelController.selectedHostId == null ? null : document.GetElement(DoorPanelController.selectedHostId) as Wall)
				?? throw new UtilityException("Scan the door first: its wall is not known.");
			DoorFrameModel model = new DoorFrameModel { Sizes = sizes, DefaultWallThickness = UnitConversion.FromInternalMillimeters(wall.Width) };
			FamilySymbol symbol = DoorBuilder.FindOrCreateDoorSymbol(document, model, out string outcome);
			FamilyInstance door;
			using (Transaction transaction = new Transaction(document, "TormeTia: Fast Door"))
			{
				transaction.Start();
				if (!symbol.IsActive)
				{
					symbol.Activate();
				}
				door = document.Create.NewFamilyInstance(DoorPanelController.selectedLocation, symbol, wall, document.GetElement(wall.LevelId) as Level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
				transaction.Commit();
			}
			FastDoorTools.FlipDoor(document, door, sizes, DoorPanelController.selectedPoint);
			DoorPanelController.selectedTypeId = door.Id;
			Log.Info(ToolName + ": door " + RevitHelpers.GetIdValue(door.Id) + " '" + symbol.FamilyName + " : " + symbol.Name + "' (" + outcome + ")");
			DoorPanelController.SendInput("✓ Door " + RevitHelpers.GetIdValue(door.Id) + ": " + symbol.Name + " (" + outcome + ").", true);
			return Result.Succeeded;
		}

		// Apply while editing: the same design (or a door of another family) gets a type of the sizes in
		// its family; another design of a Fast Door goes onto a type of that design's family, found or
		// built (the type change keeps its facing and hand).
		internal static string ApplyEdit(Document document, FamilyInstance edited, DoorSizes sizes)
		{
			if (DoorPanelController.doorKind == null || DoorPanelController.doorKind == sizes.DesignKey)
			{
				return "✓ Door " + RevitHelpers.GetIdValue(edited.Id) + " is now '" + FastDoorTools.EditDoorType(document, edited, sizes).Name + "'.";
			}
			DoorFrameModel model = new DoorFrameModel { Sizes = sizes, DefaultWallThickness = edited.Host is Wall wall ? UnitConversion.FromInternalMillimeters(wall.Width) : 150.0 };
			FamilySymbol symbol = DoorBuilder.FindOrCreateDoorSymbol(document, model, out string outcome);
			using (Transaction transaction = new Transaction(document, "TormeTia: Edit Door"))
			{
				transaction.Start();
				if (!symbol.IsActive)
				{
					symbol.Activate();
				}
				edited.ChangeTypeId(symbol.Id);
				transaction.Commit();
			}
			DoorPanelController.doorKind = sizes.DesignKey;
			return "✓ Door " + RevitHelpers.GetIdValue(edited.Id) + " is now '" + symbol.Name + "' of a new family, " + symbol.FamilyName + " (" + outcome + ").";
		}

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
			DoorPanelController.selectedHostId = null;
			DoorPanelController.selectedTypeId = door.Id;
			DoorPanelController.selectedLocation = null;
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
			DoorPanelController.Panel?.LoadDoor(doorSizes, isFastDoor, wallWidth);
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
