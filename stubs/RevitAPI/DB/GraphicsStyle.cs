// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>How a category's lines are drawn, seen or cut.</summary>
public class GraphicsStyle : Element
{
	public GraphicsStyle() { }

	public GraphicsStyleType GraphicsStyleType { get; internal set; }
	public Category GraphicsStyleCategory { get; internal set; }
}
