// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ElementClassFilter : ElementFilter
{
	readonly Type type;
	public ElementClassFilter(Type type) { this.type = type; }
	public ElementClassFilter(Type type, bool inverted) : this(type) { Inverted = inverted; }
	protected override bool Passes(Element element) => type.IsInstanceOfType(element);
}
