// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Plane
{
	Plane(XYZ normal, XYZ origin)
	{
		Normal = normal.Normalize();
		Origin = origin;
		XYZ seed = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
		XVec = seed.CrossProduct(Normal).Normalize();
		YVec = Normal.CrossProduct(XVec);
	}

	public XYZ Normal { get; }
	public XYZ Origin { get; }
	public XYZ XVec { get; }
	public XYZ YVec { get; }

	public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);

	/// <summary>The signed distance of the point from the plane, positive on the normal's side.</summary>
	public double SignedDistanceTo(XYZ point) => (point - Origin).DotProduct(Normal);
}
