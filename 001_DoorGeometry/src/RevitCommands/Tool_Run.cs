/*
 * Each tool command opens the RevitBoard App with the tool its subclass names, logging the choice
 * first. The eight numbered subclasses differ only in which Tool value they return.
 * ShowLinkCommand and OpenLogFolderCommand pass straight through to QuateRix.Revit.App and always
 * return Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitBoard.Addin;
using App.Commands;
using R = Autodesk.Revit.UI;






  namespace RevitCommands
{
public abstract class ToolCommandBase : RevitCommandBase
{
    protected override R.Result
    ExecuteCore(R.UIApplication
   application)
    {
      WindowGeometry.Log.Info("Check tool: " + SelectedTool().ToString());
      // Open returns null on success or error text otherwise. The text is thrown as a
      // UtilityException rather than returned as a Failed result.
      var error = RevitBoard.Addin.App.Open(application, SelectedTool());
      if (error != null) { throw new UtilityException(error); }

      return R.Result.Succeeded;
    }

    /// <summary>
    /// Subclasses choose the tool. It is called twice per run, once for the log line and once for
    /// Open.
    /// </summary>
    protected abstract RevitBoard.Addin.App.Tool SelectedTool();
}
}
namespace FittingKinds
{
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

   /// <summary>
   /// Manual transaction mode lets the opened tool start its own transactions.
   /// </summary>
   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class FirstToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
RevitBoard.Addin.App.Tool SelectedTool()
{
return RevitBoard.Addin.App.Tool.Board; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class SecondToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
RevitBoard.Addin.App.Tool SelectedTool()
{
return RevitBoard.Addin.App.Tool.Tracker; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class ThirdToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
RevitBoard.Addin.App.Tool SelectedTool()
{ return RevitBoard.Addin.App.Tool.CeilingGaps; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class FourthToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
RevitBoard.Addin.App.Tool SelectedTool()
{ return RevitBoard.Addin.App.Tool.Clash; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class FifthToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
RevitBoard.Addin.App.Tool SelectedTool()
{ return RevitBoard.Addin.App.Tool.Deviation; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class SixthToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
        RevitBoard.Addin.App.Tool SelectedTool() { return RevitBoard.Addin.App.Tool.Pano360; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class SeventhToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
        RevitBoard.Addin.App.Tool SelectedTool() { return RevitBoard.Addin.App.Tool.CloudColours; } }

   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class EighthToolCommand : global::RevitCommands.ToolCommandBase
    { protected override
        RevitBoard.Addin.App.Tool SelectedTool() { return RevitBoard.Addin.App.Tool.CloudFilter; } }
}

namespace Commands
{
   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class ShowLinkCommand : RevitCommandBase
    {
     protected override
          R.Result ExecuteCore(R.UIApplication application)
      {
        QuateRix.Revit.App.ShowLink();
        return
        R.Result.Succeeded;
      }
    }

   // Open the log folder.
   [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
   public class OpenLogFolderCommand : RevitCommandBase
    {
     protected override
          R.Result
          ExecuteCore(R.UIApplication application)
      {
        QuateRix.Revit.App.OpenLogFolder();
        return R.Result.Succeeded;
      }
    }
}
