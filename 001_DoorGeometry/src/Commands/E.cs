/*
 * Two Revit commands that open the library panel. The first only opens it, passing false. The
 * second finds one window instance, either from the current selection or by asking the user to
 * click one. It then opens the panel with true and passes the instance to
 * EditWindowCommand.EditWindow.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Commands;

/// <summary>
/// Opens the library panel.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class OpenValveLibraryCommand : global::App.Commands.RevitCommandBase
{
    protected override global::Autodesk.Revit.UI.Result ExecuteCore(global::Autodesk.Revit.UI.UIApplication uiApp)
    {
        global::WindowGeometry.PanelController.Open(uiApp, false);
        return global::Autodesk.Revit.UI.Result.Succeeded;
    }
}

/// <summary>
/// Edit Window: edits the selected window, or, when none is selected, a window clicked in the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class EditWindowCommand2 : global::App.Commands.RevitCommandBase
{
    protected override global::Autodesk.Revit.UI.Result ExecuteCore(global::Autodesk.Revit.UI.UIApplication uiApp)
    {
        var uiDoc = uiApp.ActiveUIDocument ?? throw new global::App.Commands.UtilityException("Open a project first.");
        // Takes the first selected element that is a FamilyInstance and passes
        // EditWindowCommand.IsFastWindowInstance. Any other selected elements are ignored.
        global::Autodesk.Revit.DB.FamilyInstance window = (from candidate in uiDoc.Selection.GetElementIds().Select(delegate (global::Autodesk.Revit.DB.ElementId id)
                                {
                                    return uiDoc.Document.GetElement(id);
                                }).OfType<global::Autodesk.Revit.DB.FamilyInstance>() where EditWindowCommand.IsFastWindowInstance(candidate) select candidate).FirstOrDefault();
        if (window == null)
        {
            try
            {
                // The pick is limited by EditWindowCommand.WindowSelectionFilter, and the picked
                // element is cast straight to FamilyInstance.
                window = (global::Autodesk.Revit.DB.FamilyInstance)uiDoc.Document.GetElement(uiDoc.Selection.PickObject(
                    global::Autodesk.Revit.UI.Selection.ObjectType.Element, new EditWindowCommand.WindowSelectionFilter(), "Edit Window  ·  Click the window to edit (Esc to stop)"));
            }
            catch (global::Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Esc ends the command as Cancelled, before the panel is opened.
                return global::Autodesk.Revit.UI.Result.Cancelled;
            }
        }
        // The panel is opened before the window is handed over, with true where the library
        // command passes false.
        global::WindowGeometry.PanelController.Open(uiApp, true);
        EditWindowCommand.EditWindow(uiDoc.Document, window);
        return global::Autodesk.Revit.UI.Result.Succeeded;
    }
}
