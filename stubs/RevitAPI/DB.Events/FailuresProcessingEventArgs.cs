// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

public class FailuresProcessingEventArgs : EventArgs
{
	readonly FailuresAccessor failures;
	FailureProcessingResult result = FailureProcessingResult.Continue;

	public FailuresProcessingEventArgs(FailuresAccessor failures) { this.failures = failures; }

	public FailuresAccessor GetFailuresAccessor() => failures;
	public void SetProcessingResult(FailureProcessingResult result) => this.result = result;
	public FailureProcessingResult GetProcessingResult() => result;
}
