/*
 * The command collects the transfer context from the active document through
 * TransferCommandBase.PrepareTransfer and logs a summary line. It then passes the instance id,
 * bounds, origin, level, template and family name to PasteTransfer.StartTransfer. A null context
 * ends the command as cancelled.
 */
using System.Collections.Generic;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DoorGeometry;
using RC = Autodesk.Revit.UI;

namespace Commands
{
    [Transaction(TransactionMode.Manual)]
    public class TransferByPasteCommand : RevitCommandBase
    {
        private const string Name = "Transfer by Paste";

        protected override RC.Result ExecuteCore(UIApplication app)
        {
            List<string> lines = [];
            TransferCommandBase.TransferContext context = TransferCommandBase.PrepareTransfer(app, Name, "Before: Edit In-Place › select the forms › Ctrl+C › Finish Model.", lines);
            // A null context ends the command as Cancelled instead of Failed. PasteTransfer is
            // never called in that case.
            if (context == null) return RC.Result.Cancelled;

            lines.Add($"{Name}: '{context.FamilyDefinition.Name}' (instance {RevitHelpers.GetIdValue(context.Instance.Id)}) -> '{context.FamilyName}', category {context.SelectedTemplate.Name}");
            // The same lines list goes to both calls, so their messages build up in order.
            PasteTransfer.StartTransfer(app, context.Instance.Id, context.Bounds, context.Origin, context.LevelId, context.TemplatePath, context.SelectedTemplate.Category, context.FamilyName, context.DeleteInPlace, Name, lines);

            return RC.Result.Succeeded;
        }
    }
}
