using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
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
		UIDocument uidoc = Create(Run(0, 2, 1, diameter));
		PointSampler sampler = PipeFitPicker.CreateSampler(PipeFitPicker.GetPointCloudInstances(uidoc.Document, uidoc.ActiveView), new FitSettings());
		MepHelpers.MeasuredRun run = CustomFitCommandBase.MeasureBetweenClicks(sampler, kind, M(0.3, 0, 1 + diameter / 2), M(1.7, 0, 1 + diameter / 2), new FitSettings(), out List<XYZ> used, out _);
		Assert.NotEmpty(used);
		Assert.InRange(run.Diameter * Ft, diameter * 0.97, diameter * 1.03);
		Assert.True(run.Start.IsAlmostEqualTo(M(0.3, 0, 1), 0.003 / Ft));
		// Nothing near the clicks: nothing measured.
		Assert.Null(CustomFitCommandBase.MeasureBetweenClicks(sampler, kind, M(0.3, 2, 3), M(1.7, 2, 3), new FitSettings(), out _, out _));
	}
}
