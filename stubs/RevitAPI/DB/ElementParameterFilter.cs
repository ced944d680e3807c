// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Passes the elements every rule passes.</summary>
public class ElementParameterFilter : ElementFilter
{
	readonly List<FilterRule> rules;

	public ElementParameterFilter(IList<FilterRule> rules) { this.rules = rules.ToList(); }

	public IList<FilterRule> GetRules() => rules.ToList();

	protected override bool Passes(Element element) => rules.All(r => r.ElementPasses(element));
}
