// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI.Selection;

public enum PickBoxStyle
{
	Crossing = 0,
	Enclosing = 1,
	Directional = 2
}
