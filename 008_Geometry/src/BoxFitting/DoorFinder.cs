using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace BoxFitting {
	/// <summary>Fits a door's frame to the points of an opening: the wall's direction and faces, the frame's outer edges, the floor and the clear opening. It runs after two clicks on opposite corners, or again at another height ("Cut again").</summary>
	public static class DoorFinder {
		private static readonly double[] JambHeights = new[] { 0.5, 0.75, 1, 1.25, 1.5 }; // heights above the floor (m) of the extra horizontal sections that read the clear width
		private static readonly double[] HeadFractions = new[] { 0.2, 0.35, 0.5, 0.65, 0.8 }; // fractions of the clear width where the extra vertical sections read the clear height

		/// <summary>Fits a door between two clicks on opposite corners of its frame. The wall's direction comes from the options' reference direction when one is given. Otherwise it is the direction that best lines up the points beside the clicks.</summary>
		public static WindowFrame FindDoor(Vector3D lowClick, Vector3D highClick, IReadOnlyList<Vector3D> points, FrameOptions options = null) {
			options = options ?? new FrameOptions();
			var result = new WindowFrame();
			var clickVector = new Vector3D(highClick.X - lowClick.X, highClick.Y - lowClick.Y, 0.0);
			// The clicks must differ by at least 0.5 m in height and 0.3 m across (0.15 m for both
			// when locked); closer clicks cannot span a frame's opposite corners.
			if(Math.Abs(highClick.Z - lowClick.Z) < (options.IsLocked ? 0.15 : 0.5) || clickVector.Length() < (options.IsLocked ? 0.15 : 0.3)) {
				result.Reason = "Click two opposite corners of the door frame: one at the bottom, one at the top on the other side.";
				return result;
			}
			// "lowClick" is always the low click, and "clickVector" points from it toward the other click
			if(highClick.Z < lowClick.Z) {
				var swap = lowClick;
				lowClick = highClick;
				highClick = swap;
				// The vector is negated rather than recomputed so that it keeps pointing from the
				// new low click to the other one.
				clickVector = new Vector3D(-clickVector.X, -clickVector.Y, 0.0);
			}
			var direction = clickVector.Normalized();
			var clickMidpoint = (lowClick + highClick) * 0.5;
			var floorLow = lowClick.Z;
			var floorHigh = highClick.Z;
			// When locked, the margin shrinks for short openings: clicks 0.6 m apart in height
			// give min(0.2, 0.09) = 0.09 m, so a band of 0.42 m is kept.
			var edgeMargin = options.IsLocked ? Math.Min(0.2, (floorHigh - floorLow) * 0.15) : 0.2;

			// Only points within half the click distance plus 1 m of the midpoint, horizontally,
			// are kept, with the bands next to the two clicks' heights left out.
			var nearPoints = points.Where(p => p.Z > floorLow + edgeMargin && p.Z < floorHigh - edgeMargin && Math.Sqrt((p.X - clickMidpoint.X) * (p.X - clickMidpoint.X) + (p.Y - clickMidpoint.Y) * (p.Y - clickMidpoint.Y)) < clickVector.Length() / 2.0 + 1.0).ToList();
			if(nearPoints.Count < 200) {
				result.Reason = "Too few points around the clicks: is the door inside the Section Box, and the point cloud visible?";
				return result;
			}
			var bestScore = -1.0;
			var angle = 0.0;
			var reference = new Vector3D(options.Reference.X, options.Reference.Y, 0.0);
			string wallSource;
			if(reference.Length() > 0.5) {
				result.Corner = reference.Normalized();
				// This is the signed angle from the clicks' direction to the reference, in
				// degrees. The cross product's Z gives the sine and the dot product gives the
				// cosine.
				angle = Math.Atan2(direction.X * result.Corner.Y - direction.Y * result.Corner.X, direction.Dot(result.Corner)) * 180.0 / Math.PI;
				// A wall direction and its reverse are the same line, so the angle is folded into
				// ±90°. For example, 170° becomes -10°.
				if(Math.Abs(angle) > 90.0) angle -= Math.Sign(angle) * 180;
				wallSource = "the Revit wall's direction";
			} else {
				// Scoring 91 plus 9 angles over every point would be slow, so the points are
				// thinned first. An evenly thinned sample keeps the densest band in the same
				// place.
				var sample = Thin(nearPoints, 40000);
				for(var step = -45.0; step <= 45.001; step += 1.0) ScoreAngle(sample, direction, step, ref bestScore, ref angle);
				var coarseAngle = angle; // 1-degree precision
				// The fine pass steps 0.25° over ±1° around the coarse best angle. It keeps the
				// same bestScore, so a fine angle replaces the coarse one only if it scores
				// strictly higher.
				for(var fine = coarseAngle - 1.0; fine <= coarseAngle + 1.001; fine += 0.25) ScoreAngle(sample, direction, fine, ref bestScore, ref angle);
				result.Corner = Rotate(direction, angle);
				wallSource = "the points (no Revit wall)";
			}
			// Along the wall, the coordinate grows from the low click toward the other
			if((highClick - lowClick).Dot(result.Corner) < 0) result.Corner = result.Corner * -1.0;
			// Normal is Corner turned +90° in plane, so acrossWall is a signed offset; its sign
			// depends on Corner's final direction.
			result.Normal = new Vector3D(-result.Corner.Y, result.Corner.X, 0.0);
			var wallFaceLow = 0.0; // Extremes along the wall
			var wallFaceHigh = (highClick - lowClick).Dot(result.Corner);
			Func<Vector3D, double> acrossWall = p => (p - lowClick).Dot(result.Normal);
			Func<Vector3D, double> alongWall = p => (p - lowClick).Dot(result.Corner);
			// The wall's faces: the points beside the opening, 5 cm to 1 m beyond the clicks along the wall
			var faceOffsets = nearPoints.Where(p => {
				var along = alongWall(p);
				return along < wallFaceLow - 0.05 && along > wallFaceLow - 1.0 || along > wallFaceHigh + 0.05 && along < wallFaceHigh + 1.0;
			}).Select(acrossWall).Where(offset => Math.Abs(offset) < 1.5).ToList();
			// The bins are 5 mm wide. A peak needs at least 20 points over three bins, and peaks
			// must be at least 30 mm apart (see FindPeaks).
			var peakList = FindPeaks(faceOffsets, 0.005);
			var midFace = (acrossWall(highClick) + 0.0) / 2.0;
			// midFace is half the high click's offset across the wall, so the chosen face is the
			// one nearest the middle of the clicks. With no peaks, the face is the low click's own
			// plane.
			var wallFace = peakList.Count == 0 ? 0.0 : peakList.Take(3).OrderBy(peak => Math.Abs(peak.Key - midFace)).First().Key; // the face used: of the three strongest, the one nearest the clicks
			// When no peak matches, FirstOrDefault gives Key 0 and Value 0, which the Value > 0
			// check below reads as "one face seen".
			var otherFace = peakList.FirstOrDefault(peak => Math.Abs(peak.Key - wallFace) > 0.05 && Math.Abs(peak.Key - wallFace) < 0.8 && peak.Value >= peakList[0].Value * 0.2); // the other face: at least a fifth of the strongest peak's evidence
			// Origin sits on the chosen face at the low click, so all offsets from here on are
			// measured from that face.
			result.Origin = lowClick + result.Normal * wallFace;
			result.WallDepth = otherFace.Value > 0 ? otherFace.Key - wallFace : double.NaN;
			result.Notes.Add(string.Format("wall (from " + wallSource + "): {0:+0.00;-0.00} deg from the clicks' direction; faces at {1} mm from the low click (the first used, nearest the clicks at {2:0} / {3:0} mm){4}; clicks {5:0} mm apart along it, {6:0} mm in height", angle, string.Join(" / ", peakList.Take(3).Select(peak => $"{peak.Key * 1000.0:0} ({peak.Value})")), 0, acrossWall(highClick) * 1000.0, double.IsNaN(result.WallDepth) ? ", one face seen" : $", {Math.Abs(result.WallDepth) * 1000.0:0} mm thick", wallFaceHigh * 1000.0, (floorHigh - floorLow) * 1000.0));

			var framePoints = new List<Vector3D>(); // Frame points in the wall's frame: X along the wall, Y height, Z off the wall's face
			foreach (var point in points) {
				var along = alongWall(point);
				var across = acrossWall(point) - wallFace;
				// Z is measured from the chosen face, not from the low click.
				if(Math.Abs(across) < options.MaxEdgeFraction && along > wallFaceLow - options.MinEdgeFraction && along < wallFaceHigh + options.MinEdgeFraction && point.Z > floorLow - options.MinEdgeFraction && point.Z < floorHigh + options.MinEdgeFraction) framePoints.Add(new Vector3D(along, point.Z, across));
			}
			var sectionLow = floorLow + (floorHigh - floorLow) * 0.3; // The bands over which the edges are read: the middle 40% of the height and of the width
			var sectionHigh = floorLow + (floorHigh - floorLow) * 0.7;
			// Only points within WallTolerance of the face are used, so the reveal and the leaf do
			// not blur the edges.
			var sideValues = framePoints.Where(p => p.Y > sectionLow && p.Y < sectionHigh && Math.Abs(p.Z) <= options.WallTolerance).Select(p => p.X).ToList();
			// The left edge is scanned upward from the low click's position, and the right edge
			// downward from the high click's.
			result.Left = FindEdge(sideValues, wallFaceLow, 1, options, out var leftNote);
			result.Right = FindEdge(sideValues, wallFaceHigh, -1, options, out var rightNote);
			// These flags compare with exact equality on purpose: FindEdge returns the click value
			// unchanged when no edge is found.
			result.HasHead = result.Left != wallFaceLow;
			result.HasSill = result.Right != wallFaceHigh;
			var spanLow = result.Left + (result.Right - result.Left) * 0.3;
			var spanHigh = result.Left + (result.Right - result.Left) * 0.7;
			var topValues = framePoints.Where(p => p.X > spanLow && p.X < spanHigh && Math.Abs(p.Z) <= options.WallTolerance).Select(p => p.Y).ToList();
			// The top edge is read from the middle 40% of the width found, so the left and right
			// must be set first.
			result.Top = FindEdge(topValues, floorHigh, -1, options, out var topNote);
			result.HasJambs = result.Top != floorHigh;
			string floorNote;
			if(options.IsLocked) {
				// When locked, the bottom is a frame edge found like the top rather than a floor.
				result.Bottom = FindEdge(topValues, floorLow, 1, options, out floorNote);
				floorNote = "(the window's bottom) " + floorNote;
			} else result.Bottom = FindFloor(framePoints, result, floorLow, options, out floorNote);
			result.Notes.Add($"outer edges: left {leftNote}, right {rightNote}, top {topNote}; floor {floorNote}");
			// A fit this small usually means the edge search stopped at the wrong face, so it is
			// rejected.
			if(result.OuterWidth < (options.IsLocked ? 0.15 : 0.3) || result.OuterHeight < (options.IsLocked ? 0.15 : 0.5)) {
				result.Reason = $"The door found is only {result.OuterWidth * 1000.0:0} x {result.OuterHeight * 1000.0:0} mm: click the frame's outer corners.";
				return result;
			}
			// The heights are stored relative to the floor found. CutAgain adds Bottom back before
			// cutting.
			foreach(var point in framePoints) if(point.X > result.Left - 0.15 && point.X < result.Right + 0.15) result.CornerPoints.Add(new Vector3D(point.X, point.Y - result.Bottom, point.Z)); // the frame's points, heights from the floor found
			// When locked, the cut is taken at half the outer height. Otherwise it uses the height
			// from the options.
			Cut(result, framePoints, options.IsLocked ? result.OuterHeight / 2.0 : options.ScaleFactor, options);
			result.IsValid = true;
			return result;
		}

		/// <summary>Another horizontal cut at the same door (after "Cut again").</summary>
		public static void CutAgain(WindowFrame frame, double height, FrameOptions options = null) {
			options = options ?? new FrameOptions();
			var points = frame.CornerPoints.Select(p => new Vector3D(p.X, p.Y + frame.Bottom, p.Z)).ToList();
			frame.Notes.Add($"cut again at {height * 1000.0:0} mm");
			Cut(frame, points, height, options);
		}

		private static void Cut(WindowFrame frame, List<Vector3D> points, double height, FrameOptions options) {
			var step = options.FineStep;
			// The depth window spans both faces with 0.1 m spare. With one face seen, ±0.3 m is
			// assumed, which gives -0.4 to +0.4 m.
			var depthLow = Math.Min(0, double.IsNaN(frame.WallDepth) ? -0.3 : frame.WallDepth) - 0.1;
			var depthHigh = Math.Max(0, double.IsNaN(frame.WallDepth) ? 0.3 : frame.WallDepth) + 0.1;
			var lefts = new List<double>(); // the clear widths' ends at the extra heights, for their medians
			var rights = new List<double>();
			foreach (var jambHeight in JambHeights) {
				// Heights within 0.3 m of the head are skipped. For a 2.0 m door, all five
				// heights, 0.5 to 1.5 m, are used.
				if(jambHeight > frame.OuterHeight - 0.3) continue;
				// Each call overwrites the frame's section fields. The real cut at "height" must
				// therefore come after this loop, so its RightEdges and OneLeafOpen are the ones
				// kept.
				CutHorizontal(frame, points, jambHeight, depthLow, depthHigh, options, out _, out _);
				if(!double.IsNaN(frame.ClearLeft) && !double.IsNaN(frame.ClearRight)) {
					lefts.Add(frame.ClearLeft);
					rights.Add(frame.ClearRight);
				}
			}
			frame.Depth = height; // the cut's height
			var sectionNote = CutHorizontal(frame, points, height, depthLow, depthHigh, options, out var openCenter, out var wallCount);
			var widths = string.Join(", ", lefts.Select((left, index) => $"{(rights[index] - left) * 1000.0:0}"));
			// The medians replace the cut's own ends only with three or more readings. With fewer,
			// the main cut's ends stand.
			if(lefts.Count >= 3) {
				frame.ClearLeft = Median(lefts);
				frame.ClearRight = Median(rights);
			}
			var clearLeft = double.IsNaN(frame.ClearLeft) ? frame.Left : frame.ClearLeft;
			var clearRight = double.IsNaN(frame.ClearRight) ? frame.Right : frame.ClearRight;
			// The vertical section: through the opening, a quarter in with two leaves, else in the middle
			frame.Thickness = frame.OneLeafOpen ? openCenter : frame.LeafCount == 2 ? clearLeft + (clearRight - clearLeft) * 0.25 : (clearLeft + clearRight) / 2.0;
			frame.LeftEdges = points.Where(p => Math.Abs(p.X - frame.Thickness) <= options.CoarseStep).Select(p => new Vector2D(p.Z, p.Y - frame.Bottom)).ToList();
			var clearTop = CutVertical(frame, points, frame.Thickness, depthLow, depthHigh, options, out var profile);
			var heights = new List<double>();
			foreach (var fraction in HeadFractions) {
				var headHeight = CutVertical(frame, points, clearLeft + (clearRight - clearLeft) * fraction, depthLow, depthHigh, options, out _);
				if(!double.IsNaN(headHeight)) heights.Add(headHeight);
			}
			if(heights.Count >= 3) clearTop = Median(heights);
			frame.ClearTop = double.IsNaN(clearTop) ? double.NaN : clearTop + frame.Bottom;
			frame.RightOffsets.Clear(); // the rails' or steps' heights: runs off the leaf's plane in the vertical section
			if(!frame.OneLeafOpen && !double.IsNaN(frame.LeafFace)) {
				// The rail scan stops four bins below the clear top, so the four-bin look-ahead
				// stays inside the profile. It starts at bin 20, which skips the floor zone.
				var end = (int)((double.IsNaN(clearTop) ? frame.OuterHeight : clearTop) / step) - 4;
				var previous = false;
				for(var index = 20; index < end; index++) {
					var offPlane = true;
					for(var next = index; next < index + 4 && offPlane; next++) offPlane = !double.IsNaN(profile[next]) && Math.Abs(profile[next] - frame.LeafFace) > 0.015; // More than 15 mm off the leaf's plane
					// A rail is recorded only where an off-plane run begins, and only when it is
					// more than 50 mm above the last one. This keeps one rail from being counted
					// twice.
					if(offPlane && !previous) if(frame.RightOffsets.Count == 0 || index * step - frame.RightOffsets[frame.RightOffsets.Count - 1] > 0.05) frame.RightOffsets.Add(index * step); // at least 50 mm apart
					previous = offPlane;
				}
			}
			frame.Notes.Add($"horizontal section at {height * 1000.0:0} mm: {frame.RightEdges.Count} points ({wallCount} in the wall), {sectionNote}; clear widths at 500-1500 mm: {(widths.Length == 0 ? "-" : widths)} (median kept); clear heights: {(heights.Count == 0 ? "-" : string.Join(", ", heights.Select(h => $"{h * 1000.0:0}")))}; vertical section at {(frame.Thickness - frame.Left) * 1000.0:0} mm: {frame.LeftEdges.Count} points; rails / steps at {(frame.RightOffsets.Count == 0 ? "-" : string.Join(", ", frame.RightOffsets.Select(offset => $"{offset * 1000.0:0}")) + " mm")}");
			frame.Notes.Add("door: " + frame?.ToString());
		}

		/// <summary>A vertical section at a position along the wall: the depth profile by height, and the clear height under the head.</summary>
		private static double CutVertical(WindowFrame frame, List<Vector3D> points, double x, double depthLow, double depthHigh, FrameOptions options, out double[] profile) {
			var step = options.FineStep;
			var slice = points.Where(p => Math.Abs(p.X - x) <= options.CoarseStep && p.Z > depthLow && p.Z < depthHigh).Select(p => new Vector2D(p.Y - frame.Bottom, p.Z)).ToList(); // the points this section uses
			// The profile is indexed by height above the floor, with one bin per FineStep, up to
			// the outer height.
			var count = (int)Math.Ceiling(frame.OuterHeight / step);
			profile = Bin(slice, 0, step, count);
			if(frame.OneLeafOpen) { // An open door: the top of the empty run in the upper half
				var run = 0;
				// The scan runs from the head down to mid-height. It returns the top of the first
				// empty run 0.1 m long, which is the clear height of an open door.
				for(var index = count - 1; index >= count / 2; index--) {
					run = double.IsNaN(profile[index]) ? run + 1 : 0;
					if(run * step >= 0.1) return (index + run) * step;
				}
				return double.NaN;
			}
			// With a closed door, the head's face depth is taken from the top 20 mm, and the scan
			// looks downward for where that face ends.
			return FindFaceEnd(profile, count - 1, -1, EndMedian(profile, count - 1, -1, step), options, step, 0, count / 2); // Top down: where the head's face stops
		}

		/// <summary>A horizontal section at a height above the floor: the clear width's ends, the leaves and whether the door is open.</summary>
		private static string CutHorizontal(WindowFrame frame, List<Vector3D> points, double height, double depthLow, double depthHigh, FrameOptions options, out double openCenter, out int wallCount) {
			var cutHeight = frame.Bottom + height;
			var step = options.FineStep;
			frame.RightEdges = points.Where(p => Math.Abs(p.Y - cutHeight) <= options.CoarseStep).Select(p => new Vector2D(p.X, p.Z)).ToList(); // the section at the cutting height
			var wallPoints = frame.RightEdges.Where(p => p.Y > depthLow && p.Y < depthHigh).ToList(); // the ones within the wall's depth
			wallCount = wallPoints.Count;
			var count = (int)Math.Ceiling(frame.OuterWidth / step);
			var profile = Bin(wallPoints, frame.Left, step, count);
			// Each section starts again from NaN, one leaf and closed, because Cut calls this
			// several times on the same frame.
			frame.ClearLeft = frame.ClearRight = frame.LeafFace = frame.ReferenceOffset = double.NaN;
			frame.LeafCount = 1;
			frame.OneLeafOpen = false;
			// The longest empty run
			var runStart = -1;
			var bestStart = -1;
			var bestLength = 0;
			// The loop runs to count inclusive, so an empty run still open at the right end is
			// closed and measured.
			for(var index = 0; index <= count; index++) {
				var empty = index < count && double.IsNaN(profile[index]);
				if(empty && runStart < 0) runStart = index;
				if(!empty && runStart >= 0) {
					if(index - runStart > bestLength) {
						bestLength = index - runStart;
						bestStart = runStart;
					}
					runStart = -1;
				}
			}
			openCenter = double.NaN;
			// An empty run of at least MaxGapFraction metres means the cut sees through the
			// opening, so the door is open.
			if(bestLength * step >= options.MaxGapFraction) {
				frame.OneLeafOpen = true;
				openCenter = frame.Left + (bestStart + bestLength / 2.0) * step;
				frame.ClearLeft = frame.Left + bestStart * step;
				frame.ClearRight = frame.Left + (bestStart + bestLength) * step;
				var leftGap = frame.ClearLeft - frame.Left;
				var rightGap = frame.Right - frame.ClearRight;
				if(Math.Max(leftGap, rightGap) > 0.3) { // More than 300 mm closed on one side: a second, closed leaf
					frame.LeafCount = 2;
					// Bins within 50 mm of the frame and of the opening are left out, so only the
					// closed leaf's face is measured.
					var leafDepths = wallPoints.Where(p => rightGap > leftGap ? p.X > frame.ClearRight + 0.05 && p.X < frame.Right - 0.05 : p.X < frame.ClearLeft - 0.05 && p.X > frame.Left + 0.05).Select(p => p.Y).ToList();
					if(leafDepths.Count > 10) frame.LeafFace = Median(leafDepths); // the closed leaf's face
					// If no face end is found, the clear width is taken as symmetric: the open
					// side's gap is mirrored onto the other side.
					if(rightGap > leftGap) { var edge = FindOpenSideEdge(profile, count - 1, -1, options, step, frame.Left, count / 2, frame.ClearRight); frame.ClearRight = double.IsNaN(edge) ? frame.Right - (frame.ClearLeft - frame.Left) : edge; }
					else { var edge = FindOpenSideEdge(profile, 0, 1, options, step, frame.Left, count / 2, frame.ClearLeft); frame.ClearLeft = double.IsNaN(edge) ? frame.Left + (frame.Right - frame.ClearRight) : edge; }
				}
				return $"open: seen through {bestLength * step * 1000.0:0} mm";
			}
			var middle = count / 2;
			var depths = new List<double>(); // The middle 60% of the width: the leaf's planes
			for(var index = count / 5; index < count - count / 5; index++) if(!double.IsNaN(profile[index])) depths.Add(profile[index]);
			// Only depth clusters holding at least 15% of the readings count as leaf planes,
			// largest first, split at gaps over 10 mm.
			frame.LeftOffsets = Cluster(depths, 0.01, 0.15);
			if(frame.LeftOffsets.Count > 0) frame.LeafFace = frame.LeftOffsets[0];
			var frameLeft = EndMedian(profile, 0, 1, step); // the depths at the frame's outer edges
			var frameRight = EndMedian(profile, count - 1, -1, step);
			if(frame.LeftOffsets.Count > 0) {
				var bandLow = frame.LeftOffsets.Min() - 0.012; // The band (±12 mm) around the leaf's planes
				var bandHigh = frame.LeftOffsets.Max() + 0.012;
				// The scan goes out from the middle in each direction. FindBandEnd ignores the
				// first 20 bins from the start.
				frame.ClearLeft = FindBandEnd(profile, middle, -1, bandLow, bandHigh, frame.Left, step);
				frame.ClearRight = FindBandEnd(profile, middle, 1, bandLow, bandHigh, frame.Left, step);
				if(frame.LeftOffsets.Count >= 2 && Math.Abs(frame.LeftOffsets[1] - frame.LeftOffsets[0]) >= 0.015 && Math.Abs(frame.LeftOffsets[1] - frame.LeftOffsets[0]) <= 0.06) frame.LeafCount = 2; // two planes 15–60 mm apart: two leaves
			}
			var clearLeft = double.IsNaN(frame.ClearLeft) ? frame.Left : frame.ClearLeft; // Without the leaf's ends: the frame's outer edges
			var clearRight = double.IsNaN(frame.ClearRight) ? frame.Right : frame.ClearRight;
			// The gap between two leaves: in the middle third of the clear width, the widest run off the leaf's plane
			if(!double.IsNaN(frame.LeafFace)) {
				// These bin indices are measured from frame.Left, which is where the profile
				// starts.
				var from = (int)((clearLeft + (clearRight - clearLeft) / 3.0 - frame.Left) / step);
				var to = (int)((clearRight - (clearRight - clearLeft) / 3.0 - frame.Left) / step);
				var gapStart = -1;
				var gapCenter = double.NaN;
				var gapWidth = 0.0;
				for(var index = from; index <= to + 1 && index < count; index++) {
					// The bin just past "to" is forced to count as on the plane, so a gap still
					// open at the end of the range is closed.
					var offPlane = index <= to && (double.IsNaN(profile[index]) || Math.Abs(profile[index] - frame.LeafFace) > options.WallStep);
					if(offPlane && gapStart < 0) gapStart = index;
					if(!offPlane && gapStart >= 0) {
						var width = (index - gapStart) * step;
						if(width >= 0.01 && width <= 0.08 && width > gapWidth) {
							gapWidth = width;
							gapCenter = frame.Left + (gapStart + index) / 2.0 * step;
						}
						gapStart = -1;
					}
				}
				if(!double.IsNaN(gapCenter) && Math.Abs(gapCenter - (clearLeft + clearRight) / 2.0) < (clearRight - clearLeft) * 0.12) { // A gap between 1 and 8 cm, near the middle (<12%): two leaves meeting
					frame.LeafCount = 2;
					frame.ReferenceOffset = gapCenter;
				}
			}
			return $"closed: frame {FormatOffset(frameLeft)} / {FormatOffset(frameRight)} mm, leaf planes {(frame.LeftOffsets.Count == 0 ? "-" : string.Join(" / ", frame.LeftOffsets.Select(FormatOffset)))} mm";
		}

		/// <summary>Scores a wall direction (the clicks' direction turned by an angle): the densest band of the points' offsets across it; keeps the best.</summary>
		private static void ScoreAngle(List<Vector3D> points, Vector3D direction, double angle, ref double bestScore, ref double bestAngle) {
			var rotated = Rotate(direction, angle);
			var axis = new Vector3D(-rotated.Y, rotated.X, 0);
			var score = PeakDensity(points.Select(p => p.Dot(axis)), 0.005);
			if(score > bestScore) {
				bestScore = score;
				bestAngle = angle;
			}
		}

		/// <summary>Where the wall's face stops near a click, scanning 5 mm bins away from the wall (direction +1 or -1): after at least three filled bins, the first of four empty ones. Without one, the click.</summary>
		private static double FindEdge(List<double> values, double click, int direction, FrameOptions options, out string note) {
			var binSize = 0.005;
			var margin = options.EdgeMargin;
			var binCount = (int)Math.Round(margin * 2.0 / binSize);
			var counts = new int[binCount];
			foreach (var value in values) {
				// The bins cover click ± EdgeMargin. Values outside that range are dropped.
				var bin = (int)Math.Floor((value - (click - margin)) / binSize);
				if(bin >= 0 && bin < binCount) counts[bin]++;
			}
			var start = direction > 0 ? 0 : binCount - 1;
			var filled = 0;
			for(int scanned = 0, bin = start; scanned < binCount; scanned++, bin += direction) {
				if(counts[bin] >= 2) filled++;
				else {
					var empty = true;
					for(var ahead = 0; ahead < 4; ahead++) {
						var next = bin + direction * ahead;
						// A look-ahead that runs past the range counts as not empty, so an edge is
						// never placed within the last three bins.
						if(next < 0 || next >= binCount || counts[next] >= 2) empty = false;
					}
					if(empty && filled >= 3) {
						// Scanning down, the edge is the upper side of the empty bin, which is
						// where the filled bins stop.
						var edge = click - margin + (direction > 0 ? bin : bin + 1) * binSize;
						note = $"{edge * 1000.0:0} mm ({(edge - click) * 1000.0:+0;-0} mm from the click, where the wall's face stops)";
						return edge;
					}
				}
			}
			note = $"{click * 1000.0:0} mm (the click: the face does not stop near it)";
			return click;
		}

		/// <summary>Groups sorted values into clusters split at gaps wider than the given one; returns the medians of the clusters holding at least the given fraction of the values, largest first.</summary>
		private static List<double> Cluster(List<double> values, double gap, double minFraction) {
			var sorted = values.OrderBy(value => value).ToList();
			var clusters = new List<List<double>>();
			foreach (var value in sorted) {
				// A new cluster starts when a value lies more than "gap" above the last value of
				// the current cluster.
				if(clusters.Count == 0 || value - clusters[clusters.Count - 1][clusters[clusters.Count - 1].Count - 1] > gap) clusters.Add(new List<double>());
				clusters[clusters.Count - 1].Add(value);
			}
			// When two clusters hold the same count, OrderByDescending keeps their ascending
			// order.
			return clusters.Where(cluster => cluster.Count >= sorted.Count * minFraction).OrderByDescending(cluster => cluster.Count).Select(Median).ToList();
		}

		/// <summary>Up to five peaks (bin centre, evidence of the bin and its neighbours), strongest first, at least 30 mm apart and with an evidence of 20 or more.</summary>
		private static List<KeyValuePair<double, int>> FindPeaks(List<double> values, double binSize) {
			var counts = new Dictionary<int, int>();
			foreach (var value in values) {
				var bin = (int)Math.Floor(value / binSize);
				counts.TryGetValue(bin, out var count);
				counts[bin] = count + 1;
			}
			var candidates = new List<KeyValuePair<double, int>>();
			foreach (var pair in counts) {
				counts.TryGetValue(pair.Key - 1, out var below);
				counts.TryGetValue(pair.Key + 1, out var above);
				// A candidate's evidence includes its two neighbouring bins, so one face whose
				// points straddle a bin edge still scores in full.
				candidates.Add(new KeyValuePair<double, int>((pair.Key + 0.5) * binSize, pair.Value + below + above));
			}
			var peaks = new List<KeyValuePair<double, int>>();
			foreach (var candidate in candidates.OrderByDescending(pair => pair.Value)) {
				// The candidates come in falling order, so the first one under 20 ends the search.
				if(candidate.Value < 20) break;
				if(peaks.Count >= 5) break;
				if(peaks.All(peak => Math.Abs(peak.Key - candidate.Key) >= 0.03)) peaks.Add(candidate);
			}
			return peaks;
		}

		/// <summary>A profile: the median of each bin's values (NaN with fewer than two).</summary>
		private static double[] Bin(List<Vector2D> points, double origin, double step, int count) {
			// A negative count becomes zero bins, so a degenerate frame yields an empty profile.
			var bins = new List<double>[Math.Max(count, 0)];
			foreach (var point in points) {
				var index = (int)Math.Floor((point.X - origin) / step);
				if(index >= 0 && index < count) (bins[index] ?? (bins[index] = new List<double>())).Add(point.Y);
			}
			return bins.Select(bin => bin != null && bin.Count >= 2 ? Median(bin) : double.NaN).ToArray();
		}

		/// <summary>The median of a profile's first 20 mm from an end.</summary>
		private static double EndMedian(double[] profile, int start, int direction, double step) {
			var values = new List<double>();
			// The scan covers (int)(0.02 / step) bins. With a 5 mm step, that is 4 bins.
			for(int scanned = 0, index = start; scanned < (int)(0.02 / step) && index >= 0 && index < profile.Length; scanned++, index += direction) {
				if(!double.IsNaN(profile[index])) values.Add(profile[index]);
			}
			if(values.Count <= 0) return double.NaN;
			return Median(values);
		}

		/// <summary>Where a face stops along a profile: the first of three bins in a row that are empty or off the face, at least 15 mm past the start.</summary>
		private static double FindFaceEnd(double[] profile, int start, int direction, double face, FrameOptions options, double step, double origin, int maxSteps) {
			if(double.IsNaN(face)) return double.NaN;
			var run = 0;
			for(int scanned = 0, index = start; scanned < maxSteps && index >= 0 && index < profile.Length; scanned++, index += direction) {
				run = double.IsNaN(profile[index]) || Math.Abs(profile[index] - face) > options.WallStep ? run + 1 : 0;
				// The run must end at least 15 mm past the start, plus three bins, so noise at the
				// start is not taken as the face ending.
				if(run == 3 && scanned >= 3 + (int)(0.015 / step)) {
					// The edge is placed at the first bin of the three-bin run.
					var edge = index - direction * 2;
					return origin + (direction > 0 ? edge : edge + 1) * step;
				}
			}
			return double.NaN;
		}

		/// <summary>Where a band of depths stops along a profile, more than 20 bins past the start: four readings outside it, or twelve empty bins.</summary>
		private static double FindBandEnd(double[] profile, int start, int direction, double low, double high, double origin, double step) {
			var outside = 0;
			var empty = 0;
			for(var index = start; index >= 0 && index < profile.Length; index += direction) {
				var missing = double.IsNaN(profile[index]);
				// Empty bins neither add to nor reset the count of readings outside the band; only
				// a reading inside the band resets it.
				outside = !missing && (profile[index] < low || profile[index] > high) ? outside + 1 : missing ? outside : 0;
				empty = missing ? empty + 1 : 0;
				var back = outside == 4 ? 3 : empty == 12 ? 11 : -1;
				if(back >= 0 && Math.Abs(index - start) > 20) {
					var edge = index - direction * back;
					return origin + (direction > 0 ? edge : edge + 1) * step;
				}
			}
			return double.NaN;
		}

		/// <summary>The closed side's edge of an open door: where the face seen at the frame's end stops.</summary>
		private static double FindOpenSideEdge(double[] profile, int start, int direction, FrameOptions options, double step, double origin, int maxSteps, double current) {
			return FindFaceEnd(profile, start, direction, EndMedian(profile, start, direction, step), options, step, origin, maxSteps);
		}

		/// <summary>The floor: the 5 mm height band with the most points within 150 mm of the click, over the middle 60% of the width and off the wall's face; without enough of them, the click.</summary>
		private static double FindFloor(List<Vector3D> points, WindowFrame frame, double click, FrameOptions options, out string note) {
			var width = frame.Right - frame.Left;
			var bands = new Dictionary<int, int>();
			// Points within 50 mm of the face are left out, so the wall's own face is not read as
			// floor.
			foreach(var point in points) if(point.X > frame.Left + width * 0.2 && point.X < frame.Right - width * 0.2 && Math.Abs(point.Z) > 0.05 && Math.Abs(point.Y - click) < 0.15) {
				// The bands are counted on absolute heights. A 5 mm band, for example band 20
				// covering 100 to 105 mm, reports its centre, 102.5 mm.
				var band = (int)Math.Floor(point.Y / 0.005);
				bands.TryGetValue(band, out var count);
				bands[band] = count + 1;
			}
			if(bands.Count == 0 || bands.Values.Max() < 20) {
				note = $"{click * 1000.0:0} mm (the click: no floor seen)";
				return click;
			}
			var floor = (bands.OrderByDescending(pair => pair.Value).First().Key + 0.5) * 0.005;
			note = $"{floor * 1000.0:0} mm ({(floor - click) * 1000.0:+0;-0} mm from the click)";
			return floor;
		}

		/// <summary>The most values in any three neighbouring bins.</summary>
		private static double PeakDensity(IEnumerable<double> values, double binSize) {
			var counts = new Dictionary<int, int>();
			foreach(var value in values) {
				var bin = (int)Math.Floor(value / binSize);
				counts.TryGetValue(bin, out var count);
				counts[bin] = count + 1;
			}
			var best = 0;
			foreach(var pair in counts) {
				counts.TryGetValue(pair.Key - 1, out var below);
				counts.TryGetValue(pair.Key + 1, out var above);
				best = Math.Max(best, pair.Value + below + above);
			}
			return best;
		}

		/// <summary>The points thinned out, evenly, to at most the given count.</summary>
		private static List<Vector3D> Thin(List<Vector3D> points, int maxCount) {
			if(points.Count <= maxCount) return points;
			// The stride is rounded up, so the result never holds more than maxCount points. For
			// example, 100 001 points with a limit of 40 000 give a stride of 3 and 33 334 points.
			var stride = (points.Count + maxCount - 1) / maxCount;
			var thinned = new List<Vector3D>();
			for(var index = 0; index < points.Count; index += stride) thinned.Add(points[index]);
			return thinned;
		}

		private static Vector3D Rotate(Vector3D vector, double degrees) {
			var radians = degrees * Math.PI / 180;
			var cos = Math.Cos(radians);
			var sin = Math.Sin(radians);
			// Only the X and Y components are rotated, about the vertical axis. Z is set to zero.
			return new Vector3D(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos, 0).Normalized();
		}

		private static double Median(List<double> values) {
			var sorted = values.OrderBy(value => value).ToList();
			// The median assumes at least one value.
			return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2.0;
		}

		private static string FormatOffset(double value) => double.IsNaN(value) ? "-" : $"{value * 1000.0:+0;-0}";
	}
}
