// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
	Automatic = 0,
	Manual = 1,
	ReadOnly = 2
}
