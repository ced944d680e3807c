// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum TessellatedShapeBuilderFallback
{
	Mesh = 0,
	Abort = 1,
	Salvage = 2
}
