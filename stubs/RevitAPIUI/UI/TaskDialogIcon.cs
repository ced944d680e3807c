// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public enum TaskDialogIcon
{
	TaskDialogIconNone = 0,
	TaskDialogIconWarning = 1,
	TaskDialogIconError = 2,
	TaskDialogIconInformation = 3,
	TaskDialogIconShield = 4
}
