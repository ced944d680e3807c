// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>One scan point: its place in the cloud's own coordinates and its colour (0x00BBGGRR, as Revit gives it).</summary>
public struct CloudPoint
{
	public CloudPoint(float x, float y, float z, int color) { X = x; Y = y; Z = z; Color = color; }

	public float X;
	public float Y;
	public float Z;
	public int Color;

	public static implicit operator XYZ(CloudPoint p) => new XYZ(p.X, p.Y, p.Z);
}
