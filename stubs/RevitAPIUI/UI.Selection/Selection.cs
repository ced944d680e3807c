// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

/// <summary>
/// The document's selection, and the user's picks. Off Revit the picks come from <see cref="Picks"/>, which a
/// test fills: an XYZ for a point, a Reference for an element (or a point on it), a list of references for
/// several. A pick the filter refuses is passed over, as Revit does not take it; an empty queue is Esc, and so is an
/// OperationCanceledException queued among the picks (Esc pressed at that pick).
/// </summary>
public class Selection
{
	List<ElementId> selected = new();

	public Selection(Document document) { Document = document; }

	Document Document { get; }

	/// <summary>Off Revit: the user's next picks, in order.</summary>
	public Queue<object> Picks { get; } = new();

	public ICollection<ElementId> GetElementIds() => selected.ToList();
	public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

	T Next<T>(Func<T, bool> accept)
	{
		while (Picks.Count > 0)
		{
			object next = Picks.Dequeue();
			if (next is Autodesk.Revit.Exceptions.OperationCanceledException esc) throw esc;
			if (next is T pick && accept(pick)) return pick;
		}
		throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
	}

	public XYZ PickPoint(string statusPrompt) => Next<XYZ>(p => true);
	public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => Next<XYZ>(p => true);

	public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => Next<PickedBox>(b => true);

	public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

	public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
		Next<Reference>(r => Allowed(r, selectionFilter));

	public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

	public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
		Next<IList<Reference>>(list => true).Where(r => Allowed(r, selectionFilter)).ToList();

	bool Allowed(Reference reference, ISelectionFilter filter)
	{
		Element element = Document.GetElement(reference.ElementId);
		return element != null && (filter == null || filter.AllowElement(element));
	}
}
