/*
 * Two Revit commands with manual transactions deriving from ColumnSizeCommand, differing only in
 * the CommandText they return: "Fast Column" and "Pick to Column".
 */
using Autodesk.Revit.Attributes;

namespace FittingKinds;

/// <summary>"Fast Column".</summary>
[Transaction(TransactionMode.Manual)]
public class PickColumnTool : global::Commands.ColumnSizeCommand
{
    protected override string CommandText
    {
        get { return "Fast Column"; }
    }
}

/// <summary>"Pick to Column".</summary>
[Transaction(TransactionMode.Manual)]
public class PickToColumnTool : global::Commands.ColumnSizeCommand
{
    protected override string CommandText
    {
        get { return "Pick to Column"; }
    }
}
