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

	public double Slope { get; set; }

	public int Density { get; set; }

	public string Terrain { get; set; }

	public string Label { get; set; }

	public double Window { get; set; }

	public double Threshold { get; set; }

	public int MaxPoints { get; set; }
}

public static class TerrainPresets
{
    public const string AutoPreset = "Auto";

    public const string FlatPreset = "Flat";

    public const string UrbanPreset = "Urban";

    public const string SlopePreset = "Slope";

    public const string TreesPreset = "Trees";

    public const string SettingsPreset = "Settings";

    public static readonly string[] TerrainNames = [AutoPreset, FlatPreset, UrbanPreset, SlopePreset, TreesPreset, SettingsPreset];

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
			// Any pick not listed, including Urban and Auto-like strings that do not match
			// exactly, shows as Urban.
			default:
				return UrbanPreset;
		}
	}

	/// <summary>
	/// Unknown or Auto picks fall to the default branch; only Settings reads its values from the
	/// saved defaults.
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

	/// <summary>
	/// Any name outside TerrainNames, including null, becomes Auto.
	/// </summary>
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

	public static int GetPointBudget(string pres, FitSettings defaults)
	{
		switch (pres)
		{
			case FastDensity:
				return 2000;
			case DetailedDensity:
				return 20000;
			case CustomDensity:
				// A saved maximum of zero or below is raised to 1, so the point budget is always
				// positive.
				return Math.Max(1, defaults.FastSurfaceMaxPoints);
			// Auto and any unrecognised preset share the 10 000-point budget.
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

    private const int maxGridCols = 300;

    private const double MAX_GRID_CELLS = 150000.0;
    private static readonly double heightStride = UnitConversion.ToInternalMeters(15.0);
    private const double maxSlopePercent = 1.5;
    private const long surfaceDepthBound = 1000000L;
    private const int maxSlopeCells = 300;
    private const double maxSlopeMeters = 30.0;
    private static readonly double addPointLimitFt = UnitConversion.ToInternalMillimeters(20.0);

	private static IEnumerable<XYZ> BoxCorners(BoundingBoxXYZ box)
	{
		// A box without a transform is treated as being in model coordinates.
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

	public static string ReshapeSurface(UIDocument uidoc, SurfaceRequest req, FitSettings defaults)
	{
		License.RequireLicense();
		Document document = uidoc.Document;
		Element topoSurface = req.Host;
		string text = req.Kind.ToString().ToLowerInvariant();
		FailureHandler failures = new("Fast Surface");
		Stopwatch stopwatch = Stopwatch.StartNew();
		// Both edits run inside one transaction group so the whole reshape becomes a single undo
		// step, or is rolled back as a whole when any step throws.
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
				// Assimilate merges the inner transactions into the group's one undo entry.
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
			catch (Exception ex2)
			{
				RollBack(transactionGroup);
				Log.LogError(ex2, "Fast Surface");
				throw new UtilityException("Revit could not reshape the " + text + " (" + ex2.Message + "). Nothing was changed.");
			}
		}
		Log.Info(string.Format("Fast Surface timing: apply {0:0} ms", stopwatch.Elapsed.TotalMilliseconds));
		return string.Format("{0} '{1}' (id {2}) reshaped: {3} corners + {4} points inside, within {5} of the scanned ground", text, SurfaceEditor.GetTypeName(topoSurface), RevitHelpers.GetIdValue(topoSurface.Id), req.Corners.Count, req.InsidePoints.Count, LengthUnits.FormatMillimetres(Math.Round(UnitConversion.FromInternalMillimeters(req.D().b())), "0"));
	}

	private static void RollBack(TransactionGroup group)
	{
		// Rolls back only a group still in the Started state, so calling this after the group has
		// already finished or rolled back does nothing.
		if (group.GetStatus() == TransactionStatus.Started)
		{
			group.RollBack();
		}
	}

	private static PointSet BuildPointSet(SurfaceRequest req)
	{
		return BuildPointSet(req.Corners, req.InsidePoints);
	}

	private static PointSet BuildPointSet(IList<XYZ> corners, IList<XYZ> inside)
	{
		// Thins the inside points to roughly 300 by keeping every stride-th one; for example, 1000
		// points give a stride of 3 and keep 334. Corners are always kept.
		int stride = Math.Max(1, inside.Count / 300);
		return new PointSet(corners, inside.Where((point, index) => index % stride == 0).ToList());
	}

	private static void ApplyTopo(Document document, TopographySurface surface, SurfaceRequest req, FailureHandler failures)
	{
		// A target within 5 mm of an existing point re-heights that point instead of adding a new
		// one.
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
					// HashSet.Add is false for a point already re-heighted, so a second target
					// near the same point is added as a new point rather than moving it twice.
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
				// Existing points that no target matched are deleted, so the surface ends up with
				// only the requested points.
				List<XYZ> deleted = existing.Where(point => !reheighted.Contains(point)).ToList();
				if (deleted.Count > 0)
				{
					surface.DeletePoints(deleted);
				}
				Log.Info(string.Format("Fast Surface: toposurface id {0}: {1} point(s) re-heighted, {2} added, {3} deleted", RevitHelpers.GetIdValue(surface.Id), reheighted.Count, added.Count, deleted.Count));
				transaction.Commit();
			}
			editScope.Commit(failures);
			// The edit scope can commit with a failure recorded in the handler instead of
			// throwing, so the recorded error is turned into an exception here, which rolls back
			// the group.
			if (failures.LastError != null)
			{
				throw new UtilityException("Revit refused the new topo points: " + failures.LastError + " Nothing was changed.");
			}
		}
	}

	/// <summary>
	/// Distance in plan only; Z is ignored.
	/// </summary>
	private static double PlanarDistance(XYZ first, XYZ second)
	{
		return Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));
	}
}
