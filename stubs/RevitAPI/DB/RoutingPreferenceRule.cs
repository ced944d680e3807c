// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>One entry of a type's routing preferences: the part (segment or fitting type) it uses.</summary>
public class RoutingPreferenceRule
{
	public RoutingPreferenceRule(ElementId MEPPartId, string description) { this.MEPPartId = MEPPartId; Description = description; }

	public ElementId MEPPartId { get; set; }
	public string Description { get; set; }

	readonly List<RoutingCriterionBase> criteria = new();
	public int NumberOfCriteria => criteria.Count;
	public RoutingCriterionBase GetCriterion(int index) => criteria[index];
	public void AddCriterion(RoutingCriterionBase criterion) => criteria.Add(criterion);
}
