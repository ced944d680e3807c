// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An affine map: p' = Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z.</summary>
public class Transform
{
	public Transform(Transform source)
	{
		Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
	}

	Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

	public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

	public XYZ Origin { get; set; }
	public XYZ BasisX { get; set; }
	public XYZ BasisY { get; set; }
	public XYZ BasisZ { get; set; }

	public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
	public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
	public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
	public double Scale => BasisX.GetLength();
	public bool HasReflection => Determinant < 0;

	public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
	public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

	public Transform Multiply(Transform right) =>
		new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

	public Transform Inverse
	{
		get
		{
			double d = Determinant;
			if (Math.Abs(d) < 1e-300) throw new InvalidOperationException("The transform is not invertible.");
			// The rows of the inverse are the cross products of the columns over the determinant.
			XYZ r0 = BasisY.CrossProduct(BasisZ) / d, r1 = BasisZ.CrossProduct(BasisX) / d, r2 = BasisX.CrossProduct(BasisY) / d;
			XYZ x = new XYZ(r0.X, r1.X, r2.X), y = new XYZ(r0.Y, r1.Y, r2.Y), z = new XYZ(r0.Z, r1.Z, r2.Z);
			Transform inverse = new Transform(XYZ.Zero, x, y, z);
			inverse.Origin = -inverse.OfVector(Origin);
			return inverse;
		}
	}

	public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

	public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

	public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
	{
		XYZ a = axis.Normalize();
		double c = Math.Cos(angle), s = Math.Sin(angle);
		// Rodrigues: v' = v cos + (a × v) sin + a (a · v)(1 - cos).
		XYZ Rotate(XYZ v) => v * c + a.CrossProduct(v) * s + a * (a.DotProduct(v) * (1 - c));
		Transform t = new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
		t.Origin = origin - t.OfVector(origin);
		return t;
	}

	public bool AlmostEqual(Transform o) => Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);

	public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
}
