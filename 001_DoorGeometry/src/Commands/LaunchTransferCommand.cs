/*
 * Revit command that opens a panel through ValveLibraryLauncher.OpenPanel and then always reports
 * success to Revit.
 */
namespace Commands;

using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using WindowGeometry;

[Transaction(TransactionMode.Manual)]
public class LaunchTransferCommand : RevitCommandBase
{
    protected override Result ExecuteCore(UIApplication uiApp)
    {
        ValveLibraryLauncher.OpenPanel(uiApp);
        return Result.Succeeded;
    }
}
