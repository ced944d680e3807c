/*
 * Places beams and walks pipe routes on seeded synthetic clouds, and checks the ground-grid
 * filter. The beam cloud is an I-section swept from x = 1 to 7 with its top at z = 3. One placer
 * reads it through the segment sampler and the other as a plain list. Routes are traced from a
 * single click on two joined cylinders. The ground filter must find the one raised patch on a flat
 * floor, and each test also shows what comes back when there is nothing to fit.
 */
using BeamPlacement;
using BoxFitting;
using Geometry;
using Xunit;
using static Program.Tests.Geo.Clouds;

namespace Program.Tests.Geo;

/// <summary>Beams placed from clicks, a pipe route walked from one click, and the ground grid.</summary>
public class TracingTests
{
	/// <summary>A 150 × 300 I-beam's outline (flanges 10.7, web 7.1 mm), its insertion point at the top centre.</summary>
	static readonly Vector2D[] Ibeam = new[] { (-0.075, 0.0), (-0.075, -0.0107), (-0.00355, -0.0107), (-0.00355, -0.2893), (-0.075, -0.2893), (-0.075, -0.3), (0.075, -0.3), (0.075, -0.2893), (0.00355, -0.2893), (0.00355, -0.0107), (0.075, -0.0107), (0.075, 0.0) }
		.Select(p => new Vector2D(p.Item1, p.Item2)).ToArray();

	/// <summary>
	/// Outline.Build takes the section as edges, pairing each vertex with the next and wrapping the
	/// last vertex back to the first.
	/// </summary>
	static Outline IbeamOutline() => Outline.Build("IPE300", "IPE300", Ibeam.Select((p, i) => new[] { p, Ibeam[(i + 1) % Ibeam.Length] }).ToList());

	/// <summary>The beam runs along X from 1 to 7 m with its top at 3 m.</summary>
	static List<Vector3D> Beam() => Sweep(Ibeam, 1, 7, 3, 60000, Seeded());

	[Fact]
	public void PlaceBeamAtClick_FindsTheSectionAndTheRun()
	{
		// The click at z = 2.7 lies inside the beam's depth, which spans 2.7 to 3. The run's ends
		// must land on the top centre at each end, within 6 cm.
		var result = BeamPlacer.PlaceBeamAtClick(new Vector3D(4, 0.02, 2.7), Sampler(Beam()), IbeamOutline());
		Assert.True(result.IsFitted, result.Status);
		Assert.Equal(SectionMode.Normal, result.Mode);
		var ends = new[] { result.Start, result.End }.OrderBy(p => p.X).ToArray();
		Near(new Vector3D(1, 0, 3), ends[0], 0.06);
		Near(new Vector3D(7, 0, 3), ends[1], 0.06);
		Assert.NotEmpty(result.Points);
	}

	[Fact]
	public void PlaceBeamBetweenClicks_FitsTheSectionBetweenThem()
	{
		// With two clicks, the ends are the clicks moved onto the top centre, within 5 mm. The
		// clicks share a height, so the log reports the run as made level.
		var result = BeamPlacer.PlaceBeamBetweenClicks(new Vector3D(1.5, 0.02, 2.7), new Vector3D(6.5, -0.01, 2.7), Beam(), IbeamOutline());
		Assert.True(result.IsFitted, result.Status);
		Near(new Vector3D(1.5, 0, 3), result.Start, 0.005);
		Near(new Vector3D(6.5, 0, 3), result.End, 0.005);
		Assert.Contains(result.EstimateLog, line => line.Contains("made level"));
	}

	[Fact]
	public void BeamPlacer_RefusesWithoutABeam()
	{
		var outline = IbeamOutline();
		// An empty cloud yields no fitted beam.
		Assert.False(BeamPlacer.PlaceBeamAtClick(new Vector3D(4, 0, 2.7), Sampler(new List<Vector3D>()), outline).IsFitted);
		// Clicks 0.1 apart are refused as too close, and so are clicks stacked one straight above
		// the other.
		Assert.StartsWith("The two clicks are less", BeamPlacer.PlaceBeamBetweenClicks(new Vector3D(1.5, 0, 2.7), new Vector3D(1.6, 0, 2.7), Beam(), outline).Status);
		Assert.StartsWith("The two clicks are one above", BeamPlacer.PlaceBeamBetweenClicks(new Vector3D(1.5, 0, 1), new Vector3D(1.5, 0, 3), Beam(), outline).Status);
		// Nothing where the clicks are: the type is put on them and the result marked estimated.
		var guessed = BeamPlacer.PlaceBeamBetweenClicks(new Vector3D(1, 5, 2.7), new Vector3D(6, 5, 2.7), Beam(), outline);
		Assert.Equal(SectionMode.Estimated, guessed.Mode);
	}

	[Fact]
	public void BuildRoute_WalksTwoRunsJoinedByAnElbow()
	{
		var random = Seeded();
		var points = Cylinder(new Vector3D(0, 0, 1), new Vector3D(3, 0, 1), 0.05, 6000, random);
		points.AddRange(Cylinder(new Vector3D(3, 0, 1), new Vector3D(3, 3, 1), 0.05, 6000, random));
		// The click sits on top of the first pipe, 0.05 above its axis at z = 1. The route follows
		// that pipe to the elbow at (3, 0, 1) and then along the second pipe.
		var route = PipeRouteBuilder.BuildRoute(new Vector3D(1.5, 0, 1.05), Sampler(points), new FitConfig(), new PipeSearchOptions(), new ClusterOptions());
		Assert.Equal(2, route.Movements.Count);
		// The route holds exactly one observation, read as the inner wall.
		Assert.Equal(WallSide.Inner, Assert.Single(route.Observations).Reading);
		Near(new Vector3D(0, 0, 1), route.Movements[0].Origin, 0.06);
		Near(new Vector3D(3, 0, 1), route.Movements[0].Destination, 0.06);
		Near(new Vector3D(3, 3, 1), route.Movements[1].Destination, 0.06);
		// The second movement's Weight matches the pipe radius of 0.05.
		Near(0.05, route.Movements[1].Weight, 0.002);
		var nothing = PipeRouteBuilder.BuildRoute(new Vector3D(1.5, 0, 1.05), Sampler(new List<Vector3D>()), new FitConfig(), new PipeSearchOptions(), new ClusterOptions());
		// With no points, the source run is too short and no movements are made.
		Assert.False(nothing.Source.IsLongEnough);
		Assert.Empty(nothing.Movements);
	}

	[Fact]
	public void ExtractGround_ChoosesTheBlockWithABoxOnIt()
	{
		var random = Seeded();
		// The floor is 18 × 18 on a 0.1 grid with 4 mm noise. The points inside the 1 × 1 square
		// around (9, 9) are lifted by 1.
		var points = Floor(0, 18, 0, 18, 0.1, 0.004, random).Select(p => p.X > 8.5 && p.X < 9.5 && p.Y > 8.5 && p.Y < 9.5 ? p + Vector3D.UnitZ : p).ToList();
		var grid = GridGroundFilter.ExtractGround(points, points, 0.5, 0.25, 0.05, 1, 10_000_000, 10);
		// The grid has nine blocks, one of them rough, and the single box found covers (9, 9).
		Assert.Equal(9, grid.TotalBlocks());
		Assert.Equal(1, grid.RoughBlocks());
		Assert.True(Assert.Single(grid.Boxes()).Contains(9, 9));
		// With no points given, the filter finds no boxes.
		Assert.Empty(GridGroundFilter.ExtractGround(new List<Vector3D>(), points, 0.5, 0.25, 0.05, 1, 10_000_000, 10).Boxes());
	}
}
