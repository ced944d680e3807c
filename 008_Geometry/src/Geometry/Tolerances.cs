namespace Geometry
{
	/// <summary>
	/// Numeric thresholds in fields, so callers can change each value directly.
	/// </summary>
	public sealed class Tolerances
	{
		public double angleTolerance = 0.015;
		public double planeTolerance = 0.04;
		public double scaleFactor = 0.7;
		public double minCoverage = 0.2;
		public double maxPlaneDistance = 1.5;
		public double maxViewAngle = 30.0;
		public double extentLimit = 5.0;
		public double margin = 0.1;
		public double minScale = 1.0;
		public double searchWindow = 1.5;
		public double weight = 0.35;
		public double smoothing = 0.25;
		public double damping = 0.3;
		public double convergence = 0.6;
		public double stopThreshold = 0.015;
		public int maxIterations = 30;
	}
}
