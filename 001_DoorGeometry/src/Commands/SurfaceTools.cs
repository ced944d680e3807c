/*
 * Turns points clicked on a point cloud into a floor, roof or topography surface. ExecuteCore
 * alternates between PickPoints, which adds clicks until Esc and redraws an optional preview after
 * each one, and a dialog that chooses the kind and type, asks for more clicks, or removes the last
 * click. The list of points persists across rounds. A refused creation sends the message back to
 * the next dialog. The kind and type last used are stored in FitSettings and are read back by
 * ResolveTypeName. The preview, when it opened, is closed and the view restored on every exit.
 */
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DoorGeometry;
using Framing;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;
using WindowGeometry;

namespace Commands;

/// <summary>
/// "Pick to Surface": turn a cloud selection into a floor, roof, or topography surface.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SurfaceTools : RevitCommandBase
{
    const string TransactionName = "Pick to Surface";

    /// <summary>
    /// Clicks on the scan until Esc, then the dialog: create the kind and type chosen (a refusal
    /// is shown in the dialog), click more, or remove the last click.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
        var uiDocument = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
        var document = uiDocument.Document;
        var settings = FitSettings.Load();
        var clouds = PipeFitPicker.GetPointCloudInstances(document, uiDocument.ActiveView);
        if (clouds.Count == 0)
            throw new UtilityException("The current view shows no point cloud. Open a view (3D or plan) where the scan is visible.");

        // A missing or unrecognised remembered kind falls back to Floor.
        var kind = Enum.TryParse(settings.LastSurfaceKind, out SurfaceKind lastKind) ? lastKind : SurfaceKind.Floor;
        var points = new List<XYZ>();
        string? lastError = null;
        SurfacePreview? preview = null;
        try
        {
            // The preview is optional: if it cannot open, picking still works and RunSurfaceSketch
            // does nothing.
            preview = SurfacePreview.Open(document);
        }
        catch (Exception openFailure)
        {
            Log.Warn(TransactionName + " preview not available: " + openFailure.Message);
        }

        try
        {
            using var session = PipeFitPicker.StartPickSession(uiDocument, clouds, settings);
            while (true)
            {
                // Clicks are added to the same list every round, so choosing PickMore extends the
                // earlier points.
                PickPoints(TransactionName, uiDocument, clouds, settings, session, points, preview);

                // The plan is rebuilt from every point collected so far each time the dialog is
                // about to open.
                var plan = new PointSet(points, settings.SurfaceMinPointSpacingMm, settings.SurfaceMinPointSpacingMm);
                // The callbacks let the dialog list the types, and choose a starting type, for
                // whichever kind the user selects.
                var dialog = SurfaceDialog.Ask(app.MainWindowHandle, plan, kind,
                    choice => SurfaceBuilder.ListSurfaceTypes(document, choice),
                    choice => ResolveTypeName(document, settings, choice, SurfaceBuilder.ListSurfaceTypes(document, choice)), lastError);
                switch (dialog.Choice)
                {
                    case SurfaceDialogChoice.PickMore:
                        continue;
                    // Removing from an empty list only redraws the preview.
                    case SurfaceDialogChoice.RemoveLast:
                        if (points.Count > 0)
                            points.RemoveAt(points.Count - 1);
                        RunSurfaceSketch(preview, uiDocument, points, settings.SurfaceMinPointSpacingMm);
                        continue;
                    case SurfaceDialogChoice.Create:
                        kind = dialog.SelectedKind;
                        try
                        {
                            var summary = SurfaceBuilder.CreateSurfaceFromPicks(uiDocument, kind, dialog.SelectedType, plan, settings);
                            // The kind and type are remembered only after creation succeeds.
                            RememberSurfaceType(settings, kind, dialog.SelectedType);
                            Log.Info(TransactionName + ": " + summary);
                            return Result.Succeeded;
                        }
                        catch (UtilityException refused)
                        {
                            // After a refusal the loop returns to picking first; pressing Esc at
                            // once reopens the dialog, which shows this message.
                            lastError = refused.Message;
                            continue;
                        }
                    default:
                        // Any other dialog result ends the command with nothing created.
                        return Result.Cancelled;
                }
            }
        }
        finally
        {
            // The finally block also runs when picking or creation throws, so the preview does not
            // stay open.
            if (preview != null)
            {
                preview.Close();
                SurfacePreview.RestoreView(uiDocument);
            }
        }
    }

    /// <summary>Adds the clicks, each resolved onto the scan, until Esc; a click off the scan is told and picking goes on.</summary>
    internal static void PickPoints(string toolName, UIDocument uiDocument, List<PointCloudInstance> clouds, FitSettings settings, PipeFitPicker.PickSession session, List<XYZ> points, SurfacePreview? preview)
    {
        try
        {
            while (true)
            {
                try
                {
                    // The prompt numbers the click as one more than the points already kept.
                    points.Add(PipeFitPicker.PickFitPoint(uiDocument, clouds, settings,
                        string.Format("{0}  ·  Click point {1} on the scan, around the surface and inside it (Esc when done)", toolName, points.Count + 1), points.Count + 1, session));
                }
                catch (UtilityException offScan)
                {
                    // A click off the scan adds no point, and picking goes on.
                    TaskDialog.Show(toolName, offScan.Message);
                    continue;
                }
                // The preview is redrawn after each accepted click.
                RunSurfaceSketch(preview, uiDocument, points, settings.SurfaceMinPointSpacingMm);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
        }
    }

    /// <summary>Runs the surface fit for the drawn points.</summary>
    internal static void RunSurfaceSketch(
        SurfacePreview? dialog,
        UIDocument uiDocument,
        List<XYZ> points,
        double nonManifoldThresholdMm)
    {
        if (dialog == null)
            return;

        // The hull is taken with the spacing threshold. When fewer than 3 hull points remain (with
        // two clicks, say), the raw points are fitted instead.
        var cleanedPoints = new PointSet(points, nonManifoldThresholdMm, 0).GetHullPoints();
        var fitPoints = cleanedPoints.Count >= 3 ? cleanedPoints : points;
        dialog.FitFromPoints(points, fitPoints, null);

        SurfacePreview.Refresh(uiDocument);
    }

    /// <summary>Remembers the surface kind and type that were used, for the next run.</summary>
    static void RememberSurfaceType(FitSettings settings, SurfaceKind kind, SymbolReference type)
    {
        settings.LastSurfaceKind = kind.ToString();
        // The final branch covers every kind other than Floor and Roof.
        if (kind == SurfaceKind.Floor)
            settings.LastSurfaceFloorType = type.Name();
        else if (kind == SurfaceKind.Roof)
            settings.LastSurfaceRoofType = type.Name();
        else
            settings.LastSurfaceTopoType = type.Name();
        // Saving happens here, so the next run sees the new kind and type even if this run is
        // cancelled later.
        settings.Save();
    }

    /// <summary>
    /// The type name to use for the surface kind: the remembered one when the project still has it,
    /// otherwise the project's default type of that kind, or null when neither is available.
    /// </summary>
    static string? ResolveTypeName(Document document, FitSettings settings, SurfaceKind kind, IList<SymbolReference> candidates)
    {
        // The same kind-to-setting mapping as RememberSurfaceType, so each kind reads back the
        // name it stored.
        var lastTypeName = kind switch
        {
            SurfaceKind.Roof => settings.LastSurfaceRoofType,
            SurfaceKind.Floor => settings.LastSurfaceFloorType,
            _ => settings.LastSurfaceTopoType,
        };
        // A remembered name counts only while it is still among the candidates listed for the
        // kind.
        if (!string.IsNullOrEmpty(lastTypeName) && candidates.Any(candidate => candidate.Name() == lastTypeName))
            return lastTypeName;

        var defaultTypeId = SurfaceBuilder.GetDefaultTypeId(document, kind);
        // The default type is used only if its id matches a candidate; otherwise null is returned.
        var defaultType = defaultTypeId != null
            ? candidates.FirstOrDefault(candidate => candidate.Id() == defaultTypeId)
            : null;
        return defaultType?.Name();
    }
}
