using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace Commands;

/// <summary>
/// Opens the size panel on a Fast Window or on any other window, so it can be set to
/// another size: change the size and press Apply.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class EditWindowCommand : RevitCommandBase
{
    private const string Caption = "Fast Window";

    public DoorAction EditSettings;

    /// <summary>
    /// Matches any family instance in the Windows category, not only Fast Window families; the
    /// selection filter below uses it, so other windows stay pickable too.
    /// </summary>
    public static bool IsFastWindowInstance(Element e) =>
        e is FamilyInstance && e.Category is { } && e.Category.Id.Value == (long)BuiltInCategory.OST_Windows;

    /// <summary>
    /// Fills the shared panel state before loading sizes, so the panel shows this window and its
    /// host wall; a stale preview or state from an earlier edit is cleared first.
    /// </summary>
    public static void EditWindow(Document doc, FamilyInstance instance)
    {
        var sizes = WindowHelpers.ReadWindowSizes(instance, out bool isFastWindow);
        var host = instance.Host as Wall;
        PanelController.pendingPreview = null;
        PanelController.pendingState = null;
        PanelController.secondaryElementId = instance.Id;
        PanelController.primaryElementId = host?.Id;
        PanelController.originPoint = instance.FacingOrientation;
        PanelController.isAligned = true;
        // Only Fast Window families are locked and carry a design key; other families get a null
        // message.
        PanelController.isLocked = isFastWindow;
        PanelController.statusMessage = isFastWindow ? sizes.DesignKey : null;
        Log.Info(
            $"{Caption}: Edit Window {instance.Id.Value} '{instance.Symbol.FamilyName} : {instance.Symbol.Name}' " +
            $"({(isFastWindow ? "a Fast Window family" : "another family")}): {sizes}");
        // The wall width is passed in millimetres; a window without a wall host falls back to 200
        // mm.
        PanelController.CurrentWindow()?.LoadSizes(sizes, isFastWindow,
            host != null ? UnitConversion.FromInternalMillimeters(host.Width) : 200d);
        PanelController.SendMessage(isFastWindow
            ? "Editing " + instance.Symbol.FamilyName + " : " + instance.Symbol.Name + ". Change it, then Apply."
            : "Editing " + instance.Symbol.FamilyName + " (not a Fast Window): Width, Height, sill and the name only.", true);
    }

    public sealed class WindowSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => IsFastWindowInstance(e);

        /// <summary>
        /// Only whole elements can be picked, never references or faces.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
