// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum FailureProcessingResult
{
	Continue = 0,
	ProceedWithRollBack = 1,
	ProceedWithCommit = 2,
	WaitForUserInput = 3
}
