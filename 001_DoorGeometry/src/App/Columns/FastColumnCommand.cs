/*
 * Two Revit commands built on CommandBase, differing only in the name GetCommandName returns.
 */
using Autodesk.Revit.Attributes;
using I;
namespace App.Columns
{
    /// <summary>
    /// Manual mode: Revit opens no transaction, so model edits must start their own.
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
