// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public enum Result
{
	Failed = -1,
	Succeeded = 0,
	Cancelled = 1
}
