// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class ParameterFilterRuleFactory
{
	public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(parameter, value);
}
