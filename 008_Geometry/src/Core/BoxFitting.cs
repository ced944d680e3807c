using System.Collections.Generic;
using Geometry;

namespace BoxFitting
{
	/// <summary>The measurements of a pipe fit that FitScoring grades.</summary>
	internal sealed class FitResult
	{
		public int CleanedPointCount, CandidateCount, InlierCount;
		public double InlierRatio, Rms, Radius, Length, AxisAngle, ArcCoverage;
		public double? RadiusSpread, Circularity;
	}

	/// <summary>A circle fitted in plan: centre and radius.</summary>
	public sealed class Circle
	{
		public Circle(double centerX, double centerY, double radius) { CenterX = centerX; CenterY = centerY; Radius = radius; }
		public double CenterX { get; }
		public double CenterY { get; }
		public double Radius { get; }
	}

	/// <summary>A RANSAC circle: the circle, the indices of the points on it and their rms distance from it.</summary>
	public sealed class CircleFitResult
	{
		public Circle Circle;
		public List<int> Inliers = new List<int>();
		public double RmsError;
	}

	/// <summary>A circle fit's result: centre, radius and rms.</summary>
	public struct Bounds2D
	{
		public double CenterX, CenterY, Radius, RmsError;
	}

	/// <summary>One bin of a profile along a pipe: where it starts, the value it reached and how many samples it held.</summary>
	public sealed class ArcSample
	{
		public double Start, Reached;
		public int PointCount;
	}

	/// <summary>Whether a column's section is rectangular (Standard) or round (Alternate).</summary>
	public enum ProfileMode { Standard, Alternate }

	/// <summary>How two runs of a route join: Inner an elbow, Outer a tee.</summary>
	public enum WallSide { Inner, Outer }

	/// <summary>A scan segment's place along its run; ScanSettings2 carries it and nothing reads it yet.</summary>
	public enum SegmentPosition { }
}
