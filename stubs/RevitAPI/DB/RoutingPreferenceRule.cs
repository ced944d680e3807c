// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>One entry of a type's routing preferences: the part (segment or fitting type) it uses.</summary>
public class RoutingPreferenceRule
{
	public RoutingPreferenceRule(ElementId MEPPartId, string description) { this.MEPPartId = MEPPartId; Description = description; }

	public ElementId MEPPartId { get; set; }
	public string Description { get; set; }
}
