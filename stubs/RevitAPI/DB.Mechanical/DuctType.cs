// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public class DuctType : MEPCurveType
{
	public DuctType() { }

	public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Rectangular;
}
