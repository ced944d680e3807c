// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum BooleanOperationsType
{
	Union = 0,
	Difference = 1,
	Intersect = 2,
}
