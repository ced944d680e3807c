// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class BoundingBoxXYZ
{
	public XYZ Min { get; set; } = XYZ.Zero;
	public XYZ Max { get; set; } = XYZ.Zero;
	public Transform Transform { get; set; } = Transform.Identity;
	public bool Enabled { get; set; } = true;
}
