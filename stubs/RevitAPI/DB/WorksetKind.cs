// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum WorksetKind
{
	OtherWorkset = 0,
	UserWorkset = 1,
	FamilyWorkset = 2,
	StandardWorkset = 3,
	ViewWorkset = 4
}
