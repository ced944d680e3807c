// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A form of a family (extrusion, blend, sweep…).</summary>
public class GenericForm : Element
{
	public GenericForm() { }

	/// <summary>False for a void form (it cuts), true for a solid one.</summary>
	public bool IsSolid { get; set; } = true;
}
