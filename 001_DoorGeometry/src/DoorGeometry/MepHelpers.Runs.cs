using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;
using FitConfig = BoxFitting.FitConfig;
using PipeFitter = BoxFitting.PipeFitter;
using RectFitOptions = Geometry.RectFitOptions;
using RectFitter = Geometry.RectFitter;

namespace DoorGeometry;

// The MEP tools' runs: followed and measured on the scan by TormeTia.Core, sized, and created.
public static partial class MepHelpers
{
	/// <summary>Fewer scan points than this around a Fast click give no direction to follow.</summary>
	private const int MinFollowPoints = 30;

	/// <summary>A run measured on the scan: its axis ends, its outside size and, for rectangular runs, the directions of its sides.</summary>
	public sealed class MeasuredRun
	{
		public XYZ Start;
		public XYZ End;
		public double Diameter;
		public double Width;
		public double Height;
		public XYZ WidthDirection;
		public XYZ HeightDirection;
		public bool HeightAssumed;
		public string StartStop;
		public string EndStop;
	}

	public static bool IsRound(MepKind kind) => kind == MepKind.Pipe || kind == MepKind.RoundDuct || kind == MepKind.Conduit;

	/// <summary>The click loop of the Fast (one click, followed both ways) and Pick to (two clicks) tools: each click gives one run, created at once; a click that fits nothing is told and the loop goes on; Esc ends it.</summary>
	public static Result RunClicks(UIDocument uidoc, MepKind kind, FitSettings settings, string title, bool fast)
	{
		Document doc = uidoc.Document;
		List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(doc, uidoc.ActiveView);
		if (clouds.Count == 0)
			throw new UtilityException(title + ": this view shows no point cloud. Open a view that shows the scan.");
		// Checked before the first click, so a project without the types stops at once.
		FittingType.CreateForKind(doc, kind);
		PointSampler sampler = PipeFitPicker.CreateSampler(clouds, settings);
		string subject = GetMepKindLabel(kind).ToLowerInvariant();
		int made = 0;
		using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uidoc, clouds, settings))
		{
			while (true)
			{
				MeasuredRun run;
				try
				{
					if (fast)
						run = TraceRun(sampler, kind, PipeFitPicker.PickFitPoint(uidoc, clouds, settings, title + "  ·  Click on a " + subject + " (Esc to stop)", 1, session), settings);
					else
					{
						PipeFitResult picks = PipeFitPicker.FitPipeSegment(uidoc, clouds, settings, null, title, subject, session);
						run = MeasureRun(sampler, kind, picks.StartPoint(), picks.EndPoint(), settings);
					}
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					// The run options panel's Esc with another size for the last run: the size is taken and
					// picking goes on. A plain Esc ends the tool.
					if (!RunPanelState.TryApplyPendingSize(doc, out string outcome))
						break;
					Log.Info(title + ": run options panel: " + outcome);
					continue;
				}
				catch (UtilityException ex)
				{
					// A click that fits nothing ends only that click.
					Log.Info(title + ": " + ex.Message);
					TaskDialog.Show(title, ex.Message);
					continue;
				}
				FittingType fittingType = FittingType.CreateForKind(doc, kind);
				MEPCurve curve = CreateRun(doc, kind, fittingType, run, settings, title);
				// Only the run options panel shows the last run; it is open only when Settings ask for it.
				if (settings.ChooseMepOptions)
					RunPanelState.RecordLastRun(doc, curve, kind, IsRound(kind) ? [curve.Diameter] : [curve.Width, curve.Height], fittingType);
				made++;
			}
		}
		Log.Info(string.Format("{0}: {1} created", title, made));
		return Result.Succeeded;
	}

	/// <summary>Fast: follows the run from the click, then measures it between the ends found.</summary>
	public static MeasuredRun TraceRun(PointSampler sampler, MepKind kind, XYZ click, FitSettings settings)
	{
		FittingOptions options = new FittingOptions(settings, kind);
		Vector3D seed = PipeFitPicker.ToMetres(click);
		double seedRadius = options.SeedRadiusMm / 1000.0;
		IReadOnlyList<Vector3D> near = sampler(seed, seed, seedRadius);
		if (near.Count < MinFollowPoints)
			throw new UtilityException(string.Format("{0} not found: {1} scan points within {2:0} mm of the click (TOO_FEW_POINTS). Click on the scan of one {3}.", GetMepKindLabel(kind), near.Count, options.SeedRadiusMm, GetMepKindLabel(kind).ToLowerInvariant()));
		double half = options.MaxLengthMm / 2000.0;
		Vector3D centre;
		Vector3D axis;
		List<double> offsets;
		while (true)
		{
			centre = Vector3D.Centroid(near);
			axis = MainDirection(near, centre);
			offsets = near.Select(p => ((p - centre) - axis * (p - centre).Dot(axis)).Length()).OrderBy(d => d).ToList();
			// A section wider than the seed radius (the bottom of a wide tray or duct) spreads the points as
			// far across as along, and the axis may lie across: they are read again twice as far out until
			// the run reaches farther than its section (or half the maximum length).
			if (2 * offsets[(int)(0.95 * (offsets.Count - 1))] <= seedRadius || seedRadius >= half)
				break;
			seedRadius *= 2;
			near = sampler(seed, seed, seedRadius);
		}
		// The section's reach around the axis (95th percentile of the points' distances, with a
		// margin): a slab or wall farther off does not carry the run on.
		double reach = offsets[(int)(0.95 * (offsets.Count - 1))] * 1.2 + 0.01;
		// Followed and measured on the line through the click, as Pick to's clicks are: a run beside
		// it or a slab above pulls the centroid off the clicked run.
		centre += (seed - centre) - axis * (seed - centre).Dot(axis);
		double step = Math.Max(2 * reach, 0.05);
		// A step with fewer points than this share of the seed's density is a thin stretch: left out at the ends.
		double thin = Math.Max(2, near.Count * step / (2 * seedRadius) * options.ThinEndPercent / 100.0);
		double gap = options.MaxGapMm / 1000.0;
		double[] reached = new double[2];
		string[] stops = new string[2];
		for (int side = 0; side < 2; side++)
		{
			Vector3D way = side == 0 ? axis : -axis;
			double done = 0;
			stops[side] = "maximum length";
			for (double t = 0; t < half; t += step)
			{
				double next = Math.Min(t + step, half);
				if (sampler(centre + way * t, centre + way * next, reach).Count >= thin)
					done = next;
				else if (next - done > gap)
				{
					stops[side] = "the surface stops";
					break;
				}
			}
			reached[side] = done;
		}
		MeasuredRun run = MeasureRun(sampler, kind, PipeFitPicker.ToModel(centre - axis * reached[1]), PipeFitPicker.ToModel(centre + axis * reached[0]), settings);
		run.StartStop = stops[1];
		run.EndStop = stops[0];
		return run;
	}

	/// <summary>The main direction of the points (power iteration on their covariance).</summary>
	private static Vector3D MainDirection(IReadOnlyList<Vector3D> points, Vector3D centre)
	{
		double[,] c = new double[3, 3];
		foreach (Vector3D p in points)
		{
			double[] d = { p.X - centre.X, p.Y - centre.Y, p.Z - centre.Z };
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++)
					c[i, j] += d[i] * d[j];
		}
		Vector3D v = c[0, 0] >= c[1, 1] && c[0, 0] >= c[2, 2] ? Vector3D.UnitX() : c[1, 1] >= c[2, 2] ? Vector3D.UnitY() : Vector3D.UnitZ;
		for (int n = 0; n < 60; n++)
			v = new Vector3D(c[0, 0] * v.X + c[0, 1] * v.Y + c[0, 2] * v.Z, c[1, 0] * v.X + c[1, 1] * v.Y + c[1, 2] * v.Z, c[2, 0] * v.X + c[2, 1] * v.Y + c[2, 2] * v.Z).Normalized();
		return v;
	}

	/// <summary>Fits the kind's section between two points on the scan: TormeTia.Core's PipeFitter for round runs, RectFitter for ducts and trays. Throws with the fitter's reasons when it refuses.</summary>
	public static MeasuredRun MeasureRun(PointSampler sampler, MepKind kind, XYZ start, XYZ end, FitSettings settings)
	{
		Vector3D a = PipeFitPicker.ToMetres(start);
		Vector3D b = PipeFitPicker.ToMetres(end);
		double radius = FitSearch.GetSearchRadiusMeters(kind, settings);
		string reasons;
		if (IsRound(kind))
		{
			FitConfig config = new FitConfig { EndExtension = settings.PipeEndExtensionMm / 1000.0 };
			// Zero radii take the defaults of Settings: 1200 mm for round ducts, 200 mm for conduits.
			config.CorridorRadius = kind == MepKind.Pipe ? settings.PipeCorridorRadiusMm / 1000.0 : radius > 0 ? radius : kind == MepKind.Conduit ? 0.2 : 1.2;
			if (kind != MepKind.Pipe)
				config.MaxRadius = config.CorridorRadius;
			var report = PipeFitter.FitPipe(sampler(a, b, config.CorridorRadius + config.EndExtension), a, b, config);
			if (report.Status == "ok")
				return new MeasuredRun { Start = ToModel(report.Pipe.Start), End = ToModel(report.Pipe.End), Diameter = UnitConversion.ToInternalMeters(report.Pipe.Diameter) };
			reasons = string.Join(", ", report.Reasons);
		}
		else
		{
			// Trays are open profiles whose rails may be missing: their height then falls back to the set one.
			RectFitOptions options = kind == MepKind.CableTray ? RectFitOptions.CreateDefault() : RectFitOptions.Create();
			if (kind == MepKind.CableTray)
				options.AssumedHeight = settings.CableTrayAssumedHeightMm / 1000.0;
			if (radius > 0)
				options.ReadRadius = radius;
			var result = RectFitter.FitRectangle(r => sampler(a, b, r), a, b, options);
			if (result.IsOk)
				return new MeasuredRun
				{
					Start = ToModel(result.Profile.Start),
					End = ToModel(result.Profile.End),
					Width = UnitConversion.ToInternalMeters(result.Profile.Width),
					Height = UnitConversion.ToInternalMeters(result.Profile.Height),
					WidthDirection = new XYZ(result.Profile.WidthDirection[0], result.Profile.WidthDirection[1], result.Profile.WidthDirection[2]),
					HeightDirection = new XYZ(result.Profile.HeightDirection[0], result.Profile.HeightDirection[1], result.Profile.HeightDirection[2]),
					HeightAssumed = result.Diagnostics.Edges != null && result.Diagnostics.Edges.Contains("assumed"),
				};
			reasons = string.Join(", ", result.Reasons);
		}
		throw new UtilityException(string.Format("{0} not fitted ({1}). Click on the scan of one {2}, where its surface shows.", GetMepKindLabel(kind), reasons, GetMepKindLabel(kind).ToLowerInvariant()));
	}

	private static XYZ ToModel(double[] metres)
	{
		return PipeFitPicker.ToModel(new Vector3D(metres[0], metres[1], metres[2]));
	}

	/// <summary>The sizes a run of the kind and type can take, as (size to set, outside size) pairs in internal units.</summary>
	internal static List<KeyValuePair<double, double>> GetSizes(Document doc, MepKind kind, ElementType type)
	{
		List<KeyValuePair<double, double>> sizes = new List<KeyValuePair<double, double>>();
		switch (kind)
		{
		case MepKind.Pipe:
			RoutingPreferenceManager routing = (type as PipeType)?.RoutingPreferenceManager;
			if (routing != null && routing.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments) > 0
				&& doc.GetElement(routing.GetRule(RoutingPreferenceRuleGroupType.Segments, 0).MEPPartId) is PipeSegment segment)
			{
				foreach (MEPSize size in segment.GetSizes())
					sizes.Add(new KeyValuePair<double, double>(size.NominalDiameter, size.OuterDiameter));
			}
			break;
		case MepKind.RoundDuct:
		case MepKind.RectangularDuct:
			foreach (double size in GetDuctNominalDiameters(doc, kind == MepKind.RoundDuct ? DuctShape.Round : DuctShape.Rectangular))
				sizes.Add(new KeyValuePair<double, double>(size, size));
			break;
		case MepKind.Conduit:
			// The sizes of the type's standard, or of every standard when the type names none.
			string standard = type.get_Parameter(BuiltInParameter.RBS_CONDUIT_STANDARD_TYPE_PARAM)?.AsValueString();
			foreach (KeyValuePair<string, ConduitSizes> entry in ConduitSizeSettings.GetConduitSizeSettings(doc))
			{
				if (standard != null && entry.Key != standard)
					continue;
				foreach (ConduitSize size in entry.Value)
					sizes.Add(new KeyValuePair<double, double>(size.NominalDiameter, size.OuterDiameter));
			}
			break;
		default:
			foreach (MEPSize size in CableTraySizes.GetCableTraySizes(doc))
				sizes.Add(new KeyValuePair<double, double>(size.NominalDiameter, size.NominalDiameter));
			break;
		}
		return sizes;
	}

	/// <summary>The size for a measured outside size, as Settings say: a project size when one is close (always the nearest one with ExistingOnly), otherwise the measurement rounded to the step.</summary>
	public static FormatSlots ChooseSize(Document doc, MepKind kind, List<KeyValuePair<double, double>> sizes, double measured, FitSettings settings)
	{
		FittingOptions options = new FittingOptions(settings, kind);
		string mode = options.SizeMode;
		bool exact = mode == PipeSizeRule.ExactMode;
		double tolerance;
		double step;
		if (kind == MepKind.Pipe)
		{
			PipeSizeRule rule = PipeSizeRule.Create(settings, doc);
			tolerance = Math.Max(rule.MatchToleranceMm, measured * rule.RoundTolerancePercent / 100.0);
			step = rule.RoundStepMm;
		}
		else
		{
			tolerance = UnitConversion.ToInternalMillimeters(exact ? options.ExactSizeMatchMm : options.SizeMatchToleranceMm);
			step = UnitConversion.IsImperialSpec(doc, UnitConversion.GetSizeSpec(kind))
				? UnitConversion.ToInternalInches(exact ? options.ExactSizeStepInches : options.SizeStepInches)
				: UnitConversion.ToInternalMillimeters(exact ? options.ExactSizeStepMm : options.SizeStepMm);
		}
		if (sizes.Count > 0)
		{
			KeyValuePair<double, double> nearest = sizes.OrderBy(s => Math.Abs(s.Value - measured)).First();
			if (mode == PipeSizeRule.ExistingOnlyMode || Math.Abs(nearest.Value - measured) <= tolerance)
				return new FormatSlots(true, nearest.Key, measured);
		}
		return new FormatSlots(false, Math.Max(1, Math.Round(measured / step)) * step, measured);
	}

	private static BuiltInParameter[] SizeParameters(MepKind kind)
	{
		return kind switch
		{
			MepKind.Pipe => [BuiltInParameter.RBS_PIPE_DIAMETER_PARAM],
			MepKind.RoundDuct => [BuiltInParameter.RBS_CURVE_DIAMETER_PARAM],
			MepKind.Conduit => [BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM],
			MepKind.CableTray => [BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM],
			_ => [BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM],
		};
	}

	/// <summary>Creates the measured run with the type and system given, sized as Settings (or the run options panel) say, on its level, turned to the scanned sides; one Undo.</summary>
	public static MEPCurve CreateRun(Document doc, MepKind kind, FittingType fittingType, MeasuredRun run, FitSettings settings, string title, bool asMeasured = false)
	{
		List<KeyValuePair<double, double>> sizes = GetSizes(doc, kind, fittingType.ElementType);
		double[] measured = IsRound(kind) ? [run.Diameter] : [run.Width, run.Height];
		double[] chosen = (double[])measured.Clone();
		for (int i = 0; i < measured.Length && !asMeasured; i++)
		{
			FormatSlots slots = ChooseSize(doc, kind, sizes, measured[i], settings);
			LogSizeChoice(title, slots);
			chosen[i] = slots.Size;
		}
		// A size fixed in the panel wins over the scan.
		if (IsRound(kind) && RunPanelState.GetFixedDiameter > 0)
			chosen = [RunPanelState.GetFixedDiameter];
		else if (!IsRound(kind) && RunPanelState.GetFixedWidth > 0)
			chosen = [RunPanelState.GetFixedWidth, RunPanelState.GetFixedHeight > 0 ? RunPanelState.GetFixedHeight : chosen[1]];
		MEPCurve curve;
		using (Transaction tx = new Transaction(doc, "TormeTia: " + title))
		{
			tx.Start();
			ElementId levelId = RunPanelState.ResolveLevel(doc, Math.Min(run.Start.Z, run.End.Z)).Id;
			ElementId typeId = fittingType.ElementType.Id;
			curve = kind switch
			{
				MepKind.Pipe => Pipe.Create(doc, fittingType.SystemType.TypeId, typeId, levelId, run.Start, run.End),
				MepKind.RoundDuct or MepKind.RectangularDuct => Duct.Create(doc, fittingType.SystemType.TypeId, typeId, levelId, run.Start, run.End),
				MepKind.Conduit => Conduit.Create(doc, typeId, run.Start, run.End, levelId),
				_ => CableTray.Create(doc, typeId, run.Start, run.End, levelId),
			};
			BuiltInParameter[] parameters = SizeParameters(kind);
			for (int i = 0; i < parameters.Length; i++)
				SetSizeParameter(curve, parameters[i], chosen[i]);
			if (run.WidthDirection != null)
			{
				// Turned about its axis from Revit's default (width level) to the scanned width direction.
				XYZ axis = (run.End - run.Start).Normalize();
				XYZ level = XYZ.BasisZ.CrossProduct(axis);
				if (level.GetLength() > 1e-6)
				{
					level = level.Normalize();
					double angle = Math.Atan2(level.CrossProduct(run.WidthDirection).DotProduct(axis), level.DotProduct(run.WidthDirection));
					// Width directions are the same either way round.
					if (angle > Math.PI / 2) angle -= Math.PI;
					if (angle < -Math.PI / 2) angle += Math.PI;
					if (Math.Abs(angle) > 1e-3)
						ElementTransformUtils.RotateElement(doc, curve.Id, Line.CreateBound(run.Start, run.End), angle);
				}
			}
			RunPanelState.ApplyCommentsAndMark(curve);
			tx.Commit();
		}
		Log.Info(string.Format("{0}: {1} {2} created, {3:0} mm long{4}", title, GetMepKindLabel(kind), RevitHelpers.GetIdValue(curve.Id), UnitConversion.FromInternalMillimeters(run.Start.DistanceTo(run.End)), run.HeightAssumed ? FitSearch.HeightAssumedNote : ""));
		return curve;
	}

	/// <summary>Joins two runs with an elbow at their ends nearest the given points, or, when teeAt is given, with a tee: the main (a) is split there and the branch (b) joined. Null when done, else why not.</summary>
	internal static string JoinRuns(Document doc, MEPCurve a, MEPCurve b, XYZ nearA, XYZ nearB, XYZ teeAt)
	{
		using (Transaction tx = new Transaction(doc, "TormeTia: join"))
		{
			tx.Start();
			try
			{
				if (teeAt == null)
					doc.Create.NewElbowFitting(NearestEnd(a, nearA), NearestEnd(b, nearB));
				else
				{
					ElementId part = a is Pipe ? PlumbingUtils.BreakCurve(doc, a.Id, teeAt) : a is Duct ? MechanicalUtils.BreakCurve(doc, a.Id, teeAt) : null;
					if (part == null)
					{
						tx.RollBack();
						return "tees are made on pipes and ducts only";
					}
					doc.Create.NewTeeFitting(NearestEnd(a, teeAt), NearestEnd((MEPCurve)doc.GetElement(part), teeAt), NearestEnd(b, teeAt));
				}
				tx.Commit();
				return null;
			}
			catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException)
			{
				tx.RollBack();
				return ex.Message;
			}
		}
	}

	private static Connector NearestEnd(MEPCurve curve, XYZ point)
	{
		return curve.ConnectorManager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).OrderBy(c => c.Origin.DistanceTo(point)).First();
	}
}
