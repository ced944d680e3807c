using System;
using System.Collections.Generic;
using System.Diagnostics;
using Geometry;

namespace BoxFitting
{
	/// <summary>
	/// Walks from a clicked pipe to the pipes joined to it. Each open end of a pipe already found is probed: in line past the end,
	/// and around it in eight directions, straight across and at 45 degrees. A probe that finds a pipe says how that pipe joins the run:
	/// - a main that the run's axis meets between its ends, which makes the run its branch (a tee);
	/// - the run going on in line, together with the branches leaving there (a tee);
	/// - a pipe of the run's size that leaves the end (an elbow).
	/// Every step is written to the session's annotations.
	/// </summary>
	public static class PipeRouteBuilder
	{
		/// <summary>
		/// What one probe found: the pipe, and how it lies against the probed run.
		/// </summary>
		private sealed class ProbeHit
		{
			public PipeTrace Pipe;
			public string ProbeName;

			/// <summary>Whether the run's axis meets this pipe between its ends (the pipe is a main).</summary>
			public bool IsMainRun;

			/// <summary>Whether the pipe continues the run in line past its end.</summary>
			public bool IsInLine;

			/// <summary>Where the pipe meets the run.</summary>
			public Vector3D Axis;
		}

		/// <summary>
		/// Traces the clicked pipe, then searches the open ends of every pipe found for joined ones.
		/// </summary>
		/// <param name="click"></param>
		/// <param name="sampler"></param>
		/// <param name="config"></param>
		/// <param name="search"></param>
		/// <param name="options"></param>
		/// <returns></returns>
		public static Session BuildRoute(Vector3D click, PointSampler sampler, FitConfig config, PipeSearchOptions search, ClusterOptions options)
		{
			Session route = new Session();
			Stopwatch timer = Stopwatch.StartNew();

			// the probes only see points that no pipe found so far has claimed
			PointSampler unclaimed = (from, to, radius) => ExcludeKnown(sampler(from, to, radius), route.Movements, options.Epsilon);

			PipeTrace first = PipeTracer.Trace(click, sampler, config, search);
			route.Source = first;
			route.Annotations.Add("pipe 1 (the click): " + string.Join("\n    ", first.Notes));
			if (!first.IsLongEnough) { return route; }

			route.Movements.Add(ToMovement(first));

			Queue<KeyValuePair<int, bool>> ends = new Queue<KeyValuePair<int, bool>>();
			ends.Enqueue(new KeyValuePair<int, bool>(0, true));
			ends.Enqueue(new KeyValuePair<int, bool>(0, false));

			while (ends.Count > 0 && route.Movements.Count < options.AnalysisBins)
			{
				KeyValuePair<int, bool> end = ends.Dequeue();
				Movement run = route.Movements[end.Key];
				string state = end.Value ? run.Description : run.Label;
				string name = string.Format("pipe {0} {1}", end.Key + 1, end.Value ? "end" : "start");

				if (state.Length == 0 || state.StartsWith("maximum length", StringComparison.Ordinal))
				{
					route.Annotations.Add(name + ": not searched (" + (state.Length == 0 ? "joined" : state) + ")");
				}
				else
				{
					Vector3D tip = end.Value ? run.Destination : run.Origin;
					Vector3D outward = end.Value ? run.Displacement : -run.Displacement;
					List<ProbeHit> hits = ProbeEnd(tip, outward, run, unclaimed, config, search, options, route.Annotations, name);
					JoinHits(route, end.Key, end.Value, tip, outward, hits, ends, options, name);
				}
			}

			if (ends.Count > 0)
			{
				route.Annotations.Add(string.Format("stopped at {0} pipes (the most for one click); {1} end(s) not searched", route.Movements.Count, ends.Count));
			}

			int elbows = route.Observations.FindAll(observation => observation.Reading == WallSide.Inner).Count;
			int tees = route.Observations.FindAll(observation => observation.Reading == WallSide.Outer).Count;
			route.Annotations.Add(string.Format("walk: {0} pipe(s), {1} elbow(s), {2} tee(s), {3:0} ms", route.Movements.Count, elbows, tees, timer.Elapsed.TotalMilliseconds));

			return route;
		}

		/// <summary>
		/// Probes around one end of a run and returns the pipes found there.
		/// </summary>
		private static List<ProbeHit> ProbeEnd(Vector3D tip, Vector3D outward, Movement run, PointSampler sampler, FitConfig config, PipeSearchOptions search, ClusterOptions options, List<string> log, string name)
		{
			// Weight is the run's radius, so size is its diameter. For a 50 mm radius, size is
			// 0.1, the probe ring sits 0.07 out past the tip, and reach is 0.38.
			double size = run.Weight * 2d;
			Vector3D center = tip + outward * (0.7 * size);
			double reach = 0.8 * size + 0.3;
			// One sample for all probes, starting just behind the tip and reaching past the
			// farthest probe, so the per-probe counts below need no further sampling.
			IReadOnlyList<Vector3D> points = sampler(tip - outward * 0.1, tip + outward * (reach + 1.5 * size + 0.8), reach + 0.3);

			List<KeyValuePair<string, Vector3D>> probes = new List<KeyValuePair<string, Vector3D>>();
			// The in-line probe lies one and a half diameters plus 0.45 past the tip. It is the
			// only probe whose pipe may be accepted as the run going on in line.
			probes.Add(new KeyValuePair<string, Vector3D>("in line", tip + outward * (1.5 * size + 0.45)));

			// Builds a vector across the run from Z. When outward is near vertical, that vector
			// would nearly vanish, so X is used instead.
			Vector3D across = Math.Abs(outward.Z) < 0.9 ? (Vector3D.UnitZ - outward * outward.Z).Normalized() : (Vector3D.UnitX() - outward * outward.X).Normalized();
			Vector3D other = outward.Cross(across);
			string[] directions = new string[] { "up", "up-side", "side", "down-side", "down", "down-other side", "other side", "up-other side" };

			for (int i = 0; i < 8; i++)
			{
				double angle = i * Math.PI / 4d;
				Vector3D side = across * Math.Cos(angle) + other * Math.Sin(angle);
				// With a near-vertical run, up and down mean nothing, so the probes are named by
				// their angle instead.
				if (Math.Abs(outward.Z) >= 0.9)
				{
					directions[i] = string.Format("across {0:0} deg", i * 45);
				}
				probes.Add(new KeyValuePair<string, Vector3D>(directions[i], center + side * reach));
				// Each of the eight directions gets two probes: one straight across the ring and
				// one tilted 45 degrees forward.
				probes.Add(new KeyValuePair<string, Vector3D>(directions[i] + " 45 deg", center + (outward + side).Normalized() * reach));
			}

			List<ProbeHit> hits = new List<ProbeHit>();
			// Probes are never narrower than 0.25, so thin pipes still catch enough points.
			double probeRadius = Math.Max(run.Weight + 0.1, 0.25);

			foreach (KeyValuePair<string, Vector3D> probe in probes)
			{
				int near = 0;
				foreach (Vector3D point in points)
				{
					// Points on a pipe already hit at this end are not counted, so a neighbouring
					// probe does not trace the same pipe again.
					if ((point - probe.Value).Length() <= probeRadius && !hits.Exists(known => IsOnPipe(point, known.Pipe, options.Epsilon)))
					{
						near++;
					}
				}

				// Tracing is costly, so a probe is traced only when enough points lie near it.
				if (near >= options.MinimumSamples)
				{
					ProbeHit hit;
					string verdict = JudgeProbe(PipeTracer.Trace(probe.Value, sampler, config, search), tip, outward, run, options, probe.Key == "in line", out hit);
					log.Add(string.Format("{0}: probe {1} ({2} points near): {3}", name, probe.Key, near, verdict));
					if (hit != null)
					{
						hit.ProbeName = probe.Key;
						hits.Add(hit);
					}
				}
			}

			return hits;
		}

		/// <summary>
		/// Decides how a probe's pipe lies against the run; a pipe that may join it comes back as a hit.
		/// </summary>
		private static string JudgeProbe(PipeTrace trace, Vector3D tip, Vector3D outward, Movement run, ClusterOptions options, bool inLineProbe, out ProbeHit hit)
		{
			hit = null;

			if (!trace.IsLongEnough)
			{
				if (trace.Pipe == null || trace.Pipe.IsDegenerate())
				{
					return string.Format("too short ({0:0.000} m)", trace.Length());
				}
				return "no pipe (" + string.Join(", ", trace.Pipe.Reasons) + ")";
			}

			Vector3D direction = (trace.End - trace.Start).Normalized();
			// The turn is in degrees. At or below MinimumSeparation the pipe counts as in line,
			// between the two limits it is turned down, and above MaxGapDegrees it may be a
			// fitting.
			double turn = CircleFitting.AngleBetween(direction, outward);
			double size = run.Weight * 2d;
			string summary = string.Format("pipe {0:0.0} mm, {1:0.000} m, turned {2:0.0} deg", trace.Radius * 2000d, trace.Length(), turn);

			if (turn > options.MinimumSeparation && turn < options.MaxGapDegrees)
			{
				return summary + ": turned too little for a fitting";
			}

			Vector3D onRun, onPipe;
			double gap = ClosestApproach(tip, outward, trace.Start, direction, out onRun, out onPipe);
			// The allowed axis gap grows with the run's diameter but never falls below
			// ResidualTolerance.
			double maxGap = Math.Max(options.ConfidenceLevel * size, options.ResidualTolerance);

			if (turn <= options.MinimumSeparation)
			{
				double offAxis = Math.Max(DistanceFromLine(trace.Start, tip, outward), DistanceFromLine(trace.End, tip, outward));
				double behind = Math.Min((trace.Start - tip).Dot(outward), (trace.End - tip).Dot(outward));
				// In-line pipes count only from the in-line probe. They must lie near the axis and
				// start no more than 5 cm behind the tip.
				if (!inLineProbe || offAxis > maxGap || behind < -0.05)
				{
					return summary + string.Format(": in line but {0:0} mm off the axis", offAxis * 1000d);
				}
				hit = new ProbeHit { Pipe = trace, IsInLine = true, Axis = tip };
				return summary + ": the run in line past the end";
			}

			if (gap > maxGap)
			{
				return summary + string.Format(": axes {0:0} mm apart (at most {1:0})", gap * 1000d, maxGap * 1000d);
			}

			double meet = (onRun - tip).Dot(outward);
			// The axes must meet at most one diameter plus 0.1 behind the tip, and not too far
			// beyond it.
			if (meet < -(size + 0.1) || meet > options.ClusterWidth * size + options.AcceptanceRatio)
			{
				return summary + string.Format(": the axes meet {0:0} mm from the end", meet * 1000d);
			}

			double along = (onPipe - trace.Start).Dot(direction);
			double length = trace.Length();
			double margin = Math.Max(trace.Radius * 2d, 0.1);
			// If the run's axis meets the pipe clear of both its ends, the pipe is a main and the
			// run is its branch.
			if (along > margin && along < length - margin)
			{
				hit = new ProbeHit { Pipe = trace, IsMainRun = true, Axis = onRun };
				return summary + string.Format(": the run's axis meets it {0:0} mm along it: a main, the run its branch", along * 1000d);
			}

			// Otherwise the pipe must start or end close to the meeting point to count as leaving
			// the end.
			double fromCorner = Math.Min(Math.Abs(along), Math.Abs(length - along));
			if (fromCorner > options.ClusterWidth * trace.Radius * 2d + options.AcceptanceRatio)
			{
				return summary + string.Format(": its end is {0:0} mm from the corner", fromCorner * 1000d);
			}

			hit = new ProbeHit { Pipe = trace, Axis = onRun };
			return summary + string.Format(": leaves the end ({0:0} mm from the corner)", fromCorner * 1000d);
		}

		/// <summary>
		/// Joins the pipes a probed end found to the route: as a tee, the run going on in line, or an elbow.
		/// </summary>
		private static void JoinHits(Session route, int index, bool atEnd, Vector3D tip, Vector3D outward, List<ProbeHit> hits, Queue<KeyValuePair<int, bool>> ends, ClusterOptions options, string name)
		{
			Movement run = route.Movements[index];

			// A main takes precedence. Every other hit at this end is dropped, and both ends of
			// the main are searched.
			ProbeHit main = hits.Find(hit => hit.IsMainRun);
			if (main != null)
			{
				int mainIndex = AddPipe(route, main.Pipe);
				route.Observations.Add(new Observation { Reading = WallSide.Outer, ChannelId = mainIndex, Priority = index, Position = main.Axis });
				CloseEnd(run, atEnd);
				ends.Enqueue(new KeyValuePair<int, bool>(mainIndex, true));
				ends.Enqueue(new KeyValuePair<int, bool>(mainIndex, false));
				route.Annotations.Add(string.Format("{0}: tee, pipe {1} is the main (probe {2}), pipe {3} its branch", name, mainIndex + 1, main.ProbeName, index + 1));
				return;
			}

			List<ProbeHit> leaving = hits.FindAll(hit => !hit.IsInLine && !hit.IsMainRun);
			ProbeHit inLine = hits.Find(hit => hit.IsInLine);

			// A pipe in line alone is never joined. The run is extended only when something also
			// leaves the end, which makes a tee.
			if (leaving.Count == 0)
			{
				route.Annotations.Add(name + ": nothing leaves the end" + (inLine != null ? " (a pipe in line past it is not joined: no branch, a gap or a valve?)" : ""));
				return;
			}

			if (inLine != null)
			{
				PipeTrace next = inLine.Pipe;
				// The run is stretched to whichever end of the in-line pipe lies farther out. That
				// end's label becomes the run's new state for this end.
				Vector3D farEnd = (next.Start - tip).Dot(outward) > (next.End - tip).Dot(outward) ? next.Start : next.End;
				string farLabel = farEnd.Equals(next.Start) ? next.StartLabel : next.EndLabel;
				if (atEnd)
				{
					run.Destination = farEnd;
					run.Description = farLabel;
				}
				else
				{
					run.Origin = farEnd;
					run.Label = farLabel;
				}
				// Index adds up the points of every traced piece merged into this run.
				run.Index += next.PointsOnSurface;
				route.Annotations.Add(string.Format("{0}: the run goes on in line to {1} (probe {2}); {3} branch(es)", name, farEnd, inLine.ProbeName, leaving.Count));
				// The same end is queued again, so the probing continues past the stretched tip.
				ends.Enqueue(new KeyValuePair<int, bool>(index, atEnd));

				foreach (ProbeHit branch in leaving)
				{
					// The cap on pipes is checked per branch, so a tee may join only some of its
					// branches.
					if (route.Movements.Count >= options.AnalysisBins) { break; }

					int branchIndex = AddPipe(route, branch.Pipe);
					route.Observations.Add(new Observation { Reading = WallSide.Outer, ChannelId = index, Priority = branchIndex, Position = branch.Axis });
					AttachNearEnd(route, branchIndex, branch.Axis, ends);
					route.Annotations.Add(string.Format("{0}: tee, pipe {1} branches off (probe {2})", name, branchIndex + 1, branch.ProbeName));
				}
				return;
			}

			// the best-covered pipe of the run's size makes the elbow
			leaving.Sort((first, second) => second.Pipe.PointsOnSurface.CompareTo(first.Pipe.PointsOnSurface));
			// Sizes match when the radii differ by at most OutlierFraction of the run's radius.
			ProbeHit elbow = leaving.Find(hit => Math.Abs(hit.Pipe.Radius - run.Weight) <= options.OutlierFraction * run.Weight);
			if (elbow == null)
			{
				route.Annotations.Add(string.Format("{0}: {1} pipe(s) leave but none of the run's size ({2:0.0} mm): not an elbow", name, leaving.Count, run.Weight * 2000d));
				return;
			}

			int elbowIndex = AddPipe(route, elbow.Pipe);
			route.Observations.Add(new Observation { Reading = WallSide.Inner, ChannelId = index, Priority = elbowIndex, Position = elbow.Axis });
			// The run's end is closed at the elbow. Only the far end of the elbow pipe stays open.
			CloseEnd(run, atEnd);
			AttachNearEnd(route, elbowIndex, elbow.Axis, ends);
			route.Annotations.Add(string.Format("{0}: elbow to pipe {1} (probe {2}){3}", name, elbowIndex + 1, elbow.ProbeName, leaving.Count > 1 ? string.Format("; {0} other pipe(s) leaving not joined (no pipe in line: not a tee)", leaving.Count - 1) : ""));
		}

		/// <summary>
		/// Adds a traced pipe to the route and returns its index.
		/// </summary>
		private static int AddPipe(Session route, PipeTrace trace)
		{
			route.Movements.Add(ToMovement(trace));
			route.Annotations.Add(string.Format("pipe {0}: {1}", route.Movements.Count, string.Join("\n    ", trace.Notes)));
			// Indices are zero-based, while the log numbers pipes from 1.
			return route.Movements.Count - 1;
		}

		/// <summary>
		/// Closes the end of a new pipe nearest the joint and queues its other end for searching.
		/// </summary>
		private static void AttachNearEnd(Session route, int index, Vector3D joint, Queue<KeyValuePair<int, bool>> ends)
		{
			Movement pipe = route.Movements[index];
			// Whichever end lies closer to the joint is closed. On a tie, Destination is the end
			// searched.
			bool searchEnd = (pipe.Destination - joint).Length() >= (pipe.Origin - joint).Length();
			CloseEnd(pipe, !searchEnd);
			ends.Enqueue(new KeyValuePair<int, bool>(index, searchEnd));
		}

		/// <summary>
		/// Marks an end as joined, so it is not searched again.
		/// </summary>
		private static void CloseEnd(Movement run, bool atEnd)
		{
			if (atEnd)
			{
				// An empty label marks the end as joined. BuildRoute skips ends whose state is
				// empty.
				run.Description = "";
				return;
			}
			run.Label = "";
		}

		private static Movement ToMovement(PipeTrace trace)
		{
			Movement run = new Movement();
			run.Origin = trace.Start;
			run.Destination = trace.End;
			run.Weight = trace.Radius;
			run.Label = trace.StartLabel;
			run.Description = trace.EndLabel;
			run.Index = trace.PointsOnSurface;
			return run;
		}

		/// <summary>
		/// The points that lie inside none of the given runs (widened by the margin).
		/// </summary>
		private static IReadOnlyList<Vector3D> ExcludeKnown(IReadOnlyList<Vector3D> points, List<Movement> runs, double margin)
		{
			// With no runs, the same list is returned rather than a copy.
			if (runs.Count == 0) { return points; }

			List<Vector3D> kept = new List<Vector3D>(points.Count);
			foreach (Vector3D point in points)
			{
				bool claimed = false;
				foreach (Movement run in runs)
				{
					Vector3D direction = run.Displacement;
					double along = (point - run.Origin).Dot(direction);
					// Only points between the run's two ends are tested against its radius.
					if (!(along < 0d) && !(along > run.Distance))
					{
						if ((point - run.Origin - direction * along).Length() <= run.Weight + margin)
						{
							claimed = true;
							break;
						}
					}
				}
				if (!claimed) { kept.Add(point); }
			}
			return kept;
		}

		/// <summary>
		/// Whether a point lies inside a traced pipe (widened by the margin).
		/// </summary>
		private static bool IsOnPipe(Vector3D point, PipeTrace trace, double margin)
		{
			Vector3D direction = (trace.End - trace.Start).Normalized();
			double along = (point - trace.Start).Dot(direction);
			if (along >= 0d && along <= trace.Length())
			{
				return (point - trace.Start - direction * along).Length() <= trace.Radius + margin;
			}
			return false;
		}

		private static double DistanceFromLine(Vector3D point, Vector3D origin, Vector3D direction)
		{
			Vector3D offset = point - origin;
			return (offset - direction * offset.Dot(direction)).Length();
		}

		/// <summary>
		/// The closest points of two lines (unit directions) and their distance; parallel lines are met at the first line's origin.
		/// </summary>
		private static double ClosestApproach(Vector3D firstOrigin, Vector3D firstDirection, Vector3D secondOrigin, Vector3D secondDirection, out Vector3D onFirst, out Vector3D onSecond)
		{
			Vector3D offset = firstOrigin - secondOrigin;
			double cosine = firstDirection.Dot(secondDirection);
			double alongFirst = firstDirection.Dot(offset);
			double alongSecond = secondDirection.Dot(offset);
			double denominator = 1d - cosine * cosine;
			// For near-parallel lines the denominator tends to zero. The first line's origin is
			// used, and its projection onto the second line.
			double first = denominator < 1e-09 ? 0d : (cosine * alongSecond - alongFirst) / denominator;
			double second = denominator < 1e-09 ? alongSecond : (alongSecond - cosine * alongFirst) / denominator;
			onFirst = firstOrigin + firstDirection * first;
			onSecond = secondOrigin + secondDirection * second;
			return (onFirst - onSecond).Length();
		}
	}
}
