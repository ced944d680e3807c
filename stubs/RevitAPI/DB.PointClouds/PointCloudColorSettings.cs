// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

public class PointCloudColorSettings
{
	public PointCloudColorSettings() { }
	public PointCloudColorSettings(Color color1, Color color2) { Color1 = color1; Color2 = color2; }

	public Color Color1 { get; set; }
	public Color Color2 { get; set; }
}
