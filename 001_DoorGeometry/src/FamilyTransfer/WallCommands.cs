/*
 * Two Revit commands with manual transactions that run the wall-placing loop of FamilyNameLookup,
 * differing only in their prompt text and whether walls are read between two clicks.
 */
using Autodesk.Revit.Attributes;

namespace FamilyTransfer;

[Transaction(TransactionMode.Manual)]
public class FastWallCommand : global::TrimMep.FamilyNameLookup
{
    protected override string CommandText
    {
        get { return "Fast Wall"; }
    }
}

[Transaction(TransactionMode.Manual)]
public class PickToWallCommand : global::TrimMep.FamilyNameLookup
{
    protected override string CommandText
    {
        get { return "Pick to Wall"; }
    }

    protected override bool UsesPickTool
    {
        get { return true; }
    }
}
