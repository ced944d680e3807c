// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel
{
	Public = 1,
	Vendor = 2,
	Application = 3
}
