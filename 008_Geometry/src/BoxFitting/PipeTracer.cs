using System;
using System.Collections.Generic;
using Geometry;
using Measurements;

namespace BoxFitting
{
	/// <summary>
	/// Follows a pipe both ways from a click: a pipe is fitted to the points round the click, then the walk reads the cloud
	/// chunk by chunk along its axis, bins the points on its surface and stops where the surface ends (TraceBuilder);
	/// the pipe is fitted again between the two ends found.
	/// </summary>
	public static class PipeTracer
	{
		public static PipeTrace Trace(Vector3D click, PointSampler sampler, FitConfig config, PipeSearchOptions search)
		{
			PipeTrace trace = new PipeTrace();
			IReadOnlyList<Vector3D> seed = sampler(click, click, config.CorridorRadius);
			trace.Notes.Add(string.Format("{0} points within {1:0} mm of the click", seed.Count, config.CorridorRadius * 1000));
			if (seed.Count < config.MinPoints) { trace.Start = trace.End = click; return trace; }

			// The seed's main direction stands for the axis until the pipe is fitted.
			Vector3D guess = AxisAnalyzer.Analyze(seed).Axes[0];
			PipeResult seedFit = PipeFitter.FitPipe(seed, click - guess * config.CorridorRadius, click + guess * config.CorridorRadius, config);
			if (!seedFit.IsOk)
			{
				trace.Pipe = seedFit;
				trace.Start = trace.End = click;
				trace.Notes.Add("no pipe at the click: " + string.Join(", ", seedFit.Reasons));
				return trace;
			}
			Vector3D from = UnitConverter.ToVector3(seedFit.Pipe.Start, 1), to = UnitConverter.ToVector3(seedFit.Pipe.End, 1);
			Vector3D axis = (to - from).Normalized();
			double radius = seedFit.Pipe.Radius;
			// The walk starts at the axis point square to the click.
			Vector3D origin = from + axis * (click - from).Dot(axis);
			trace.Notes.Add(string.Format("at the click: pipe {0:0.0} mm, axis ({1:0.000}, {2:0.000}, {3:0.000})", radius * 2000, axis.X, axis.Y, axis.Z));

			ScanTrace ahead = Walk(origin, axis, 1, radius, sampler, search, out int aheadPoints);
			ScanTrace back = Walk(origin, axis, -1, radius, sampler, search, out int backPoints);
			trace.Start = origin - axis * back.EndY;
			trace.End = origin + axis * ahead.EndY;
			trace.StartLabel = back.Note;
			trace.EndLabel = ahead.Note;
			trace.PointsOnSurface = aheadPoints + backPoints;
			trace.Notes.Add(string.Format("start {0:0.000} m back: {1}", back.EndY, back.Note));
			trace.Notes.Add(string.Format("end {0:0.000} m ahead: {1}", ahead.EndY, ahead.Note));

			// The run between the two ends is fitted again, which confirms it as one pipe and measures its radius over its length.
			trace.Pipe = PipeFitter.FitPipe(sampler(trace.Start, trace.End, radius + search.SurfaceMargin), trace.Start, trace.End, config);
			if (trace.Pipe.IsOk) trace.Radius = trace.Pipe.Pipe.Radius;
			trace.IsLongEnough = trace.Pipe.IsOk && trace.Length() >= config.MinLength;
			trace.Notes.Add(string.Format("run {0:0.000} m, {1} surface points: {2}", trace.Length(), trace.PointsOnSurface,
				trace.Pipe.IsOk ? string.Format("pipe {0:0.0} mm", trace.Radius * 2000) : "not a pipe (" + string.Join(", ", trace.Pipe.Reasons) + ")"));
			return trace;
		}

		/// <summary>Reads the surface points along one direction of the axis, a chunk at a time, until the trace ends.</summary>
		private static ScanTrace Walk(Vector3D origin, Vector3D axis, int sign, double radius, PointSampler sampler, PipeSearchOptions search, out int surfacePoints)
		{
			ScanTrace trace = new ScanTrace(sign);
			Vector3D direction = axis * sign;
			double from = 0;
			while (!trace.IsFinished && from < search.MaxTraceLength)
			{
				double to = Math.Min(from + search.ChunkLength, search.MaxTraceLength);
				int bins = Math.Max(1, (int)Math.Ceiling((to - from) / search.BinWidth - 1e-9));
				List<double>[] along = new List<double>[bins];
				for (int i = 0; i < bins; i++) along[i] = new List<double>();
				IReadOnlyList<Vector3D> points = sampler(origin + direction * from, origin + direction * to, radius + search.SurfaceMargin);
				foreach (Vector3D point in points)
				{
					Vector3D offset = point - origin;
					double at = offset.Dot(direction);
					if (at < from || at >= to) continue;
					if (Math.Abs((offset - direction * at).Length() - radius) <= search.SurfaceMargin)
						along[Math.Min(bins - 1, (int)((at - from) / search.BinWidth))].Add(at);
				}
				bool[] active = new bool[bins];
				for (int i = 0; i < bins; i++) active[i] = along[i].Count >= search.MinPointsPerChunk;
				TraceBuilder.BuildTrace(trace, from, to, along, active, points.Count, "pipe", search);
				from = to;
			}
			surfacePoints = 0;
			foreach (ArcSample sample in trace.Accepted)
				if (sample.Start <= trace.EndY) surfacePoints += sample.PointCount;
			return trace;
		}
	}
}
