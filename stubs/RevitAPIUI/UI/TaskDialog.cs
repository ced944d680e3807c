// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>
/// Off Revit nobody clicks: Show answers the dialog's default (DefaultButton, else its first command
/// link, else its first common button, else Close). The texts shown are kept in Shown for a test.
/// </summary>
public class TaskDialog
{
	readonly List<TaskDialogCommandLinkId> links = new();

	public TaskDialog(string title) { Title = title; }

	public static List<string> Shown { get; } = new();

	public string Title { get; set; }
	public string MainInstruction { get; set; }
	public string MainContent { get; set; }
	public TaskDialogCommonButtons CommonButtons { get; set; }
	public TaskDialogResult DefaultButton { get; set; }

	public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => links.Add(id);
	public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => links.Add(id);

	public TaskDialogResult Show()
	{
		lock (Shown) Shown.Add(Title + ": " + MainInstruction + (MainContent == null ? "" : " " + MainContent));
		if (DefaultButton != TaskDialogResult.None) return DefaultButton;
		if (links.Count > 0) return (TaskDialogResult)(int)links[0];
		foreach (TaskDialogCommonButtons b in new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Retry, TaskDialogCommonButtons.Close })
			if (CommonButtons.HasFlag(b)) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString());
		return TaskDialogResult.Close;
	}

	public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

	public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
		new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

	public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
		new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
}
