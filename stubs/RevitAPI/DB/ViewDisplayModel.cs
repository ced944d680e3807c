// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A view's graphic display options: edges, smoothing, silhouettes.</summary>
public class ViewDisplayModel
{
	public bool EnableSilhouettes { get; set; }
	public bool SmoothEdges { get; set; }
	public bool ShowHiddenLines { get; set; }
	public int Transparency { get; set; }
}
