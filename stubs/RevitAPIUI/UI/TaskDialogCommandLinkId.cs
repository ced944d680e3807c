// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public enum TaskDialogCommandLinkId
{
	CommandLink1 = 1001,
	CommandLink2 = 1002,
	CommandLink3 = 1003,
	CommandLink4 = 1004
}
