using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Accounts;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using Framing;
using RevitCommands;
using TrimMep;
using WindowGeometry;

namespace Commands
{
    /// <summary>Edit Support: picks FastSupport supports one after another and reopens their dialog with the values they were created with (read from the 'FastSupport Data' parameter). A changed support is moved onto the family of its new size, keeping its values.</summary>
    [Transaction(TransactionMode.Manual)]
    public class EditSupportCommand : RevitCommandBase
    {
        private const string ToolName = "Edit Support";

        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = uidoc.Document;
            int changed = 0;

            // Supports are picked one after another until Esc, so several can be changed in one
            // run.
            while (true)
            {
                Reference picked;
                try
                {
                    // The prompt carries the running count, so the user sees how many supports
                    // were changed so far.
                    picked = uidoc.Selection.PickObject(ObjectType.Element, new SupportSelectionFilter(),
                        (changed > 0 ? changed.ToString() + " changed. " : "") + "Edit Support: click a FastSupport support (Esc to finish)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }

                // The cast holds because the filter only accepts family instances whose data
                // starts with "v1;".
                FamilyInstance inst = (FamilyInstance)doc.GetElement(picked);
                string data = DataText(inst);
                SupportBuilder.SupportAssembly oldAssembly = SupportBuilder.DeserializeAssembly(data, SupportBuilder.ParseParameters(data));
                // The data is split on ';' and fields 1 to 4 are read below: the hanger key, two
                // "1" flags, and a field whose '|' is passed on as the third flag.
                string[] parts = data.Split(';', StringSplitOptions.None);
                HangerType hanger = HangerCatalog.FindByKey(parts[1]);

                // Unreadable data or an unknown hanger key leaves the support untouched and goes
                // on to the next pick.
                if (oldAssembly == null || hanger == null)
                {
                    TaskDialog.Show(ToolName, "This support's data could not be read: place it again with FastSupport.");
                    continue;
                }

                SupportDimensions edited = SupportEditDialog.ShowEditor(app.MainWindowHandle, hanger, oldAssembly.Parameters,
                    parts[2] == "1", parts[3] == "1", parts[4].Contains("|"), inst.Symbol.FamilyName);
                // A cancelled dialog skips only this support; the loop keeps picking.
                if (edited == null)
                {
                    continue;
                }

                SupportBuilder.SupportAssembly newAssembly = SupportBuilder.DeserializeAssembly(data, edited);
                // An unchanged description means the same size, so no family change or transaction
                // is made.
                if (newAssembly.Description == oldAssembly.Description)
                {
                    continue;
                }

                FamilySymbol symbol;
                try
                {
                    // The family is got or made before the transaction below, and a failure skips
                    // only this support. UtilityException and OutOfMemoryException are not caught
                    // here and leave the command.
                    symbol = RevitFamilyBuilder.GetOrCreateFamilySymbol(doc, newAssembly, out bool _);
                }
                catch (Exception ex) when (!(ex is UtilityException) && !(ex is OutOfMemoryException))
                {
                    Log.LogError(ex, "Edit Support family");
                    TaskDialog.Show(ToolName, "The support's family could not be made: " + ex.Message);
                    continue;
                }

                using (Transaction t = new Transaction(doc, "TormeTia: Edit Support"))
                {
                    t.Start();
                    RevitFamilyBuilder.ChangeTypeKeepingValues(inst, oldAssembly, newAssembly, symbol);
                    t.Commit();
                }

                changed++;
                Log.Info(string.Format("{0}: support {1} '{2}' -> '{3}'",
                    ToolName, RevitHelpers.GetIdValue(inst.Id), oldAssembly.Description, newAssembly.Description));
            }

            Log.Info($"{ToolName}: {changed} support(s) changed");
            // Esc with nothing changed reports Cancelled.
            return changed > 0 ? Result.Succeeded : Result.Cancelled;
        }

        private static string DataText(FamilyInstance inst)
        {
            // Any missing link (instance, type or parameter) gives an empty string, which the
            // filter rejects.
            return (inst?.Symbol?.LookupParameter("FastSupport Data")?.AsString()) ?? "";
        }

        private sealed class SupportSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is FamilyInstance inst && DataText(inst).StartsWith("v1;");
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Only whole elements can be picked, not faces or edges.
                return false;
            }
        }
    }


    /// <summary>Edit Surface: edits a floor, topo or footprint roof, hiding it in the view while picking.</summary>
    [Transaction(TransactionMode.Manual)]
    public class EditSurfaceCommand : RevitCommandBase
    {
        private const string ToolName = "Edit Surface";

        private static readonly double ThreeHundredMillimetres = UnitConversion.ToInternalMillimeters(300d);

        /// <summary>Picks the surface, then edits its points by clicks on the scan (the surface hidden meanwhile) with the floating toolbar until Finish or Esc; clicks within 300 mm of the new boundary are left out.</summary>
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = uidoc.Document;
            FitSettings settings = FitSettings.Load();
            List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(doc, uidoc.ActiveView);
            if (clouds.Count == 0)
            {
                throw new UtilityException("The current view shows no point cloud. Open a view (3D or plan) where the scan is visible.");
            }
            Element element = PickSurface(uidoc);
            // Without the floating toolbar the clicking still works: Esc ends it.
            Func<TormeTia.Revit.Views.PickToolbarAction> chosen = () => TormeTia.Revit.Views.PickToolbarAction.None;
            Action<string, bool, bool> show = (note, removeMode, canUndo) => { };
            Action close = () => { };
            try
            {
                OpenToolbar(app, ref chosen, ref show, ref close);
            }
            catch (Exception ex)
            {
                Log.Warn(ToolName + ": no floating panel (" + ex.Message + "); Esc finishes");
            }
            try
            {
                return EditPoints(uidoc, clouds, settings, element, chosen, show);
            }
            finally
            {
                close();
            }
        }

        /// <summary>Opens the floating toolbar with its Mode and Remove area buttons: chosen reads the action that ended a pick (and clears it for the next), show fills its status line and mode, close closes it.</summary>
        private static void OpenToolbar(UIApplication app, ref Func<TormeTia.Revit.Views.PickToolbarAction> chosen, ref Action<string, bool, bool> show, ref Action close)
        {
            PickToolbarWindow toolbar = new PickToolbarWindow(app.MainWindowHandle, ToolName);
            toolbar.SetRemoveMode(false);
            toolbar.PositionOverRevit();
            chosen = () => { TormeTia.Revit.Views.PickToolbarAction action = toolbar.CurrentAction; toolbar.PickPoint(); return action; };
            show = (note, removeMode, canUndo) => { toolbar.SetRemoveMode(removeMode); toolbar.ShowMessage(note, canUndo); };
            close = toolbar.Close;
        }

        /// <summary>
        /// Below the toolbar: the surface's own points go into a BoundaryEditor, each click on the scan to it (or, in
        /// remove mode, removes the nearest point), and each toolbar action is done; Finish or Esc edits the surface from
        /// the editor's points, Cancel leaves it as it was. chosen gives the action that ended a pick, show the editor's
        /// note, the mode and whether there is anything to undo.
        /// </summary>
        internal static Result EditPoints(UIDocument uidoc, List<PointCloudInstance> clouds, FitSettings settings, Element element,
            Func<TormeTia.Revit.Views.PickToolbarAction> chosen, Action<string, bool, bool> show)
        {
            Document doc = uidoc.Document;
            OutlineBundle outline = SurfaceEditor.GetOutline(element);
            double reach = UnitConversion.FromInternalMeters(ThreeHundredMillimetres);
            global::Geometry.BoundaryEditor editor = new global::Geometry.BoundaryEditor(outline.Boundary().Select(PipeFitPicker.ToMetres), outline.Interior().Select(PipeFitPicker.ToMetres), reach);
            View view = uidoc.ActiveView;
            bool hidden = HideWhileEditing(doc, view, element.Id);
            SurfacePreview preview = null;
            try
            {
                preview = SurfacePreview.Open(doc);
            }
            catch (Exception openFailure)
            {
                Log.Warn(ToolName + " preview not available: " + openFailure.Message);
            }
            bool removeMode = false;
            try
            {
                using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uidoc, clouds, settings))
                {
                    while (true)
                    {
                        if (preview != null)
                        {
                            preview.ShowEditor(editor);
                            SurfacePreview.Refresh(uidoc);
                        }
                        string note;
                        try
                        {
                            if (removeMode)
                            {
                                Vector3D click = PipeFitPicker.ToMetres(PipeFitPicker.PickPoint(uidoc, session, ToolName + "  ·  Click near a point to remove it (Esc or Finish when done)"));
                                editor.RemoveNearestPoint(point => Measurements.PointSetGeometry.Distance(point, click), reach, out note);
                            }
                            else
                            {
                                editor.HandleClick(PipeFitPicker.ToMetres(PipeFitPicker.PickFitPoint(uidoc, clouds, settings,
                                    ToolName + "  ·  Click on the scan: near a point moves it, inside adds one, outside extends the boundary (Esc or Finish when done)", editor.PlacedPointCount + 1, session)), out note);
                            }
                        }
                        catch (UtilityException offScan)
                        {
                            TaskDialog.Show(ToolName, offScan.Message);
                            continue;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            TormeTia.Revit.Views.PickToolbarAction action = chosen();
                            if (action == TormeTia.Revit.Views.PickToolbarAction.Cancel)
                            {
                                Log.Info(ToolName + ": cancelled, the surface is left as it was");
                                return Result.Cancelled;
                            }
                            if (action == TormeTia.Revit.Views.PickToolbarAction.ToggleMode)
                            {
                                removeMode = !removeMode;
                                note = removeMode ? "clicks remove the nearest point" : "clicks add or move points";
                            }
                            else if (action == TormeTia.Revit.Views.PickToolbarAction.Undo)
                            {
                                note = editor.Undo() ? "last change undone" : "nothing to undo";
                            }
                            else if (action == TormeTia.Revit.Views.PickToolbarAction.RemoveArea)
                            {
                                note = "no rectangle dragged";
                                try
                                {
                                    PickedBox box = uidoc.Selection.PickBox(PickBoxStyle.Enclosing, ToolName + "  ·  Drag a rectangle over the inner points to remove (Esc to go back)");
                                    // Inside the rectangle in plan: no farther from its middle than half its size, in X and in Y.
                                    editor.RemovePointsWhere(point => Math.Abs(2 * UnitConversion.ToInternalMeters(point.X) - box.Min.X - box.Max.X) <= Math.Abs(box.Max.X - box.Min.X)
                                        && Math.Abs(2 * UnitConversion.ToInternalMeters(point.Y) - box.Min.Y - box.Max.Y) <= Math.Abs(box.Max.Y - box.Min.Y), out note);
                                }
                                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                                {
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        show(note, removeMode, editor.CanUndo);
                    }
                }
            }
            finally
            {
                if (preview != null)
                {
                    preview.Close();
                    SurfacePreview.RestoreView(uidoc);
                }
                if (hidden)
                {
                    ShowAfterEditing(doc, view);
                }
            }
            if (!editor.CanUndo)
            {
                return Result.Cancelled;
            }
            List<XYZ> points = editor.Corners.Concat(editor.InnerPoints).Select(point => PipeFitPicker.ToModel(point.Point)).ToList();
            PointSet plan = new PointSet(points, settings.SurfaceMinPointSpacingMm, UnitConversion.FromInternalMillimeters(ThreeHundredMillimetres));
            string summary = SurfaceEditor.EditSurface(uidoc, element, plan, settings, out ElementId editedId);
            uidoc.Selection.SetElementIds(new List<ElementId> { editedId });
            Log.Info(ToolName + ": " + summary);
            return Result.Succeeded;
        }

        private static Element PickSurface(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            // A single selected surface is used without asking; any other selection falls through
            // to picking.
            if (ids.Count == 1)
            {
                Element selected = doc.GetElement(ids.First());
                if (selected != null && SurfaceEditor.GetSurfaceKind(selected).HasValue)
                {
                    Log.Info(ToolName + ": the selected element is used");
                    return selected;
                }
                // A roof that is not a supported surface kind stops the command with a message
                // rather than a pick prompt.
                if (selected is RoofBase)
                {
                    throw new UtilityException("Only footprint roofs can be edited (this roof is made by extrusion).");
                }
            }

            Reference picked = uidoc.Selection.PickObject(ObjectType.Element, new OutlineElementFilter(),
                "Edit Surface  ·  Select the floor, topo or roof to edit");
            return doc.GetElement(picked);
        }

        private static bool HideWhileEditing(Document doc, View view, ElementId id)
        {
            try
            {
                // An existing temporary hide/isolate is kept: the element stays visible rather
                // than the user's view state being replaced.
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                {
                    Log.Info(ToolName + ": the view already has a temporary hide/isolate: the element stays visible while picking");
                    return false;
                }
                RunWithTransactionFallback(doc, "TormeTia: hide while editing",
                    () => view.HideElementsTemporary(new List<ElementId> { id }));
                Log.Info(ToolName + ": element hidden in the view while picking");
                // True only when this command hid the element.
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ToolName + ": the element could not be hidden while picking: " + ex.Message);
                return false;
            }
        }

        private static void ShowAfterEditing(Document doc, View view)
        {
            try
            {
                RunWithTransactionFallback(doc, "TormeTia: show after editing",
                    () => view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
                Log.Info(ToolName + ": element shown again");
            }
            catch (Exception ex)
            {
                // A failure here only logs; the element may stay hidden until the user resets the
                // temporary hide/isolate.
                Log.Warn(ToolName + ": the temporary hide could not be ended (use Reset Temporary Hide/Isolate): " + ex.Message);
            }
        }

        /// <summary>Runs the action directly and, if Revit asks for one, again inside its own transaction.</summary>
        private static void RunWithTransactionFallback(Document doc, string name, Action action)
        {
            try
            {
                // The action may run twice: once here and, if Revit needs a transaction, again
                // inside one, so it must be safe to repeat after that failure.
                action();
            }
            catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException)
            {
                Log.Info(ToolName + ": '" + name + "' needs a transaction");
                using (Transaction t = new Transaction(doc, name))
                {
                    t.Start();
                    action();
                    t.Commit();
                }
            }
        }

        private sealed class PickPointState
        {
            public XYZ Point;
        }

        private sealed class SurfacePickState
        {
            public XYZ StartPoint;
            public XYZ EndPoint;
            public double MinOffset;
            public double MaxOffset;
            public double WidthValue;
            public double HeightValue;
        }
    }


    /// <summary>Extend MEP: extends a branch pipe, duct, cable tray or conduit to a main run with a tee or a tap.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ExtendMepCommand : RevitCommandBase
    {
        private const string ToolName = "Extend MEP";

        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null)
            {
                throw new UtilityException("Open a project first.");
            }
            Document doc = uidoc.Document;
            FitSettings settings = FitSettings.Load();
            int done = 0;
            string note = null;

            // Main and branch are picked in pairs until Esc, so several branches can be extended
            // in one run.
            while (true)
            {
                TrimMepCommand.PickedSegment main, branch;
                try
                {
                    // The note from the last successful extend leads the next prompt.
                    main = TrimMepCommand.PickSegment(uidoc,
                        (note != null ? note + "  ·  " : "") + "Extend MEP  ·  Click the main pipe, duct, cable tray or conduit (it runs through); Esc to finish",
                        null);
                    // The main segment is passed in, and its kind is named in the prompt.
                    branch = TrimMepCommand.PickSegment(uidoc,
                        "Extend MEP  ·  Click the branch " + MoveMepCommand.DescribeKind(main.Segment) + " on the part to keep: it is extended to the main with a tee or a tap; Esc to cancel",
                        main.Segment);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Esc at either pick ends the command; Cancelled only if nothing was extended.
                    return done > 0 ? Result.Succeeded : Result.Cancelled;
                }

                string error = TrimMepCommand.ExtendToMain(doc, main, branch, settings, out note);
                if (error == null)
                {
                    done++;
                }
                else
                {
                    // The note is cleared after an error so the next prompt does not repeat it.
                    note = null;
                    Log.Info("Message to the user: " + error);
                    // When the message dialog returns false, the loop ends; otherwise picking goes
                    // on.
                    if (!MessageDialog.ShowMessage(app.MainWindowHandle, error, ToolName, null))
                    {
                        break;
                    }
                }
            }

            return done > 0 ? Result.Succeeded : Result.Cancelled;
        }
    }


    [Transaction(TransactionMode.Manual)]
    public class ShowHideCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            CurtainPanelHost.ShowPanel(app, false);
            return Result.Succeeded;
        }
    }


    /// <summary>Edit Curtain: uses the selected curtain wall, panel or mullion, or asks for one, and opens it in the curtain panel.</summary>
    [Transaction(TransactionMode.Manual)]
    public class EditCurtainCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = uidoc.Document;
            // The first selected element the curtain filter accepts is used; only when there is
            // none does the user pick.
            Element element = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .FirstOrDefault(new CurtainWallFilter().AllowElement);
            if (element == null)
            {
                try
                {
                    element = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new CurtainWallFilter(),
                        "Edit Curtain  ·  Click the curtain wall to edit (Esc to stop)"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // The panel is shown before the element is handed to it for editing.
            CurtainPanelHost.ShowPanel(app, true);
            FacadeGrid facade = FastCurtainSettings.EditCurtain(doc, element);
            CurtainPanelHost.GetPanel()?.LoadGrid(facade);
            CurtainPanelHost.SendMessage("Editing: " + facade.ColumnCount() + " x " + facade.RowCount() + " cells. Change the grid, then Apply.", false);
            return Result.Succeeded;
        }

        public sealed class CurtainWallFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // Curtain walls, panels hosted by a curtain wall, and any mullion are accepted.
                if (elem is Wall wall && wall.WallType.Kind == WallKind.Curtain)
                {
                    return true;
                }
                if (elem is Panel panel && panel.Host is Wall host && host.WallType.Kind == WallKind.Curtain)
                {
                    return true;
                }
                return elem is Mullion;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Only whole elements can be picked, not faces or edges.
                return false;
            }
        }
    }


    [Transaction(TransactionMode.Manual)]
    public class FastCurtainSettings : RevitCommandBase
    {
        private const string ToolName = "Fast Curtain";
        private const double TwoMillimetreTolerance = 0.01;
        private const int MaxUserElements = 800000;

        public DoorAction Settings;

        /// <summary>
        /// Runs the curtain panel's request: Pick reads the curtain between two clicked corners of the scan and
        /// hands its grid to the panel; Apply makes the curtain wall of the panel's grid there (editing, in the
        /// place of the wall being edited).
        /// </summary>
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            Document doc = uidoc.Document;
            CurtainPanelHost.SetCurrentState(Settings);
            try
            {
                switch (Settings)
                {
                    case DoorAction.Pick:
                        FacadeGrid scanned = ScanCurtain(uidoc);
                        CurtainPanelHost.GetPanel()?.LoadScan(scanned);
                        CurtainPanelHost.SendMessage(ToolName + ": " + scanned.ColumnCount() + " x " + scanned.RowCount() + " cells read from the scan. Use the grid, then Create.", false);
                        return Result.Succeeded;
                    case DoorAction.Apply:
                        FacadeGrid facade = CurtainPanelHost.GetPanel()?.GetValidatedCurtain() ?? throw new UtilityException("The panel's grid does not read: correct it first.");
                        Wall wall = ApplyCurtain(doc, facade);
                        CurtainPanelHost.SendMessage("✓ Curtain wall " + RevitHelpers.GetIdValue(wall.Id) + ": " + CurtainWallTools.LastMessage, false);
                        return Result.Succeeded;
                    default:
                        return Result.Cancelled;
                }
            }
            finally
            {
                CurtainPanelHost.ResetState();
            }
        }

        /// <summary>
        /// Two clicks on opposite corners of the curtain (bottom first) read its face and mullions from the scan:
        /// the grid, and where it stands (its start, direction and level) for Apply.
        /// </summary>
        internal static FacadeGrid ScanCurtain(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            FitSettings settings = FitSettings.Load();
            List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(doc, uidoc.ActiveView);
            if (clouds.Count == 0)
            {
                throw new UtilityException("The current view shows no point cloud. Open a view where the scan is visible.");
            }
            XYZ first;
            XYZ second;
            using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uidoc, clouds, settings))
            {
                first = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, ToolName + "  ·  Click the curtain's bottom corner (Esc to stop)", 1, session);
                second = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, ToolName + "  ·  Click the opposite top corner (Esc to stop)", 2, session);
            }
            Vector3D low = PipeFitPicker.ToMetres(first);
            Vector3D high = PipeFitPicker.ToMetres(second);
            List<Vector3D> points = PipeFitPicker.CreateSampler(clouds, settings)(low, high, (high - low).Length() / 2.0 + 0.5).ToList();
            // The sample is capped so a dense scan stays quick; every n-th point is kept.
            int stride = Math.Max(1, points.Count / MaxUserElements + 1);
            BoxFitting.CurtainResult scan = BoxFitting.CurtainDetector.DetectCurtain(low, high, points.Where((point, index) => index % stride == 0).ToArray());
            Log.Info(ToolName + ": " + (scan.IsOk ? "" : scan.Reason + " | ") + string.Join(" | ", scan.Messages));
            if (!scan.IsOk)
            {
                throw new UtilityException(scan.Reason);
            }
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(candidate => candidate.Elevation <= PipeFitPicker.ToModel(new Vector3D(0, 0, scan.LeftX)).Z + TwoMillimetreTolerance)
                .OrderByDescending(candidate => candidate.Elevation).FirstOrDefault()
                ?? throw new UtilityException("No level lies below the curtain: make one first.");
            FacadeGrid facade = FacadeGrid.FromScan(scan);
            facade.BaseOffset = Math.Round(UnitConversion.FromInternalMillimeters(PipeFitPicker.ToModel(new Vector3D(0, 0, scan.LeftX)).Z - level.Elevation));
            // The wall starts at the bottom corner at the low end of the face, and runs along it.
            Vector3D origin = scan.Centre - scan.Normal * (scan.Width / 2.0) - new Vector3D(0, 0, scan.Centre.Z - scan.LeftX);
            CurtainPanelHost.AnchorPoint = PipeFitPicker.ToModel(origin);
            CurtainPanelHost.PrimaryElementId = level.Id;
            CurtainPanelHost.SecondaryElementId = null;
            CurtainPanelHost.AnchorDirection = PipeFitPicker.ToModel(scan.Normal).Normalize();
            CurtainPanelHost.ScanGrid = facade;
            return facade;
        }

        /// <summary>
        /// The curtain wall of the grid, at the scanned place (behind the scanned face, or in the wall standing there); when a
        /// curtain wall is being edited, the new one takes its line and level, and the old one goes.
        /// </summary>
        internal static Wall ApplyCurtain(Document doc, FacadeGrid facade)
        {
            Wall edited = CurtainPanelHost.SecondaryElementId == null ? null : doc.GetElement(CurtainPanelHost.SecondaryElementId) as Wall;
            Line line = (edited?.Location as LocationCurve)?.Curve as Line;
            XYZ start = line?.GetEndPoint(0) ?? CurtainPanelHost.AnchorPoint ?? throw new UtilityException("Scan the curtain first: where it stands is not known.");
            XYZ direction = line?.Direction ?? CurtainPanelHost.AnchorDirection;
            Level level = doc.GetElement(edited?.LevelId ?? CurtainPanelHost.PrimaryElementId) as Level ?? throw new UtilityException("The curtain's level is not known: scan it again.");
            if (CurtainPanelHost.SecondaryElementId == null)
            {
                start = CurtainWallTools.GetCurtainLineStart(doc, facade, start, direction);
            }
            // The sections' profile families are loaded into the project, which needs no transaction open.
            Dictionary<string, ElementId> profileTypes = CurtainProfiles.ResolveProfileTypes(doc, facade.VerticalMullions.Concat(facade.HorizontalMullions));
            using (Transaction transaction = new Transaction(doc, "TormeTia: Fast Curtain"))
            {
                transaction.Start();
                transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(new CurtainWallTools.WarningSuppressor()));
                Wall wall = CurtainWallTools.BuildCurtainWall(doc, facade, start, direction, level, profileTypes);
                if (edited != null)
                {
                    doc.Delete(edited.Id);
                }
                transaction.Commit();
                CurtainPanelHost.SecondaryElementId = wall.Id;
                return wall;
            }
        }

        /// <summary>
        /// Edit Curtain: the curtain wall of the element (itself, or the host of a panel or mullion) becomes the one Apply replaces,
        /// and its grid lines, panels and mullions the grid handed to the panel.
        /// </summary>
        internal static FacadeGrid EditCurtain(Document doc, Element element)
        {
            Wall wall = element as Wall ?? (element as FamilyInstance)?.Host as Wall
                ?? throw new UtilityException("That is not part of a curtain wall.");
            CurtainPanelHost.SecondaryElementId = wall.Id;
            CurtainPanelHost.PrimaryElementId = wall.LevelId;
            CurtainPanelHost.AnchorPoint = ((wall.Location as LocationCurve)?.Curve)?.GetEndPoint(0);
            CurtainPanelHost.AnchorDirection = ((wall.Location as LocationCurve)?.Curve as Line)?.Direction;
            FacadeGrid facade = CurtainWallTools.ReadCurtainWall(doc, wall);
            Log.Info(ToolName + ": Edit Curtain " + RevitHelpers.GetIdValue(wall.Id) + " '" + wall.WallType?.Name + "': " + facade);
            return facade;
        }
    }


    [Transaction(TransactionMode.Manual)]
    public class ResetHideCommand : RevitCommandBase
    {
        protected override Result ExecuteCore(UIApplication app)
        {
            DoorPanelController.Open(app, false);
            return Result.Succeeded;
        }
    }
}
