// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

/// <summary>What a committed change added, modified and deleted.</summary>
public class DocumentChangedEventArgs : EventArgs
{
	readonly Document document;
	readonly ICollection<ElementId> added, modified, deleted;

	public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
	{
		this.document = document; this.added = added; this.modified = modified; this.deleted = deleted;
	}

	public Document GetDocument() => document;
	public ICollection<ElementId> GetAddedElementIds() => added.ToList();
	public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
	public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
}
