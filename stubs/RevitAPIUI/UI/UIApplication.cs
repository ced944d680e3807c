// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI;

/// <summary>The Revit session's user interface: the active document, as a test or Revit sets it.</summary>
public class UIApplication
{
	public UIApplication(Application application)
	{
		Application = application;
		ExternalEvent.Host = this;
	}

	public Application Application { get; }
	public UIDocument ActiveUIDocument { get; set; }

	/// <summary>Makes a model active: one already open (by its path), else the file opened; it becomes the active document.</summary>
	public UIDocument OpenAndActivateDocument(string fileName)
	{
		Autodesk.Revit.DB.Document document = Application.Documents.FirstOrDefault(d => string.Equals(d.PathName, fileName, StringComparison.OrdinalIgnoreCase))
			?? Application.OpenDocumentFile(fileName);
		return ActiveUIDocument = new UIDocument(document);
	}

	public UIDocument OpenAndActivateDocument(Autodesk.Revit.DB.ModelPath modelPath, Autodesk.Revit.DB.OpenOptions openOptions, bool detachAndPrompt) =>
		OpenAndActivateDocument(Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));

	/// <summary>Off Revit there is no main window.</summary>
	public IntPtr MainWindowHandle => IntPtr.Zero;

	public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling;
	public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs> ViewActivated;

	/// <summary>Off Revit: one idle call, as Revit makes when it has nothing to do; true when a handler asked for the next at once.</summary>
	public bool RaiseIdling()
	{
		Autodesk.Revit.UI.Events.IdlingEventArgs args = new();
		Idling?.Invoke(this, args);
		return args.RaiseWithoutDelay;
	}

	/// <summary>Off Revit: makes the view active in its model and raises ViewActivated.</summary>
	public void ActivateView(Autodesk.Revit.DB.View view)
	{
		Autodesk.Revit.DB.View previous = ActiveUIDocument?.ActiveView;
		if (ActiveUIDocument?.Document != view.Document) ActiveUIDocument = new UIDocument(view.Document);
		ActiveUIDocument.ActiveView = view;
		ViewActivated?.Invoke(this, new Autodesk.Revit.UI.Events.ViewActivatedEventArgs(view.Document, previous, view));
	}
}
