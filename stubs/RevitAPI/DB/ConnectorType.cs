// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ConnectorType
{
	Invalid = 0,
	End = 1,
	Curve = 2,
	Physical = 3,
	Logical = 4,
	Reference = 8,
	NonEnd = 14,
	AnyEnd = 129,
	AllModes = 16777215
}
