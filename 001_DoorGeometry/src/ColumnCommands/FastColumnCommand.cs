/*
 * Two Revit external commands that differ only in the name each returns; all other behavior is
 * inherited from CommandBase.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using I;

namespace ColumnCommands
{
    /// <summary>
    /// Manual mode means the command opens and commits its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FastColumnCommand : CommandBase
    {
        protected override string GetCommandName()
        {
            return "Fast Column";
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class PickColumnCommand : CommandBase
    {
        protected override string GetCommandName()
        {
            return "Pick to Column";
        }
    }
}
