// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

public class DocumentOpenedEventArgs : EventArgs
{
	public DocumentOpenedEventArgs(Document document) { Document = document; }

	public Document Document { get; }
}
