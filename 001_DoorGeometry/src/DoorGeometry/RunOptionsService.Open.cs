using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Accounts;
using Framing;
using WindowGeometry;
using App.Commands;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry;

// Opening the run options panel for a tool's run, and the last run shown in it.
public static partial class RunPanelState
{
    /// <summary>
    /// Opens the panel for a running tool (or takes over the pinned one): the tool's own choice,
    /// or the one remembered for the kind, becomes the current run.
    /// </summary>
    public static void OpenPanel(UIApplication app, MepKind kind, string title, FitSettings settings)
    {
        Document doc = app.ActiveUIDocument.Document;
        FittingType own = FittingType.CreateForKind(doc, kind);
        // Pipes take their types from the pipe catalog, and every other kind from ListedTypes.
        List<NamedTypeId> types = kind == MepKind.Pipe
            ? PipeTypeCatalog.GetPipeTypes(doc).Select(t => new NamedTypeId(t.Name(), t.Id())).ToList()
            : ListedTypes(doc, kind);
        // For a kind other than pipe whose fitting type has no system type, systems stays null and
        // the panel gets no system list.
        List<NamedTypeId>? systems = kind == MepKind.Pipe
            ? PipeTypeCatalog.GetPipingSystemTypes(doc).ToList()
            : own.SystemType == null ? null
            : new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Select(e => new NamedTypeId(e.Name, e.Id)).OrderBy(s => s.Name).ToList();
        // Levels are ordered from the lowest project elevation up.
        List<NamedTypeId> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.ProjectElevation).Select(l => new NamedTypeId(l.Name, l.Id)).ToList();
        SessionCustomKind = kind;
        SessionTitle = title;
        SessionCustomSettings = settings;
        // A fresh dictionary on each open drops the sizes left over from an earlier kind.
        SessionCustomDiameters = new Dictionary<string, double>();
        List<string> sizes = new List<string>();
        ForgeTypeId spec = UnitConversion.GetSizeSpec(kind);
        // Only round kinds get a size list; for the others the list stays empty.
        if (MepHelpers.IsRound(kind))
        {
            foreach (KeyValuePair<double, double> size in MepHelpers.GetSizes(doc, kind, own.ElementType))
                AddSizeOption(sizes, SessionCustomDiameters, LengthUnits.FormatForSpec(spec, UnitConversion.FromInternalMillimeters(size.Key)) + LengthUnits.UnitSuffix(spec), size.Key);
        }
        PipeEndMove defaults = new PipeEndMove
        {
            Start = new NamedTypeId(own.ElementType.Name, own.ElementType.Id),
            Finish = own.SystemType,
            StartLabel = new FittingOptions(settings, kind).SizeMode,
        };
        // The run remembered for this kind takes precedence over the fitting type's own defaults.
        PipeEndMove current = LoadRunMemory(settings, kind, types, systems, levels) ?? defaults;
        SessionModal = true;
        // The external event is created once and reused by every later open.
        SessionEvent ??= ExternalEvent.Create(new ResizeEventHandler());
        // The panel is built only when none is open. A later open reuses the open panel and only
        // refreshes its run state and options.
        if (SessionPanel == null)
        {
            SessionPanel = OptionsWindow.ShowPanel(app.MainWindowHandle, title, MepHelpers.GetMepKindLabel(kind), types, systems, levels, sizes,
                !MepHelpers.IsRound(kind), false, true, defaults, current);
            SessionPanel.AddOptionsChanged(new Action<PipeEndMove>(ApplyPanelChoice));
            SessionPanel.AddOptionsChanged(new Action<double[]>(PanelResize));
            SessionPanel.AddOptionsChanged(new Action<bool>(OnPanelPinned));
            OptionsWindow opened = SessionPanel;
            // The local copy lets the handler report the panel that actually closed, even after
            // SessionPanel has been replaced.
            opened.Closed += (sender, e) => OnPanelClosed(opened);
            SessionPanel.SetPinned(settings.MepRunPanelPinned);
        }
        SessionPanel.ApplyRunState(true, title);
        // Options already set in the panel take precedence; current is used only when the panel
        // returns none.
        ApplyRun(SessionPanel.CaptureOptions() ?? current);
    }

    /// <summary>Shows the run drawn last in the panel with the sizes it could take, nearest first.</summary>
    private static void ShowLastRun(Document doc, Autodesk.Revit.DB.MEPCurve curve, MepKind kind, double[]? sizes, FittingType? fittingType, string? note)
    {
        // Nothing is shown without a panel, sizes and a fitting type.
        if (SessionPanel == null || sizes == null || fittingType == null)
            return;
        SessionLastSizes = sizes;
        SessionLastFittingType = fittingType;
        ForgeTypeId spec = UnitConversion.GetSizeSpec(kind);
        Func<double, string> format = s => LengthUnits.FormatForSpec(spec, UnitConversion.FromInternalMillimeters(s));
        List<double> listed = MepHelpers.GetSizes(doc, kind, fittingType.ElementType).Select(s => s.Key).ToList();
        string suffix = LengthUnits.UnitSuffix(spec);
        string label = MepHelpers.GetMepKindLabel(kind) + " " + curve.Id.Value + ": " + string.Join(" x ", sizes.Select(format)) + suffix + (note == null ? "" : " (" + note + ")");
        // The drawn size is appended to the list, so it is offered even when the type does not
        // list it. The second set of choices exists only for two-dimension sizes; otherwise null
        // and 0 are passed.
        SessionPanel.ShowLastDrawn(label, BuildSizeChoices(listed.Append(sizes[0]), sizes[0], format, suffix), sizes[0],
            sizes.Length > 1 ? BuildSizeChoices(listed.Append(sizes[1]), sizes[1], format, suffix) : null, sizes.Length > 1 ? sizes[1] : 0);
    }
}
