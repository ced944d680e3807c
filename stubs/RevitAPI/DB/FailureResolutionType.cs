// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum FailureResolutionType
{
	Invalid = -1,
	Default = 0,
	DetachElements = 4,
	DeleteElements = 5
}
