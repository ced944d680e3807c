/*
 * Groups sixteen public, mutable tuning fields with defaults; every instance starts with the same
 * values, and callers may change any of them freely.
 */
namespace Geometry
{
	public sealed class Tolerances
	{
		public double faceTolerance = 0.015;
		public double minThickness = 0.04;
		public double maxThickness = 0.7;
		public double defaultThickness = 0.2;
		public double maxGap = 1.5;
		public double maxLength = 30.0;
		public double maxTiltDegrees = 5.0;
		public double binLength = 0.1;
		public double readLength = 1.0;
		public double searchWindow = 1.5;
		public double seedRadius = 0.35;
		public double verticalGap = 0.25;
		public double minFaceHeight = 0.3;
		public double gapReadDepth = 0.6;
		public double clickClearance = 0.015;
		/// <summary>
		/// The only integer field, a point count rather than a length.
		/// </summary>
		public int faceMinPoints = 30;
	}
}
