// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

public class DocumentClosingEventArgs : EventArgs
{
	public DocumentClosingEventArgs(Document document) { Document = document; }

	public Document Document { get; }
}
