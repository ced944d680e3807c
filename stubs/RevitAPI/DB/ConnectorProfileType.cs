// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ConnectorProfileType
{
	Invalid = -1,
	Round = 0,
	Rectangular = 1,
	Oval = 2
}
