// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ViewDetailLevel
{
	Undefined = 0,
	Coarse = 1,
	Medium = 2,
	Fine = 3
}
