// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum FailureSeverity
{
	None = 0,
	Warning = 1,
	Error = 2,
	DocumentCorruption = 3
}
