using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using DoorGeometry;
using QuateRix.Revit;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using Xunit;
using static Program.Tests.TormeTia.Mep.MepModel;

namespace Program.Tests.TormeTia.Mep;

/// <summary>The MEP tools (Fast: one click followed both ways; Pick to: two clicks) and the QuateRix hooks, on a scan of one run.
/// Sizes follow the unit mode, which FitSettings.Load sets: run apart from the other tests that change it.</summary>
[Collection("TormeTia units")]
public class MepFittingTests
{
	/// <summary>Picks on the cloud as an element, or (pickOnPlane) on a temporary work plane, cast onto the cloud along the view.</summary>
	static FitSettings Settings(bool pickOnPlane = false) => new FitSettings { ChooseMepOptions = false, PickWithoutHighlight = pickOnPlane };

	/// <summary>Each kind's scan (a 2 m run along X at 1 m), where to click it, and the sizes it must get (mm: pipe nominal, conduit trade size).</summary>
	public static TheoryData<MepKind, double, double, double, bool, double, double[]> Kinds => new()
	{
		{ MepKind.Pipe, 0.1143, 0, 0, false, 0.05715, [100] },
		{ MepKind.RoundDuct, 0.3, 0, 0, false, 0.15, [300] },
		{ MepKind.RectangularDuct, 0, 0.4, 0.3, false, 0.15, [400, 300] },
		{ MepKind.Conduit, 0.0295, 0, 0, false, 0.01475, [25] },
		{ MepKind.CableTray, 0, 0.3, 0.1, true, -0.05, [300, 100] },
		// A tray as wide as the seed radius, clicked mid-bottom.
		{ MepKind.CableTray, 0, 0.75, 0.1, true, -0.05, [750, 100] },
	};

	[Theory]
	[MemberData(nameof(Kinds))]
	public void FastAndPickToCreateOneRunOfTheMeasuredSize(MepKind kind, double diameter, double width, double height, bool open, double surface, double[] sizes)
	{
		foreach (bool fast in new[] { true, false })
		{
			UIDocument uidoc = Create(Run(0, 2, 1, diameter, width, height, open));
			// Fast clicks on the work plane, Pick to on the cloud.
			if (fast)
				uidoc.Selection.Picks.Enqueue(M(1, 0, 1));
			else
			{
				Click(uidoc, 0.3, 0, 1 + surface);
				Click(uidoc, 1.7, 0, 1 + surface);
			}
			Assert.Equal(Result.Succeeded, MepHelpers.RunClicks(uidoc, kind, Settings(fast), "test", fast));
			Assert.Empty(All<SketchPlane>(uidoc.Document));
			MEPCurve run = Assert.Single(All<MEPCurve>(uidoc.Document));
			Assert.Equal(sizes, MepHelpers.IsRound(kind) ? [Mm(run.Diameter)] : [Mm(run.Width), Mm(run.Height)]);
			Curve axis = ((LocationCurve)run.Location).Curve;
			Assert.InRange(axis.GetEndPoint(0).Z * Ft, 0.97, 1.03);
			Assert.InRange(axis.Length * Ft, fast ? 1.8 : 1.3, fast ? 2.2 : 1.7);
		}
	}

	[Fact]
	public void FastTakesTheClickedPipeNotTheOneBesideIt()
	{
		// Two pipes 150 mm apart; the click is on the one at Y = 150 mm.
		UIDocument uidoc = Create(Run(0, 2, 1, 0.1143).Concat(Run(0, 2, 1, 0.1143).Select(p => p + M(0, 0.15, 0))));
		Click(uidoc, 1, 0.15, 1.057);
		MepHelpers.RunClicks(uidoc, MepKind.Pipe, Settings(), "beside", true);
		Curve axis = ((LocationCurve)Assert.Single(All<Pipe>(uidoc.Document)).Location).Curve;
		Assert.InRange(axis.GetEndPoint(0).Y * Ft, 0.14, 0.16);
	}

	[Fact]
	public void ASizeAskedInThePanelResizesTheLastRunAndPickingGoesOn()
	{
		UIDocument uidoc = Create(Run(0, 2, 1, 0.1143));
		Click(uidoc, 0.3, 0, 1.057);
		Click(uidoc, 0.9, 0, 1.057);
		// The panel's resize of the last run (WPF): the size kept for the tool, then its Esc at the next pick.
		typeof(RunPanelState).GetField("SessionPendingSizes", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new[] { 0.08 / Ft });
		uidoc.Selection.Picks.Enqueue(new Autodesk.Revit.Exceptions.OperationCanceledException("Esc"));
		Click(uidoc, 1.1, 0, 1.057);
		Click(uidoc, 1.7, 0, 1.057);
		// ChooseMepOptions on: each run is the last run for the panel.
		MepHelpers.RunClicks(uidoc, MepKind.Pipe, new FitSettings { PickWithoutHighlight = false }, "panel size", false);
		Assert.Equal([80.0, 100.0], All<Pipe>(uidoc.Document).Select(p => Mm(p.Diameter)));
	}

	[Fact]
	public void AClickOnEmptySpaceOrASmallScanIsToldAndMakesNothing()
	{
		UIDocument uidoc = Create(Run(0, 2, 1, 0.1143).Concat(Enumerable.Range(0, 20).Select(i => M(5 + i * 0.01, 0, 1))));
		Click(uidoc, 3, 0, 1);
		Click(uidoc, 5.1, 0, 1);
		MepHelpers.RunClicks(uidoc, MepKind.Pipe, Settings(), "empty space", true);
		Assert.Empty(All<MEPCurve>(uidoc.Document));
		// Other tests show dialogs at the same time: only this test's title is looked at.
		List<string> told = TaskDialog.Shown.ToList().Where(s => s.StartsWith("empty space:")).ToList();
		Assert.Contains(told, s => s.Contains("No point cloud point was found at pick 1"));
		Assert.Contains(told, s => s.Contains("TOO_FEW_POINTS"));
	}

	[Fact]
	public void BuildPipesMakesTheOrderedPipesAndElbow()
	{
		UIDocument uidoc = Create(Run(0, 0.1, 1, 0.1));
		PipeOrder order = new PipeOrder { System = "Hot water", SystemClass = "domestic hot water" };
		order.Pipes.Add(new PipeLine { A = M(0, 0, 1), B = M(2, 0, 1), Outside = 0.0889 / Ft, Comment = "first" });
		order.Pipes.Add(new PipeLine { A = M(2, 0, 1), B = M(2, 2, 1), Outside = 0.0889 / Ft });
		order.Elbows.Add([0, 1]);
		PipeOutcome outcome = PipeWorkflow.BuildPipes(uidoc, order);
		Assert.Equal((2, 1, 0, "Hot water"), (outcome.Ids.Count(id => id != null), outcome.Elbows, outcome.Refused, outcome.System));
		Pipe first = (Pipe)uidoc.Document.GetElement(outcome.Ids[0]);
		Assert.Equal((80.0, "first"), (Mm(first.Diameter), first.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString()));
		Assert.True(first.ConnectorManager.Connectors.Any(c => c.IsConnected));
	}

	[Fact]
	public void BuildRunsMakesTheOrderedDuctsAndRefusesAnUnknownKind()
	{
		UIDocument uidoc = Create(Run(0, 0.1, 1, 0.1));
		RunOrder order = new RunOrder { Kind = "rect duct" };
		order.Runs.Add(new RunLine { A = M(0, 0, 2), B = M(3, 0, 2), Width = 0.5 / Ft, Height = 0.25 / Ft, Exact = true, Up = XYZ.BasisZ });
		PipeOutcome outcome = DuctWorkflow.BuildRuns(uidoc, order);
		Duct duct = (Duct)uidoc.Document.GetElement(Assert.Single(outcome.Ids));
		Assert.Equal((500.0, 250.0, "Rect"), (Mm(duct.Width), Mm(duct.Height), outcome.PipeType));
		Assert.Throws<App.Commands.UtilityException>(() => DuctWorkflow.BuildRuns(uidoc, new RunOrder { Kind = "pipe" }));
	}

	[Fact]
	public void TraceRunsFollowsTheRunFromEachSeed()
	{
		UIDocument uidoc = Create(Run(0, 2, 1, 0.1143));
		IList<TraceResult> results = PointCloudBatching.TraceRuns(uidoc, "pipe", [M(1, 0, 1.057), M(1, 3, 1)]);
		Assert.True(results[0].Ok);
		Assert.InRange(results[0].Start.DistanceTo(results[0].End) * Ft, 1.8, 2.2);
		Assert.InRange(Mm(results[0].Diameter), 110, 118);
		Assert.False(results[1].Ok);
		Assert.Contains("TOO_FEW_POINTS", results[1].Problem);
	}
}
