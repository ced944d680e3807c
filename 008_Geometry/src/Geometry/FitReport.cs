/*
 * Plain mutable record of one fit's inputs and outcome, filled in through public fields by
 * callers; Length and Span are computed on every read rather than stored.
 */
using System.Collections.Generic;

namespace Geometry
{
	public sealed class FitReport
	{
		public bool isSelected;
		public Vector3D probePoint;
		public Vector3D alignPoint;
		public double threshold;
		public bool isFlagged;
		public Vector3D origin;
		public Vector3D target;
		public double minValue;
		public double maxValue;
		public int count;

		public double Length
		{
			// Straight distance between the two points, e.g. origin (0,0,0) and target (3,4,0)
			// give 5.
			get { return (this.target - this.origin).Length(); }
		}

		public double Span
		{
			// Comes out negative if minValue exceeds maxValue, since no ordering is enforced.
			get { return maxValue - minValue; }
		}

		public string label = "";
		public string notes = "";
		public string description = "";
		public bool isValid = true;
		public string code = "";
		public List<string> messages = new List<string>();
	}
}
