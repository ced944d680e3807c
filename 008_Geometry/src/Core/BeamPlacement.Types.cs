namespace BeamPlacement
{
	/// <summary>Whether a beam's section was measured (Normal) or made up from defaults (Estimated).</summary>
	public enum SectionMode { Normal, Estimated }
}

namespace BeamPlacement
{
	/// <summary>Settings of the search for a beam round a click (BeamFinder); lengths in metres.</summary>
	public sealed class Tuning
	{
		/// <summary>Radius of the ball of points read round the click.</summary>
		public double SeedRadius = 0.5;
		/// <summary>Length of one bin while walking along the beam, and the length read at once.</summary>
		public double RunStep = 0.05, RunChunk = 1.0;
		/// <summary>A run of empty bins this long ends the beam; the walk never goes further than MaxRun.</summary>
		public double RunGap = 0.3, MaxRun = 30.0;
		/// <summary>Points a bin needs to count as beam.</summary>
		public int MinRunPoints = 5;
	}
}
