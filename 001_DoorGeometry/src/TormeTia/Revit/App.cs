/*
 * Plugs the add-in into Revit. OnStartup starts the host, license and update services, then builds
 * one ribbon tab of panels, split buttons and stacked buttons. Every push button comes from
 * Button<T>, which binds the button to a command class by full name and records its internal name
 * and one-line label in two static maps that CommandName and CommandText read. Two hosted modules
 * start inside their own try blocks, so a failure there is only logged and startup still returns
 * Succeeded. QuateRix gets its permission check and builder delegates before its own Startup.
 * OnShutdown stops QuateRix first, then Host.
 */
using System.Reflection;
using App.Commands;
using App.Imports;
using Autodesk.Revit.UI;
using Framing;

namespace TormeTia.Revit;

/// <summary>
/// Revit calls OnStartup when it loads the add-in and OnShutdown when it closes. The two static
/// maps below are filled during OnStartup and stay for the rest of the session.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Name of the ribbon tab. Every CreateRibbonPanel call below and RibbonSpacing.Apply receive
    /// it, so changing it moves all panels to another tab together. It is public and can be read
    /// from outside this class.
    /// </summary>
    public const string ProductName = "TormeTia";
    /// <summary>
    /// Shared ending of the Pick to tooltips for pipe, round duct, rect duct, conduit and cable
    /// tray. Each of those five joins it after its own first sentence, so editing it changes all
    /// five tooltips at once.
    /// </summary>
    private const string ClickTwice = "Click 2 points along it on the point cloud: it is created at once. Keep clicking for the next one; Esc to stop.";
    public const string TrademarkNotice = "Autodesk and Revit are registered trademarks of Autodesk, Inc. TormeTia is not affiliated with, endorsed by or sponsored by Autodesk, Inc.";

    /// <summary>
    /// Order matters in three places. The tab must exist before any panel is created. The services
    /// start before any button is made. RibbonSpacing runs after the last panel. Only the two
    /// module start-ups are wrapped in try/catch; an exception anywhere else leaves OnStartup
    /// without returning Succeeded.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        // Only ArgumentException is caught, so a repeated CreateRibbonTab for the same name does
        // not stop startup and the panels below join the existing tab. Any other exception still
        // leaves the method.
        try { application.CreateRibbonTab(ProductName); }        // the tab already exists
        catch (ArgumentException) { }
        // Host.Initialize runs before LicenseChecker.Start, because Start takes Host.EndpointUrl
        // and Host.ApiKey, which are read from Host at that moment.
        Host.Initialize(application.ControlledApplication.VersionNumber);
        LicenseChecker.Start(Host.EndpointUrl, Host.ApiKey);
        // This second license service is keyed on the Revit version number, like Host. The
        // QuateRix Allowed delegate set further down queries it through IsFeatureAllowed each time
        // that delegate is called.
        WindowGeometry.License.Start(application.ControlledApplication.VersionNumber);
        UpdateNotice.Start();

        // Path of this assembly on disk. Every PushButtonData gets it together with the command's
        // full type name, so Revit loads the command class from this same file when the button is
        // clicked.
        string file = Assembly.GetExecutingAssembly().Location;

        // The MEP panel gets six split buttons and then the single Fast Valve button. They appear
        // on the panel in the order they are added here.
        RibbonPanel panel = application.CreateRibbonPanel(ProductName, "MEP");

        // AddItem returns a RibbonItem. The cast to SplitButton holds because the data passed is
        // SplitButtonData. The first string is the item's identifier in the panel; the second is
        // the label under the drop-down.
        SplitButton pipe = (SplitButton)panel.AddItem(new SplitButtonData("PipeTools", "Pipe"));
        // False keeps the first button added (here Fast Pipe) on top of the drop-down; with true,
        // Revit would put the last button used on top. Every split button on this tab sets it the
        // same way right after it is created.
        pipe.IsSynchronizedWithCurrentItem = false;
        // Only the type argument decides which command class runs; the name, label, icons and
        // texts are only what the ribbon shows. A \n in the label breaks it onto two lines, and
        // Button<T> stores the label with the break turned into a space, so CommandText gives
        // "Fast Pipe".
        pipe.AddPushButton(Button<FamilyTransfer.FittingKindZeroCommand>("FastPipe", "Fast\nPipe", file,
            IconFactory.CreateArchiveIcon, "Model a whole straight pipe with one click on it in the point cloud.",
            "The pipe is found around the click (the same checks as Pick to Pipe), then followed both ways until its surface stops for longer than the gap set in Settings > Pipe: at its end, an elbow, a reducer or a wall. Short gaps (something in front of the pipe) are crossed. The pipe is created at once with the default Pipe Type; fix its ends with Move MEP or Trim MEP. Keep clicking for the next pipe; Esc to stop."));
        // The three pipe tools use three different base icons. The duct, conduit and cable tray
        // groups instead share one base icon per group and tell their tools apart by badges.
        pipe.AddPushButton(Button<Commands.PickToPipeCommand>("FitPipe", "Pick to\nPipe", file,
            IconFactory.CreateContactIcon, "Model a pipe between two points you click on it in the point cloud. " + ClickTwice,
            "Uses this file's default Pipe Type (the one selected in Revit's Pipe tool) and the System of the most recently drawn pipe. The size follows Settings > Pipe (size mode): the nearest size of the pipe type, a new size when none is close (Exact), or existing sizes only."));
        // Custom Pipe is added last, so with synchronisation off it stays below Fast Pipe and Pick
        // to Pipe in the drop-down, whichever one was used last.
        pipe.AddPushButton(Button<FittingKinds.ElbowFitting>("CustomPipe", "Custom\nPipe", file,
            IconFactory.CreateStackIcon, "Model a small pipe between two points you click, when the other Pipe tools cannot fit it (small, noisy scans). You see the measured pipe and choose: create it, re-pick a point, or stop.",
            "Click where the pipe starts and ends. The diameter is measured from the points near the line between the clicks (search radius: Settings > Pipe) (slice by slice, median), and the pipe is centred on them; its ends are your two clicks. The size is the nearest one of the default Pipe Type; you can choose another, and you choose it when nothing could be measured. Keep clicking for the next pipe; Esc to stop."));

        // The round duct group repeats the pipe layout: one split button, synchronisation off,
        // then Fast, Pick and Custom tools in that order.
        SplitButton roundDuct = (SplitButton)panel.AddItem(new SplitButtonData("RoundDuctTools", "Round Duct"));
        roundDuct.IsSynchronizedWithCurrentItem = false;
        // IconFactory.WithWarningBadge wraps the spool icon factory, and its result is still a
        // Func<int, ImageSource> that Button<T> calls for both sizes. On the same spool icon, the
        // Fast tool gets the warning badge, the Pick tool the dot badge and the Custom tool the
        // corner badge.
        roundDuct.AddPushButton(Button<FamilyTransfer.FittingKindOneCommand>("FastRoundDuct", "Fast Round\nDuct",
            file, IconFactory.WithWarningBadge(IconFactory.CreateSpoolIcon), "Model a whole straight round duct with one click on it in the point cloud.",
            "The duct is found around the click (the same checks as Pick to Round Duct), then followed both ways until its surface stops for longer than the gap set in Settings > Round Duct: at its end, an elbow, a reducer or a wall. Short gaps (something in front of it) are crossed; thin stretches of scan at the ends are left out. It is created at once with the default type, like Pick to Round Duct; fix its ends with Move MEP or Trim MEP. Keep clicking for the next one; Esc to stop."));
        // MepKindOneCommand has no namespace qualifier, so it resolves through this file's
        // namespace or its using directives. The same applies to MepKindTwoCommand,
        // MepKindThreeCommand and MepKindFourCommand below.
        roundDuct.AddPushButton(Button<MepKindOneCommand>("FitRoundDuct", "Pick to Round\nDuct",
            file, IconFactory.WithDotBadge(IconFactory.CreateSpoolIcon), "Model a round duct from the point cloud. " + ClickTwice,
            "Uses the default round Duct Type (the one selected in Revit's Duct tool, when round) and the System of the most recently drawn duct. The diameter is a project duct size when one is close, otherwise the scanned diameter rounded (tolerance and step: Settings > Round Duct)."));
        roundDuct.AddPushButton(Button<FittingKinds.TeeFitting>("CustomRoundDuct", "Custom Round\nDuct",
            file, IconFactory.WithCornerBadge(IconFactory.CreateSpoolIcon), "Model a round duct between two points you click, when the other Round Duct tools cannot fit it (noisy or partial scans). You see the measured round duct and choose: create it, re-pick a point, or stop.",
            "Click where the round duct starts and ends. The diameter is measured slice by slice (median) from the points near the line between the clicks, and the round duct is centred on them; its ends are your two clicks. The size is the nearest existing one of the default type (never a new size); you can choose another, and you choose it when nothing could be measured. Keep clicking for the next one; Esc to stop."));

        // Rect Duct has only a Fast and a Pick tool, on the wallet icon with the warning and dot
        // badges. A split button takes any number of push buttons.
        SplitButton rectDuct = (SplitButton)panel.AddItem(new SplitButtonData("RectDuctTools", "Rect Duct"));
        rectDuct.IsSynchronizedWithCurrentItem = false;
        rectDuct.AddPushButton(Button<FamilyTransfer.FittingKindThreeCommand>("FastRectDuct", "Fast Rect\nDuct",
            file, IconFactory.WithWarningBadge(IconFactory.CreateWalletIcon), "Model a whole straight rectangular duct with one click on it in the point cloud.",
            "The section is found around the click (the same checks as Pick to Rect Duct: the bottom and one side are enough), then the duct is followed both ways along its faces until they stop for longer than the gap set in Settings > Rectangular Duct: at its end, an elbow, a transition or a wall. A slab above or a wall beside it does not carry it on. Short gaps (something in front of it) are crossed; thin stretches of scan at the ends are left out. It is created at once with the default type, sizes and turn as Pick to Rect Duct; fix its ends with Move MEP or Trim MEP. Keep clicking for the next one; Esc to stop."));
        rectDuct.AddPushButton(Button<MepKindThreeCommand>("FitRectDuct", "Pick to Rect\nDuct",
            file, IconFactory.WithDotBadge(IconFactory.CreateWalletIcon), "Model a rectangular duct from the point cloud. " + ClickTwice,
            "Width and height are measured from the scanned faces: the bottom and one side are enough. Each is a project duct size when one is close, otherwise rounded (Settings > Rectangular Duct). The section is turned to match the scan."));

        // Same for conduit; its types are sized by trade size.
        SplitButton conduit = (SplitButton)panel.AddItem(new SplitButtonData("ConduitTools", "Conduit"));
        conduit.IsSynchronizedWithCurrentItem = false;
        // Same Fast, Pick and Custom layout and the same badge scheme as the round duct group,
        // with the settings icon as the base.
        conduit.AddPushButton(Button<FamilyTransfer.FittingKindTwoCommand>("FastConduit", "Fast\nConduit", file,
            IconFactory.WithWarningBadge(IconFactory.CreateSettingsIcon), "Model a whole straight conduit with one click on it in the point cloud.",
            "The conduit is found around the click (the same checks as Pick to Conduit), then followed both ways until its surface stops for longer than the gap set in Settings > Conduit: at its end, an elbow, a reducer or a wall. Short gaps (something in front of it) are crossed; thin stretches of scan at the ends are left out. It is created at once with the default type, like Pick to Conduit; fix its ends with Move MEP or Trim MEP. Keep clicking for the next one; Esc to stop."));
        conduit.AddPushButton(Button<MepKindTwoCommand>("FitConduit", "Pick to\nConduit", file,
            IconFactory.WithDotBadge(IconFactory.CreateSettingsIcon), "Model a conduit from the point cloud. " + ClickTwice,
            "Uses the default Conduit Type. The size is the trade size of the type's standard whose outside diameter is nearest the scan."));
        conduit.AddPushButton(Button<FittingKinds.TapFitting>("CustomConduit", "Custom\nConduit", file,
            IconFactory.WithCornerBadge(IconFactory.CreateSettingsIcon), "Model a conduit between two points you click, when the other Conduit tools cannot fit it (noisy or partial scans). You see the measured conduit and choose: create it, re-pick a point, or stop.",
            "Click where the conduit starts and ends. The diameter is measured slice by slice (median) from the points near the line between the clicks, and the conduit is centred on them; its ends are your two clicks. The size is the nearest existing one of the default type (never a new size); you can choose another, and you choose it when nothing could be measured. Keep clicking for the next one; Esc to stop."));

        // Cable Tray, like Rect Duct, has a Fast and a Pick tool, here on the shirt icon, badged
        // the same way.
        SplitButton cableTray = (SplitButton)panel.AddItem(new SplitButtonData("CableTrayTools", "Cable Tray"));
        cableTray.IsSynchronizedWithCurrentItem = false;
        cableTray.AddPushButton(Button<FamilyTransfer.FittingKindFourCommand>("FastCableTray", "Fast Cable\nTray",
            file, IconFactory.WithWarningBadge(IconFactory.CreateShirtIcon), "Model a whole straight channel cable tray with one click on it in the point cloud.",
            "The section is found around the click (the same checks as Pick to Cable Tray), then the tray is followed both ways along its bottom and rails until they stop for longer than the gap set in Settings > Cable Tray: at its end, a bend, a tee or a wall. A slab or a wall next to it does not carry it on. Short gaps are crossed; thin stretches of scan at the ends are left out. It is created at once with the type and sizes of Pick to Cable Tray; fix its ends with Move MEP or Trim MEP. Keep clicking for the next one; Esc to stop."));
        cableTray.AddPushButton(Button<MepKindFourCommand>("FitCableTray", "Pick to Cable\nTray",
            file, IconFactory.WithDotBadge(IconFactory.CreateShirtIcon), "Model a channel cable tray from the point cloud. " + ClickTwice,
            "Uses the default Cable Tray Type when it is a channel tray, otherwise the first Channel Cable Tray (with fittings). Width is outside rail to outside rail, height from the underside to the top of the rails, each rounded, the width to a project size when one is close (Settings > Cable Tray)."));

        // Both Support tools use the stand icon without a badge, so in the drop-down only their
        // labels tell them apart.
        SplitButton support = (SplitButton)panel.AddItem(new SplitButtonData("SupportTools", "Support"));
        support.IsSynchronizedWithCurrentItem = false;
        support.AddPushButton(Button<Commands.FastSupportCommand>("FastSupport", "Fast\nSupport", file,
            IconFactory.CreateStandIcon, "Place pipe, duct and cable tray supports: choose the system, hanging or standing and the type, then click the runs in the model.",
            "Hanging: the rods go up to the nearest floor, roof or beam above (ceilings are passed through), in the model or the point cloud. Standing: from the floor below. Pipes: clevis, split ring, trapeze, floor stand, H-frame; ducts: trapeze, round duct strap, H-frame; cable trays: trapeze, centre hanger, H-frame. Each support is a Generic Model named 'FastSupport - <type>', its rods in Comments; Ctrl+Z undoes one. Esc to finish."));
        support.AddPushButton(Button<Commands.EditSupportCommand>("EditSupport", "Edit\nSupport", file,
            IconFactory.CreateStandIcon, "Change a FastSupport support's steel: click it, choose the rod, channel, angle, U-bolt or plates, Apply.",
            "The support gets the family of the same design with that steel (made the first time); its rods and posts keep reaching the same structure and floor. Supports made before 0.120.0 cannot be edited (place them again). Each one is one Undo; Esc to finish."));

        // A single PushButtonData added with AddItem, not in a split button, so it becomes a
        // button of its own on the panel. The explicit \n puts "(Beta)" on the second label line.
        panel.AddItem(Button<Commands.LaunchTransferCommand>("FastValve", "Fast Valve\n(Beta)", file,
            IconFactory.CreateBuildingIcon, "Beta: a valve library (gate, ball, butterfly, swing check, globe, Y-strainer): choose one, Place, then click modelled pipes.",
            "The library stays open: pictures and standard names in four groups; end connection and operator Auto by the pipe's size or chosen. Each valve is sized to the pipe (TormeTia's own family per valve, one type per size DN15-DN300, made the first time), turned along the pipe (flow arrow along the pipe's direction), handle up; the pipe is cut there and both pieces are connected to the valve, which takes the pipe's system and insulation. Each valve is one Undo; Stop or Esc to finish."));

        // Second panel on the same tab. It holds split buttons for walls and columns, single
        // buttons for beam, door, window and curtain, then a stack of three split buttons.
        RibbonPanel arch = application.CreateRibbonPanel(ProductName, "Arch & Struct");

        // Walls: the whole wall around a click, or between two points read from the points.
        SplitButton wall = (SplitButton)arch.AddItem(new SplitButtonData("WallTools", "Wall"));
        wall.IsSynchronizedWithCurrentItem = false;
        // Wall follows the badge scheme on the open-folder icon: warning for Fast Wall, dot for
        // Pick to Wall. Fast Wall is added first and stays on top.
        wall.AddPushButton(Button<FamilyTransfer.FastWallCommand>("FastWall", "Fast\nWall", file,
            IconFactory.WithWarningBadge(IconFactory.CreateOpenFolderIcon), "Click a wall's points in a 3D view and the wall is created at once: its two faces give the thickness, it is followed both ways for its length, and its height comes from the scan.",
            "The wall type is a Basic Wall of exactly the measured thickness, named name-thickness-unit (e.g. 'Wall-200-mm'; made once and reused). Doors and windows along it are bridged; it stops where its points end or at a wall across it (an inside corner). Only one face scanned: the default thickness is used. Base: the current level, top: the level above, both offsets from the scan. Settings > Wall (with 'Ask before' for the options panel). Keep clicking; Esc to stop; Ctrl+Z undoes a wall."));
        wall.AddPushButton(Button<FamilyTransfer.PickToWallCommand>("PickToWall", "Pick to\nWall", file,
            IconFactory.WithDotBadge(IconFactory.CreateOpenFolderIcon), "Seen from above, click in the gap between a wall's two layers of points at its two ends: the wall runs exactly between the clicks, its thickness and centre fitted on both layers.",
            "Use a plan or a 3D view from the top with the Section Box cut through the walls. More exact than Fast Wall: the wall's direction, faces and thickness come from all the points between the clicks. Same type, name and constraints as Fast Wall (Settings > Wall). Keep clicking pairs; Esc to stop."));

        // Columns: the column's outline of points, or a drawing when it is not around.
        SplitButton column = (SplitButton)arch.AddItem(new SplitButtonData("ColumnTools", "Column"));
        column.IsSynchronizedWithCurrentItem = false;
        // The Column group reuses the scheme on the cube icon. Fast Column is added first and
        // stays the visible top button.
        column.AddPushButton(Button<FittingKinds.PickColumnTool>("FastColumn", "Fast\nColumn", file,
            IconFactory.WithWarningBadge(IconFactory.CreateCubeIcon), "Seen from above with the Section Box cut through the columns, click inside a column's outline of points: a column of the panel's family, of the measured size and turn, is created at once.",
            "A panel opens beside the view and stays open: the column family of the project and its width / depth parameters (a round family: the diameter only), rounding, existing types, type name, base and top. After each column: its scanned size (change it and Apply) and the nearest types (choose one). Keep clicking; Esc or Finish to stop, Pick to go on."));
        column.AddPushButton(Button<FittingKinds.PickToColumnTool>("PickToColumn", "Pick to\nColumn", file,
            IconFactory.WithDotBadge(IconFactory.CreateCubeIcon), "Draw a column on the points seen from above: three clicks: two opposite corners, then one of the other two (round: three points on its edge). The size and the turn come from the clicks, then fitted onto the points.",
            "For columns Fast Column cannot read (against a wall, half hidden, steel sections). The shape follows the panel's family (round: three points of the edge); steel families give the nearest existing type. Same panel as Fast Column. Keep drawing; Esc or Finish to stop, Pick to go on."));

        // Fast Beam is added to the panel alone, as are the door, window and curtain buttons after
        // it, so each shows as its own button with the LargeImage made by icon(32).
        arch.AddItem(Button<RevitCommands.MainCommand>("FastBeamTest", "Fast Beam", file,
            IconFactory.WithWarningBadge(IconFactory.CreateBoxIcon), "Opens the Fast Beam panel: 2 Pick to Scan a beam (its section, the nearest type drawn on its points), then APPLY; or 2 Pick to Place a beam of the chosen type.",
            "The panel stays open. 2 Pick to Scan: click near both ends of a beam; the type is drawn on its points (choose another type, drag, turn or flip it), APPLY makes it along the run the points show. 2 Pick to Place: a beam of the chosen type between two clicks. Straight beam keeps it level. Ctrl+Z undoes a beam; Esc or Stop stops picking."));

        // Doors: Fast Door opens a panel (scan, sizes and design, preview, create).
        arch.AddItem(Button<Commands.ResetHideCommand>("FastDoorTest", "Fast Door", file,
            IconFactory.WithWarningBadge(IconFactory.CreateDoorIcon), "Opens the Fast Door panel: Scan door with two clicks on the door frame's outer corners (bottom, then the opposite top), choose its kind and sizes, Create door.",
            "The panel stays open. The pictures show the scan with the door that will be made (elevation, plan, section); kinds: swing, sliding, pocket, folding, pivot, revolving, rolling. The door goes into the Revit wall at the scan; one family per design, a type per size. Ctrl+Z undoes it."));
        // Windows: Fast Window opens a panel (scan, kind or grid, sizes and design, preview, create).
        arch.AddItem(Button<Commands.OpenValveLibraryCommand>("FastWindow", "Fast Window", file,
            IconFactory.WithWarningBadge(IconFactory.CreateSheetIcon), "Opens the Fast Window panel: Scan window with two clicks on the window frame's outer corners (bottom, then the opposite top), choose its kind or a grid of cells, Create window.",
            "The panel stays open. Kinds: fixed, casement, sliding, awning, hopper, tilt-turn, louver, pivot, or a grid of columns x rows with each cell's own kind. The window goes into the Revit wall at its scanned sill; one family per design, a type per size. Ctrl+Z undoes it."));
        // Curtain walls: Fast Curtain opens a panel (scan, grid, cells, mullions, preview).
        arch.AddItem(Button<Commands.ShowHideCommand>("FastCurtain", "Fast Curtain", file,
            IconFactory.WithWarningBadge(IconFactory.CreateWindowIcon), "Opens the Fast Curtain panel: Scan curtain with two clicks on opposite outer corners, adjust the grid, the cells and the mullions, Create curtain.",
            "The panel stays open. The grid is suggested from the mullions seen in the scan; drag its lines, type the sizes or make them equal. Cells: glass, solid panel or empty; mullions: rectangular or round, any size, to the selected lines or all at once. With a Revit wall there, the curtain goes in its centre and cuts the opening. Ctrl+Z undoes it; Create again replaces it."));

        // AddStackedItems takes two or three items and returns the created items in the order
        // given. The three split buttons share one column, and the indexes 0, 1 and 2 below depend
        // on that order.
        IList<RibbonItem> arch3dItems = arch.AddStackedItems(
            new SplitButtonData("SurfaceTools", "Surface"),
            new SplitButtonData("BoxTools", "Box"),
            new SplitButtonData("TransferTools", "Transfer Family"));
        // Index 0 is the Surface split button; the cast holds because SplitButtonData was passed
        // in that slot. Reordering the three data objects above without changing these indexes
        // would put the tools in the wrong drop-down, or make a cast fail if a slot held push
        // button data.
        SplitButton surface = (SplitButton)arch3dItems[0];
        surface.IsSynchronizedWithCurrentItem = false;
        surface.AddPushButton(Button<Commands.FastSurfaceCommand>("FastSurface", "Fast\nSurface", file,
            IconFactory.WithWarningBadge(IconFactory.CreateNodesIcon), "Fit a floor or topo to the scanned ground: draw it in Revit with the boundary you want, then run Fast Surface and select it.",
            "The scan inside the boundary is read; cars, trees, people and furniture are left out (ground filter); then the fewest points that follow the ground within the tolerance (Settings > Surface) are placed: few on flat ground, many on slopes and edges. A panel shows the result before Apply: choose the terrain (Flat, Urban, Slope, Trees) and the tolerance, Recalculate, tick to see the ground (green) and the objects left out (red). The boundary, type and parameters stay. Floors: draw them close to the scanned floor (Settings > Surface). Ctrl+Z undoes it."));
        surface.AddPushButton(Button<Commands.SurfaceTools>("PickToSurface", "Pick to\nSurface", file,
            IconFactory.WithDotBadge(IconFactory.CreateNodesIcon), "Make a topo, floor or roof from points clicked on the point cloud: click the corners and points inside, press Esc, choose what to create.",
            "Click in a 3D view; each click lands on the first surface of the point cloud under the cursor and shows as a marker. The boundary joins the outer points (convex); the top passes through every point (floors and roofs: the top face, shaped with Modify Sub Elements). The type is the one used last, or Revit's default. Nothing is created unless the result passes close to every point."));
        // Index 1 is the Box split button. Its two tools have different base icons and no badge.
        SplitButton box = (SplitButton)arch3dItems[1];
        box.IsSynchronizedWithCurrentItem = false;
        box.AddPushButton(Button<Commands.FitBoxCommand>("FitBox", "Box", file,
            IconFactory.CreateMailIcon, "Model a box-shaped object (electrical panel, cabinet, machine) from the point cloud: click the 4 corners of one of its faces (a side, or its underside / top), then move the mouse: the box follows; click to fix the third size.",
            "Points 1-4: the corners of one face (a side, or the underside / top), in any order, just inside its edges; a poor scan still gives a face (Settings > Box > Face). The third size snaps to what the scan shows (the box's side, or the wall beside it), else rounded (Settings > Box); a label at the cursor gives D. Turn the 3D view to a slant first (not square on to the face). The dialog shows the box with W, D, H you can type, and the family, with its own category and name if you tick them. Keep going for the next one; Esc to stop."));
        box.AddPushButton(Button<Commands.CylinderBoxCommand>("FitCylinderBox", "Cylindrical\nBox", file,
            IconFactory.CreateBoxesIcon, "Model an upright round box (electrical box on a ceiling or floor) from the point cloud: click its round face near the middle, drag the circle out to its edge, then drag the cylinder to its other end.",
            "In a 3D view looking up at the box (or down on it). The circle snaps to the edge found in the scan (within 15 mm) and the height to the box's side or the ceiling / floor beyond it (within 30 mm); a label at the cursor gives the size. The dialog shows D and H (editable) and the family (the add-in's round families). Keep going for the next one; Esc to stop."));
        // Index 2 is the Transfer Family split button, held in cylBox. Its two tools share the
        // warning icon: one with the warning badge, one with the corner badge.
        SplitButton cylBox = (SplitButton)arch3dItems[2];
        cylBox.IsSynchronizedWithCurrentItem = false;
        cylBox.AddPushButton(Button<FamilyTransfer.FastTransferFamilyCommand>("FastTransferFamily", "Fast Transfer\nFamily", file,
            IconFactory.WithWarningBadge(IconFactory.CreateWarningIcon), "Turn a Model In-Place element into a loadable family, placed where it was.",
            "Select the in-place element, type the family name, choose the category and whether to keep or delete the in-place element. Its exact shape becomes the family (solids), placed where it was; Ctrl+Z undoes it."));
        cylBox.AddPushButton(Button<Commands.TransferByPasteCommand>("TransferByPaste", "Transfer\nby Paste",
            file, IconFactory.WithCornerBadge(IconFactory.CreateWarningIcon), "Turn a Model In-Place element into a family that keeps its own Revit forms (sweeps, voids, joins): you copy them, paste them into the family that opens, and press Done.",
            "First: Edit In-Place, select the forms, Ctrl+C, Finish Model. Then run this: select the element, name the family and choose the category. The family opens; paste (Modify > Paste > Aligned to Current View) and press Done in the panel. The family is loaded and placed where the in-place element is; the in-place element is only read and kept or deleted as chosen."));

        // Third panel. Its three stacks mix PushButtonData values built in advance, a split button
        // taken from the returned list, and direct Button<T> calls.
        RibbonPanel modify = application.CreateRibbonPanel(ProductName, "Modify");

        // Convert one kind of MEP element into another (kind in the panel).
        PushButtonData convertMep = Button<Commands.ConvertMepCommand>("ConvertMep", "Convert MEP", file,
            IconFactory.CreateShareIcon, "Turn elements into another kind of the same group: round runs (Pipe, Round Duct, Conduit), rectangular runs (Rect Duct, Cable Tray) or surfaces (Floor, Topo, Roof).",
            "Choose the group and the new kind first (and the type, for surfaces), then select the elements: only that group can be picked (a selection made before is used). Runs keep their centerline, with the default type of the new kind and its nearest size; connections to fittings are lost. Surfaces keep their top, outline, points and openings; tags and hosted elements are lost. The originals are deleted; Ctrl+Z undoes it all.");
        // Move a finished run's ends until it matches the scan (arrows on the run).
        PushButtonData adjustMep = Button<RevitCommands.MoveMepCommand>("AdjustMep", "Move MEP", file,
            IconFactory.CreateMonitorIcon, "Move the two ends of a pipe, duct, conduit or cable tray by hand until it matches the point cloud: select it, then click the arrows at its ends.",
            "In a 3D view, each end shows six arrows: green along the run (longer / shorter), blue up / down, red left / right across it. Each click on an arrow moves that end one step (step: Settings > MEP tools (all systems)). Turn and zoom the view meanwhile to check against the scan. A connected end is disconnected first (you are told). The small panel: Finish (or Esc) keeps the changes as one Undo, Undo step, Cancel puts the element back.");
        // The first two items are plain push buttons and the third is the Trim MEP split button,
        // so only [2] is cast and kept. The push buttons reach the ribbon through this same call
        // and need nothing more.
        SplitButton trims = (SplitButton)modify.AddStackedItems(convertMep, adjustMep, new SplitButtonData("TrimTools", "Trim MEP"))[2];
        trims.IsSynchronizedWithCurrentItem = false;
        trims.AddPushButton(Button<TrimMep.TrimMepCommand>("TrimMep", "Trim\nMEP", file,
            IconFactory.CreateTableIcon, "Join two pipes, ducts, cable trays or conduits at a corner with an elbow: click the one to keep (fixed: it keeps its axis), then the one to adjust. For a tee, use Extend MEP (in the drop-down).",
            "Like Revit's Trim/Extend to Corner, but the first pipe keeps its axis: only its end nearer the corner is extended or cut. The second pipe keeps the part you click; its other end goes to the corner (a pipe passing above or below the first one turns about its kept end to reach it). The part of each pipe on the side you click is kept. Checked before it is kept; Ctrl+Z undoes it. Where Revit has no elbow for the corner (a sharp angle, a type without fittings), both are trimmed to the corner without one. Two sizes: the elbow takes the first one's size and a transition next to it goes to the second one's size. Both must be of the same kind. Keep clicking pairs; Esc to stop."));
        // Extend MEP sits under Trim MEP in the drop-down. With synchronisation off, Trim MEP
        // stays the visible top button even after Extend MEP is used.
        trims.AddPushButton(Button<Commands.ExtendMepCommand>("ExtendMep", "Extend\nMEP", file,
            IconFactory.CreateDownloadIcon, "Extend a branch pipe, duct, cable tray or conduit to the axis of a main run and join them with a tee: click the main run first, then the branch.",
            "The branch's end nearer the main goes to the main's axis; its far end stays (a branch at another height turns slightly about it). The main is split there and a tee placed (a smaller branch gets the reducer Revit adds). When Revit has no tee for that angle or type, the branch's end still goes to the main's axis, without a fitting, and the main is not split. Ctrl+Z undoes each join. Keep clicking pairs; Esc to stop."));

        // Three push buttons in one stack. The returned list is dropped because none of them is
        // changed after creation.
        modify.AddStackedItems(
            Button<Commands.ConnectMepCommand>("ConnectMep", "Connect MEP", file,
                IconFactory.CreateSwitchOnIcon, "Connect two MEP ends: click A near its open end (A stays), then B near its open end: B turns and moves in line with A and is connected. Keep clicking; Esc to stop.",
                "Pipes, ducts, conduits, cable trays, their fittings and equipment. A rectangular end is rolled to A's sides; ends of other sizes get a transition (the type's routing preferences). Each pair is one Undo."),
            Button<Commands.DisconnectMepCommand>("DisconnectMep", "Disconnect MEP", file,
                IconFactory.CreateSwitchOffIcon, "Disconnect MEP ends: click near a connected end of a pipe, duct, conduit, cable tray or fitting: that connection is undone. Keep clicking; Esc to stop.",
                "Nothing moves: the elements stay where they are, only their connection is removed. Each click is one Undo."),
            Button<Commands.ConnectDuctCommand>("ConnectDuct", "Connect Duct", file,
                IconFactory.CreateImageIcon, "Join two open duct (or pipe) ends with a transition: click each element near the end to join. Keep clicking for the next pair; Esc to stop.",
                "The open end nearest each click is used. Revit places the transition of the type's routing preferences and adjusts the run lengths; the ends should face each other on one line. Each pair is one Undo."));
        // Built before the call that stacks it, like moveBeam and editDoor. Button<T> writes the
        // name maps now, when the data is built, not when the item is added to the ribbon.
        PushButtonData editSurface = Button<Commands.EditSurfaceCommand>("EditSurface", "Edit Surface", file,
            IconFactory.CreateNetworkIcon, "Reshape an existing floor, roof or topo from points clicked on the point cloud: select it, click the new corners and points inside, press Esc, Apply.",
            "Its current points show grey and the element is hidden while you click, so the scan under it can be seen. The panel's Mode button switches to removing points (click near one); Remove area removes the inner points in a rectangle you drag. The same element is kept (type, parameters, tags); its boundary becomes the outer clicked points (convex) and its top passes through every point. Holes in a floor that still fit inside are kept. Footprint roofs only. Nothing changes unless the result passes within 5 mm of every point; Ctrl+Z undoes it.");
        PushButtonData moveBeam = Button<RevitCommands.MoveBeamCommand>("MoveBeamTest", "Move Beam", file,
            IconFactory.CreateCheckBadgeIcon, "In a 3D view, select a beam or brace, then click the arrows drawn on it to match it to the points: the arrows at an end move that end, the ones at the middle (white dot) move the whole beam, the purple ones roll it about its axis.",
            "One click = the step in Settings (Move Beam: 10 mm, 5 deg by default); Shift + click = a tenth of it. An end that moves has its join disallowed so the beam stays where it is put. Finish, Undo step and Cancel on the small floating panel; the whole edit is one Undo.");
        // Edit Door reuses the Fast Door icon and badge, and Edit Window and Edit Curtain below
        // reuse theirs, so each edit tool is told apart from its Fast tool only by its label.
        PushButtonData editDoor = Button<Commands.EditDoorCommand>("EditDoorTest", "Edit Door", file,
            IconFactory.WithWarningBadge(IconFactory.CreateDoorIcon), "Click a door: the Fast Door window opens on it (without Scan). Change it and Apply.",
            "A Fast Door door: a change of sizes makes a type of those sizes in its family; another kind, infill, panes, stop, architraves or handle makes a new family (you are told). Another door family: its Width, Height and type name only.");
        modify.AddStackedItems(
            editSurface,
            moveBeam,
            Button<RevitCommands.BatchJoinCommand>("BatchJoin", "Batch Join", file,
                IconFactory.CreateSearchIcon, "Join the elements of two categories everywhere they touch, in the active view or the whole project: list the pairs of categories (left cuts right), then Join, Unjoin or Switch Join Order.",
                "Join: every element of the left category with every element of the right one whose solid touches it; the left one cuts the right one (the join order is switched where Revit made it the other way). Unjoin and Switch Join Order act on the pairs already joined. Revit's warnings are dismissed; pairs Revit refuses are counted. The list is remembered. Each button is one Undo."));
        modify.AddStackedItems(
            editDoor,
            Button<Commands.EditWindowCommand2>("EditWindow", "Edit Window", file,
                IconFactory.WithWarningBadge(IconFactory.CreateSheetIcon), "Click a window: the Fast Window panel opens on it (without Scan). Change it and Apply.",
                "A Fast Window window: new sizes make a type in its family; another grid, cells, frame place or handles make a new family (you are told). Another window family: its Width, Height, sill and type name only."),
            Button<Commands.EditCurtainCommand>("EditCurtain", "Edit Curtain", file,
                IconFactory.WithWarningBadge(IconFactory.CreateWindowIcon), "Click a curtain wall: the Fast Curtain panel opens on it (grid, panels, mullions). Change it and Apply.",
                "Apply rebuilds the curtain wall in the same place with the panel's grid, panels and mullions (Ctrl+Z undoes it). Mullions of other types are read by their sizes; panels of other families as glass."));

        // Fourth panel, made of stacks only: five stacks of two or three items each.
        RibbonPanel ribbonView = application.CreateRibbonPanel(ProductName, "View & Points");
        ribbonView.AddStackedItems(
            Button<Commands.SwitchLevelCommand>("SwitchLevel", "Switch Level", file,
                IconFactory.CreateLinkIcon, "Move elements to another level without moving them: only their level and the offset from it change.",
                "Select one or many elements (before, or drag a window), choose the new level: the window shows the current and the new offset of each one (it may be negative). Revit's own level change keeps the offset, so many elements jump; here each one is checked to stay within 1 mm, with what it is connected to, or it is left unchanged and listed. Walls, columns, stairs and railings are skipped (change them in Revit); doors, windows and face-based families follow their host. Ctrl+Z undoes it all."),
            Button<Commands.SectionCommand>("Section3D", "Section 3D", file,
                IconFactory.CreateBooksIcon, "Cut the current 3D view through an element: click it, see the cut plane, Apply.",
                "Long section: the vertical plane through the element's axis (pipe, duct, tray, conduit, beam, wall: its location line; others: their longer side). Cross section: square to it, where you clicked (a riser: a level cut). The orange plane shows the cut while the panel is open; the slice thickness is set in the panel. Apply sets this view's section box to the slice and turns the view to look at the cut (untick to keep the view). Ctrl+Z puts it back."),
            Button<Commands.DimPointFormatter>("DimPoint", "DIM Point", file,
                IconFactory.CreateUploadIcon, "Measure the distance between two points clicked on the point cloud, in the project's length units.",
                "Click two points in a 3D view: the distance is written in the view beside the line between them. Keep clicking pairs; Esc to stop. Each point lands on the surface of the point cloud under the cursor (on a flat surface, exactly where the view ray meets it). Nothing is added to the model; the measurements are cleared when the tool ends."));
        ribbonView.AddStackedItems(
            Button<Commands.PointInfoTools>("PointInfo", "Point Info", file,
                IconFactory.CreateLocationIcon, "Click a point on the point cloud: its coordinates (Survey / shared, Project Base Point, Internal Origin), its height above the level below, its point cloud and colour.",
                "In a 3D view; each point lands on the surface of the point cloud under the cursor, as for DIM Point. A dialog shows the values in the project's length units; Copy puts them on the clipboard. Keep clicking; Esc or Close to stop. Nothing is added to the model."),
            Button<Commands.FilterPointCommand>("FilterPoint", "Filter Point", file,
                IconFactory.CreateFlagIcon, "Show or hide part of the point cloud in a 3D view: drag a rectangle over the points, then choose.",
                "Test version. Show only the region, hide the region and what is behind it, hide what is in front of it, or highlight it. Uses Revit's point cloud selection filter, which belongs to the point cloud (it may show in other views too). Reset Points removes it."),
            Button<Commands.ResetPointsCommand>("ResetPoints", "Reset Points", file,
                IconFactory.CreateUndoIcon, "Show all points again: removes the Filter Point filters.", null));
        // The list is kept because both items need work after creation: the toggle is registered
        // and the split button is filled.
        IList<RibbonItem> viewPointRow = ribbonView.AddStackedItems(
            Button<Commands.PointCloudHideShowCommand>("TogglePoints", "Points ON", file,
                IconFactory.CreateEnabledToggleIcon, "Hide every point cloud in this view (click again to show them).",
                "One click hides all point clouds in the active view, the next shows them again; the button is an on/off switch (green ON: shown, grey OFF: hidden). Like unticking Point Clouds in Visibility/Graphics: saved with the view, Ctrl+Z undoes it. In a view whose template controls Visibility/Graphics, each point cloud is hidden instead (Hide in View > Elements)."),
            new SplitButtonData("ColorTools", "Color"));
        // The PushButton object exists only once AddStackedItems has returned. That is why
        // PointCloudToggle.Register gets the live button, with the application, and not the data.
        PushButton togglePoints = (PushButton)viewPointRow[0];
        PointCloudToggle.Register(application, togglePoints);
        // Index 1 is the Color split button. Color by Filter is added first, so it stays on top
        // with synchronisation off.
        SplitButton color = (SplitButton)viewPointRow[1];
        color.IsSynchronizedWithCurrentItem = false;
        color.AddPushButton(Button<Commands.ColorByFilterCommand>("ColorByFilter", "Color by Filter",
            file, IconFactory.CreateFilterIcon, "Colour elements by family or family type in the active view: select them, choose the colours, a view filter is made for each group.",
            "Each group (Family, or Family + Type, chosen in the panel) gets its own colour, editable: projection and cut lines (colour, weight), surface and cut patterns (foreground and background), transparency, halftone. The filters are named 'TormeTia Color - ...' and work like your own in Visibility/Graphics > Filters: elements of the same family added later take the colour too. Your filters and view templates are never changed; a view whose template controls Filters is refused with the reason. One Undo; Reset Colors removes them."));
        color.AddPushButton(Button<Commands.ColorByCategoryCommand>("ColorByCategory", "Color by Category",
            file, IconFactory.CreateListIcon, "Colour whole categories in the active view: tick them in a list (only those with elements in the view, with a search box), choose the colour once.",
            "Like Visibility/Graphics > Model Categories, with the same colour panel as Color by Filter; one colour for all, or each its own. Categories Revit or the view template does not let you override show why. One Undo; Reset Colors puts them back to no override."));
        color.AddPushButton(Button<Commands.ResetColorsCommand>("ResetColors", "Reset Colors",
            file, IconFactory.CreateBarChartIcon, "Remove the colours Color by Filter and Color by Category set in the active view (only those).",
            "Removes the 'TormeTia Color - ' filters from the view (and deletes those no other view uses) and puts the categories Color by Category coloured back to no override. Check vs scan's colours: Clear Colours."));
        // A two-item stack, the smaller form AddStackedItems accepts. PdfHideShowCommand and
        // CadHideShowCommand have no namespace qualifier and resolve through the using directives,
        // like MepKindOneCommand.
        ribbonView.AddStackedItems(
            Button<PdfHideShowCommand>("TogglePdf", "Hide / Show PDF", file,
                IconFactory.CreatePdfIcon, "Hide every PDF in this view (click again to show them).",
                "Only the active view: each PDF placed in it is hidden as an element (Hide in View > Elements), saved with the view; Ctrl+Z undoes it."),
            Button<CadHideShowCommand>("ToggleCad", "Hide / Show CAD", file,
                IconFactory.CreateCadIcon, "Hide every CAD file (imported or linked) in this view (click again to show them).",
                "Only the active view: each CAD import or link is hidden as an element (Hide in View > Elements), saved with the view; other views keep theirs. Ctrl+Z undoes it."));
        ribbonView.AddStackedItems(
            Button<Commands.TransferViewCommand>("TransferView", "Transfer View", file,
                IconFactory.CreateNoteIcon, "Copy one view's look onto other views, without a view template: Visibility/Graphics, filters, links, worksets, detail level, scale, visual style.",
                "Choose the view to copy from (the current one first) and tick the views to copy to: plans, sections, elevations, details, 3D. Between different kinds of views only what both have is copied. View range, phase, underlay and crop stay as they are. Views with a view template are skipped unless you tick to remove their template. One Undo."),
            Button<TrimMep.ViewRangeCommand>("ViewRange", "View Range", file,
                IconFactory.CreateGridIcon, "See and set this plan's View Range in a picture: the levels, the Top / Cut / Bottom / View depth planes (drag them), what is cut, seen or not shown.",
                "A sample storey at your levels' heights shows what each plane does: a side section (drag the planes) and, under it, the plan Revit draws: cut thick, seen thin, <Beyond>, overhead dashed, not drawn. Point at an object to see why. Presets; set it on several plans at once (a view whose template controls its View Range: the template is changed)."));

        // On this panel NoModel marks only the Tracker and Board buttons. Deviation Map and the
        // stacked tools keep Revit's default availability, which disables a command when no
        // document is open.
        RibbonPanel lorreNia = application.CreateRibbonPanel(ProductName, "LorreNia");
        // The two tools use no model: their buttons stay usable with no
        // project open.
        lorreNia.AddItem(NoModel(Button<FittingKinds.SecondToolCommand>("CheckTracker", "Fast Tracker", file,
            RevitBoard.Ui.Icons.Tracker, "Trackers of issues: each a list of 3D viewpoints with a picture, markup, comments and a table to follow them up with the team.",
            "New Tracker makes a list; + Save view / New row add a viewpoint (camera, section box, picture of the active 3D view). Go puts the camera back into the active 3D view (Back undoes it). Markup stays on the picture when the view is updated. Everything is saved as files next to the central model (the board folder), so everyone sees it within seconds, without Sync.")));
        // NoModel wraps the data returned by Button<T> before AddItem, so AvailabilityClassName is
        // already set when the button is created from the data.
        lorreNia.AddItem(NoModel(Button<FittingKinds.FirstToolCommand>("CheckBoard", "Board", file,
            RevitBoard.Ui.Icons.Board, "Open the whiteboard: paste screenshots and images, draw, write notes.",
            "A board that floats over Revit (Pin keeps it on top, the % button makes it see-through). Model boards are saved next to the central file and shared with everyone on the model; personal boards stay in Documents\\LorreNia Boards. Nothing is written to the Revit model.")));
        // These icons come from RevitBoard.Ui.Icons, not IconFactory. Because Button<T> takes a
        // Func<int, ImageSource>, each of those members is passed as that kind of function and
        // called for both sizes.
        lorreNia.AddItem(Button<FittingKinds.FifthToolCommand>("CheckDeviation", "Deviation\nMap", file,
            RevitBoard.Ui.Icons.Deviation, "Colour the scan points by their distance to the model (inside negative): ±10 mm green, ±20 mm yellow, beyond red, or a heat map.",
            "Compares the selected elements (or the elements in the section box / view) with the point clouds shown. Each point within the search distance gets its signed distance (inside an element negative), coloured by ±bands or a heat map; pie chart and numbers per element. The map is a TormeTia point cloud; the scans are hidden for this session only. Settings in the tool."));
        lorreNia.AddStackedItems(
            Button<FittingKinds.FourthToolCommand>("CheckClash", "Clash", file,
                RevitBoard.Ui.Icons.Clash, "Clash check in sessions: + New session, name it, choose what against what (Hard or Clearance), Run session, then go to each clash.",
                "Each session checks the categories of side A against side B: Hard (the elements run into each other deeper than the tolerance) or Clearance (closer than its distance). Each clash is kept with a picture, both elements and a status (New, Active, Approved, Resolved); running again updates them. Linked models are not tested. Reads the model only."),
            Button<FittingKinds.SixthToolCommand>("CheckPano360", "360 View", file,
                RevitBoard.Ui.Icons.Pano360, "TormeTia Workspace: the model, the point clouds and the site's 360 photos together, live with Revit.",
                "Opens the Workspace beside Revit: the model (changes come over as you work), the point clouds and the 360 stations (Leica LGSx, E57, JPG). Stand at a station and look round the photo with the model over it; the camera and the selection go both ways."),
            Button<FittingKinds.ThirdToolCommand>("CheckCeilingGaps", "Ceiling Gaps", file,
                RevitBoard.Ui.Icons.CeilingGaps, "Find where ceilings stop short of the walls and columns (gaps) or run into them (overlaps); each one is listed with a picture.",
                "Measured in plan at each ceiling's height, every 100 mm along its edges: a wall or column face within the search distance gives the gap. The results are listed in the Ceiling Gaps window, with a picture of each place; checking again updates them and marks Fixed the ones no longer found. Reads the model only."));
        lorreNia.AddStackedItems(
            Button<FittingKinds.SeventhToolCommand>("CheckCloudColours", "Cloud Colors", file,
                RevitBoard.Ui.Icons.CloudColours, "Colour the point clouds of the active view: as scanned, one colour, by elevation, by intensity or by normals.", null),
            Button<FittingKinds.EighthToolCommand>("CheckCloudFilter", "Cloud Filter", file,
                RevitBoard.Ui.Icons.CloudFilter, "Find objects in the scan and keep only them: columns, walls, ceilings, floors, pipes, ducts, cable trays, stairs, railings.",
                "Reads the scan in the section box (or the whole clouds of the view), finds the kinds ticked by their shape (rules, no AI) and keeps only their points. The result is a TormeTia point cloud with the scan's colours; the scans are hidden for this session only. Remove takes it away."));

        // QuateRix panel with one button, marked NoModel. The Allowed delegate set further down
        // asks the license about the same ShowLinkCommand type this button runs.
        RibbonPanel quateRix = application.CreateRibbonPanel(ProductName, "QuateRix");
        quateRix.AddItem(NoModel(Button<Commands.ShowLinkCommand>("AiLink", "QuateRix", file,
            IconFactory.CreateTransformIcon, "Connect an AI to this Revit: Claude, Gemini CLI, Cursor, VS Code on this computer (Set up), ChatGPT, Grok and others on the internet (internet link).",
            "Phase 1: Claude reads the model and the point clouds and makes pictures; it changes nothing. Its log: Help > Settings drop-down > AI Log.")));

        // RevitBoard's Startup runs only after every panel above exists, so an exception in it
        // cannot remove a button that was already added; the catch only logs it.
        try
        {
            // OpenHook is set after Startup returns. If Startup throws, the catch skips the
            // assignment and the hook keeps whatever value it had.
            RevitBoard.Addin.App.Startup(application);
            // The hook ignores the name argument and shows Framing.SettingsWindow2 from the window
            // w, so every settings request from the board opens the same window whatever name is
            // passed.
            RevitBoard.Ui.SettingsWindow.OpenHook =
                (w, name) => Framing.SettingsWindow2.ShowFromWindow(w);
        }
        catch (Exception ex) { WindowGeometry.Log.LogError(ex, "Check start-up"); }   // the other tools must load whatever the services' state
        try
        {
            // The delegates are assigned before QuateRix.Revit.App.Startup, so they are already in
            // place when Startup runs. Allowed is a lambda, so the license is checked each time it
            // is called, not once at load.
            QuateRix.Revit.App.Allowed = () => WindowGeometry.License.IsFeatureAllowed(typeof(Commands.ShowLinkCommand));
            // Each builder is a static method group from DoorGeometry, bound to its delegate now.
            // QuateRix can call them later through MakePipes, MakeWalls, MakeFloors, MakeRuns and
            // TraceRuns.
            QuateRix.Revit.App.MakePipes = DoorGeometry.PipeWorkflow.BuildPipes;
            QuateRix.Revit.App.MakeWalls = DoorGeometry.WallFloorBuilder.BuildWalls;
            QuateRix.Revit.App.MakeFloors = DoorGeometry.WallFloorBuilder.BuildFloors;
            QuateRix.Revit.App.MakeRuns = DoorGeometry.DuctWorkflow.BuildRuns;
            QuateRix.Revit.App.TraceRuns = DoorGeometry.PointCloudBatching.TraceRuns;
            // Startup comes last in this block. If an assignment above threw, Startup would not
            // run and the error would be logged under "AI start-up".
            QuateRix.Revit.App.Startup(application);
        }
        catch (Exception ex) { WindowGeometry.Log.LogError(ex, "AI start-up"); }   // TormeTia must load whatever the AI's state
        // Help is created after both modules have started, so it is the last panel on the tab.
        RibbonPanel help = application.CreateRibbonPanel(ProductName, "Help");
        // The stack returns the Settings split button at [0] and the Account push button at [1].
        // Only [0] is kept, to fill its drop-down.
        SplitButton settings = (SplitButton)help.AddStackedItems(
            new SplitButtonData("SettingsTools", "Settings"),
            Button<RevitCommands.ShowPanelCommand>("Account", "Account", file,
                IconFactory.CreateAvatarIcon, "Start a free 14-day trial, sign in to your TormeTia account, or enter an access key.",
                "TormeTia runs on one computer at a time: to move it to another computer, open Account and sign out here first."))[0];
        settings.IsSynchronizedWithCurrentItem = false;
        settings.AddPushButton(Button<Commands.ShowSettingsCommand>("OpenSettings", "Settings", file,
            IconFactory.CreateSunIcon, "All settings of the tools (search radius, size rounding, parameter names, check thresholds...), one tab per tool.", null));
        settings.AddPushButton(Button<Commands.OpenFolderCommand>("OpenLog", "Log", file,
            IconFactory.CreateMenuIcon, "Open the log folder, to send to the developer when something goes wrong.", null));
        // AiLog is the only button in this drop-down marked NoModel, so it stays enabled with no
        // project open, unlike Settings and Log.
        settings.AddPushButton(NoModel(Button<Commands.OpenLogFolderCommand>("AiLog", "AI\nLog", file,
            IconFactory.CreateMessageIcon, "Open the QuateRix link's log folder (every call Claude made to this Revit).", null)));
        // Applied once every panel of the tab exists, with the minimum button width read from the
        // fit settings when this line runs.
        RibbonSpacing.Apply(application, ProductName,
            Infrastructure.FitSettings.Load().RibbonButtonMinWidth);
        // Reached only when nothing outside the two guarded blocks threw. Failures inside those
        // blocks are logged and still end here.
        return Result.Succeeded;
    }

    /// <summary>
    /// Stops in reverse of the start-up order: QuateRix first, in its own try, so a failure there
    /// is only logged and Host.Shutdown still runs.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        try { QuateRix.Revit.App.Shutdown(); }
        catch (Exception ex) { WindowGeometry.Log.LogError(ex, "AI shut-down"); }
        // Host, the first service started, is stopped last. This call is not guarded, so an
        // exception from it leaves OnShutdown without returning Succeeded.
        Host.Shutdown(3000);
        return Result.Succeeded;
    }

    /// <summary>
    /// Looks up the internal button name that Button&lt;T&gt; recorded. It falls back to the type's
    /// short name when the type never got a button or when it is called before OnStartup filled the
    /// map. Example: PickToPipeCommand gives "FitPipe"; a type with no button gives its own name.
    /// </summary>
    public static string CommandName(Type command) => ButtonNames.TryGetValue(command, out string? name) ? name : command.Name;
    /// <summary>
    /// Same lookup for the label, which is stored with line breaks turned into spaces: "Pick
    /// to\nPipe" comes back as "Pick to Pipe". An unregistered type again gives its short name.
    /// </summary>
    public static string CommandText(Type command) => ButtonTexts.TryGetValue(command, out string? text) ? text : command.Name;

    // A button that stays enabled when no project is open.
    private static PushButtonData NoModel(PushButtonData data) { data.AvailabilityClassName = typeof(AlwaysAvailable).FullName; return data; }
    /// <summary>
    /// Written only by Button&lt;T&gt; and keyed by command type. A type given two buttons keeps
    /// the name and label of the last one built.
    /// </summary>
    private static readonly Dictionary<Type, string> ButtonNames = new();
    private static readonly Dictionary<Type, string> ButtonTexts = new();

    /// <summary>
    /// Records the command type in both maps, then builds the button data. The name is the item's
    /// identifier, the text is the visible label, and the assembly is the path taken in OnStartup.
    /// The icon function is called twice, with 32 for LargeImage and 16 for Image, so one factory
    /// serves both sizes.
    /// </summary>
    private static PushButtonData Button<T>(string name, string text, string assembly,
        Func<int, System.Windows.Media.ImageSource> icon, string toolTip, string? description)
    {
        // The maps are written before the data is built, so the entries stay even if the
        // PushButtonData constructor then throws.
        ButtonNames[typeof(T)] = name;
        // Only \n is replaced. A label written with \r\n would keep its \r in the stored text.
        ButtonTexts[typeof(T)] = text.Replace("\n", " ");
        // typeof(T).FullName is the class Revit creates when the button is clicked. It must name a
        // class in the assembly at the given path.
        PushButtonData data = new(name, text, assembly, typeof(T).FullName)
        {
            LargeImage = icon(32),
            Image = icon(16),
            ToolTip = toolTip
        };

        // A null description, as passed for Reset Points, Cloud Colors, Settings, Log and AI Log,
        // leaves LongDescription unset, so only the short tooltip shows.
        if (description != null)
        {
            data.LongDescription = description;
        }

        return data;
    }
}
