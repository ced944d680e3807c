// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ElementMulticategoryFilter : ElementFilter
{
	readonly HashSet<ElementId> categories;

	public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { categories = new HashSet<ElementId>(categoryIds); }
	public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories.Select(c => new ElementId(c)).ToList()) { }
	public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : this(categoryIds) { Inverted = inverted; }

	protected override bool Passes(Element element) => element.Category != null && categories.Contains(element.Category.Id);
}
