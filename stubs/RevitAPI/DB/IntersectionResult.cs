// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class IntersectionResult
{
	public XYZ XYZPoint { get; set; }
	public UV UVPoint { get; set; }
	public double Distance { get; set; }
	public double Parameter { get; set; }
}
