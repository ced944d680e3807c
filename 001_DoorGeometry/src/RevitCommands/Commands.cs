/*
 * Runs the Batch Join dialog in a loop and forwards the ribbon's main command to the beam panel.
 * Each pass shows the dialog prefilled with category pairs saved in settings, saves the chosen
 * pairs back, and runs the chosen join action for every pair inside one transaction group. It then
 * reports per-pair counts, and repeats until the dialog is cancelled. AlwaysAvailable reports a
 * command as available in every context.
 */
using Autodesk.Revit.Attributes;
using R = Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB;
using TormeTia.Revit.Infrastructure;
using System.Linq;
using App.Commands;
namespace RevitCommands
{
[Transaction(TransactionMode.Manual)]
public class BatchJoinCommand : RevitCommandBase
{
    private const string Title = "Batch Join";

    /// <summary>
    /// Reads text shaped like "a|b;c|d", where each number is a BuiltInCategory cast to int. An
    /// entry is kept only if it has exactly two parts, both parse as integers, and both categories
    /// are in JoinCategories. For example, "x|3" fails TryParse and is skipped, and a trailing ";"
    /// leaves an empty entry that RemoveEmptyEntries drops. Null text yields nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.BuiltInCategory, Autodesk.Revit.DB.BuiltInCategory>>
    ParsePairs(string text)
    {
      var entries = (text ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
      for (int index = 0; index < entries.Length; index++)
      {
        var parts = entries[index].Split('|');
        int
        first;
        int second;
        if (parts.Length == 2 && int.TryParse(parts[0], out first) && int.TryParse(parts[1], out second)
            && Framing.JoinHelper.JoinCategories.Contains((Autodesk.Revit.DB.BuiltInCategory)first)
            && Framing.JoinHelper.JoinCategories.Contains((Autodesk.Revit.DB.BuiltInCategory)second))
          yield return new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.BuiltInCategory, Autodesk.Revit.DB.BuiltInCategory>(
              (Autodesk.Revit.DB.BuiltInCategory)first, (Autodesk.Revit.DB.BuiltInCategory)second);
      }
    }

    protected override R.Result ExecuteCore(R.UIApplication application)
    {
      var uiDocument = application.ActiveUIDocument
          ?? throw new UtilityException("Open a project first.");

      var document = uiDocument.Document;
      if (document.IsFamilyDocument) { throw new UtilityException("Batch Join works in a project, not in a family."); }
      var view = uiDocument.ActiveView;
      // The current view is offered as a scope only when it is not a template, a schedule or a
      // sheet. Otherwise the dialog gets no view name.
      var viewUsable = view != null && !view.IsTemplate
          && view.ViewType != Autodesk.Revit.DB.ViewType.Schedule
          && !(view is Autodesk.Revit.DB.ViewSheet);
      // The counts cover the whole document (null scope) and are taken once before the loop, so
      // later passes still show the counts from before any join.
      var categories = Framing.JoinHelper.JoinCategories.Select(category => new Accounts.BatchJoinWindow.CategoryItem(category, Framing.JoinHelper.CollectElements(document, null, category).Count)).ToList();
      // Remember the pairs between runs.
      var settings = FitSettings.Load();
      // Records whether any pass has run, so a final cancel still returns Succeeded when earlier
      // passes changed the model.
      var changed = false;
      while (true)
      {
        var dialog = new Accounts.BatchJoinWindow(categories,
            ParsePairs(settings.BatchJoinPairs),
            viewUsable ? view.Name : null, viewUsable);
        // Owning the dialog by Revit's main window keeps it on top of Revit while it is modal.
        new System.Windows.Interop.WindowInteropHelper(dialog)
            .Owner = application.MainWindowHandle;
        if (dialog.ShowDialog() != true) { return changed ? R.Result.Succeeded : R.Result.Cancelled; }
        // Saved in the same "a|b;..." shape that ParsePairs reads, and saved before joining, so
        // the choice persists even if a join throws.
        settings.BatchJoinPairs = string.Join(";", dialog.GetResultPairs().Select(
            selected => ((int)selected.Key) + "|" + ((int)selected.Value)));
        settings.Save();
        // A null scope tells JoinElements to work on the whole project.
        var scope = dialog.IsWholeProjectChecked() ? null : view;
        var results = new System.Collections.Generic.List<Framing.JoinHelper.JoinSummary>();
        using (var group = new Autodesk.Revit.DB.TransactionGroup(
            document, "TormeTia: Batch " + dialog.GetOperation()))
        {
          group.Start();
          foreach (var pair in dialog.GetResultPairs())
            results.Add(Framing.JoinHelper.JoinElements(document, scope, pair.Key, pair.Value, dialog.GetOperation()));
          // Assimilate merges the transactions committed inside the group into one undo step,
          // which is why the report says Ctrl+Z undoes it.
          group.Assimilate();
        }

        changed = true;
        // Any action other than Join or Unjoin is reported as "order switched".
        var verb = dialog.GetOperation() == Framing.JoinHelper.JoinAction.Join ? "joined"
            : dialog.GetOperation() == Framing.JoinHelper.JoinAction.Unjoin ? "unjoined" : "order switched";
        // Optional parts appear only when their count is above zero. The switched-order count is
        // reported only for Join.
        var lines = string.Join("\n", results.Select(summary => "• " + summary.CategoryLabel + " | " + summary.OtherLabel
            + ": " + summary.DoneCount + " " + verb
            + (summary.AlreadyJoinedCount > 0 ? ", " + summary.AlreadyJoinedCount + " already joined" : "")
            + (dialog.GetOperation() == Framing.JoinHelper.JoinAction.Join && summary.OrderSwitchedCount > 0
                 ? ", " + summary.OrderSwitchedCount + " turned so the left one cuts" : "")
            + (summary.RefusedCount > 0 ? ", " + summary.RefusedCount + " refused by Revit" : "")));
        // The heading uses the enum name, except that SwitchOrder gets a readable label.
        R.TaskDialog.Show("Batch Join",
            (dialog.GetOperation() == Framing.JoinHelper.JoinAction.SwitchOrder ? "Switch Join Order" : dialog.GetOperation().ToString()) + " ("
            + (scope == null ? "whole project" : "view '" + view.Name + "'")
            + "):\n" + lines + "\n\nCtrl+Z undoes it.");
      }
    }
}

[Transaction(TransactionMode.Manual)]
public class MainCommand : RevitCommandBase
{
    protected override R.Result ExecuteCore(R.UIApplication application)
    {
      Framing.BeamPanelController.OpenPanel(application);
      return R.Result.Succeeded;
    }
}
}

namespace App.Commands
{
public class AlwaysAvailable : Autodesk.Revit.UI.IExternalCommandAvailability
{ public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories) { return true; } }
}
