/*
 * Reshapes a floor or toposolid to match the visible point cloud. ExecuteCore requires at least
 * one visible cloud and picks the host element. It then fits a first surface, retrying once with
 * the Urban preset, and opens an optional preview and a modal panel whose callback refits with the
 * panel's preset, tolerance and point budget. When the panel is applied, the chosen accuracy and
 * tolerance are saved and the surface is reshaped. The preview is closed and the view restored on
 * every exit path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Accounts;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;
using Framing;
using WindowGeometry;

namespace Commands;

/// <summary>
/// Fast Surface: fits the shape of a selected floor or topography to the visible point cloud,
/// with a preview and a panel to choose the preset, accuracy and tolerance.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FastSurfaceCommand : RevitCommandBase
{
    private const string CommandName = "Fast Surface";

    protected override Result ExecuteCore(UIApplication commandData)
    {
        var uiDocument = commandData.ActiveUIDocument;
        var document = uiDocument.Document;
        var settings = FitSettings.Load();

        var clouds = PipeFitPicker.GetPointCloudInstances(document, uiDocument.ActiveView);
        if (clouds.Count == 0)
        {
            throw new UtilityException("The current view shows no point cloud. Open a view (3D or plan) where the scan is visible.");
        }

        // An existing single selection is reused when it is a supported surface; otherwise the
        // user must pick one.
        var hostElement = SelectSupportingElement(uiDocument);
        var kind = SurfaceEditor.GetSurfaceKind(hostElement).Value;
        var hostLabel = string.Format("{0} '{1}'", kind, SurfaceEditor.GetTypeName(hostElement));
        var existingSurface = SurfaceEditor.GetOutline(hostElement);
        var workflow = "Fast Surface: {0} ({1}) id {2}: {3} boundary point(s), {4} shape point(s) now, {5} opening(s); {6} cloud(s) visible";
        Log.Info(string.Format(workflow,
            hostLabel, hostElement.GetType().Name, RevitHelpers.GetIdValue(hostElement.Id), existingSurface.Boundary().Count,
            existingSurface.Interior().Count, existingSurface.Openings().Count, clouds.Count));
        var job = FastSurfaceOperation.CreateJob(uiDocument, hostElement, existingSurface, clouds, settings);
        var preset = "Auto";
        // A saved tolerance of zero or less falls back to 20 mm.
        var toleranceMm = settings.FastSurfaceToleranceMm > 0 ? settings.FastSurfaceToleranceMm : 20;
        var accuracy = DensityPresets.NormalizeDensity(settings.FastSurfaceAccuracy);
        var pointBudget = DensityPresets.GetPointBudget(accuracy, settings);
        SurfaceRequest initialPreview;
        try
        {
            initialPreview = FastSurfaceOperation.FitSurface(job, settings, preset, toleranceMm, pointBudget);
        }
        catch (UtilityException first) when (preset != "Urban" && (job.FallbackPreset ?? "Urban") != "Urban")
        {
            Log.Info($"{CommandName}: preset {preset}: {first.Message}; Urban tried");
            preset = "Urban";
            initialPreview = FastSurfaceOperation.FitSurface(job, settings, preset, toleranceMm, pointBudget);
        }

        SurfacePreview? preview = null;
        try
        {
            // The preview is optional: if it cannot open, the panel still works and RefreshPreview
            // does nothing.
            preview = SurfacePreview.Open(document);
        }
        catch (Exception openFailure)
        {
            Log.Warn($"{CommandName} preview not available: " + openFailure.Message);
        }

        void RefreshPreview(SurfaceRequest result, bool matchZoom) => preview?.Update(result, matchZoom);
        try
        {
            RefreshPreview(initialPreview, false);
            // Key messages still queued are discarded before the modal panel opens, so they do not
            // reach it.
            var queuedKeyMessages = PickToolbarWindow.DrainKeyMessages();
            if (queuedKeyMessages > 0)
            {
                Log.Info(string.Format("Fast Surface: {0} pending key message(s) dropped before the panel", queuedKeyMessages));
            }

            var session = SurfaceWindow.OpenModal(
                commandData.MainWindowHandle,
                hostLabel,
                initialPreview,
                settings,
                accuracy,
                (name, panelToleranceMm, panelFitMaxPoints) => FastSurfaceOperation.FitSurface(job, settings, name, panelToleranceMm, panelFitMaxPoints),
                RefreshPreview);
            if (!session.Applied || session.Result == null)
            {
                Log.Info($"{CommandName}: cancelled in the panel");
                return Result.Cancelled;
            }

            settings.FastSurfaceAccuracy = session.Accuracy;
            settings.FastSurfaceToleranceMm = session.Tolerance;
            if (session.Accuracy == "Custom")
            {
                // The point count is remembered only for the Custom accuracy; other accuracies
                // keep the previously saved value.
                settings.FastSurfaceMaxPoints = session.PointCount;
            }

            // Settings are saved before the reshape, so the choices are kept even if the reshape
            // fails.
            settings.Save();
            Log.Info(string.Format(
                "Fast Surface: apply with preset {0}, accuracy {1}, tolerance {2:0.#} mm, max {3} points (accuracy and tolerance remembered)",
                session.Terrain, session.Accuracy, session.Tolerance, session.Result.MaxPoints));

            var messaging = FastSurfaceOperation.ReshapeSurface(uiDocument, session.Result, settings);
            Log.Info($"{CommandName}: {messaging}");
            // Leaves the reshaped element selected.
            uiDocument.Selection.SetElementIds(new[] { hostElement.Id });
            return Result.Succeeded;
        }
        finally
        {
            // Runs on success, cancel and exceptions alike, so the preview never stays open.
            if (preview != null)
            {
                preview.Close();
                SurfacePreview.RestoreView(uiDocument);
            }
        }
    }

    private static Element SelectSupportingElement(UIDocument uiDocument)
    {
        var document = uiDocument.Document;
        var selection = uiDocument.Selection.GetElementIds();
        // With zero or several elements selected, the selection is ignored and the user picks.
        if (selection.Count == 1)
        {
            var selectedElement = document.GetElement(selection.First());
            if (selectedElement is not null && SurfacePickFilter.IsSupportedSurface(selectedElement))
            {
                Log.Info($"{CommandName}: the selected element is used");
                return selectedElement;
            }
        }

        var reference = uiDocument.Selection.PickObject(ObjectType.Element, new SurfacePickFilter(),
            "Fast Surface  ·  Select the floor or topo to fit to the scan (draw it first with the boundary you want)");
        return document.GetElement(reference);
    }

    private sealed class SurfacePickFilter : ISelectionFilter
    {
        public static bool IsSupportedSurface(Element element)
        {
            var kind = SurfaceEditor.GetSurfaceKind(element);
            return kind == SurfaceKind.Floor || kind == SurfaceKind.Toposolid;
        }

        public bool AllowElement(Element element) => IsSupportedSurface(element);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
