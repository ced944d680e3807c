// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public abstract class GeometryObject
{
	public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
	public bool IsElementGeometry => true;
}
