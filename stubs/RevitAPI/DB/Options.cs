// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Options
{
	public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
	public bool ComputeReferences { get; set; }
	public bool IncludeNonVisibleObjects { get; set; }
	public View View { get; set; }
}
