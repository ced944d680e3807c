// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

/// <summary>Before a sync with central; a handler may cancel it when it is cancellable.</summary>
public class DocumentSynchronizingWithCentralEventArgs : EventArgs
{
	public DocumentSynchronizingWithCentralEventArgs(Document document, bool cancellable) { Document = document; Cancellable = cancellable; }

	public Document Document { get; }
	public bool Cancellable { get; }
	public bool IsCancelled() => cancelled;
	bool cancelled;

	public void Cancel()
	{
		if (!Cancellable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This event cannot be cancelled.");
		cancelled = true;
	}
}
