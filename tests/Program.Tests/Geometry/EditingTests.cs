/*
 * Checks three pick helpers on exact or seeded synthetic input. The first refines a picked point
 * onto a fitted surface and refuses grazing rays. The second trims two straight runs back to where
 * their axes meet. The third edits a closed boundary by clicks and supports undo.
 */
using Geometry;
using Measurements;
using TormeTia.Core.Geometry;
using Xunit;
using static Program.Tests.Geo.Clouds;

namespace Program.Tests.Geo;

/// <summary>The pick helpers: a hit moved onto the surface, two runs trimmed to their corner, a boundary edited by clicks.</summary>
public class EditingTests
{
	[Fact]
	public void Refine_MovesAHitOntoTheFittedPlaneAndRefusesGrazingRays()
	{
		var floor = Floor(-1, 1, -1, 1, 0.02, 0.002, Seeded());
		// Neighbour lookup returns every floor point within the radius of the centre, in the form
		// the refiner asks for.
		Func<Vector3D, double, IReadOnlyList<Vector3D>> neighbours = (centre, radius) => floor.Where(p => (p - centre).Length() <= radius).ToList();
		var origin = new Vector3D(0, 0, 5);
		var direction = new Vector3D(0.02, 0, -1);
		// The rough hit lies 4.9 along a near-vertical ray, about 0.1 above the floor. Refining
		// moves it onto the fitted plane within 3 mm and gives a vertical normal.
		var result = HitRefiner.Refine(origin, direction, origin + direction.Normalized() * 4.9, neighbours, new FitSettings(0.001));
		Assert.False(result.IsRejected, result.Status);
		Near(0, result.Seed.Z, 0.003);
		Near(1, Math.Abs(result.Normal.Z), 0.01);
		// A ray dropping only 0.02 per unit meets the floor at a grazing angle and is rejected.
		var grazing = HitRefiner.Refine(new Vector3D(-3, 0, 0.1), new Vector3D(1, 0, -0.02), new Vector3D(0, 0, 0.04), neighbours, new FitSettings(0.001));
		Assert.True(grazing.IsRejected);
	}

	[Fact]
	public void TrimCorner_CutsTwoRunsBackToWhereTheirAxesMeet()
	{
		// The first run lies on the X axis and the second runs along Y at x = 1.5, so their axes
		// meet at (1.5, 0, 0) at a right angle.
		var result = CornerTrimmer.TrimCorner(new Vector3D(0, 0, 0), new Vector3D(2, 0, 0), null, new Vector3D(1.5, 0.5, 0), new Vector3D(1.5, 3, 0), null, 0.1);
		Assert.Equal(CornerTrimProblem.NoProblem, result.Problem);
		// FirstStart is the corner on the first axis; the first run keeps 0 .. corner, the second corner .. its far end.
		Near(new Vector3D(1.5, 0, 0), result.FirstStart, 1e-9);
		Near(new Vector3D(0, 0, 0), result.FirstEnd, 1e-9);
		Near(new Vector3D(1.5, 3, 0), result.SecondFinish, 1e-9);
		Near(Math.PI / 2, result.Angle, 1e-9);
		// Parallel runs have no corner and are reported as Overlap.
		Assert.Equal(CornerTrimProblem.Overlap, CornerTrimmer.TrimCorner(new Vector3D(0, 0, 0), new Vector3D(2, 0, 0), null, new Vector3D(0, 1, 0), new Vector3D(2, 1, 0), null, 0.1).Problem);
		// A second run that stops 0.2 short of the first axis is reported as Gap here.
		Assert.Equal(CornerTrimProblem.Gap, CornerTrimmer.TrimCorner(new Vector3D(0, 0, 0), new Vector3D(2, 0, 0), null, new Vector3D(1.5, 0.2, 0), new Vector3D(1.5, 0.8, 0), null, 1.0).Problem);
	}

	[Fact]
	public void BoundaryEditor_MovesAddsInsertsAndUndoes()
	{
		var square = new[] { new Vector3D(0, 0, 0), new Vector3D(10, 0, 0), new Vector3D(10, 10, 0), new Vector3D(0, 10, 0), new Vector3D(0, 0, 0) };
		// The closing point repeats the first one, so only four corners are kept.
		var editor = new BoundaryEditor(square, Array.Empty<Vector3D>(), 0.5);
		Assert.Equal(4, editor.Corners.Count);
		// A click 0.28 from the corner (10, 10) is within 0.5 of it and hits that vertex.
		Assert.Equal(SurfaceClick.Vertex, editor.HandleClick(new Vector3D(10.2, 10.2, 0), out _));
		// A click well inside hits nothing, but it is kept as an inner point.
		Assert.Equal(SurfaceClick.Nothing, editor.HandleClick(new Vector3D(5, 5, 0), out _));
		Assert.Single(editor.InnerPoints);
		// A click outside the square inserts a corner on the nearest edge, which grows the area
		// past 100.
		Assert.Equal(SurfaceClick.Edge, editor.HandleClick(new Vector3D(5, -2, 0), out string note));
		Assert.StartsWith("outside", note);
		Assert.Equal(5, editor.Corners.Count);
		Assert.True(editor.Area > 100);
		// Undo removes the inserted corner.
		Assert.True(editor.Undo());
		Assert.Equal(4, editor.Corners.Count);
		// Two points cannot make a boundary.
		Assert.Throws<ArgumentException>(() => new BoundaryEditor(square.Take(2), Array.Empty<Vector3D>(), 0.5));
	}
}
