using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Commands;
using DoorGeometry;

namespace Commands
{
    /// <summary>Edit Door: uses the selected door, or asks for one, opens the door panel and edits the door.</summary>
    [Transaction(TransactionMode.Manual)]
    public class EditDoorCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            // The first selected family instance in the Doors category is used; only when there is
            // none does the user pick.
            FamilyInstance door = uidoc.Selection.GetElementIds()
                .Select(id => uidoc.Document.GetElement(id))
                .OfType<FamilyInstance>()
                .FirstOrDefault(f => f.Category != null && RevitHelpers.GetIdValue(f.Category) == (long)BuiltInCategory.OST_Doors);
            if (door == null)
            {
                try
                {
                    // The cast assumes the door filter only accepts family instances.
                    door = (FamilyInstance)uidoc.Document.GetElement(uidoc.Selection.PickObject(ObjectType.Element,
                        new FastDoorEditCommand.DoorSelectionFilter(), "Edit Door  ·  Click the door to edit (Esc to stop)"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // The door panel is opened before the door is handed over for editing.
            DoorPanelController.Open(app, true);
            FastDoorEditCommand.EditDoor(uidoc.Document, door);
            return Result.Succeeded;
        }
    }
}
