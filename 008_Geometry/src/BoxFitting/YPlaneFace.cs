/*
 * Finds a curtain wall's face and its mullion lines inside a rectangle given by two clicked
 * corners. DetectCurtain fixes a horizontal along direction, taken from the wall options or the
 * clicks, and its horizontal normal. It keeps the cloud points inside the rectangle and near the
 * clicks' depth, then picks the densest depth band as the face. It then runs findMullions twice on
 * the face points: once with along and height as columns and rows, and once with them swapped.
 * Each step appends a message to the result, and each rejection goes through refuse, which returns
 * the partly filled result with IsOk false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Geometry;

namespace BoxFitting {

	/// <summary>
	/// The curtain wall under a clicked rectangle: its face plane, its extent and the mullions found on it.
	/// </summary>
	public sealed class CurtainResult {
		public bool IsOk;
		public string Reason;
		public Vector3D Centre;
		public Vector3D Normal;
		public Vector3D Up;
		public double Width;
		public double LeftX;
		public double RightX;
		public double Depth;
		public int PointCount;
		public double Span {
			get { return RightX - LeftX; }
		}
		public List<string> Messages = new List<string> ();
		public List<double> VerticalMullions = new List<double> ();
		public List<double> HorizontalMullions = new List<double> ();
		public double MedianMullionWidth = double.NaN;
		public List<Vector2D> Profile = new List<Vector2D> ();
	}

	public sealed class CurtainOptions {
		public Vector3D WallAnchor;
		public Vector3D WallDirection;
		public double MaxDepthOffset = 0.4;
		public double DepthStep = 0.01;
		public double MaxFaceSpread = 0.05;
		public double FaceBandHalfWidth = 0.025;
		public double ColumnBinWidth = 0.01;
		public double RowBinHeight = 0.05;
		public double MinCoverage = 0.55;
		public double MinMullionWidth = 0.02;
		public double MaxMullionWidth = 0.25;
		public double BorderMargin = 0.08;
	}

	public static class CurtainDetector {
		public static CurtainResult DetectCurtain (Vector3D p1, Vector3D p2, Vector3D[] cloud, CurtainOptions mem = null) {
			var prefs = mem ?? new CurtainOptions ();
			var result = new CurtainResult ();
			var clicked = new Vector3D (p2.X - p1.X, p2.Y - p1.Y, 0);
			Vector3D along;
			// A nonzero WallAnchor overrides the clicks for the direction, and only its horizontal
			// part is used.
			if (prefs.WallAnchor.Length() > 1e-9)
				along = new Vector3D (prefs.WallAnchor.X, prefs.WallAnchor.Y, 0).Normalized();
			else
				along = clicked.Length() > 1e-6 ? clicked.Normalized() : Vector3D.Zero();
			// along is zero when the clicks differ only in height, or lie within 1e-6 m of each
			// other in plan.
			if (along.Length() < 0.5)
				return refuse (result, "The two clicks are one above the other: click two OPPOSITE corners (bottom left and top right).");
			// Orients along to agree with WallDirection when one is given, otherwise with the
			// vector from the first click to the second.
			if (prefs.WallDirection.Length() > 1e-9 ? along.Dot (prefs.WallDirection) < 0 : clicked.Dot (along) < 0)
				along = -along;
			// Z cross along turns along a quarter turn counterclockwise in plan; for example,
			// along (1,0,0) gives normal (0,1,0).
			var normal = Vector3D.UnitZ.Cross (along).Normalized();

			var widthSigned = clicked.Dot (along);
			var width = Math.Abs (widthSigned);
			var horizontalOffset = Math.Min (p1.Z, p2.Z);
			var top = Math.Max (p1.Z, p2.Z);
			if (width < 0.3 || top - horizontalOffset < 0.3)
				return refuse (result, string.Format (CultureInfo.InvariantCulture,
					"The clicked rectangle is too small ({0:0} x {1:0} mm): click two opposite corners of the curtain.",
					width * 1000, (top - horizontalOffset) * 1000));

			// The origin sits at the rectangle's low end in along and at its bottom height, so
			// inside points have x from 0 to width. Example: a widthSigned of -2 moves it 2 m back
			// along the wall.
			var origin = new Vector3D (p1.X, p1.Y, horizontalOffset) + along * Math.Min (0, widthSigned);
			var depth1 = (p1 - origin).Dot (normal);
			var depth2 = (p2 - origin).Dot (normal);
			// Depths are measured along normal from the origin; the clicks' mean depth is the
			// reference for the depth filter and the histogram.
			var clickDepth = (depth1 + depth2) / 2;
			result.Messages.Add (string.Format (CultureInfo.InvariantCulture,
				"plane: along ({0:0.000}, {1:0.000}){2}, width {3:0} mm, height {4:0} mm, clicks {5:0} mm apart in depth",
				along.X, along.Y, prefs.WallAnchor.Length() > 1e-9 ? " (the wall)" : " (the clicks)",
				width * 1000, (top - horizontalOffset) * 1000, Math.Abs (depth2 - depth1) * 1000));

			// Points inside the rectangle (less a small margin) and near the clicks' plane.
			var margin = 0.02;
			var inside = new List<(double x, double z, double depth)> ();
			foreach (var p in cloud) {
				var rel = p - origin;
				var x = rel.Dot (along);
				var z = p.Z;
				var depth = rel.Dot (normal);
				// The 0.02 m margin drops the rectangle's own edges, and depth is limited to
				// MaxDepthOffset on either side of the clicks.
				if (x > margin && x < width - margin && z > horizontalOffset + margin && z < top - margin
					&& Math.Abs (depth - clickDepth) <= prefs.MaxDepthOffset)
					inside.Add ((x, z, depth));
			}
			if (inside.Count < 200)
				return refuse (result, "Too few scan points inside the clicked rectangle (" + inside.Count.ToString ()
					+ "): click on the curtain's corners, with the point cloud visible.");

			// Depth histogram: the face is the densest bin, preferably near the clicks' plane.
			var histogram = new Dictionary<int, int> ();
			foreach (var p in inside) {
				// Bin keys are relative to the clicks' depth, so key 0 holds depths from
				// clickDepth up to one DepthStep beyond it.
				int bin = (int) Math.Floor ((p.depth - clickDepth) / prefs.DepthStep);
				histogram[bin] = histogram.TryGetValue (bin, out var count) ? count + 1 : 1;
			}
			// A bin's score adds both neighbours, so a face straddling two bins still scores high.
			Func<KeyValuePair<int, int>, int> smoothedCount = item => item.Value
				+ (histogram.TryGetValue (item.Key - 1, out var below) ? below : 0)
				+ (histogram.TryGetValue (item.Key + 1, out var above) ? above : 0);
			// Example: MaxFaceSpread 0.05 and DepthStep 0.01 give 5, so bins -5 to 5 count as near
			// the clicks.
			var halfRange = (int) Math.Ceiling (prefs.MaxFaceSpread / prefs.DepthStep);
			var near = histogram.Where (item => Math.Abs (item.Key) <= halfRange).ToList ();
			int faceBin;
			// The near bins are used only when they hold at least 100 points; otherwise the
			// densest bin anywhere in the filtered depth range wins.
			if (near.Count <= 0 || near.Sum (item => item.Value) < 100)
				faceBin = histogram.OrderByDescending (smoothedCount).First ().Key;
			else
				faceBin = near.OrderByDescending (smoothedCount).First ().Key;
			// The chosen bin's centre seeds the face depth. The median of the depths within
			// FaceBandHalfWidth of it gives faceOffset, and the face points are taken again around
			// that median, so the band is centred on the data rather than on the bin grid.
			var planeOffset = clickDepth + (faceBin + 0.5) * prefs.DepthStep;
			var faceDepths = inside.Where (p => Math.Abs (p.depth - planeOffset) <= prefs.FaceBandHalfWidth)
				.Select (p => p.depth).OrderBy (d => d).ToList ();
			var faceOffset = faceDepths.Count > 0 ? faceDepths[faceDepths.Count / 2] : planeOffset;
			var face = inside.Where (p => Math.Abs (p.depth - faceOffset) <= prefs.FaceBandHalfWidth)
				.Select (p => (x: p.x, z: p.z)).ToList ();
			result.Messages.Add (string.Format (CultureInfo.InvariantCulture,
				"face: {0:0} mm from the clicks' plane, {1} of {2} points on it (band ±{3:0} mm)",
				(faceOffset - clickDepth) * 1000, face.Count, inside.Count, prefs.FaceBandHalfWidth * 1000));

			var widths = new List<double> ();
			// Swapping the coordinates lets one routine find both directions; widths collects run
			// widths from both calls, so the median mixes vertical and horizontal mullions.
			result.VerticalMullions = findMullions (face.Select (p => (p.x, p.z - horizontalOffset)).ToList (),
				width, top - horizontalOffset, prefs, widths, "vertical", result.Messages);
			result.HorizontalMullions = findMullions (face.Select (p => (p.z - horizontalOffset, p.x)).ToList (),
				top - horizontalOffset, width, prefs, widths, "horizontal", result.Messages);
			if (widths.Count > 0) {
				widths.Sort ();
				result.MedianMullionWidth = widths[widths.Count / 2];
			}

			result.IsOk = true;
			// The middle of the clicked rectangle, on the face.
			result.Centre = origin + along * (width / 2) + normal * faceOffset + Vector3D.UnitZ * ((top - horizontalOffset) / 2);
			result.Normal = along;
			result.Up = normal;
			result.Width = width;
			result.LeftX = horizontalOffset;
			result.RightX = top;
			result.Depth = faceOffset;
			result.PointCount = face.Count;
			// Thins the stored profile by an integer stride. Example: 50000 face points give
			// stride 2 and 25000 samples, and anything under 40000 points is kept whole.
			var stride = Math.Max (1, face.Count / 20000);
			for (int i = 0; i < face.Count; i += stride)
				result.Profile.Add (new Vector2D (face[i].x, face[i].z - horizontalOffset));
			return result;
		}

		// Columns (along the first coordinate) whose share of occupied rows is high enough form runs; runs of a
		// mullion's width away from the border are kept, as their centres.
		static List<double> findMullions (List<(double x, double y)> points, double length, double height, CurtainOptions prefs,
				List<double> widths, string label, List<string> messages) {
			// The grid has cells of ColumnBinWidth by RowBinHeight over the rectangle, and points
			// beyond it are clamped into the edge cells.
			int columns = Math.Max (1, (int) Math.Ceiling (length / prefs.ColumnBinWidth));
			int rows = Math.Max (1, (int) Math.Ceiling (height / prefs.RowBinHeight));
			var cells = new HashSet<long> ();
			foreach (var p in points) {
				int column = Math.Min (columns - 1, Math.Max (0, (int) (p.x / prefs.ColumnBinWidth)));
				int row = Math.Min (rows - 1, Math.Max (0, (int) (p.y / prefs.RowBinHeight)));
				// column * rows + row is unique because row is less than rows, and dividing by
				// rows recovers the column below.
				cells.Add ((long) column * rows + row);
			}
			var coverage = new double[columns];
			foreach (var cell in cells)
				coverage[cell / rows] += 1.0 / rows;
			var smoothed = new double[columns];
			for (int c = 0; c < columns; c++)
				smoothed[c] = Math.Max (coverage[c],
					(coverage[Math.Max (0, c - 1)] + coverage[c] + coverage[Math.Min (columns - 1, c + 1)]) / 3);
			var sorted = smoothed.OrderBy (v => v).ToArray ();
			var median = sorted[sorted.Length / 2];
			// Example: a median of 0.2 gives min(0.9, 0.5) = 0.5, raised to a MinCoverage of 0.55;
			// a median of 0.7 gives 0.9.
			var threshold = Math.Max (prefs.MinCoverage, Math.Min (0.9, median + 0.3));
			var kept = new List<double> ();
			var runs = new List<string> ();
			var start = -1;
			// Running c one past the last column closes a run that reaches the end.
			for (int c = 0; c <= columns; c++) {
				bool covered = c < columns && smoothed[c] >= threshold;
				if (covered && start < 0)
					start = c;
				if (!covered && start >= 0) {
					double from = start * prefs.ColumnBinWidth;
					double to = c * prefs.ColumnBinWidth;
					double runWidth = to - from;
					double centre = (from + to) / 2;
					// Example with 0.01 m columns: a run from column 120 up to 125 spans 1.20 to
					// 1.25 m, with width 0.05 and centre 1.225. It is kept if it lies at least
					// BorderMargin from both ends and within the width limits.
					bool border = from < prefs.BorderMargin || to > length - prefs.BorderMargin;
					bool mullion = !border && runWidth >= prefs.MinMullionWidth && runWidth <= prefs.MaxMullionWidth;
					runs.Add (string.Format (CultureInfo.InvariantCulture, "{0:0}-{1:0}{2}", from * 1000, to * 1000,
						border ? " border" : mullion ? "" : " (not a mullion's width)"));
					if (mullion) {
						kept.Add (centre);
						widths.Add (runWidth);
					}
					start = -1;
				}
			}
			messages.Add (string.Format (CultureInfo.InvariantCulture,
				"{0} lines: median coverage {1:0.00}, threshold {2:0.00}; covered runs (mm) {3}; kept {4}",
				label, median, threshold, runs.Count == 0 ? "none" : string.Join (", ", runs),
				kept.Count == 0 ? "none" : string.Join (", ", kept.Select (v => (v * 1000).ToString ("0", CultureInfo.InvariantCulture)))));
			return kept;
		}

		/// <summary>
		/// Marks the result failed, records the reason both as Reason and as a message, and returns
		/// the same object.
		/// </summary>
		static CurtainResult refuse (CurtainResult result, string reason) {
			result.IsOk = false;
			result.Reason = reason;
			result.Messages.Add ("refused: " + reason);
			return result;
		}
	}
}
