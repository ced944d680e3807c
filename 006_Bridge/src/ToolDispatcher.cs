/*
 * Sends each bridge request to the handler for its tool name and returns that handler's reply,
 * with a Revit failures listener wrapped around the call. Handle subscribes a FailureCollector to
 * FailuresProcessing before dispatch and removes it in finally, so it sees only failures raised
 * while this request runs. The collector deletes warnings and asks for rollback on errors. Handle
 * then adds the collected texts to the reply, to a thrown exception, and to the log. The other
 * public helpers build text replies, keep picture copies and clamp image width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using QuateRix.Protocol;

namespace Bridge;

internal static class ToolDispatcher
{
    /// <summary>
    /// Runs Dispatch between subscribe and unsubscribe. A reply whose Text is null gets no failure
    /// notes appended, though the log still records them.
    /// </summary>
    public static PipeResponse Handle(UIApplication app, PipeRequest request)
    {
        FailureCollector collector = new FailureCollector();
        collector.Warnings = new System.Collections.Generic.List<string>();
        collector.Errors = new System.Collections.Generic.List<string>();
        // The lists are assigned just above because the handler adds to them without a null check.
        app.Application.FailuresProcessing += new EventHandler<FailuresProcessingEventArgs>(collector.OnFailuresProcessing);
        PipeResponse result;
        try
        {
            PipeResponse pipeResponse = Dispatch(app, request);
            // Distinct drops repeats, so a message raised for several elements is listed once.
            if (collector.Warnings.Count > 0 && pipeResponse.Text != null)
            {
                pipeResponse.Text = pipeResponse.Text + "\nRevit warnings dismissed: " + string.Join(" | ", collector.Warnings.Distinct());
            }
            if (collector.Errors.Count > 0 && pipeResponse.Text != null)
            {
                pipeResponse.Text = pipeResponse.Text + "\nRevit errors (that change was rolled back): " + string.Join(" | ", collector.Errors.Distinct());
            }
            result = pipeResponse;
        }
        catch (System.Exception ex) when (collector.Errors.Count > 0)
        {
            throw new InvalidOperationException(ex.Message + " Revit said: " + string.Join(" | ", collector.Errors.Distinct()), ex);
        }
        finally
        {
            // A new delegate over the same method and target compares equal to the one added, so
            // this removes the subscription, including after an exception.
            app.Application.FailuresProcessing -= new EventHandler<FailuresProcessingEventArgs>(collector.OnFailuresProcessing);
            if (collector.Warnings.Count + collector.Errors.Count > 0)
            {
                Log.Write(request.Tool + ": Revit warnings dismissed: " + string.Join(" | ", collector.Warnings.Distinct()) + "; errors rolled back: " + string.Join(" | ", collector.Errors.Distinct()));
            }
        }
        return result;
    }

    /// <summary>
    /// "status" is answered without a model. Every other tool needs an active project document, not
    /// a family, and a tool name not listed throws ArgumentException. trace_run receives the
    /// application rather than the document.
    /// </summary>
    private static PipeResponse Dispatch(UIApplication app, PipeRequest request)
    {
        if (request.Tool == "status")
        {
            return ModelExporter.GetSessionInfo(app);
        }
        Document document = app.ActiveUIDocument?.Document;
        if (document == null)
        {
            throw new InvalidOperationException("No model is open in Revit. Ask the user to open one.");
        }
        if (document.IsFamilyDocument)
        {
            throw new InvalidOperationException("The active document is a family; QuateRix works on project models.");
        }
        switch (request.Tool)
        {
            case "list_levels":
                return ModelExporter.GetLevels(document);
            case "list_point_clouds":
                return ModelExporter.GetPointClouds(app.ActiveUIDocument);
            case "find_elements":
                return ModelExporter.GetElementsInRegion(document, request);
            case "get_element":
                return ModelExporter.GetElementDetails(document, request);
            case "scan_section":
                return SectionExporter.BuildSectionResponse(document, request);
            case "model_view":
                return ModelViewPicture.RenderModelView(document, request);
            case "list_photo_stations":
                return StationCommands.ListStations(document);
            case "import_photo_stations":
                return StationCommands.ImportPhotoStations(app, document, request);
            case "photo_view":
                return StationCommands.ShowStationView(document, request);
            case "make_object":
                return CategoryIds.MakeObject(app, document, request);
            case "make_pipe":
                return MakePipeCommand.Execute(app, document, request);
            case "trace_run":
                return TraceRunTool.RunTrace(app, request);
            case "make_duct":
                return DuctTools.MakeDuct(app, document, request);
            case "make_accessory":
                return AccessoryPlacer.PlaceAccessories(document, request);
            case "make_wall":
                return MakeCommands.HandleMakeWall(app, document, request);
            case "make_floor":
                return MakeCommands.HandleMakeFloor(app, document, request);
            case "measure":
                return SectionScanner.Execute(document, request);
            case "export_points":
                return ScanExport.ExportPoints(document, request);
            case "make_mesh":
                return ScanExport.MakeMesh(document, request);
            case "analyze_ornament":
                return OrnamentCommands.AnalyzeOrnament(document, request);
            case "make_ornament":
                return OrnamentCommands.MakeOrnament(app, document, request);
            case "delete_elements":
                return ElementCommands.DeleteElements(document, request);
            case "set_parameter":
                return ElementCommands.SetParameter(document, request);
            case "scan_levels":
                return ElementCommands.ScanLevels(document, request);
            case "make_level":
                return ElementCommands.MakeLevels(document, request);
            case "make_grid":
                return ElementCommands.MakeGrids(document, request);
            case "check_coverage":
                return CoverageReport.BuildCoverageResponse(document, request);
            case "check_model":
                return CoverageReport.BuildModelSummary(document, request);
            case "reference_model":
                return ModelReports.GenerateReport(app, document, request);
            case "project_log":
                return JournalHelper.HandleJournal(document, request);
            case "project_plan":
                return ProjectPlan.HandleProjectPlan(document, request);
            case "next_step":
                return ProjectPlan.HandleNextStep(document, request);
            case "qa_check":
                return QaCheckRunner.RunQaCheck(document, request);
            case "write_report":
                return JournalHelper.WriteReport(document, request);
            default:
                throw new ArgumentException("Unknown tool: " + request.Tool);
        }
    }

    // A text-only reply the CLI prints verbatim.
    public static PipeResponse TextResponse(string text) => new PipeResponse { Ok = true, Text = text };

    // A finished picture as the tool result: inline base64 plus a copy kept under %TEMP%\QuateRix\pictures.
    // Anything that goes wrong with the disk copy must not fail a render, so that is best-effort.
    public static PipeImage SaveImage(byte[] bytes, string mime, string name)
    {
        // Stays null if the disk copy fails, in which case the reply still carries Base64 but
        // SavedAs is null.
        string savedPath = null;
        try
        {
            string folder = Path.Combine(Path.GetTempPath(), "QuateRix", "pictures");
            Directory.CreateDirectory(folder);
            // The name holds local time to the second plus `name`; the extension is png only for
            // "image/png" and jpg for any other type.
            savedPath = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{name}.{((mime == "image/png") ? "png" : "jpg")}");
            File.WriteAllBytes(savedPath, bytes);
        }
        catch (System.Exception ex)
        {
            Log.Write("picture not kept: " + ex.Message);
        }
        return new PipeImage
        {
            Mime = mime,
            Base64 = Convert.ToBase64String(bytes),
            SavedAs = savedPath
        };
    }

    // pixels 300-2400, default 1200 (the longer side)
    public static int PixelWidth(PipeRequest request) => (int)Math.Max(300.0, Math.Min(2400.0, request.Num("pixels", 1200.0)));

    /// <summary>
    /// Gathers failure texts for one Handle call; both lists must be set before it is subscribed.
    /// </summary>
    private sealed class FailureCollector
    {
        public List<string> Warnings;
        public List<string> Errors;

        /// <summary>
        /// Each warning's text is kept and the warning is deleted from the accessor. Every other
        /// severity is kept as an error and left in place, and a single error is enough to set
        /// ProceedWithRollBack for the transaction.
        /// </summary>
        internal void OnFailuresProcessing(object sender, FailuresProcessingEventArgs args)
        {
            FailuresAccessor failuresAccessor = args.GetFailuresAccessor();
            bool hasError = false;
            foreach (FailureMessageAccessor current in failuresAccessor.GetFailureMessages())
            {
                string descriptionText = current.GetDescriptionText();
                if (current.GetSeverity() == FailureSeverity.Warning)
                {
                    this.Warnings.Add(descriptionText);
                    failuresAccessor.DeleteWarning(current);
                    continue;
                }
                this.Errors.Add(descriptionText);
                hasError = true;
            }
            if (hasError)
            {
                args.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
            }
        }
    }
}
