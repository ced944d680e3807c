// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class LocationPoint : Location
{
	public LocationPoint(XYZ point) { Point = point; }
	public XYZ Point { get; set; }
	public double Rotation { get; set; }

	public override bool Move(XYZ translation) { Point += translation; return true; }

	public override bool Rotate(Line axis, double angle)
	{
		Point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(Point);
		Rotation += angle * Math.Sign(axis.Direction.Z);
		return true;
	}
}
