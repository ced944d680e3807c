// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ViewDisplaySketchyLines
{
	public bool EnableSketchyLines { get; set; }
	public int Jitter { get; set; }
	public int Extension { get; set; }
}
