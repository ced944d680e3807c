// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A dimension or an alignment between references in a view; a labelled one is driven by a family parameter.</summary>
public class Dimension : Element
{
	public Dimension() { }

	public Line Curve { get; internal set; }
	public View View { get; internal set; }
	public ReferenceArray References { get; internal set; } = new ReferenceArray();
	public FamilyParameter FamilyLabel { get; set; }
	public bool IsLocked { get; set; }
}
