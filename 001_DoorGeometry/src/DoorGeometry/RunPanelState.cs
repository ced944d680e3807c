using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Accounts;
using Framing;
using WindowGeometry;
using App.Commands;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry;

/// <summary>
/// State of the non-modal "Run options" panel: the choice that newly fitted runs are put on,
/// the fixed sizes it asks for and the last drawn run it can resize.
/// </summary>
public static partial class RunPanelState
{
    /// <summary>
    /// Run-memory lines split on this character, so every field written to them must be free of
    /// tabs (see Escape).
    /// </summary>
    private const char Separator = '\t';

    private static OptionsWindow? SessionPanel;         // one panel at a time, tool-agnostic
    private static Dictionary<string, double> SessionCustomDiameters;    // custom size label → diameter
    private static MepKind SessionCustomKind;
    private static string? SessionTitle;                // shown in the panel title and the log
    private static FitSettings SessionCustomSettings;
    private static double[]? SessionPendingSizes;       // a size asked for the last run from the panel, done on the API side
    private static ElementId? SessionLastCurveId;       // the last run's MEPCurve and its kind
    private static MepKind SessionLastCurveKind = MepKind.Pipe;
    private static Document? SessionLastDoc;
    private static bool SessionModal;                   // the job waits for the panel result
    private static ExternalEvent? SessionEvent;         // raised so a non-modal panel's resize is done
    private static double[]? SessionLastSizes;          // sizes written to the last run
    private static FittingType? SessionLastFittingType;

    /// <summary>The panel's choice for the runs being drawn; null when none was taken.</summary>
    public static PipeEndMove? GetCurrentRun { get; private set; }

    /// <summary>
    /// Zero means no fixed diameter was chosen and the size comes from the scan.
    /// </summary>
    public static double GetFixedDiameter { get; private set; }

    /// <summary>
    /// Width and height are in Revit internal units; zero means not fixed.
    /// </summary>
    public static double GetFixedWidth { get; private set; }

    public static double GetFixedHeight { get; private set; }

    /// <summary>Bumped by every run-options choice.</summary>
    public static int GetChangeCounter { get; private set; }

    internal static void SetFixedSize(double diameter, double width, double height)
    {
        GetFixedDiameter = diameter;
        GetFixedWidth = width;
        GetFixedHeight = height;
    }

    /// <summary>True when a choice was made since <paramref name="seen"/>, which is brought up to date.</summary>
    public static bool HasNewChange(ref int seen)
    {
        if (seen == GetChangeCounter)
            return false;
        seen = GetChangeCounter;
        // A change that left no current run still advances seen but reports false.
        return GetCurrentRun != null;
    }

    /// <summary>A pinned panel's choice while no tool runs: kept in the run memory for the next run.</summary>
    private static void KeepForNextRun(PipeEndMove run)
    {
        // Loaded, changed and saved at once so other kinds' remembered lines are kept.
        FitSettings settings = FitSettings.Load();
        SaveRunMemory(settings, SessionCustomKind, run);
        settings.Save();
        Log.Info(string.Format("Run options panel (pinned, no tool running): kept for the next {0}: type '{1}'", SessionCustomKind, run.Start?.Name));
    }

    /// <summary>Takes the panel's choice for the running tool.</summary>
    private static void ApplyRun(PipeEndMove run)
    {
        // Built only to report the size mode in the log; the tool reads the static properties
        // instead.
        var options = new FittingOptions(SessionCustomSettings, SessionCustomKind);
        if (run.StartLabel != null)
            options.SizeMode = run.StartLabel;
        GetCurrentRun = run;
        // An end label that is not a custom size gives zero, so the size falls back to the scan or
        // the fixed sides.
        GetFixedDiameter = run.EndLabel != null && SessionCustomDiameters.ContainsKey(run.EndLabel) ? SessionCustomDiameters[run.EndLabel] : 0;
        GetFixedWidth = UnitConversion.ToInternalMillimeters(run.StartOffset);
        GetFixedHeight = UnitConversion.ToInternalMillimeters(run.EndOffset);
        // Bumped last so a tool polling HasNewChange sees the values already set.
        GetChangeCounter++;
        // A fixed diameter wins over fixed sides; with neither, the scan decides.
        string size = GetFixedDiameter > 0
            ? "fixed " + run.EndLabel
            : GetFixedWidth > 0
                ? string.Format("fixed {0:0.#} x {1:0.#} mm", run.StartOffset, run.EndOffset)
                : "from the scan (" + options.SizeMode + ")";
        Log.Info(string.Format("{0}: run options: type '{1}'{2}, level {3}, size {4}{5}{6}",
            SessionTitle,
            run.Start?.Name,
            run.Finish != null ? ", system '" + run.Finish.Name + "'" : "",
            run.Reference?.Name ?? "Auto",
            size,
            string.IsNullOrEmpty(run.Description) ? "" : ", Comments '" + run.Description + "'",
            string.IsNullOrEmpty(run.Label) ? "" : ", Mark '" + run.Label + "'"));
    }

    /// <summary>The panel's Continue: taken by a running modal tool, else kept for the next run.</summary>
    private static void ApplyPanelChoice(PipeEndMove run)
    {
        // Only a waiting modal tool can take the choice now; otherwise it is stored for the next
        // run of this kind.
        if (SessionModal)
        {
            ApplyRun(run);
            return;
        }
        KeepForNextRun(run);
    }

    /// <summary>The panel's pin toggle, remembered across sessions; unpinning closes the panel when no tool runs.</summary>
    private static void OnPanelPinned(bool pinned)
    {
        FitSettings settings = FitSettings.Load();
        settings.MepRunPanelPinned = pinned;
        settings.Save();
        Log.Info("Run options panel " + (pinned ? "pinned" : "unpinned"));
        // A running modal tool still needs the panel, so it is left open until ResetRunState.
        if (!pinned && !SessionModal)
            Close();
    }

    /// <summary>A closed panel is forgotten unless another one took its place.</summary>
    private static void OnPanelClosed(OptionsWindow panel)
    {
        // A newer panel may already be in SessionPanel, and must not be dropped by the old one's
        // close.
        if (SessionPanel == panel)
            SessionPanel = null;
    }
}
