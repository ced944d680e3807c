/*
 * Tests the custom MEP tools, which measure a run's section between two clicks on the scanned
 * surface and then create the run. One theory checks the measurement on pipe and round duct scans.
 * Two facts run the commands end to end through nested subclasses that expose ExecuteCore. Before
 * each run they save FitSettings, and afterwards they delete the settings file and its backup.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;
using Xunit;
using static Program.Tests.TormeTia.Mep.MepModel;

namespace Program.Tests.TormeTia.Mep;

/// <summary>Custom Pipe / Round Duct / Conduit: the section measured between two clicks on its near surface.</summary>
public class MepCustomTests
{
	[Theory]
	[InlineData(MepKind.Pipe, 0.1143)]
	[InlineData(MepKind.RoundDuct, 0.3)]
	public void TheSectionIsMeasuredSliceBySliceAndCentredOnTheScan(MepKind kind, double diameter)
	{
		// A scanned tube from x = 0 to 2 m at 1 m height. The clicks at z = 1 + diameter / 2 land
		// on its top.
		UIDocument uidoc = Create(Run(0, 2, 1, diameter));
		PointSampler sampler = PipeFitPicker.CreateSampler(PipeFitPicker.GetPointCloudInstances(uidoc.Document, uidoc.ActiveView), new FitSettings());
		// The sampler is built from the point clouds found in the active view, then used to
		// measure between the two clicks.
		MepHelpers.MeasuredRun run = CustomFitCommandBase.MeasureBetweenClicks(sampler, kind, M(0.3, 0, 1 + diameter / 2), M(1.7, 0, 1 + diameter / 2), new FitSettings(), out List<XYZ> used, out _);
		Assert.NotEmpty(used);
		Assert.InRange(run.Diameter * Ft, diameter * 0.97, diameter * 1.03);
		// The start is the axis point under the first click, within 3 mm, not the surface point
		// that was clicked.
		Assert.True(run.Start.IsAlmostEqualTo(M(0.3, 0, 1), 0.003 / Ft));
		// Nothing near the clicks: nothing measured.
		Assert.Null(CustomFitCommandBase.MeasureBetweenClicks(sampler, kind, M(0.3, 2, 3), M(1.7, 2, 3), new FitSettings(), out _, out _));
	}

	/// <summary>
	/// The nested subclass exposes ExecuteCore so the test can run the command body directly.
	/// </summary>
	sealed class CustomPipe : FittingKinds.ElbowFitting { public Result Run(UIApplication app) => ExecuteCore(app); }

	[Fact]
	public void CustomPipeReadsTheScanAtItsOwnSpacing()
	{
		UIDocument uidoc = Create(Run(0, 2, 1, 0.0603));
		// 1.03 m is the top of a 60.3 mm tube whose axis is at 1 m.
		Click(uidoc, 0.3, 0, 1.03);
		Click(uidoc, 1.7, 0, 1.03);
		// The general spacing is too coarse for a DN50 pipe; Custom Pipe's own (2 mm) is not.
		FitSettings settings = FitSettings.Load();
		settings.ChooseMepOptions = settings.PickWithoutHighlight = false;
		// The general spacing is set to 40 mm, coarser than the pipe's own size.
		settings.PointSpacingMm = 40;
		settings.Save();
		string file = Path.Combine(StoragePaths.PanelDataFolder(), "settings.xml");
		try
		{
			new CustomPipe().Run(new UIApplication(uidoc.Document.Application) { ActiveUIDocument = uidoc });
		}
		finally
		{
			// The saved settings file and its backup are removed so they do not stay on disk.
			File.Delete(file);
			File.Delete(file + ".bak");
		}
		// A 60.3 mm outside diameter maps to the 50 mm nominal size of the model's pipe segment.
		Assert.Equal(50.0, Mm(Assert.Single(All<Pipe>(uidoc.Document)).Diameter));
	}

	sealed class CustomRoundDuct : FittingKinds.TeeFitting { public Result Run(UIApplication app) => ExecuteCore(app); }

	[Fact]
	public void TheCustomToolTakesTheNearestExistingSize()
	{
		UIDocument uidoc = Create(Run(0, 2, 1, 0.35));
		// A 315 mm round size is added. The 350 mm scan is 35 mm from 315 and 50 mm from 400, so
		// 315 is expected.
		DuctSizeSettings.GetDuctSizeSettings(uidoc.Document).AddSize(DuctShape.Round, new MEPSize(0.315 / Ft, 0.315 / Ft, 0.315 / Ft, true, true));
		// 1.175 m is the top of the 350 mm duct around its axis at 1 m.
		Click(uidoc, 0.3, 0, 1.175);
		Click(uidoc, 1.7, 0, 1.175);
		// Settings (size mode Rounded) without the run options panel, which needs WPF.
		FitSettings settings = FitSettings.Load();
		settings.ChooseMepOptions = settings.PickWithoutHighlight = false;
		settings.Save();
		string file = Path.Combine(StoragePaths.PanelDataFolder(), "settings.xml");
		try
		{
			Assert.Equal(Result.Succeeded, new CustomRoundDuct().Run(new UIApplication(uidoc.Document.Application) { ActiveUIDocument = uidoc }));
		}
		finally
		{
			File.Delete(file);
			File.Delete(file + ".bak");
		}
		Assert.Equal(315.0, Mm(Assert.Single(All<Duct>(uidoc.Document)).Diameter));
	}
}
