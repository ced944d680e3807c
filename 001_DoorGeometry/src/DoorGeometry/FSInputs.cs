/*
 * Fits a floor, roof, Toposolid or topography surface to the ground in point-cloud scans and then
 * reshapes the element to match. CreateJob packs the element, its outline, the clouds and the read
 * settings into a PointCloudJob. FitSurface reads the scan points over the outline and finds the
 * ground using a terrain preset's values; under Auto, ChooseTerrain picks that preset. It then
 * lays finer and finer grids over the ground and returns a SurfaceRequest built from the grid that
 * best meets the tolerance within the point budget. ReshapeSurface takes that request and applies
 * it inside one transaction group, either as topography points or as a slab shape, and rolls
 * everything back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;
using App.Commands;
using WindowGeometry;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;

namespace DoorGeometry;

/// <summary>
/// Produced by FitSurface and consumed by ReshapeSurface. Corners are the outline's vertices at the
/// fitted height, and InsidePoints are grid nodes inside the outline. Terrain keeps the preset that
/// was asked for, while Label holds the preset actually used, which differs from Terrain when Auto
/// chose.
/// </summary>
public sealed class SurfaceRequest
{
	public Element Host
	{
		get; set;
	}

	public SurfaceKind Kind
	{
		get; set;
	}

	public List<XYZ> Corners { get; } = [];

	public List<XYZ> InsidePoints { get; } = [];

	public List<IList<XYZ>> Outlines { get; } = [];

	/// <summary>
	/// FitSurface sets Slope, Window and Threshold from the parameters of the preset in Label:
	/// Slope is a fraction, Window is in metres and Threshold is in millimetres.
	/// </summary>
	public double Slope { get; set; }

	/// <summary>
	/// The point count of the chosen grid; MaxPoints is the budget it was chosen under.
	/// </summary>
	public int Density { get; set; }

	public string Terrain { get; set; }

	public string Label { get; set; }

	public double Window { get; set; }

	public double Threshold { get; set; }

	public int MaxPoints { get; set; }

	public SurfaceFit Fit { get; set; } = new();

	public global::Geometry.FilterReport Scan { get; set; } = new();

	public TerrainChoice AutoChoice { get; set; }
}

/// <summary>How closely the chosen points follow the scanned ground (internal units).</summary>
public sealed class SurfaceFit
{
	/// <summary>
	/// Absolute vertical gaps between the ground points inside the boundary and the grid's
	/// triangulated surface; both are 0 when no ground point falls inside.
	/// </summary>
	public double MaxError { get; set; }

	public double AverageError { get; set; }

	/// <summary>True when the point budget ran out before the tolerance was met.</summary>
	public bool LimitReached { get; set; }

	/// <summary>Points that would meet the tolerance, 0 when none of the tried grids did.</summary>
	public int NeededPoints { get; set; }

	/// <summary>The most points of any grid tried.</summary>
	public int RangeTop { get; set; }

	/// <summary>
	/// The finest grid that fits within the Detailed budget and its error, kept for comparison with
	/// the chosen grid.
	/// </summary>
	public int DetailedPoints { get; set; }

	public double DetailedError { get; set; }
}

/// <summary>The preset Auto chose, and why.</summary>
public sealed class TerrainChoice
{
	public string Reason { get; set; }
}

public static class TerrainPresets
{
    public const string AutoPreset = "Auto";

    public const string FlatPreset = "Flat";

    public const string UrbanPreset = "Urban";

    public const string SlopePreset = "Slope";

    public const string TreesPreset = "Trees";

    public const string SettingsPreset = "Settings";

    /// <summary>
    /// NormalizeTerrain accepts only these names and maps anything else, including null, to Auto.
    /// </summary>
    public static readonly string[] TerrainNames = [AutoPreset, FlatPreset, UrbanPreset, SlopePreset, TreesPreset, SettingsPreset];

    /// <summary>
    /// Any name not listed, Urban included, gets the label "Urban".
    /// </summary>
    public static string GetTerrainLabel(string pick)
	{
		switch (pick)
		{
			case AutoPreset:
				return "Auto (recommended)";
			case FlatPreset:
				return "Flat (floor, yard)";
			case SlopePreset:
				return "Slope / hill";
			case TreesPreset:
				return "Many trees";
			case SettingsPreset:
				return SettingsPreset;
			default:
				return UrbanPreset;
		}
	}

	/// <summary>
	/// The slope is a fraction (0.15 means 15%), the window and slope band are in metres, and the
	/// threshold is in millimetres. Only Settings reads defaults. Urban, Auto and any unknown name
	/// all take the default branch.
	/// </summary>
	public static void GetTerrainParameters(string pick, FitSettings defaults, out double slope, out double windowM, out double thresholdMm, out double slopeBandM)
	{
		switch (pick)
		{
			case FlatPreset:
				slope = 0.05;
				windowM = 6.0;
				thresholdMm = 50;
				slopeBandM = 0.2;
				break;
			case SlopePreset:
				slope = 0.35;
				windowM = 10.0;
				thresholdMm = 150;
				slopeBandM = 1.0;
				break;
			case TreesPreset:
				slope = 0.2;
				windowM = 12.0;
				thresholdMm = 150;
				slopeBandM = 0.8;
				break;
			case SettingsPreset:
				slope = defaults.FastSurfaceSlope;
				windowM = defaults.FastSurfaceWindowM;
				thresholdMm = defaults.FastSurfaceThresholdMm;
				slopeBandM = defaults.FastSurfaceSlopeBandM;
				break;
			default:
				slope = 0.15;
				windowM = 8.0;
				thresholdMm = 100;
				slopeBandM = 0.5;
				break;
		}
	}

	public static string GetTerrainDescription(string pick, FitSettings defaults, SurfaceRequest result)
	{
		// A null result, or Auto without a Label, describes the pick itself; Auto then gets the
		// Urban numbers. For example, Urban prints 15%, 8 m, 100 mm and 0.5 m.
		string used = pick == AutoPreset && result?.Label != null ? result.Label : pick;
		GetTerrainParameters(used, defaults, out double slope, out double windowM, out double thresholdMm, out double slopeBandM);
		return string.Format("{0}: ground sloping up to {1:0}%, objects up to {2:0.#} m wide left out,\nground within {3:0} mm, steps over {4:0.#} m kept", GetTerrainLabel(used), slope * 100, windowM, thresholdMm, slopeBandM);
	}

	public static string NormalizeTerrain(string pick)
	{
		return TerrainNames.Contains(pick) ? pick : AutoPreset;
	}
}

public static class DensityPresets
{
    public const string AutoDensity = "Auto";
    public const string FastDensity = "Fast";
    public const string DetailedDensity = "Detailed";
    public const string CustomDensity = "Custom";

    public static readonly string[] DensityNames = [AutoDensity, FastDensity, DetailedDensity, CustomDensity];

    public static string NormalizeDensity(string pres)
	{
		return DensityNames.Contains(pres) ? pres : AutoDensity;
	}

	/// <summary>
	/// Custom clamps FastSurfaceMaxPoints to at least 1, so a zero or negative setting still allows
	/// one point. Auto and unknown names get 10 000.
	/// </summary>
	public static int GetPointBudget(string pres, FitSettings defaults)
	{
		switch (pres)
		{
			case FastDensity:
				return 2000;
			case DetailedDensity:
				return 20000;
			case CustomDensity:
				return Math.Max(1, defaults.FastSurfaceMaxPoints);
			default:
				return 10000;
		}
	}

	public static string GetDensityDescription(string pres, FitSettings defaults)
	{
		switch (pres)
		{
			case FastDensity:
				return "Fast: up to 2 000 points";
			case DetailedDensity:
				return "Detailed: up to 20 000 points (Apply takes longer)";
			case CustomDensity:
				return "Custom: tolerance and max points below";
			default:
				return "Auto: as close as possible, up to 10 000 points";
		}
	}
}

public static partial class FastSurfaceOperation
{
    private const string label = "Fast Surface";

    private const int radiusFt = 500000;

    /// <summary>
    /// FitSurface stops refining once a grid's estimated column count (width / spacing + 2) exceeds
    /// maxGridCols or its square exceeds MAX_GRID_CELLS.
    /// </summary>
    private const int maxGridCols = 300;

    private const double MAX_GRID_CELLS = 150000.0;
    /// <summary>
    /// The vertical half-band for reading the scan around every surface kind except floors.
    /// </summary>
    private static readonly double heightStride = UnitConversion.ToInternalMeters(15.0);
    private const double maxSlopePercent = 1.5;
    private const long surfaceDepthBound = 1000000L;
    private const int maxSlopeCells = 300;
    private const double maxSlopeMeters = 30.0;
    private static readonly double addPointLimitFt = UnitConversion.ToInternalMillimeters(20.0);

	/// <summary>
	/// Yields the box's eight corners in model coordinates, using identity when the box has no
	/// transform.
	/// </summary>
	private static IEnumerable<XYZ> BoxCorners(BoundingBoxXYZ box)
	{
		Transform transform = box.Transform ?? Transform.Identity;
		foreach (double x in new[] { box.Min.X, box.Max.X })
		{
			foreach (double y in new[] { box.Min.Y, box.Max.Y })
			{
				foreach (double z in new[] { box.Min.Z, box.Max.Z })
				{
					yield return transform.OfPoint(new XYZ(x, y, z));
				}
			}
		}
	}

	/// <summary>
	/// The license check runs before anything is opened. The topography edit scope or slab
	/// transaction runs inside one group, and Assimilate merges it into a single undo step.
	/// UtilityException and cancellation are rethrown unchanged after rollback; any other exception
	/// is logged and rewrapped with the kind name. The returned summary reports the max error in
	/// whole millimetres.
	/// </summary>
	public static string ReshapeSurface(UIDocument uidoc, SurfaceRequest req, FitSettings defaults)
	{
		License.RequireLicense();
		Document document = uidoc.Document;
		Element topoSurface = req.Host;
		string kindName = req.Kind.ToString().ToLowerInvariant();
		FailureHandler failures = new("Fast Surface");
		Stopwatch stopwatch = Stopwatch.StartNew();
		using (TransactionGroup transactionGroup = new(document, "TormeTia: Fast Surface (" + req.Kind.ToString() + ")"))
		{
			transactionGroup.Start();
			try
			{
				if (topoSurface is TopographySurface surface)
				{
					ApplyTopo(document, surface, req, failures);
				}
				else
				{
					ApplyShape(document, topoSurface, req, defaults, failures);
				}
				transactionGroup.Assimilate();
			}
			catch (UtilityException)
			{
				RollBack(transactionGroup);
				throw;
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				RollBack(transactionGroup);
				throw;
			}
			catch (Exception ex)
			{
				RollBack(transactionGroup);
				Log.LogError(ex, "Fast Surface");
				throw new UtilityException("Revit could not reshape the " + kindName + " (" + ex.Message + "). Nothing was changed.");
			}
		}
		Log.Info(string.Format("Fast Surface timing: apply {0:0} ms", stopwatch.Elapsed.TotalMilliseconds));
		return string.Format("{0} '{1}' (id {2}) reshaped: {3} corners + {4} points inside, within {5} of the scanned ground", kindName, SurfaceEditor.GetTypeName(topoSurface), RevitHelpers.GetIdValue(topoSurface.Id), req.Corners.Count, req.InsidePoints.Count, LengthUnits.FormatMillimetres(Math.Round(UnitConversion.FromInternalMillimeters(req.Fit.MaxError)), "0"));
	}

	/// <summary>
	/// Rolls back only a group that is still started, since a group that already ended must not be
	/// rolled back again.
	/// </summary>
	private static void RollBack(TransactionGroup group)
	{
		if (group.GetStatus() == TransactionStatus.Started)
		{
			group.RollBack();
		}
	}

	private static PointSet BuildPointSet(SurfaceRequest req)
	{
		return BuildPointSet(req.Corners, req.InsidePoints);
	}

	/// <summary>
	/// Thins the inside points to roughly 300 while keeping every corner. The stride is count /
	/// 300, at least 1. For example, 1000 points give stride 3, keeping indexes 0, 3, …, 999, which
	/// is 334 points; with fewer than 600 points, everything is kept.
	/// </summary>
	private static PointSet BuildPointSet(IList<XYZ> corners, IList<XYZ> inside)
	{
		int stride = Math.Max(1, inside.Count / 300);
		return new PointSet(corners, inside.Where((point, index) => index % stride == 0).ToList());
	}

	/// <summary>
	/// Each target moves the elevation of the nearest existing point within 5 mm, or is added as a
	/// new point. Existing points that were never re-heighted are deleted, so the surface ends up
	/// carrying the request's points.
	/// </summary>
	private static void ApplyTopo(Document document, TopographySurface surface, SurfaceRequest req, FailureHandler failures)
	{
		double matchRadius = UnitConversion.ToInternalMillimeters(5.0);
		using (TopographyEditScope editScope = new(document, "TormeTia: Fast Surface topo"))
		{
			editScope.Start(surface.Id);
			using (Transaction transaction = new(document, "Fast Surface: topo points"))
			{
				transaction.Start();
				List<XYZ> existing = surface.GetPoints().ToList();
				PointGridIndex index = new(existing);
				HashSet<XYZ> reheighted = new();
				List<XYZ> added = new();
				foreach (XYZ target in req.Corners.Concat(req.InsidePoints))
				{
					XYZ nearest = index.FindNearest(target, matchRadius);
					// HashSet.Add returns false for an existing point that was already matched. A
					// second target near the same point is therefore added, rather than
					// overwriting the first target's height.
					if (nearest != null && reheighted.Add(nearest))
					{
						surface.ChangePointElevation(nearest, target.Z);
					}
					else
					{
						added.Add(target);
					}
				}
				if (added.Count > 0)
				{
					surface.AddPoints(added);
				}
				List<XYZ> deleted = existing.Where(point => !reheighted.Contains(point)).ToList();
				if (deleted.Count > 0)
				{
					surface.DeletePoints(deleted);
				}
				Log.Info(string.Format("Fast Surface: toposurface id {0}: {1} point(s) re-heighted, {2} added, {3} deleted", RevitHelpers.GetIdValue(surface.Id), reheighted.Count, added.Count, deleted.Count));
				transaction.Commit();
			}
			// The inner transaction must be committed before the scope. A failure recorded by the
			// handler throws here, so ReshapeSurface rolls back the whole group.
			editScope.Commit(failures);
			if (failures.LastError != null)
			{
				throw new UtilityException("Revit refused the new topo points: " + failures.LastError + " Nothing was changed.");
			}
		}
	}

	/// <summary>
	/// The job of one Fast Surface run: the element, its outline now and the clouds it is fitted
	/// to. A floor reads the scan only within the floor band of its boundary's height; any other
	/// surface within 15 m.
	/// </summary>
	public static PointCloudJob CreateJob(UIDocument uidoc, Element host, OutlineBundle outline, List<PointCloudInstance> clouds, FitSettings defaults)
	{
		// An element whose kind cannot be determined is treated as a floor. SamplePitch is at
		// least 1 mm, which bounds the finest grid spacing in FitSurface.
		SurfaceKind kind = SurfaceEditor.GetSurfaceKind(host) ?? SurfaceKind.Floor;
		return new PointCloudJob
		{
			SourceElement = host,
			SurfaceKind = kind,
			Batch = outline,
			Instances = clouds,
			Spacing = UnitConversion.ToInternalMillimeters(defaults.FastSurfaceReadSpacingMm),
			Count = defaults.MaxPoints,
			Offset = UnitConversion.ToInternalMillimeters(defaults.FastSurfaceEdgeClearanceMm),
			SamplePitch = UnitConversion.ToInternalMillimeters(Math.Max(defaults.SurfaceMinPointSpacingMm, 1.0)),
			Padding = kind == SurfaceKind.Floor ? UnitConversion.ToInternalMillimeters(defaults.FastSurfaceFloorBandMm) : heightStride,
			FallbackPreset = defaults.FastSurfacePreset,
		};
	}

	/// <summary>
	/// Fits the surface to the ground of the scan inside the outline: the ground is found with the
	/// preset's terrain values (Auto picks the preset from the ground), then grids ever finer are
	/// laid over it, each node at the ground's mean height around it, until one comes within the
	/// tolerance or the next would pass the point budget.
	/// </summary>
	public static SurfaceRequest FitSurface(PointCloudJob job, FitSettings defaults, string preset, double toleranceMm, int pointBudget)
	{
		List<XYZ> boundary = job.Batch.Boundary();
		// Fewer than three points cannot enclose an area for IsInside or the grid.
		if (boundary.Count < 3)
		{
			throw new UtilityException("The " + job.SurfaceKind.ToString().ToLowerInvariant() + " has no boundary to fit inside.");
		}
		List<XYZ> scanned = ReadScan(job, boundary);
		if (scanned.Count == 0)
		{
			throw new UtilityException("No scan points over the " + job.SurfaceKind.ToString().ToLowerInvariant() + ": is the point cloud visible there?");
		}
		string used = TerrainPresets.NormalizeTerrain(preset);
		TerrainChoice choice = null;
		// Auto first finds the ground with Urban values, and ChooseTerrain judges that report. The
		// ground is searched again only when the choice is not Urban; otherwise the first report
		// is reused.
		global::Geometry.FilterReport scan = FindGround(scanned, used == TerrainPresets.AutoPreset ? TerrainPresets.UrbanPreset : used, defaults);
		if (used == TerrainPresets.AutoPreset)
		{
			choice = ChooseTerrain(scan, out used);
			if (used != TerrainPresets.UrbanPreset)
			{
				scan = FindGround(scanned, used, defaults);
			}
		}
		if (scan.GroundSamples.Count < 3)
		{
			throw new UtilityException(string.Format("{0}: the {1} preset found no ground in the {2} scan point(s).", label, used, scanned.Count));
		}
		// FindGround works on metre coordinates, and ToModel converts the ground samples back for
		// the fit, which uses the boundary's internal units.
		List<XYZ> ground = scan.GroundSamples.Select(PipeFitPicker.ToModel).ToList();
		double tolerance = UnitConversion.ToInternalMillimeters(toleranceMm);
		// The larger of the outline's X and Y extents, so the grid covers both directions.
		double width = Math.Max(boundary.Max(p => p.X) - boundary.Min(p => p.X), boundary.Max(p => p.Y) - boundary.Min(p => p.Y));
		List<GridFit> grids = new();
		// The spacing halves on each step, so grids run from coarse to fine, and the choices below
		// rely on that order. For example, width 64 with pitch 1 gives spacings 32, 16, 8, 4, 2
		// and 1, whose estimated 66 columns stay within the limits. If width / 2 is already below
		// the pitch, a single grid at spacing width is used instead.
		for (double spacing = width / 2; spacing >= job.SamplePitch; spacing /= 2)
		{
			if ((width / spacing + 2) > maxGridCols || Math.Pow(width / spacing + 2, 2) > MAX_GRID_CELLS)
			{
				break;
			}
			grids.Add(FitGrid(job, boundary, ground, spacing));
		}
		if (grids.Count == 0)
		{
			grids.Add(FitGrid(job, boundary, ground, width));
		}
		List<GridFit> affordable = grids.Where(grid => grid.Count <= pointBudget).ToList();
		// Picks the coarsest affordable grid that meets the tolerance. Failing that, it takes the
		// finest affordable grid, and failing that, the coarsest grid even though it is over
		// budget.
		GridFit best = affordable.FirstOrDefault(grid => grid.MaxError <= tolerance) ?? affordable.LastOrDefault() ?? grids[0];
		GridFit detailed = grids.LastOrDefault(grid => grid.Count <= DensityPresets.GetPointBudget(DensityPresets.DetailedDensity, defaults)) ?? grids[0];
		SurfaceRequest result = new()
		{
			Host = job.SourceElement,
			Kind = job.SurfaceKind,
			Terrain = preset,
			Label = used,
			MaxPoints = pointBudget,
			Density = best.Count,
			Scan = scan,
			AutoChoice = choice,
			Fit = new SurfaceFit
			{
				MaxError = best.MaxError,
				AverageError = best.AverageError,
				LimitReached = best.MaxError > tolerance,
				NeededPoints = grids.FirstOrDefault(grid => grid.MaxError <= tolerance)?.Count ?? 0,
				RangeTop = grids.Max(grid => grid.Count),
				DetailedPoints = detailed.Count,
				DetailedError = detailed.MaxError,
			},
		};
		// Only slope, window and threshold are stored on the request; the slope band is dropped.
		TerrainPresets.GetTerrainParameters(used, defaults, out double slope, out double windowM, out double thresholdMm, out double slopeBandM);
		result.Slope = slope;
		result.Window = windowM;
		result.Threshold = thresholdMm;
		result.Corners.AddRange(best.Corners);
		result.InsidePoints.AddRange(best.Inside);
		result.Outlines.AddRange(job.Batch.Openings());
		Log.Info(string.Format("{0}: preset {1}, {2} scan point(s), {3} ground; grid {4:0} mm: {5} point(s), within {6:0} mm", label, used, scanned.Count, ground.Count, UnitConversion.FromInternalMillimeters(best.Spacing), best.Count, UnitConversion.FromInternalMillimeters(best.MaxError)));
		return result;
	}

	/// <summary>
	/// A grid's corners, inside nodes and errors; Count is the number of points it would send to
	/// the element.
	/// </summary>
	private sealed class GridFit
	{
		public double Spacing;
		public List<XYZ> Corners = new();
		public List<XYZ> Inside = new();
		public double MaxError;
		public double AverageError;
		public int Count => Corners.Count + Inside.Count;
	}

	/// <summary>
	/// The clouds' points over the outline (seen from above), within the job's padding of the
	/// outline's mean height.
	/// </summary>
	private static List<XYZ> ReadScan(PointCloudJob job, List<XYZ> boundary)
	{
		double middle = boundary.Average(p => p.Z);
		XYZ min = new(boundary.Min(p => p.X), boundary.Min(p => p.Y), middle - job.Padding);
		XYZ max = new(boundary.Max(p => p.X), boundary.Max(p => p.Y), middle + job.Padding);
		List<XYZ> points = new();
		foreach (PointCloudInstance cloud in job.Instances)
		{
			Transform toModel = cloud.GetTransform();
			Transform toCloud = toModel.Inverse;
			List<Plane> planes = new();
			foreach (XYZ axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
			{
				planes.Add(Plane.CreateByNormalAndOrigin(toCloud.OfVector(axis), toCloud.OfPoint(min)));
				planes.Add(Plane.CreateByNormalAndOrigin(toCloud.OfVector(axis.Negate()), toCloud.OfPoint(max)));
			}
			foreach (Autodesk.Revit.DB.PointClouds.CloudPoint cloudPoint in cloud.GetPoints(Autodesk.Revit.DB.PointClouds.PointCloudFilterFactory.CreateMultiPlaneFilter(planes), job.Spacing, job.Count))
			{
				XYZ point = toModel.OfPoint(new XYZ(cloudPoint.X, cloudPoint.Y, cloudPoint.Z));
				if (IsInside(boundary, point))
				{
					points.Add(point);
				}
			}
		}
		return points;
	}

	private static global::Geometry.FilterReport FindGround(List<XYZ> scanned, string preset, FitSettings defaults)
	{
		TerrainPresets.GetTerrainParameters(preset, defaults, out double slope, out double windowM, out double thresholdMm, out double slopeBandM);
		// The clusterer takes metres: cell size and spike height are converted from millimetres,
		// and the slope band is already in metres.
		global::Geometry.FilterOptions options = new(1.0)
		{
			CellSizeRatio = defaults.FastSurfaceCellMm / 1000.0,
			SlopeTolerance = slope,
			MaxWindowSize = windowM,
			SpikeHeight = thresholdMm / 1000.0,
			StepHeight = slopeBandM,
		};
		return global::Geometry.DensityClusterer.Cluster(scanned.Select(PipeFitPicker.ToMetres).ToList(), options);
	}

	/// <summary>
	/// Auto's choice from the ground found with the Urban values: steep ground is Slope, a scan
	/// mostly above the ground is Trees, ground level within 50 mm is Flat, the rest Urban.
	/// </summary>
	private static TerrainChoice ChooseTerrain(global::Geometry.FilterReport scan, out string preset)
	{
		List<Vector3D> ground = scan.GroundSamples;
		// The share of scanned points that are not ground; an empty scan counts as 0.
		double above = scan.TotalPoints > 0 ? 1.0 - (double)scan.GroundPoints / scan.TotalPoints : 0;
		double grade = 0, spread = 0;
		if (ground.Count >= 3)
		{
			// least squares plane z = a x + b y + c, about the samples' centre
			double mx = ground.Average(p => p.X), my = ground.Average(p => p.Y), mz = ground.Average(p => p.Z);
			double sxx = ground.Sum(p => (p.X - mx) * (p.X - mx)), syy = ground.Sum(p => (p.Y - my) * (p.Y - my)), sxy = ground.Sum(p => (p.X - mx) * (p.Y - my));
			double sxz = ground.Sum(p => (p.X - mx) * (p.Z - mz)), syz = ground.Sum(p => (p.Y - my) * (p.Z - mz));
			// A near-zero determinant means the samples line up in plan; the plane is then taken
			// as level, with a = b = 0.
			double determinant = sxx * syy - sxy * sxy;
			double a = Math.Abs(determinant) > 1e-12 ? (sxz * syy - syz * sxy) / determinant : 0;
			double b = Math.Abs(determinant) > 1e-12 ? (syz * sxx - sxz * sxy) / determinant : 0;
			grade = Math.Sqrt(a * a + b * b);
			spread = Math.Sqrt(ground.Average(p => Math.Pow(p.Z - mz - a * (p.X - mx) - b * (p.Y - my), 2)));
		}
		if (grade > 0.2)
		{
			preset = TerrainPresets.SlopePreset;
			return new TerrainChoice { Reason = string.Format("the ground falls {0:0}% across the area", grade * 100) };
		}
		if (above > 0.3)
		{
			preset = TerrainPresets.TreesPreset;
			return new TerrainChoice { Reason = string.Format("{0:0}% of the scan stands above the ground", above * 100) };
		}
		if (spread < 0.05)
		{
			preset = TerrainPresets.FlatPreset;
			return new TerrainChoice { Reason = string.Format("the ground is even within {0:0} mm", spread * 1000) };
		}
		preset = TerrainPresets.UrbanPreset;
		return new TerrainChoice { Reason = string.Format("uneven ground ({0:0} mm) with few objects", spread * 1000) };
	}

	/// <summary>
	/// A grid of the given spacing over the outline, each node at the mean height of the ground
	/// nearest it (a node with none takes its neighbours'); the surface is the grid's triangles.
	/// The corners are the outline's points on it, the inside points the nodes inside the outline
	/// and its openings' outside, at least the job's offset from the edges.
	/// </summary>
	private static GridFit FitGrid(PointCloudJob job, List<XYZ> boundary, List<XYZ> ground, double spacing)
	{
		double minX = boundary.Min(p => p.X), minY = boundary.Min(p => p.Y);
		int columns = Math.Max(2, (int)Math.Ceiling((boundary.Max(p => p.X) - minX) / spacing) + 1);
		int rows = Math.Max(2, (int)Math.Ceiling((boundary.Max(p => p.Y) - minY) / spacing) + 1);
		double[] heights = new double[columns * rows];
		int[] counts = new int[columns * rows];
		foreach (XYZ point in ground)
		{
			int column = Math.Clamp((int)Math.Round((point.X - minX) / spacing), 0, columns - 1);
			int row = Math.Clamp((int)Math.Round((point.Y - minY) / spacing), 0, rows - 1);
			heights[row * columns + column] += point.Z;
			counts[row * columns + column]++;
		}
		for (int node = 0; node < heights.Length; node++)
		{
			heights[node] = counts[node] > 0 ? heights[node] / counts[node] : double.NaN;
		}
		// empty nodes take the mean of their filled neighbours, pass after pass
		for (int pass = 0; pass < columns + rows && heights.Any(double.IsNaN); pass++)
		{
			// Each pass reads only the previous pass's heights, so a gap is filled inward one node
			// per pass. The limit of columns + rows passes covers the longest four-neighbour path
			// across the grid.
			double[] next = (double[])heights.Clone();
			for (int node = 0; node < heights.Length; node++)
			{
				if (!double.IsNaN(heights[node]))
				{
					continue;
				}
				int column = node % columns, row = node / columns;
				List<double> around = new();
				foreach ((int dc, int dr) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
				{
					if (column + dc >= 0 && column + dc < columns && row + dr >= 0 && row + dr < rows && !double.IsNaN(heights[(row + dr) * columns + column + dc]))
					{
						around.Add(heights[(row + dr) * columns + column + dc]);
					}
				}
				next[node] = around.Count > 0 ? around.Average() : double.NaN;
			}
			heights = next;
		}
		// Interpolates on two triangles per cell, split on the diagonal from node (i+1, j) to node
		// (i, j+1). The cell index is clamped, so points on or beyond the last row or column use
		// the last cell. For example, fu = 0.75 and fv = 0.5 sum to 1.25, so the upper triangle
		// from h11 is used.
		double Height(double x, double y)
		{
			double u = (x - minX) / spacing, v = (y - minY) / spacing;
			int i = Math.Clamp((int)Math.Floor(u), 0, columns - 2), j = Math.Clamp((int)Math.Floor(v), 0, rows - 2);
			double fu = u - i, fv = v - j;
			double h00 = heights[j * columns + i], h10 = heights[j * columns + i + 1], h01 = heights[(j + 1) * columns + i], h11 = heights[(j + 1) * columns + i + 1];
			return fu + fv <= 1 ? h00 + fu * (h10 - h00) + fv * (h01 - h00) : h11 + (1 - fu) * (h01 - h11) + (1 - fv) * (h10 - h11);
		}
		GridFit fit = new() { Spacing = spacing };
		fit.Corners.AddRange(boundary.Select(p => new XYZ(p.X, p.Y, Height(p.X, p.Y))));
		for (int node = 0; node < heights.Length; node++)
		{
			XYZ point = new(minX + node % columns * spacing, minY + node / columns * spacing, heights[node]);
			// A node is kept only if it is inside the boundary, outside every opening, and more
			// than Offset from the boundary's edges and from every opening's edges.
			if (IsInside(boundary, point) && !job.Batch.Openings().Any(opening => IsInside(opening, point))
				&& EdgeDistance(boundary, point) > job.Offset && job.Batch.Openings().All(opening => EdgeDistance(opening, point) > job.Offset))
			{
				fit.Inside.Add(point);
			}
		}
		// Only ground points inside the boundary count toward the errors, and Z plays no part in
		// the inside test.
		List<double> errors = ground.Where(p => IsInside(boundary, p)).Select(p => Math.Abs(p.Z - Height(p.X, p.Y))).ToList();
		fit.MaxError = errors.Count > 0 ? errors.Max() : 0;
		fit.AverageError = errors.Count > 0 ? errors.Average() : 0;
		return fit;
	}

	/// <summary>
	/// Whether the point lies inside the ring, seen from above (even-odd rule).
	/// </summary>
	private static bool IsInside(IList<XYZ> ring, XYZ point)
	{
		// The ray-crossing test only counts edges that straddle the point's Y, so horizontal edges
		// never reach the division.
		bool inside = false;
		for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
		{
			if ((ring[i].Y > point.Y) != (ring[j].Y > point.Y)
				&& point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
			{
				inside = !inside;
			}
		}
		return inside;
	}

	/// <summary>
	/// The smallest plan distance from the point to any edge, including the closing edge from the
	/// last vertex to the first. Clamping t keeps the nearest point on the segment, and a
	/// zero-length edge measures to its start.
	/// </summary>
	private static double EdgeDistance(IList<XYZ> ring, XYZ point)
	{
		double best = double.MaxValue;
		for (int i = 0; i < ring.Count; i++)
		{
			XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
			XYZ along = new(b.X - a.X, b.Y - a.Y, 0);
			double length = along.DotProduct(along);
			double t = length > 0 ? Math.Clamp(new XYZ(point.X - a.X, point.Y - a.Y, 0).DotProduct(along) / length, 0, 1) : 0;
			best = Math.Min(best, PlanarDistance(point, a + along * t));
		}
		return best;
	}

	/// <summary>
	/// Shapes a floor, roof or Toposolid to the request in place, keeping its boundary: made flat,
	/// lifted to the lowest point, then its slab shape set through the corners and inside points.
	/// </summary>
	internal static void ApplyShape(Document document, Element element, SurfaceRequest req, FitSettings defaults, FailureHandler failures)
	{
		PointSet points = BuildPointSet(req);
		string kind = req.Kind.ToString().ToLowerInvariant();
		// The check runs before any transaction is opened, so an element that cannot be shaped
		// throws without changes.
		if (SurfaceEditor.GetSlabShapeEditor(element) == null)
		{
			throw new UtilityException("This " + kind + " cannot be shaped (no Modify Sub Elements). Nothing was changed.");
		}
		using (Transaction transaction = new(document, "Fast Surface: shape"))
		{
			// The handler is attached before Start so that it handles this transaction's failures;
			// its LastError feeds the message on a refused commit.
			failures.Attach(transaction);
			transaction.Start();
			SlabShapeEditor flat = SurfaceEditor.GetSlabShapeEditor(element);
			if (flat.IsEnabled)
			{
				flat.ResetSlabShape();
			}
			// The regeneration makes the reset shape take effect before the elevation and vertices
			// are set. The editor is fetched again afterwards instead of reusing flat.
			document.Regenerate();
			double baseElevation = points.GetBaseElevation();
			// Floors use their height-above-level parameter and Toposolids theirs; any other
			// element, such as a roof, uses the roof level offset.
			SurfaceBuilder.SetElevation(document, element, baseElevation, element is Floor ? BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM : element is Toposolid ? BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM : BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
			SlabShapeEditor editor = SurfaceEditor.GetSlabShapeEditor(element);
			SurfaceBuilder.ShapeSlabVertices(document, element, editor, points, baseElevation);
			document.Regenerate();
			SurfaceEditor.ApplyVertexElevations(document, editor, points, baseElevation);
			if (transaction.Commit() != TransactionStatus.Committed)
			{
				throw new UtilityException("Revit refused the " + kind + "'s new shape: " + (failures.LastError ?? "unknown reason") + " Nothing was changed.");
			}
		}
		Log.Info(string.Format("{0}: {1} id {2} shaped through {3} point(s)", label, kind, RevitHelpers.GetIdValue(element.Id), points.GetPoints().Count));
	}

	/// <summary>
	/// Horizontal distance only; Z is ignored.
	/// </summary>
	private static double PlanarDistance(XYZ first, XYZ second)
	{
		return Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));
	}
}
