// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum WorksetVisibility
{
	Visible = 0,
	Hidden = 1,
	UseGlobalSetting = 2
}
