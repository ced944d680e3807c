// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ShellLayerType
{
	Exterior,
	Interior
}
