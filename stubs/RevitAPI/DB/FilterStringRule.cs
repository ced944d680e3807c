// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A parameter whose text value equals the rule's string.</summary>
public class FilterStringRule : FilterRule
{
	readonly ElementId parameterId;

	public FilterStringRule(ElementId parameterId, string ruleString) { this.parameterId = parameterId; RuleString = ruleString; }

	public string RuleString { get; }

	/// <summary>The value is read from the element, else from its type (family and type names live there).</summary>
	public override bool ElementPasses(Element element)
	{
		BuiltInParameter id = (BuiltInParameter)parameterId.Value;
		Parameter p = element.get_Parameter(id) ?? element.Document?.GetElement(element.GetTypeId())?.get_Parameter(id);
		return p != null && p.AsString() == RuleString;
	}
}
