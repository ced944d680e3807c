// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

public class DocumentOpeningEventArgs : EventArgs
{
	public DocumentOpeningEventArgs(string pathName) { PathName = pathName; }

	public string PathName { get; }
}
