namespace Geometry
{
	/// <summary>
	/// The outcome of refining a ray hit on a locally fitted plane.
	/// </summary>
	public sealed class RefinementResult
	{
		/// <summary>
		/// The refined point, or the original hit when refinement is rejected or not believed.
		/// </summary>
		public Vector3D Seed { get; set; }

		public Vector3D Normal { get; set; }

		/// <summary>
		/// Degrees between the view ray and the plane surface.
		/// </summary>
		public double Angle { get; set; }

		public double Shift { get; set; }

		public int Iterations { get; set; }

		public int NeighborCount { get; set; }

		/// <summary>
		/// Fraction of neighbours lying within the plane band, from 0 to 1.
		/// </summary>
		public double Coverage { get; set; }

		public bool IsRejected { get; set; }

		public string Status { get; set; }
	}
}
