// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class MEPCurveType : ElementType
{
	public MEPCurveType() { }
	public MEPCurveType(Document document) : base(document) { }

	public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();
}
