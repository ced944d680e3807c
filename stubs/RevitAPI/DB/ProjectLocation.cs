// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Where the project sits in the shared coordinates: a shift and a turn about Z.</summary>
public class ProjectLocation : Element
{
	public ProjectLocation() { }

	public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);

	/// <summary>The shared position of the project point.</summary>
	public ProjectPosition GetProjectPosition(XYZ point)
	{
		double c = Math.Cos(Position.Angle), s = Math.Sin(Position.Angle);
		return new ProjectPosition(Position.EastWest + point.X * c - point.Y * s, Position.NorthSouth + point.X * s + point.Y * c,
			Position.Elevation + point.Z, Position.Angle);
	}

	/// <summary>From the shared coordinates to the project's: turned by the angle and moved by the position.</summary>
	public Transform GetTotalTransform() => Transform.CreateTranslation(new XYZ(Position.EastWest, Position.NorthSouth, Position.Elevation)).Multiply(Transform.CreateRotation(XYZ.BasisZ, Position.Angle)).Inverse;
}
