// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ProjectPosition
{
	public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
	{
		EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
	}

	public double EastWest { get; set; }
	public double NorthSouth { get; set; }
	public double Elevation { get; set; }
	/// <summary>The angle from project north to true north, radians.</summary>
	public double Angle { get; set; }
}
