/*
 * Two data holders for a window-frame search. FrameOptions carries a reference point, a lock flag
 * and tuning distances and fractions. WindowFrame carries the result as edge coordinates across
 * and up the opening, along with flags and lists of sampled edges and offsets. Its derived sizes
 * are differences of those edge fields, so each clear size stays NaN until ClearLeft, ClearRight
 * or ClearTop is set. ToString converts metres to whole millimetres and prints NaN as a dash.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting {

	public sealed class FrameOptions {
		public Vector3D Reference;
		public bool IsLocked;
		public double ScaleFactor = 1;
		public double CoarseStep = 0.02;
		public double FineStep = 0.005;
		public double MinEdgeFraction = 0.3;
		public double MaxEdgeFraction = 0.7;
		public double EdgeMargin = 0.08;
		public double WallTolerance = 0.015;
		public double WallStep = 0.006;
		public double MaxGapFraction = 0.4;
	}

	/// <summary>
	/// A window opening's frame: outer and clear extents, jambs, head, leaves and the wall around it.
	/// </summary>
	public sealed class WindowFrame {
		public bool IsValid;
		public string Reason;
		public Vector3D Origin;
		public Vector3D Corner;
		public Vector3D Normal;
		public double Left;
		public double Right;
		public double Bottom;
		public double Top;
		public bool HasHead;
		public bool HasSill;
		public bool HasJambs;
		public bool OneLeafOpen;
		public double Depth;
		public double Thickness;

		public double OuterWidth {
			get { return Right - Left; }
		}
		public double OuterHeight {
			get { return Top - Bottom; }
		}
		public double ClearWidth {
			get { return ClearRight - ClearLeft; }
		}
		public double ClearHeight {
			// Measured from the outer Bottom, not from a clear sill value; NaN while ClearTop is
			// unset.
			get { return ClearTop - Bottom; }
		}
		public double LeftJambWidth {
			get { return ClearLeft - Left; }
		}
		public double RightJambWidth {
			get { return Right - ClearRight; }
		}
		public double HeadHeight {
			get { return Top - ClearTop; }
		}
		public double WallThickness {
			// WallDepth's sign is dropped; a NaN WallDepth stays NaN.
			get { return Math.Abs (WallDepth); }
		}

		public override string ToString () {
			// Example: 1.2 prints as 1200, and NaN prints as -.
			Func<double, string> millimetres = value => double.IsNaN (value) ? "-" : string.Format ("{0:0}", value * 1000);
			return string.Format ("outer {0} x {1} mm, clear {2} x {3} mm, jambs {4} / {5} mm, head {6} mm, {7} leaf{8}{9}, closed leaf face {10} mm, wall {11} mm",
				millimetres (OuterWidth), millimetres (OuterHeight), millimetres (ClearWidth), millimetres (ClearHeight),
				millimetres (LeftJambWidth), millimetres (RightJambWidth), millimetres (HeadHeight),
				LeafCount, LeafCount > 1 ? "s" : "", OneLeafOpen ? " (one open)" : "",
				millimetres (LeafFace), millimetres (WallThickness));
		}

		public List<string> Notes = new List<string> ();
		public double WallDepth = double.NaN;
		public double ClearLeft = double.NaN;
		public double ClearRight = double.NaN;
		public double ClearTop = double.NaN;
		public double LeafFace = double.NaN;
		/// <summary>
		/// Starts at one leaf; ToString adds the plural s only when LeafCount exceeds one.
		/// </summary>
		public int LeafCount = 1;
		public double ReferenceOffset = double.NaN;
		public List<Vector2D> LeftEdges = new List<Vector2D> ();
		public List<Vector2D> RightEdges = new List<Vector2D> ();
		public List<Vector3D> CornerPoints = new List<Vector3D> ();
		public List<double> LeftOffsets = new List<double> ();
		public List<double> RightOffsets = new List<double> ();
	}
}
