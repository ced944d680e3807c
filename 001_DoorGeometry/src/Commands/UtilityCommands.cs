using System.Diagnostics;
using System.IO;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Framing;
using WindowGeometry;

namespace Commands;

/// <summary>Opens the log folder in Explorer, creating it first when needed.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class OpenFolderCommand : RevitCommandBase
{
    protected override Result ExecuteCore(UIApplication app)
    {
        // Creates the folder first, so Explorer never opens a missing path.
        Directory.CreateDirectory(StoragePaths.LogFolder());
        // The path is quoted so spaces in it are kept in one argument.
        Process.Start("explorer.exe", "\"" + StoragePaths.LogFolder() + "\"");
        return Result.Succeeded;
    }
}

/// <summary>Shows the settings window for the active document.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class ShowSettingsCommand : RevitCommandBase
{
    protected override Result ExecuteCore(UIApplication app)
    {
        // With no open document the settings window gets a null document.
        SettingsWindow2.ShowSettings(app.MainWindowHandle, app.ActiveUIDocument?.Document);
        return Result.Succeeded;
    }
}
