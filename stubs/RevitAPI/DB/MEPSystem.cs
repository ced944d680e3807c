// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A system that connectors belong to (piping, duct, electrical).</summary>
public class MEPSystem : Element
{
	public MEPSystem() { }
}
