// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum CategoryType
{
	Invalid = 0,
	Model = 1,
	Annotation = 2,
	Internal = 3,
	AnalyticalModel = 4
}
