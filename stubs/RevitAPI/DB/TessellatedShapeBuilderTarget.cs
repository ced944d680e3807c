// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum TessellatedShapeBuilderTarget
{
	AnyGeometry = 0,
	Solid = 1,
	Mesh = 2
}
