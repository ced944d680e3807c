/*
 * Read-only Revit command that opens the account dialog with Revit's main window as owner and
 * always returns success.
 */
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace RevitCommands;

[Transaction(TransactionMode.ReadOnly)]
public class ShowPanelCommand : RevitCommandBase
{
    protected override Result ExecuteCore(UIApplication app)
    {
        AccountWindow.ShowAccountDialog(app.MainWindowHandle, null);
        return Result.Succeeded;
    }
}
