// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ExportRange
{
	CurrentView = 0,
	VisibleRegionOfCurrentView = 1,
	SetOfViews = 2
}
