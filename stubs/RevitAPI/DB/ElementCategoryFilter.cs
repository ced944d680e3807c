// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ElementCategoryFilter : ElementFilter
{
	readonly ElementId categoryId;
	public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category)) { }
	public ElementCategoryFilter(ElementId categoryId) { this.categoryId = categoryId; }
	public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(category) { Inverted = inverted; }
	protected override bool Passes(Element element) => element.Category != null && element.Category.Id == categoryId;
}
