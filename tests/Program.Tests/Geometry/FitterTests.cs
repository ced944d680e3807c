/*
 * Runs the core's fitters on generated point clouds and checks each measured size against the
 * shape that produced it, within a stated tolerance. Each test builds its own cloud from a fresh
 * Seeded() random source, so runs repeat exactly. Most tests end with an empty or degenerate input
 * that must be rejected or reported as not found. The pipe test also writes its result as JSON,
 * reads it back and converts it to model units, so the reader and converter are checked against
 * the fitter's own output.
 */
using BoxFitting;
using Geometry;
using TormeTia.Core.Fitting;
using TormeTia.Core.Fitting.Opening;
using TormeTia.Core.Geometry;
using Xunit;
using static Program.Tests.Geo.Clouds;

namespace Program.Tests.Geo;

/// <summary>The core's fitters on synthetic clouds, one job each, then the rejections they check.</summary>
public class FitterTests
{
	/// <summary>
	/// Both picks lie 0.1 in from the ends of the axis from (0, 0, 1) to (2, 0, 1) that the pipe
	/// and rectangle tests sweep along.
	/// </summary>
	static readonly Vector3D PickA = new(0.1, 0, 1), PickB = new(1.9, 0, 1);

	[Fact]
	public void FitPipe_MeasuresANoisyCylinder()
	{
		var points = Cylinder(new Vector3D(0, 0, 1), new Vector3D(2, 0, 1), 0.05, 4000, Seeded());
		var timings = new List<string>();
		// The fitter fills the timings list, which is why it must not be empty afterwards.
		var result = PipeFitter.FitPipe(points, PickA, PickB, new FitConfig(), timings);
		Assert.True(result.IsOk, string.Join(",", result.Reasons));
		Near(0.05, result.Pipe.Radius, 0.001);
		// A scale of 1 keeps the cloud's units, so the fitted ends compare directly with the axis
		// ends; 0.1 matches how far the picks sit from them.
		Near(new Vector3D(0, 0, 1), Measurements.UnitConverter.ToVector3(result.Pipe.Start, 1), 0.1);
		Near(new Vector3D(2, 0, 1), Measurements.UnitConverter.ToVector3(result.Pipe.End, 1), 0.1);
		Assert.NotEmpty(timings);
		// The engine's result.json round trip, then model units: 1000 per metre.
		var stream = new MemoryStream();
		// The text handed to ParseFitResult is whatever the DataContract serializer writes for
		// PipeResult.
		new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Measurements.PipeResult)).WriteObject(stream, result);
		var read = Measurements.PipeFitReader.ParseFitResult(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
		Assert.True(read.IsOk);
		// At 1000 per metre, the 0.05 radius becomes 50, checked to within 1.
		var inModel = Measurements.UnitConverter.ToMeasurement(read, 1000);
		Near(50, inModel.Radius, 1);
		Assert.Equal(read.Diagnostics.InlierCount, inModel.InlierCount);
		// This document has only kind, schemaVersion, units and status "ok", with no measurement,
		// and parsing must throw.
		Assert.Throws<InvalidDataException>(() => Measurements.PipeFitReader.ParseFitResult("{\"kind\":\"pipeFit\",\"schemaVersion\":2,\"units\":\"meters\",\"status\":\"ok\"}"));
	}

	/// <summary>
	/// Each case builds input meant to fail for that reason; the reason need only appear among
	/// Reasons, not be the only one.
	/// </summary>
	[Theory]
	[InlineData("POINTS_EMPTY")]
	[InlineData("ZERO_LENGTH_INPUT")]
	[InlineData("TOO_FEW_POINTS")]
	[InlineData("RADIUS_TOO_LARGE")]
	public void FitPipe_Rejects(string reason)
	{
		var random = Seeded();
		var config = new FitConfig();
		// ZERO_LENGTH_INPUT falls to the default, well-formed cylinder: its failure comes from
		// passing PickA as both ends below.
		List<Vector3D> points = reason switch
		{
			"POINTS_EMPTY" => new(),
			"TOO_FEW_POINTS" => Cylinder(new Vector3D(0, 0, 1), new Vector3D(2, 0, 1), 0.05, 50, random),
			"RADIUS_TOO_LARGE" => Cylinder(new Vector3D(0, 0, 1), new Vector3D(2, 0, 1), 0.2, 4000, random),
			_ => Cylinder(new Vector3D(0, 0, 1), new Vector3D(2, 0, 1), 0.05, 4000, random),
		};
		// Widening the corridor to 0.5 takes in the 0.2-radius surface, and MaxRadius 0.1 is below
		// that radius.
		if (reason == "RADIUS_TOO_LARGE") { config.CorridorRadius = 0.5; config.MaxRadius = 0.1; }
		var result = PipeFitter.FitPipe(points, PickA, reason == "ZERO_LENGTH_INPUT" ? PickA : PickB, config);
		Assert.Equal("rejected", result.Status);
		Assert.Contains(reason, result.Reasons);
	}

	[Fact]
	public void FitRectangle_MeasuresAHollowBox()
	{
		// Corners 0.4 apart in u and 0.3 in v give the Width and Height expected below.
		Vector2D[] box = { new(-0.2, -0.15), new(0.2, -0.15), new(0.2, 0.15), new(-0.2, 0.15) };
		var points = Sweep(box, 0, 2, 1, 6000, Seeded());
		// The point source takes a radius, but this lambda ignores it and returns the whole cloud;
		// FitRectangleCore below takes a list directly.
		var result = RectFitter.FitRectangle(radius => points, PickA, PickB, RectFitOptions.Create());
		Assert.True(result.IsOk, string.Join(",", result.Reasons));
		Near(0.4, result.Profile.Width, 0.005);
		Near(0.3, result.Profile.Height, 0.005);
		Assert.Contains("POINTS_EMPTY", RectFitter.FitRectangleCore(new List<Vector3D>(), PickA, PickB, RectFitOptions.Create()).Reasons);
	}

	[Fact]
	public void WallFitter_ReadsTheWallInEachMode()
	{
		var sampler = Sampler(Wall(0.02));
		var settings = new Tolerances();
		// All four modes must agree on the same threshold and span, including the reversed
		// between-clicks pair.
		foreach (var report in new[]
		{
			WallFitter.FitWallAtClick(new Vector3D(2, 0, 1.2), new Vector3D(0, 1, 0), sampler, settings),
			WallFitter.FitWallInGap(new Vector3D(2, 0.1, 1.5), sampler, settings),
			WallFitter.FitWallBetweenClicks(new Vector3D(0.5, 0.1, 1.5), new Vector3D(3.5, 0.1, 1.5), sampler, settings),
			// From the far end back, a few degrees off the wall: the line found there points the other way.
			WallFitter.FitWallBetweenClicks(new Vector3D(3, 0.16, 1.5), new Vector3D(1, 0.04, 1.5), sampler, settings),
		})
		{
			// isFlagged stays false when both faces are read; the one-face test shows it set once
			// the default thickness is taken.
			Assert.False(report.isFlagged, string.Join("\n", report.messages));
			Near(0.2, report.threshold, 0.005);
			Near(2.68, report.Span, 0.05);
		}
		Near(3.98, WallFitter.FitWallAtClick(new Vector3D(2, 0, 1.2), new Vector3D(0, 1, 0), sampler, settings).Length, 0.05);
		// A long wall read from the gap near one end: the walk follows it to the far end.
		Near(11.985, WallFitter.FitWallInGap(new Vector3D(1, 0.1, 1.5), Sampler(Wall(0.015, length: 12)), settings).Length, 0.05);
	}

	[Fact]
	public void WallFitter_OneFaceTakesTheDefaultAndBetweenClicksRefusesIt()
	{
		var sampler = Sampler(Wall(0.02, oneFace: true));
		// With only one face, threshold holds exactly this default thickness, hence Equal rather
		// than Near.
		var settings = new Tolerances { defaultThickness = 0.25 };
		var report = WallFitter.FitWallAtClick(new Vector3D(2, 0, 1.2), new Vector3D(0, 1, 0), sampler, settings);
		Assert.True(report.isFlagged);
		Assert.Equal(0.25, report.threshold);
		// Between clicks gives no default: it answers with an "Only one layer" message.
		var refused = WallFitter.FitWallBetweenClicks(new Vector3D(0.5, 0.1, 1.5), new Vector3D(3.5, 0.1, 1.5), sampler, settings);
		Assert.Contains(refused.messages, m => m.Contains("Only one layer"));
		Assert.Contains(WallFitter.FitWallInGap(new Vector3D(2, 0.1, 1.5), Sampler(new List<Vector3D>()), settings).messages, m => m.StartsWith("no wall"));
	}

	[Fact]
	public void FindDoor_FitsTheFrameBetweenTwoCorners()
	{
		// The hole's bottom at -1 sits below the clicked corner at z 0, so the opening runs down
		// past the floor line; the corners span 0.9 by 2.1.
		var points = Wall(0.02, holeX0: 1.5, holeX1: 2.4, holeZ0: -1, holeZ1: 2.1);
		var frame = DoorFinder.FindDoor(new Vector3D(1.5, 0, 0), new Vector3D(2.4, 0, 2.1), points);
		Assert.True(frame.IsValid, frame.Reason);
		Near(0.9, frame.OuterWidth, 0.03);
		Near(2.1, frame.OuterHeight, 0.03);
		Near(0.2, frame.WallThickness, 0.01);
		// Corners only 0.1 by 0.2 apart must not give a valid frame.
		Assert.False(DoorFinder.FindDoor(new Vector3D(1.5, 0, 0), new Vector3D(1.6, 0, 0.2), points).IsValid);
	}

	[Fact]
	public void OpeningDetector_TellsAWindowFromADoor()
	{
		var random = Seeded();
		// The hole spans x 1.5 to 2.5 and z 0.9 to 2.1, so the click at (2, 1.5) lies inside it
		// and its width is 1.0.
		var window = OpeningDetector.Detect(new Vector3D(2, 0, 1.5), Wall(0.01, holeX0: 1.5, holeX1: 2.5, holeZ0: 0.9, holeZ1: 2.1, random: random));
		Assert.True(window.Found, window.ProblemText);
		Assert.Equal(OpeningKind.Window, window.Kind);
		Near(1.0, window.OpeningWidth, 0.03);
		Near(0.9, window.BottomZ, 0.02);
		Near(2.1, window.TopZ, 0.02);
		// A door's sides and the floor in front of it reach down to the floor.
		var doorPoints = Wall(0.01, holeX0: 1.5, holeX1: 2.4, holeZ0: -1, holeZ1: 2.1, random: random);
		doorPoints.AddRange(Floor(0, 4, -0.5, 0.7, 0.01, 0.02, random));
		// The click's x of 1.95 is midway between the hole's sides at 1.5 and 2.4.
		var door = OpeningDetector.Detect(new Vector3D(1.95, 0, 1.0), doorPoints);
		Assert.True(door.Found, door.ProblemText);
		Assert.Equal(OpeningKind.Door, door.Kind);
		Near(2.1, door.OpeningHeight, 0.03);
		Assert.False(OpeningDetector.Detect(new Vector3D(2, 0, 1.5), new List<Vector3D>()).Found);
	}

	[Fact]
	public void FindColumnAtClick_FitsRectangularAndRoundColumns()
	{
		var random = Seeded();
		var rectangle = new List<Vector3D>();
		var round = new List<Vector3D>();
		// Every 0.01 in z from 0 to 3: the rectangle gets points on faces y 0.85/1.15 and x
		// 0.8/1.2 (0.4 by 0.3 about (1, 1)), and the round column gets points at radius 0.25 about
		// (1, 1).
		for (double z = 0; z <= 3; z += 0.01)
			for (int k = 0; k < 40; k++)
			{
				double u = random.NextDouble() * 0.4 - 0.2, v = random.NextDouble() * 0.3 - 0.15, angle = random.NextDouble() * 2 * Math.PI;
				rectangle.Add(new Vector3D(1 + u, k % 2 == 0 ? 0.85 : 1.15, z));
				rectangle.Add(new Vector3D(k % 2 == 0 ? 0.8 : 1.2, 1 + v, z));
				round.Add(new Vector3D(1 + 0.25 * Math.Cos(angle), 1 + 0.25 * Math.Sin(angle), z));
			}
		// The click is near the centre (1, 1), not on it.
		var click = new Vector3D(1.02, 1.01, 1.5);
		var report = ColumnFitter.FindColumnAtClick(click, Sampler(rectangle), new DetectionThresholds());
		Assert.True(report.IsValid, report.Label);
		Assert.Equal(ProfileMode.Standard, report.Spec);
		// ScanReport carries the long side in Rotation and the short side in Width.
		Near(0.4, report.Rotation, 0.01);
		Near(0.3, report.Width, 0.01);
		// 3.0 is the z range of the generated levels.
		Near(3.0, report.Height, 0.05);
		var column = ColumnFitter.FindColumnAtClick(click, Sampler(round), new DetectionThresholds());
		Assert.True(column.IsValid, column.Label);
		Assert.Equal(ProfileMode.Alternate, column.Spec);
		Near(0.5, column.Width, 0.01);
		// Origin is the base centre, at z 0.
		Near(new Vector3D(1, 1, 0), column.Origin, 0.01);
		// The three clicks lie on the circle at radius 0.25 from (1, 1); the fifth argument is
		// false here and true in the snap test below.
		var picked = ColumnFitter.FitClickedShape(new Vector3D(1.25, 1, 1.5), new Vector3D(0.75, 1, 1.5), new Vector3D(1, 1.25, 1.5), ProfileMode.Alternate, false, Sampler(round), new DetectionThresholds());
		Assert.True(picked.IsValid, picked.Label);
		Near(0.5, picked.Width, 0.01);
		Assert.False(ColumnFitter.FindColumnAtClick(click, Sampler(new List<Vector3D>()), new DetectionThresholds()).IsValid);
	}

	[Fact]
	public void FitClickedShape_SnapsOntoPointsWithinTheEdgeMargin()
	{
		var round = new List<Vector3D>();
		// 40 steps of 0.157 rad come to 6.28, about one full turn.
		for (double z = 0; z <= 3; z += 0.01)
			for (int k = 0; k < 40; k++) round.Add(new Vector3D(1 + 0.25 * Math.Cos(k * 0.157), 1 + 0.25 * Math.Sin(k * 0.157), z));
		// Clicks 80 mm outside the column's edge; Pick to Column's snap setting reaches 100 mm.
		var report = ColumnFitter.FitClickedShape(new Vector3D(1.33, 1, 1.5), new Vector3D(0.67, 1, 1.5), new Vector3D(1, 1.33, 1.5), ProfileMode.Alternate, true, Sampler(round), new DetectionThresholds { EdgeMargin = 0.1 });
		Assert.True(report.IsValid, report.Label);
		Near(0.5, report.Width, 0.01);
	}

	[Fact]
	public void DetectCurtain_FindsTheMullions()
	{
		var random = Seeded();
		var points = new List<Vector3D>();
		// Points in bands of half-width 0.025 about x 1, x 2 and z 1.5, or within 0.05 of the
		// border, lie at y 0; of the rest, only every twentieth is kept, at y 0.05.
		for (int i = 0; i < 60000; i++)
		{
			double x = random.NextDouble() * 3, z = random.NextDouble() * 3;
			bool mullion = Math.Abs(x - 1) < 0.025 || Math.Abs(x - 2) < 0.025 || Math.Abs(z - 1.5) < 0.025 || x < 0.05 || x > 2.95 || z < 0.05 || z > 2.95;
			if (mullion || i % 20 == 0) points.Add(new Vector3D(x, mullion ? 0 : 0.05, z));
		}
		var result = CurtainDetector.DetectCurtain(new Vector3D(0, 0, 0), new Vector3D(3, 0, 3), points.ToArray());
		Assert.True(result.IsOk, result.Reason);
		// The border bands are not reported: only the inner lines at 1 and 2 in x and 1.5 in z.
		Assert.Equal(new[] { 1.0, 2.0 }, result.VerticalMullions.Select(x => Math.Round(x, 2)));
		Assert.Equal(new[] { 1.5 }, result.HorizontalMullions.Select(z => Math.Round(z, 2)));
		// Fast Curtain starts the wall half the width back from the centre.
		Near(new Vector3D(1.5, 0, 1.5), result.Centre, 0.03);
		// Corners that share x and y give zero width, which is not OK.
		Assert.False(CurtainDetector.DetectCurtain(new Vector3D(0, 0, 0), new Vector3D(0, 0, 3), points.ToArray()).IsOk);
	}

	[Fact]
	public void Terrain_SeparatesGroundFromABoxAndJudgesSlopes()
	{
		var random = Seeded();
		var flat = Floor(0, 20, 0, 20, 0.2, 0.01, random);
		// The ground inside x and y 9 to 11 is replaced by a 0.1-step grid at z 1.5, so the box
		// stands above the ground.
		var withBox = flat.Where(p => !(p.X > 9 && p.X < 11 && p.Y > 9 && p.Y < 11)).ToList();
		for (double x = 9; x < 11; x += 0.1) for (double y = 9; y < 11; y += 0.1) withBox.Add(new Vector3D(x, y, 1.5));
		var filtered = DensityClusterer.Cluster(withBox, new FilterOptions(1));
		Assert.NotEmpty(filtered.ObjectPoints);
		// Every point judged an object must be on the box top, and every ground sample below 0.1.
		Assert.All(filtered.ObjectPoints, p => Assert.Equal(1.5, p.Z, 3));
		Assert.All(filtered.GroundSamples, p => Assert.True(p.Z < 0.1));
		Assert.Equal(TerrainClassifier.FlatLabel, TerrainClassifier.Classify(withBox, 0.2, 1, false).Classification);
		// Adding 0.3 × X tilts the same ground, a 6 rise over 20 across.
		var slope = flat.Select(p => new Vector3D(p.X, p.Y, p.Z + 0.3 * p.X)).ToList();
		Assert.Equal(TerrainClassifier.SlopeLabel, TerrainClassifier.Classify(slope, 0.2, 1, false).Classification);
	}

	[Fact]
	public void FitRobust_FitsAnArcThroughClutter()
	{
		var random = Seeded();
		// Every fifth of the 300 points (60) is clutter across x -200..200, y 0..400; the other
		// 240 lie on a half circle about (50, 20) of radius 100, with 0 to 1 added to y.
		var points = Enumerable.Range(0, 300).Select(i => i % 5 == 0
			? new Vec2(random.NextDouble() * 400 - 200, random.NextDouble() * 400)
			: new Vec2(50 + 100 * Math.Cos(i * Math.PI / 300), 20 + 100 * Math.Sin(i * Math.PI / 300) + random.NextDouble())).ToList();
		var fit = CircleFit2D.FitRobust(points, 8, 2000, 1, 300);
		Near(50, fit.Circle.Cx, 1);
		// The added y averages 0.5, so the centre lands near 20.5 rather than 20.
		Near(20.5, fit.Circle.Cy, 1);
		Near(100, fit.Circle.R, 1);
		// 240 arc points, plus up to 10 clutter points that happen to fall near the circle.
		Assert.InRange(fit.Inliers.Count, 240, 250);
		// Two points are too few, and the fit throws.
		Assert.Throws<InvalidOperationException>(() => CircleFit2D.FitRobust(points.Take(2).ToList(), 8, 2000, 1, 300));
	}
}
