using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DoorGeometry;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using Framing;

namespace Commands;

/// <summary>Base of the commands that fit a straight MEP segment of one kind.</summary>
public abstract class MepCommandBase : RevitCommandBase
{
    /// <summary>
    /// Each derived command returns one fixed kind, which decides the segment type it fits.
    /// </summary>
    protected abstract MepKind GetMepKind();

    /// <summary>
    /// Pick to: two clicks on the scan; the section is measured between them and the run created
    /// with the default type (or the run options panel's choice). Keeps clicking until Esc.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
        return RunPickTo(app, GetMepKind());
    }

    internal static Result RunPickTo(UIApplication app, MepKind kind)
    {
        FitSettings settings = FitSettings.Load();
        string title = "Pick to " + MepHelpers.GetMepKindLabel(kind);
        if (settings.ChooseMepOptions)
            RunPanelState.OpenPanel(app, kind, title, settings);
        return MepHelpers.RunClicks(app.ActiveUIDocument, kind, settings, title, false);
    }
}

/// <summary>
/// Places a pipe along points picked on the point cloud, with a pipe type and piping
/// system of the project; the last used types are remembered.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class PickToPipeCommand : RevitCommandBase
{
    private const string Caption = "TormeTia: Pick to Pipe";
    private const string LMissing =
        "The project has no Pipe Type or Piping System. Use a template with MEP (e.g. Plumbing) or Transfer Project Standards.";

    /// <summary>
    /// The chosen pipe type and system are saved by name, so they can be preselected next time.
    /// </summary>
    private static void RememberTypes(FitSettings settings, FittingWindow pa)
    {
        settings.LastPipeTypeName = pa.SelectedFitting.Name();
        settings.LastSystemTypeName = pa.SelectedReference.Name;
        settings.Save();
    }

    protected override Result ExecuteCore(UIApplication app)
    {
        if (PipeSelection.CreateDefault(app.ActiveUIDocument.Document) == null)
            throw new UtilityException(LMissing);
        return MepCommandBase.RunPickTo(app, MepKind.Pipe);
    }
}
