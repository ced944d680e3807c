// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A design option elements can belong to.</summary>
public class DesignOption : Element
{
	public DesignOption() { }
	public bool IsPrimary { get; set; }
}
