// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum LinkVisibility
{
	ByHostView = 0,
	ByLinkView = 1,
	Custom = 2
}
