/*
 * Declares the Revit commands for the MEP pick and opening tools. Each one only names its kind,
 * and the ExecuteCore it inherits from MepCommandBase or OpeningCommandBase does all the picking
 * and fitting for that kind.
 */
using Autodesk.Revit.Attributes;
using Commands;
using TormeTia.Core.Fitting;
using TormeTia.Core.Fitting.Opening;

namespace App.Imports;

/// <summary>
/// In Manual mode Revit opens no transaction for the command, so any model change must go through a
/// transaction that the code starts itself.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MepKindOneCommand : MepCommandBase
{
    /// <summary>
    /// Round duct kind.
    /// </summary>
    protected override MepKind GetMepKind() => MepKind.RoundDuct;
}

[Transaction(TransactionMode.Manual)]
public class MepKindTwoCommand : MepCommandBase
{
    /// <summary>
    /// Pick to conduit: RunPickTo opens the run options panel first when the settings ask for it.
    /// </summary>
    protected override MepKind GetMepKind() => MepKind.Conduit;
}

[Transaction(TransactionMode.Manual)]
public class MepKindThreeCommand : MepCommandBase
{
    /// <summary>
    /// Rectangular duct kind.
    /// </summary>
    protected override MepKind GetMepKind() => MepKind.RectangularDuct;
}

[Transaction(TransactionMode.Manual)]
public class MepKindFourCommand : MepCommandBase
{
    protected override MepKind GetMepKind() => MepKind.CableTray;
}

/// <summary>Fits a door opening.</summary>
[Transaction(TransactionMode.Manual)]
public class DoorOpeningCommand : OpeningCommandBase
{
    /// <summary>
    /// With Door, the test lists OST_Doors types and marks a found window as "not a door".
    /// </summary>
    protected override OpeningKind GetOpeningKind() => OpeningKind.Door;
}

/// <summary>Fits a window opening.</summary>
[Transaction(TransactionMode.Manual)]
public class WindowOpeningCommand : OpeningCommandBase
{
    protected override OpeningKind GetOpeningKind() => OpeningKind.Window;
}
