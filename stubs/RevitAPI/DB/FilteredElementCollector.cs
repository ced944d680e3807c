// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>
/// Filters the document's elements (as they are when it is iterated) by class, category, view, ids
/// and any ElementFilter.
/// </summary>
public class FilteredElementCollector : IEnumerable<Element>
{
	readonly Document document;
	readonly List<Func<Element, bool>> tests = new();

	public FilteredElementCollector(Document document) { this.document = document; }

	/// <summary>The elements visible in the view: those it owns and the model elements.</summary>
	public FilteredElementCollector(Document document, ElementId viewId) : this(document)
	{
		tests.Add(e => e.ViewSpecific ? e.OwnerViewId == viewId : e.Category != null && e is not ElementType && e is not View);
	}

	public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
	{
		HashSet<ElementId> ids = new(elementIds);
		tests.Add(e => ids.Contains(e.Id));
	}

	FilteredElementCollector Where(Func<Element, bool> test) { tests.Add(test); return this; }

	public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
	public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category != null && e.Category.BuiltInCategory == category);
	public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
	public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
	public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => !e.ViewSpecific);
	public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
	public FilteredElementCollector Excluding(ICollection<ElementId> ids) { HashSet<ElementId> set = new(ids); return Where(e => !set.Contains(e.Id)); }

	IEnumerable<Element> Matches() => document.AllElements.Where(e => tests.All(t => t(e)));

	public IList<Element> ToElements() => Matches().ToList();
	public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
	public Element FirstElement() => Matches().FirstOrDefault();
	public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
	public int GetElementCount() => Matches().Count();
	public IEnumerator<Element> GetEnumerator() => Matches().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
