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
            FastCurtainSettings.EditCurtain(doc, element);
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
