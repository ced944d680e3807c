// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

public class CableTrayType : MEPCurveType
{
	public CableTrayType() { }
	public CableTrayType(Document document) : base(document) { }

	public CableTrayShape ShapeType { get; set; } = CableTrayShape.Rectangular;
	public bool IsWithFitting { get; set; } = true;
}
