using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using DoorGeometry;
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
    /// Runs the window panel's request: Load reads the opening clicked in the scan, Apply makes the window of
    /// the panel's sizes in that wall (or, editing, gives the window a type of those sizes), Finish ends the
    /// edit, FlipFacing / FlipHand flip the last window.
    /// </summary>
    protected override Autodesk.Revit.UI.Result ExecuteCore(Autodesk.Revit.UI.UIApplication uiApp)
    {
        var uiDoc = uiApp.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
        var document = uiDoc.Document;
        PanelController.SetMode(EditSettings);
        try
        {
            switch (EditSettings)
            {
                case DoorAction.Load:
                    var sizes = PanelController.CurrentWindow()?.BuildWindowSizes ?? new WindowSizes();
                    var wall = LoadOpening(uiDoc, sizes);
                    PanelController.CurrentWindow()?.LoadSizes(sizes, true, UnitConversion.FromInternalMillimeters(wall.Width));
                    PanelController.SendMessage(Caption + ": " + sizes.RoughWidth + " x " + sizes.RoughHeight + " mm read from the scan in wall " + RevitHelpers.GetIdValue(wall.Id) + ". Check the sizes, then make the window.", true);
                    return Autodesk.Revit.UI.Result.Succeeded;
                case DoorAction.Apply:
                    var wanted = PanelController.CurrentWindow()?.BuildWindowSizes ?? throw new UtilityException("The panel's sizes do not read: correct them first.");
                    if (PanelController.secondaryElementId != null && document.GetElement(PanelController.secondaryElementId) is FamilyInstance edited)
                    {
                        PanelController.SendMessage(ApplyEdit(document, edited, wanted), true);
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    var host = (PanelController.pendingPreview == null ? null : document.GetElement(PanelController.pendingPreview) as Wall)
                        ?? throw new UtilityException("Load the opening from the scan first: its wall is not known.");
                    var window = PlaceWindow(document, wanted, host, PanelController.pendingState, PanelController.originPoint, out var outcome);
                    PanelController.secondaryElementId = window.Id;
                    PanelController.SendMessage("✓ Window " + RevitHelpers.GetIdValue(window.Id) + ": " + window.Symbol.Name + " (" + outcome + ").", true);
                    return Autodesk.Revit.UI.Result.Succeeded;
                case DoorAction.FlipFacing:
                case DoorAction.FlipHand:
                    if (PanelController.secondaryElementId == null || document.GetElement(PanelController.secondaryElementId) is not FamilyInstance last)
                        throw new UtilityException("There is no window to flip yet.");
                    var flipped = PanelController.CurrentWindow()?.BuildWindowSizes ?? WindowHelpers.ReadWindowSizes(last, out _);
                    WindowHelpers.FlipWindow(document, last, flipped, PanelController.originPoint);
                    return Autodesk.Revit.UI.Result.Succeeded;
                case DoorAction.Finish:
                    PanelController.secondaryElementId = null;
                    PanelController.SendMessage("Done.", true);
                    return Autodesk.Revit.UI.Result.Succeeded;
                default:
                    return Autodesk.Revit.UI.Result.Cancelled;
            }
        }
        finally
        {
            PanelController.ClearMode();
        }
    }

    /// <summary>
    /// Load: one click on the opening in the scan; the opening found there gives the rough size and the sill,
    /// its wall is kept for Apply (with the point on the wall's line below the opening, and the facing). An
    /// opening that is in no straight wall is refused.
    /// </summary>
    internal static Wall LoadOpening(Autodesk.Revit.UI.UIDocument uiDoc, WindowSizes sizes)
    {
        var document = uiDoc.Document;
        var settings = TormeTia.Revit.Infrastructure.FitSettings.Load();
        var clouds = PipeFitPicker.GetPointCloudInstances(document, uiDoc.ActiveView);
        if (clouds.Count == 0)
            throw new UtilityException("The current view shows no point cloud. Open a view where the scan is visible.");
        XYZ click;
        using (var session = PipeFitPicker.StartPickSession(uiDoc, clouds, settings))
            click = PipeFitPicker.PickFitPoint(uiDoc, clouds, settings, Caption + "  ·  Click inside the window opening (Esc to stop)", 1, session);
        var at = PipeFitPicker.ToMetres(click);
        var found = BoxFitting.OpeningDetector.Detect(at, PipeFitPicker.CreateSampler(clouds, settings)(at, at, 2.5));
        Log.Info(Caption + ": opening " + (found.Found ? found.OpeningWidth.ToString("0.000") + " x " + found.OpeningHeight.ToString("0.000") + " m" : found.ProblemText) + " | " + string.Join(" | ", found.Notes));
        if (!found.Found)
            throw new UtilityException(found.ProblemText);
        var centre = PipeFitPicker.ToModel(found.OpeningCenter);
        var wall = WindowHelpers.FindHostWall(document, centre);
        var line = (Line)((LocationCurve)wall.Location).Curve;
        var level = document.GetElement(wall.LevelId) as Level;
        sizes.RoughWidth = Math.Round(found.OpeningWidth * 1000d);
        sizes.RoughHeight = Math.Round(found.OpeningHeight * 1000d);
        sizes.Width = sizes.RoughWidth - sizes.FrameLeft - sizes.FrameRight;
        sizes.Height = sizes.RoughHeight - sizes.FrameTop - sizes.FrameBottom;
        sizes.Sill = Math.Round(found.BottomZ * 1000d - UnitConversion.FromInternalMillimeters(level?.Elevation ?? 0d));
        var onLine = line.Project(new XYZ(centre.X, centre.Y, line.GetEndPoint(0).Z)).XYZPoint;
        PanelController.pendingPreview = wall.Id;
        PanelController.pendingState = new XYZ(onLine.X, onLine.Y, UnitConversion.ToInternalMeters(found.BottomZ));
        PanelController.originPoint = PipeFitPicker.ToModel(found.WallNormal).Normalize();
        PanelController.secondaryElementId = null;
        return wall;
    }

    /// <summary>
    /// The window of the sizes (its family found or built, a type per size and wall) placed in the wall at the
    /// point, turned to the facing.
    /// </summary>
    internal static FamilyInstance PlaceWindow(Document document, WindowSizes sizes, Wall wall, XYZ location, XYZ facing, out string outcome)
    {
        var symbol = WindowFamilies.FindOrCreateWindowType(document, sizes, UnitConversion.FromInternalMillimeters(wall.Width), out outcome);
        FamilyInstance window;
        using (var transaction = new Transaction(document, "TormeTia: Fast Window"))
        {
            transaction.Start();
            if (!symbol.IsActive) symbol.Activate();
            window = document.Create.NewFamilyInstance(location, symbol, wall, document.GetElement(wall.LevelId) as Level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            transaction.Commit();
        }
        WindowHelpers.FlipWindow(document, window, sizes, facing);
        Log.Info(Caption + ": window " + RevitHelpers.GetIdValue(window.Id) + " '" + symbol.FamilyName + " : " + symbol.Name + "' (" + outcome + ")");
        return window;
    }

    /// <summary>
    /// Apply while editing: the same design (or a window of another family) gets a type of the sizes in its
    /// family; another design of a Fast Window goes onto a type of that design's family, found or built (the
    /// type change keeps its facing and hand), and its sill is written.
    /// </summary>
    internal static string ApplyEdit(Document document, FamilyInstance edited, WindowSizes sizes)
    {
        if (PanelController.statusMessage == null || PanelController.statusMessage == sizes.DesignKey)
            return "✓ Window " + RevitHelpers.GetIdValue(edited.Id) + " is now '" + WindowHelpers.ApplyWindowSizes(document, edited, sizes).Name + "'.";
        var symbol = WindowFamilies.FindOrCreateWindowType(document, sizes, edited.Host is Wall wall ? UnitConversion.FromInternalMillimeters(wall.Width) : 200d, out var outcome);
        using (var transaction = new Transaction(document, "TormeTia: Edit Window"))
        {
            transaction.Start();
            if (!symbol.IsActive) symbol.Activate();
            edited.ChangeTypeId(symbol.Id);
            edited.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(UnitConversion.ToInternalMillimeters(sizes.Sill));
            transaction.Commit();
        }
        PanelController.statusMessage = sizes.DesignKey;
        return "✓ Window " + RevitHelpers.GetIdValue(edited.Id) + " is now '" + symbol.Name + "' of a new family, " + symbol.FamilyName + " (" + outcome + ").";
    }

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
