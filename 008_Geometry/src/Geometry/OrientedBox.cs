/*
 * Describes a box aligned with the segment from start to end, built through Create, which returns
 * null for segments that are too short or zero. Points are tested by projecting them into the
 * box's own frame, where x runs along the segment and y and z sideways.
 */
namespace Geometry
{
	/// <summary>
	/// A box along the segment between two points, widened sideways and
	/// extended past both ends.
	/// </summary>
	public sealed class OrientedBox
	{
		private OrientedBox(Vector3D origin, Vector3D axis, Vector3D side, Vector3D up,
			double length, double halfWidth, double extension)
		{
			Origin = origin;
			Axis = axis;
			Side = side;
			Up = up;
			Length = length;
			// In local coordinates x spans from -extension to length+extension and y and z each
			// span plus or minus halfWidth.
			MinCorner = new Vector3D(-extension, -halfWidth, -halfWidth);
			MaxCorner = new Vector3D(length + extension, halfWidth, halfWidth);
		}

		public Vector3D Origin { get; }

		public Vector3D Axis { get; }

		public Vector3D Side { get; }

		public Vector3D Up { get; }

		public double Length { get; }

		public Vector3D MinCorner { get; }

		public Vector3D MaxCorner { get; }

		public static OrientedBox Create(Vector3D start, Vector3D end, double halfWidth,
			double extension, double minLength)
		{
			Vector3D delta = end - start;
			double length = delta.Length();
			// Written with negations so a NaN length also returns null; zero length always fails,
			// even when minLength is zero or negative.
			if (!(length >= minLength) || !(length > 0.0))
				return null;
			Vector3D axis = delta / length;
			Vector3D side, up;
			Vector3D.BuildBasis(axis, out side, out up);
			return new OrientedBox(start, axis, side, up, length, halfWidth, extension);
		}

		public Vector3D ToLocal(Vector3D point)
		{
			Vector3D offset = point - Origin;
			// Local coordinates come from dot products with Axis, Side and Up, each measured from
			// Origin.
			return new Vector3D(offset.Dot(Axis), offset.Dot(Side), offset.Dot(Up));
		}

		public bool Contains(Vector3D point)
		{
			Vector3D local = ToLocal(point);
			// For length 10 and extension 0.5, a local x of 10.3 is inside and 10.6 is outside;
			// the bounds are inclusive.
			return local.X >= MinCorner.X && local.X <= MaxCorner.X
				&& local.Y >= MinCorner.Y && local.Y <= MaxCorner.Y
				&& local.Z >= MinCorner.Z && local.Z <= MaxCorner.Z;
		}
	}
}
