/*
 * Declares two Revit external commands that share ColumnCommandBase and differ from it only in the
 * display name each returns from GetCommandName.
 */
#region Namespaces



using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using Autodesk.Revit.Exceptions;
using LorreNia.UI;
using LorreNia.AutoTag;
using LorreNia.ExcelFile;
using LorreNia.Command;
using LorreNia.Batch;
using LorreNia.Utility;
using LorreNia.Info;
#endregion

namespace ColumnCommands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around the command, so any model change must
    /// open and commit its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FastColumnCommand : ColumnCommandBase
    {
        protected override string GetCommandName()
        {
            return "Fast Column";
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class PickColumnCommand : ColumnCommandBase
    {
        protected override string GetCommandName()
        {
            return "Pick to Column";
        }
    }



}
