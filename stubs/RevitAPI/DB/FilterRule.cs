// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A test of one parameter's value, as view filters use them.</summary>
public abstract class FilterRule
{
	public abstract bool ElementPasses(Element element);
}
