/*
 * Grows a scan trace bin by bin. BuildTrace walks the accumulator bins between from and to and
 * turns each active bin into an ArcSample whose Reached value is a high percentile of its values.
 * Each sample joins the trace's Accepted list either at once, when it continues the trace, or
 * after enough bins have queued in Pending. An empty stretch longer than ChunkOverlap, or reaching
 * MaxTraceLength, ends the trace through TrimThinTail. That method marks the trace finished and
 * pulls EndY back past trailing bins with too few points. ScanTrace holds this state, including
 * Pending, so it carries over from one BuildTrace call to the next.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting {

	sealed class ScanTrace {
		public readonly int Index;
		public double StartY;
		public double EndY;
		public bool IsFinished;
		public string Note = "";
		public readonly List<ArcSample> Accepted = new List<ArcSample> ();
		public readonly List<ArcSample> Pending = new List<ArcSample> ();

		public ScanTrace (int index) {
			Index = index;
		}
	}

	static class TraceBuilder {
		/// <summary>
		/// Percentile passed to Stats.Percentile for each bin's Reached value.
		/// </summary>
		const double BooleanSimplicity = 98;

		public static void BuildTrace (ScanTrace fall, double from, double to, List<double>[] accumulators, bool[] active,
				int proximityDepth, string label, PipeSearchOptions sensor) {
			fall.StartY = to;
			for (var i = 0; i < accumulators.Length; ++i) {
				// low is the far edge of bin i and high is its near edge, which becomes the
				// sample's Start.
				var low = from + (i + 1) * sensor.BinWidth;
				var high = from + i * sensor.BinWidth;
				if (active[i]) {
					var values = accumulators[i].ToArray ();
					var line = new ArcSample {
						Start = high,
						PointCount = values.Length,
						Reached = Stats.Percentile (values, values.Length, BooleanSimplicity)
					};
					// A bin joins directly when nothing is queued and it is either the first bin
					// or its near edge lies within half a bin of where the last accepted bin ends.
					// Example: with bin width 0.01 and last Start 0.50, a bin at 0.51 joins, while
					// one at 0.53 is queued.
					if ((fall.Accepted.Count == 0 || high - (fall.Accepted[fall.Accepted.Count - 1].Start
						+ sensor.BinWidth) < 0.5 * sensor.BinWidth) && fall.Pending.Count == 0)
						AddLine (fall, line);
					else {
						fall.Pending.Add (line);
						// Bins queued after a gap are only taken once MinChunkCount of them have
						// gathered, so a short isolated burst is not joined to the trace.
						if (fall.Pending.Count >= sensor.MinChunkCount) {
							foreach (var pending in fall.Pending)
								AddLine (fall, pending);
							fall.Pending.Clear ();
						}
					}
				} else {
					// An empty bin discards the queue, so queued bins must form a run unbroken by
					// empty bins.
					fall.Pending.Clear ();
					// The gap is measured from the furthest Reached value to this bin's far edge,
					// capped at to; a proximityDepth of zero selects the message for no points at
					// all.
					if (Math.Min (low, to) - fall.EndY > sensor.ChunkOverlap) {
						fall.Note = proximityDepth == 0
							? string.Format ("no points read after {0:0.000} m (end of the cloud or of the Section Box?)", fall.EndY)
							: string.Format ("no {0} surface for {1:0} mm after {2:0.000} m",
								label, sensor.ChunkOverlap * 1000, fall.EndY);
						TrimThinTail (fall, sensor);
						return;
					}
				}
			}
			// Reaching MaxTraceLength also finishes the trace, but only after all bins of this
			// call were processed.
			if (to >= sensor.MaxTraceLength) {
				fall.Note = string.Format ("maximum length {0:0.0} m reached", sensor.MaxTraceLength);
				TrimThinTail (fall, sensor);
			}
		}

		static void AddLine (ScanTrace fall, ArcSample line) {
			fall.Accepted.Add (line);
			// EndY only grows, even when a later bin reaches less far.
			fall.EndY = Math.Max (fall.EndY, line.Reached);
		}

		/// <summary>
		/// Ends the trace and cuts a thin tail: the solid pipe's count is the largest running median of the
		/// bins' counts near the end, and trailing bins holding fewer than a share of it are dropped.
		/// </summary>
		static void TrimThinTail (ScanTrace fall, PipeSearchOptions sensor) {
			// IsFinished is set even when there are no accepted bins.
			fall.IsFinished = true;
			var lines = fall.Accepted;
			if (lines.Count == 0)
				return;
			var repairCut = lines[lines.Count - 1].Start - sensor.SmoothingRadius;
			double solidPipe = 0;
			var roots = new int[sensor.SeedPasses];
			// Each window of SeedPasses consecutive bins ending at i contributes its median count,
			// but only windows whose last bin starts within SmoothingRadius of the final bin.
			// Example: with SeedPasses 3 and end counts 100, 110, 90, 20, 10, the medians are 100,
			// 90 and 20, so solidPipe is 100.
			for (var i = roots.Length - 1; i < lines.Count; ++i) {
				if (!(lines[i].Start < repairCut)) {
					for (var j = 0; j < roots.Length; ++j)
						roots[j] = lines[i - j].PointCount;
					Array.Sort (roots);
					solidPipe = Math.Max (solidPipe, (double) roots[roots.Length / 2]);
				}
			}
			var bpi = lines.Count - 1;
			// Walks back over trailing bins under the share, and index 0 is never dropped. With
			// RefitTolerance 0.5, the example cuts the bins of 20 and 10 and keeps the one of 90.
			while (bpi > 0 && lines[bpi].PointCount < sensor.RefitTolerance * solidPipe)
				--bpi;
			if (bpi == lines.Count - 1)
				return;
			var savedTo = fall.EndY;
			// Only EndY moves back; the cut bins stay in Accepted.
			fall.EndY = lines[bpi].Reached;
			fall.Note += string.Format ("; thin tail cut: {0:0.000} -> {1:0.000} m (bins under {2:0} points, solid pipe {3:0})",
				savedTo, fall.EndY, sensor.RefitTolerance * solidPipe, solidPipe);
		}
	}
}
