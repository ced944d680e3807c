using TormeTia.Core.Fitting;

namespace Measurements
{
	public enum ResultStatus { Unspecified, Primary, Secondary, Tertiary }

	public enum FitOutcome { None, Cylinder, Plane, Sphere, Cone }

	/// <summary>A pipe fit in model units: the axis ends, radius, rms, inlier and point counts, and the axis snap.</summary>
	public sealed class PipeFitResult
	{
		public PipeFitResult(Vector3D start, Vector3D end, double radius, double rms, int inlierCount, int pointCount, AxisSnap snap)
		{
			Start = start; End = end; Radius = radius; Rms = rms; InlierCount = inlierCount; PointCount = pointCount; Snap = snap;
		}

		public Vector3D Start { get; }
		public Vector3D End { get; }
		public double Radius { get; }
		public double Rms { get; }
		public int InlierCount { get; }
		public int PointCount { get; }
		public AxisSnap Snap { get; }
	}
}
