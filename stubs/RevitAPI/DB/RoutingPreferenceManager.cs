// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A type's routing preferences: the rules of each group, in order.</summary>
public class RoutingPreferenceManager
{
	readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> groups = new();

	List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType group) => groups.TryGetValue(group, out var rules) ? rules : groups[group] = new();

	public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;
	public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => Group(groupType)[index];
	public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Group(groupType).Add(rule);
	public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule, int index) => Group(groupType).Insert(index, rule);
}
