// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A drafting view: a view of lines only, no model.</summary>
public class ViewDrafting : View
{
	public ViewDrafting() { }
}
