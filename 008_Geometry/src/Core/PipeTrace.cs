using System.Collections.Generic;
using Geometry;
using Measurements;

namespace BoxFitting
{
	/// <summary>Settings of the walk along a pipe (PipeTracer) and along a beam's faces (ShapeFitter); lengths in metres.</summary>
	public sealed class PipeSearchOptions
	{
		/// <summary>Length of one bin along the axis.</summary>
		public double BinWidth = 0.05;
		/// <summary>Length sampled at once while walking.</summary>
		public double ChunkLength = 1.0;
		/// <summary>A gap longer than this past the last bin seen ends the walk.</summary>
		public double ChunkOverlap = 0.15;
		/// <summary>Largest turn of a refitted axis from the seed's, in degrees.</summary>
		public double MaxAxisTurn = 5.0;
		public int MaxRefitIterations = 2000;
		/// <summary>Longest walk each way from the click.</summary>
		public double MaxTraceLength = 20.0;
		/// <summary>Bins in a row that confirm the pipe goes on after a gap.</summary>
		public int MinChunkCount = 3;
		/// <summary>Surface points a bin needs to count.</summary>
		public int MinPointsPerChunk = 8;
		/// <summary>Share of the solid pipe's count under which trailing bins are a thin tail.</summary>
		public double RefitTolerance = 0.3;
		/// <summary>Bins in the running median of the thin-tail cut.</summary>
		public int SeedPasses = 3;
		/// <summary>How far back from the end the thin-tail cut looks.</summary>
		public double SmoothingRadius = 0.5;
		/// <summary>Distance from the surface within which points count as on it.</summary>
		public double SurfaceMargin = 0.02;
	}

	/// <summary>A pipe traced from a click: its axis ends, radius, the surface points seen, and why each end stopped.</summary>
	public sealed class PipeTrace
	{
		public Vector3D Start, End;
		public double Radius;
		public int PointsOnSurface;
		/// <summary>Why the walk stopped at each end ("maximum length …" when it ran out of length).</summary>
		public string StartLabel = "", EndLabel = "";
		public List<string> Notes = new List<string>();
		/// <summary>Whether a pipe was fitted and the trace is long enough to be one.</summary>
		public bool IsLongEnough;
		/// <summary>The pipe fit over the traced ends; null when no axis was found at the click.</summary>
		public PipeResult Pipe;

		public double Length() => (End - Start).Length();
	}

	static class PipeResultChecks
	{
		/// <summary>Whether the fit was refused for want of input (no points or no length) rather than for its shape.</summary>
		public static bool IsDegenerate(this PipeResult pipe) => pipe.Reasons.Contains("POINTS_EMPTY") || pipe.Reasons.Contains("ZERO_LENGTH_INPUT") || pipe.Reasons.Contains("TOO_FEW_POINTS");
	}
}
