// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum FillPatternTarget
{
	Drafting = 0,
	Model = 1
}
