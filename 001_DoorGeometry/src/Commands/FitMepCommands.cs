using App.Commands;
using Autodesk.Revit.Attributes;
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
        settings.LastPipeTypeName = pa.SelectedFitting().GetName();
        settings.LastSystemTypeName = pa.SelectedReference().GetName();
        settings.Save();
    }
}
