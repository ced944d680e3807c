// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Attributes;

public enum RegenerationOption
{
	Automatic = 0,
	Manual = 1
}
