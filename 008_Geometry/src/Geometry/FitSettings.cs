/*
 * Holds the search settings that HitRefiner reads; the four lengths scale with the constructor
 * argument, e.g. scale 0.001 gives SearchRadius 0.2, while counts and the angle stay fixed.
 */
namespace Geometry
{
	public sealed class FitSettings
	{
		public FitSettings(double scale)
		{
			SearchRadius = 200.0 * scale;
			StepSize = 15.0 * scale;
			MinSpacing = 2.0 * scale;
			MaxSpan = 3000.0 * scale;
		}

		public double SearchRadius { get; set; }

		public double StepSize { get; set; }

		public int MaxIterations { get; set; } = 20;

		public int MinInliers { get; set; } = 5;

		public double MinSpacing { get; set; }

		public double ViewAngleLimit { get; set; } = 5.0;

		public double MaxSpan { get; set; }
	}
}
