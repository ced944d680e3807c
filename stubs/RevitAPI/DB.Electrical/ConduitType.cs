// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

public class ConduitType : MEPCurveType
{
	public ConduitType() { }
	public ConduitType(Document document) : base(document) { }
}
