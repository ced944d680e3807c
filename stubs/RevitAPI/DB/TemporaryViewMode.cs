// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum TemporaryViewMode
{
	RevealHiddenElements = 1,
	TemporaryHideIsolate = 2,
	WorksharingDisplay = 3,
	RevealConstraints = 4,
	TemporaryViewProperties = 5,
}
