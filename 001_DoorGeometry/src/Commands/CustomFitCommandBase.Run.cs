using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using TormeTia.Core.Fitting;
using TormeTia.Core.Geometry;
using TormeTia.Revit.Infrastructure;

using Accounts;
using App.Commands;
using DoorGeometry;
using WindowGeometry;

namespace Commands
{
	// Custom: two clicks on the near surface, the section measured slice by slice between them, and
	// the user's choice: create it, re-pick, or stop.
	public abstract partial class CustomFitCommandBase
	{
		protected override Result ExecuteCore(UIApplication app)
		{
			UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
			Document document = uidoc.Document;
			MepKind kind = GetMepKind();
			FitSettings settings = FitSettings.Load();
			// Custom Pipe reads the scan at its own spacing (Settings > Pipe): small pipes need fine points.
			if (kind == MepKind.Pipe)
				settings.PointSpacingMm = settings.CustomPipePointSpacingMm;
			List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(document, uidoc.ActiveView);
			if (clouds.Count == 0)
				throw new UtilityException(Title + ": this view shows no point cloud. Open a view that shows the scan.");
			// Checked before the first click, so a project without the types stops at once.
			FittingType.CreateForKind(document, kind);
			PointSampler sampler = PipeFitPicker.CreateSampler(clouds, settings);
			// The run options panel shows each run made and resizes it to another size.
			if (settings.ChooseMepOptions)
				RunPanelState.OpenPanel(app, kind, Title, settings);
			string subject = MepHelpers.GetMepKindLabel(kind).ToLowerInvariant();
			SurfacePreview preview = null;
			try
			{
				preview = SurfacePreview.Open(document);
			}
			catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
			{
				// The preview is optional: the tool works without it.
				Log.Warn(Title + ": no preview: " + ex.Message);
			}
			int made = 0;
			try
			{
				using PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uidoc, clouds, settings);
				while (true)
				{
					PipeFitResult picks;
					try
					{
						picks = PipeFitPicker.FitPipeSegment(uidoc, clouds, settings, null, Title, subject, session);
					}
					catch (Autodesk.Revit.Exceptions.OperationCanceledException)
					{
						// The run options panel's Esc with another size for the last run: the size is taken
						// and picking goes on. A plain Esc ends the tool.
						if (!RunPanelState.TryApplyPendingSize(document, out string outcome))
							break;
						Log.Info(Title + ": run options panel: " + outcome);
						continue;
					}
					catch (UtilityException ex)
					{
						TaskDialog.Show(Title, ex.Message);
						continue;
					}
					MepHelpers.MeasuredRun run = MeasureBetweenClicks(sampler, kind, picks.StartPoint(), picks.EndPoint(), settings, out List<XYZ> used, out OffsetHolder offset);
					RefreshPreviewIfLive(preview, uidoc, used, offset);
					if (run == null)
					{
						TaskDialog.Show(Title, string.Format("No {0} section could be measured from the {1} scan points near the line between the clicks: click on the {0}'s surface, or widen the search radius in Settings.", subject, used.Count));
						continue;
					}
					TaskDialog ask = new TaskDialog(Title)
					{
						MainInstruction = string.Format("Measured {0}: {1:0} mm across, {2:0} mm long, centred {3:0} mm from your clicks.", subject,
							UnitConversion.FromInternalMillimeters(run.Diameter), UnitConversion.FromInternalMillimeters(run.Start.DistanceTo(run.End)), UnitConversion.FromInternalMillimeters(offset.GetOffset())),
					};
					ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Create it");
					ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Re-pick the points");
					ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Stop");
					TaskDialogResult answer = ask.Show();
					if (answer == TaskDialogResult.CommandLink2)
						continue;
					if (answer != TaskDialogResult.CommandLink1)
						break;
					FittingType fittingType = FittingType.CreateForKind(document, kind);
					// The nearest existing size of the type, never a new one, whatever the size mode.
					new FittingOptions(settings, kind).SizeMode = PipeSizeRule.ExistingOnlyMode;
					MEPCurve curve = MepHelpers.CreateRun(document, kind, fittingType, run, settings, Title);
					if (settings.ChooseMepOptions)
						RunPanelState.RecordLastRun(document, curve, kind, MepHelpers.IsRound(kind) ? [curve.Diameter] : [curve.Width, curve.Height], fittingType);
					made++;
				}
			}
			finally
			{
				if (preview != null)
				{
					preview.Close();
					SurfacePreview.Refresh(uidoc);
				}
			}
			return made > 0 ? Result.Succeeded : Result.Cancelled;
		}

		/// <summary>
		/// Measures the section between two clicks on its near surface: the scan points within the
		/// search radius (Settings) of the line between the clicks are cut into SampleCount slices,
		/// a circle is fitted to each (TormeTia.Core's CircleFit2D), and the medians of the radii and
		/// centres give the size and the axis, which runs from click to click shifted onto the centres.
		/// Null when no slice could be fitted.
		/// </summary>
		internal static MepHelpers.MeasuredRun MeasureBetweenClicks(PointSampler sampler, MepKind kind, XYZ start, XYZ end, FitSettings settings, out List<XYZ> used, out OffsetHolder offset)
		{
			double radius = (kind == MepKind.RoundDuct ? settings.CustomRoundDuctSearchRadiusMm : kind == MepKind.Conduit ? settings.CustomConduitSearchRadiusMm : settings.CustomPipeSearchRadiusMm) / 1000.0;
			Vector3D a = PipeFitPicker.ToMetres(start);
			Vector3D b = PipeFitPicker.ToMetres(end);
			IReadOnlyList<Vector3D> near = sampler(a, b, radius);
			used = near.Select(PipeFitPicker.ToModel).ToList();
			offset = null;
			double length = (b - a).Length();
			if (length <= 0)
				return null;
			Vector3D axis = (b - a) / length;
			Vector3D.BuildBasis(axis, out Vector3D side, out Vector3D up);
			// The clicks are on the near surface, so a section may be wider than the strip read: its
			// radius is bounded as in the other fits, or by the strip when that is wider.
			double maxRadius = Math.Max(radius, new BoxFitting.FitConfig().MaxRadius);
			List<double> radii = new List<double>();
			List<double> across = new List<double>();
			List<double> above = new List<double>();
			for (int i = 0; i < SampleCount; i++)
			{
				List<Vec2> slice = near.Where(p => (p - a).Dot(axis) >= length * i / SampleCount && (p - a).Dot(axis) < length * (i + 1) / SampleCount)
					.Select(p => new Vec2((p - a).Dot(side), (p - a).Dot(up))).ToList();
				if (slice.Count < 8)
					continue;
				try
				{
					CircleFitResult fit = CircleFit2D.FitRobust(slice, settings.InlierToleranceMm / 1000.0, 500, i + 1, maxRadius);
					radii.Add(fit.Circle.R);
					across.Add(fit.Circle.Cx);
					above.Add(fit.Circle.Cy);
				}
				catch (InvalidOperationException)
				{
					// A slice without a circle is left out of the medians.
				}
			}
			if (radii.Count == 0)
				return null;
			Vector3D shift = side * Median(across) + up * Median(above);
			XYZ axisStart = PipeFitPicker.ToModel(a + shift);
			XYZ axisEnd = PipeFitPicker.ToModel(b + shift);
			offset = new OffsetHolder(UnitConversion.ToInternalMeters(shift.Length()), axisStart, axisEnd);
			return new MepHelpers.MeasuredRun { Start = axisStart, End = axisEnd, Diameter = UnitConversion.ToInternalMeters(2 * Median(radii)) };
		}

		private static double Median(List<double> values)
		{
			values.Sort();
			return values[values.Count / 2];
		}

		/// <summary>The fitted axis, sampled at SampleCount points, for the preview.</summary>
		private static List<XYZ> GetOffsetPoints(OffsetHolder offset)
		{
			return Enumerable.Range(0, SampleCount).Select(i => offset.GetStart() + (offset.GetEnd() - offset.GetStart()) * (i / (double)(SampleCount - 1))).ToList();
		}
	}
}
