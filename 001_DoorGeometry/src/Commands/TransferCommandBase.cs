/*
 * Base for Revit commands that turn a selected Model In-Place element into a family that is loaded
 * into the project. ExecuteCore calls Execute, which uses PrepareTransfer to pick the element,
 * resolve a family template, and ask for the family name, category and whether to delete the
 * original, saving those answers in FitSettings for the next run. The subclass's
 * TransferToNewDocument then builds the family document, and TransferHelpers.LoadAndPlaceFamily
 * loads and places it. One list of log lines is passed through every step and written to the log
 * on success, or before a non-cancellation exception is rethrown.
 */
namespace Commands;

using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using Framing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowGeometry;

public abstract class TransferCommandBase : RevitCommandBase
{
    /// <summary>
    /// Used as the pick prompt prefix, the family dialog title, the transaction name suffix and the
    /// warning dialog title.
    /// </summary>
    protected abstract string GetTitle();

    /// <summary>
    /// Returns the built family document. A non-null warning stops the in-place element from being
    /// deleted and is shown to the user after placement.
    /// </summary>
    protected abstract Document TransferToNewDocument(UIApplication uiApp, Document doc, string templatePath, BuiltInCategory category, FamilyInstance oldFamilyInstance, XYZ selectionPoint, List<string> createdFamilies, out string warning);

    /// <summary>
    /// Null by default; the value is passed straight to FamilyDialog.Show.
    /// </summary>
    protected virtual string GetSubtitle()
    {
        return null;
    }

    protected override Result ExecuteCore(UIApplication uiApp)
    {
        // Created outside the try so the catch can still log the lines recorded before the
        // failure.
        var createdFamilies = new List<string>();
        try
        {
            return this.Execute(uiApp, createdFamilies);
        }
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Logging: operations completed before the error remain visible even
            // though the Revit transaction rolls them back.
            if (createdFamilies.Count > 0)
            {
                Log.Info(string.Join("\n", createdFamilies));
            }
            throw;
        }
    }

    private Result Execute(UIApplication uiApp, List<string> createdFamilies)
    {
        // Null means the template file dialog or the family dialog was dismissed. Cancelling the
        // element pick throws OperationCanceledException instead, which ExecuteCore rethrows
        // without logging.
        var selection = PrepareTransfer(uiApp, this.GetTitle(), this.GetSubtitle(), createdFamilies);
        if (selection == null)
        {
            // Cancelled.
            return Result.Cancelled;
        }

        var uiDoc = uiApp.ActiveUIDocument;
        var doc = uiDoc.Document;

        var oldFamilyInstance = selection.Instance;
        // selection.Origin is the bottom centre of the in-place element's bounding box and is also
        // passed to LoadAndPlaceFamily.
        var treatedDoc = this.TransferToNewDocument(
            uiApp, doc, selection.TemplatePath, selection.SelectedTemplate.Category, oldFamilyInstance, selection.Origin, createdFamilies, out string warning);

        // With a warning, the in-place element is kept.
        var newFamilyInstance = TransferHelpers.LoadAndPlaceFamily(doc, treatedDoc, selection.FamilyName, oldFamilyInstance, selection.LevelId, selection.Bounds, selection.Origin, selection.DeleteInPlace && warning == null, "TormeTia: " + this.GetTitle(), createdFamilies);

        Log.Info(string.Join("\n", createdFamilies));

        // Select the new instance.
        uiDoc.Selection.SetElementIds(new[] { newFamilyInstance.Id });

        // Shown only after the new instance is placed and selected.
        if (warning != null)
        {
            Log.Info("Message to the user: " + warning);
            TaskDialog.Show(this.GetTitle(), warning);
        }

        return Result.Succeeded;
    }

    /// <summary>
    /// Reads and updates FitSettings, and adds the first log line to createdFamilies. Returns null
    /// when the user cancels a dialog.
    /// </summary>
    internal static TransferContext PrepareTransfer(UIApplication uiApp, string commandName, string subtitle, List<string> createdFamilies)
    {
        var uiDoc = uiApp.ActiveUIDocument;
        var doc = uiDoc.Document;
        // The transfer loads a new family into the active document, so a family document is
        // refused.
        if (doc.IsFamilyDocument)
        {
            throw new UtilityException("Open a project.");
        }

        // Uses the first in-place instance already in the selection. Only when there is none does
        // it ask for a pick restricted by InPlaceElementFilter.
        var oldFamilyInstance = uiDoc.Selection.GetElementIds()
            .Select(doc.GetElement)
            .FirstOrDefault(IsInPlaceInstance) as FamilyInstance
            ?? doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new InPlaceElementFilter(), $"{commandName}: select a Model In-Place element")) as FamilyInstance;
        // Both branches yield an element that passed IsInPlaceInstance, which the null-forgiving
        // operator relies on.
        var oldFamily = oldFamilyInstance!.Symbol.Family;

        // A null view gives the model bounding box; null here means the element has no geometry to
        // transfer.
        var bb = oldFamilyInstance.get_BoundingBox(null);
        if (bb == null)
        {
            throw new UtilityException("This element has no geometry.");
        }

        var settings = FitSettings.Load();

        // The Generic Model template, else the template used for the last transfer if it still exists.
        string? templatePath = TransferHelpers.FindGenericModelTemplate(uiApp.Application);
        // The saved path is used only when no Generic Model template is found and the saved file
        // still exists on disk.
        if (templatePath == null && !string.IsNullOrEmpty(settings.LastTransferTemplate) && File.Exists(settings.LastTransferTemplate))
        {
            templatePath = settings.LastTransferTemplate;
        }

        List<CategoryOption> options;
        CategoryOption selected;
        // When neither source gives a template, the user chooses one. The choice is saved so that
        // later runs skip this dialog while the file exists.
        if (templatePath == null)
        {
            var fileDialog = new OpenFileDialog
            {
                Title = "Generic Model family template (.rft)",
                Filter = "Family template (*.rft)|*.rft",
            };
            if (fileDialog.ShowDialog() != true)
            {
                return null;
            }
            templatePath = fileDialog.FileName;
            settings.LastTransferTemplate = templatePath;
            settings.Save();
        }
        // The categories offered come from the chosen template, not from the project.
        options = TransferHelpers.GetFamilyCategories(uiApp.Application, doc, templatePath);
        // Converts the old family's category id to BuiltInCategory, or uses INVALID when the
        // family has no category.
        var initialCategory = oldFamily.FamilyCategory != null ? (BuiltInCategory)RevitHelpers.GetIdValue(oldFamily.FamilyCategory) : BuiltInCategory.INVALID;
        // Preference order is the category used last time, matched by enum name as stored at the
        // settings save below, then the old family's category, then the first option.
        // options.First throws if the template yields no options.
        selected = options.FirstOrDefault(option => option.Category.ToString() == settings.LastTransferFamilyCategory) ?? options.FirstOrDefault(option => option.Category == initialCategory) ?? options.First();

        // Names already present in the project.
        var existingFamilyNames = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Family)).Select(family => family.Name), StringComparer.OrdinalIgnoreCase);

        // The default name is the last name entered, else the old family's name. The validator
        // rejects names already in the project regardless of case, so "Door" and "door" clash.
        var fit = FamilyDialog.Show(
            uiApp.MainWindowHandle,
            commandName,
            subtitle,
            string.IsNullOrEmpty(settings.LastTransferFamilyName) ? oldFamily.Name : settings.LastTransferFamilyName,
            options,
            selected,
            settings.TransferDeleteInPlace,
            name => existingFamilyNames.Contains(name) ? $"'{name}' is already in the project." : null);
        if (fit == null)
        {
            // Cancelled.
            return null;
        }

        // Saved only after the dialog is confirmed, so a cancelled dialog leaves the previous
        // answers.
        settings.LastTransferFamilyName = fit.FamilyName;
        settings.LastTransferFamilyCategory = fit.SelectedFamily.Category.ToString();
        settings.TransferDeleteInPlace = fit.DeleteInPlace;
        settings.Save();

        // The in-place element's level, else its schedule level.
        var transferLevelId = oldFamilyInstance.LevelId;
        // When the instance has no level, falls back to its schedule level parameter; if that is
        // also missing, InvalidElementId is passed on.
        if (transferLevelId == null || transferLevelId == ElementId.InvalidElementId)
        {
            transferLevelId = oldFamilyInstance.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
        }

        // Bottom centre of the bounding box.
        var selectionPoint = new XYZ((bb.Min.X + bb.Max.X) / 2d, (bb.Min.Y + bb.Max.Y) / 2d, bb.Min.Z);

        // Logging.
        createdFamilies.Add(
            $"{commandName}: '{oldFamily.Name}' (instance {RevitHelpers.GetIdValue(oldFamilyInstance.Id)}, category {oldFamily.FamilyCategory?.Name}) -> '{fit.FamilyName}', category {fit.SelectedFamily.Name}, in-place element {(fit.DeleteInPlace ? "to delete" : "to keep")}; box {TransferHelpers.FormatPointMillimetres(bb.Min)} .. {TransferHelpers.FormatPointMillimetres(bb.Max)}; template {templatePath}");

        // Carries every choice from PrepareTransfer to the transfer and placement steps.
        var result = new TransferContext();
        result.Instance = oldFamilyInstance;
        result.FamilyDefinition = oldFamily;
        result.Bounds = bb;
        result.TemplatePath = templatePath;
        result.SelectedTemplate = fit.SelectedFamily;
        result.FamilyName = fit.FamilyName;
        result.DeleteInPlace = fit.DeleteInPlace;
        result.LevelId = transferLevelId;
        result.Origin = selectionPoint;
        return result;
    }

    /// <summary>
    /// The null-conditional chain returns false for a missing symbol or family instead of throwing.
    /// </summary>
    private static bool IsInPlaceInstance(Element element)
    {
        return element is FamilyInstance instance && instance.Symbol?.Family?.IsInPlace == true;
    }

    internal sealed class TransferContext
    {
        public FamilyInstance Instance;
        public Family FamilyDefinition;
        public BoundingBoxXYZ Bounds;
        public string TemplatePath;
        public CategoryOption SelectedTemplate;
        public string FamilyName;
        public bool DeleteInPlace;
        public ElementId LevelId;
        public XYZ Origin;
    }

    /// <summary>
    /// Allows only in-place family instances as whole elements; AllowReference returning false
    /// blocks picking faces or edges.
    /// </summary>
    private sealed class InPlaceElementFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            return IsInPlaceInstance(element);
        }

        public bool AllowReference(Reference reference, XYZ _)
        {
            return false;
        }
    }
}
