// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public enum ExternalEventRequest
{
	Accepted = 0,
	Pending = 1,
	Denied = 2,
	TimedOut = 3
}
