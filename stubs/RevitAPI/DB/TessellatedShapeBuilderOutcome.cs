// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum TessellatedShapeBuilderOutcome
{
	Nothing = 0,
	Mesh = 1,
	SheetOrMesh = 2,
	Closed = 3,
	TessellatedSolid = 4,
	Solid = 5
}
