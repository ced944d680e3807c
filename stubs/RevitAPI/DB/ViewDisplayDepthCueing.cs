// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ViewDisplayDepthCueing
{
	public bool EnableDepthCueing { get; set; }
	public int StartPercentage { get; private set; }
	public int EndPercentage { get; private set; } = 100;
	public int FadeTo { get; set; } = 100;
	public void SetStartEndPercentages(int startPercentage, int endPercentage) { StartPercentage = startPercentage; EndPercentage = endPercentage; }
}
