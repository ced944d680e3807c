// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public enum ItemSelectionDialogResult
{
	Canceled = 0,
	Confirmed = 1
}
