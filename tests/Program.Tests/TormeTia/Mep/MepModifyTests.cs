using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Commands;
using Xunit;
using static Program.Tests.TormeTia.Mep.MepModel;

namespace Program.Tests.TormeTia.Mep;

/// <summary>The MEP modify commands below their dialogs: Connect / Disconnect MEP, Trim and Extend MEP.</summary>
public class MepModifyTests
{
	sealed class Connect : ConnectMepCommand { public Result Run(UIApplication app) => ExecuteCore(app); }
	sealed class Disconnect : DisconnectMepCommand { public Result Run(UIApplication app) => ExecuteCore(app); }

	static Pipe NewPipe(Document doc, XYZ a, XYZ b)
	{
		using Transaction tx = new Transaction(doc, "pipe");
		tx.Start();
		Pipe pipe = Pipe.Create(doc, All<PipingSystemType>(doc)[0].Id, All<PipeType>(doc)[0].Id, All<Level>(doc)[0].Id, a, b);
		tx.Commit();
		return pipe;
	}

	static void Pick(UIDocument uidoc, Element element, XYZ at) => uidoc.Selection.Picks.Enqueue(new Reference(element) { GlobalPoint = at });

	[Fact]
	public void ConnectMovesBOntoAAndDisconnectUndoesIt()
	{
		UIDocument uidoc = Create([]);
		UIApplication app = new UIApplication(uidoc.Document.Application) { ActiveUIDocument = uidoc };
		Pipe a = NewPipe(uidoc.Document, M(0, 0, 1), M(1, 0, 1));
		Pipe b = NewPipe(uidoc.Document, M(1.5, 0.2, 1), M(1.5, 1.2, 1));
		// A wrong pair first (A twice), then A's end and B's end.
		Pick(uidoc, a, M(1, 0, 1));
		Pick(uidoc, a, M(0.9, 0, 1));
		Pick(uidoc, a, M(1, 0, 1));
		Pick(uidoc, b, M(1.5, 0.2, 1));
		Assert.Equal(Result.Succeeded, new Connect().Run(app));
		Assert.Contains(TaskDialog.Shown.ToList(), s => s.StartsWith("Connect MEP:") && s.Contains("Click two different elements"));
		Connector end = a.ConnectorManager.Lookup(1);
		Assert.True(end.IsConnectedTo(b.ConnectorManager.Lookup(0)));
		Assert.True(((LocationCurve)b.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(M(1, 0, 1), 1e-6));
		Assert.True(((LocationCurve)b.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(M(2, 0, 1), 1e-6));

		Pick(uidoc, b, M(1.05, 0, 1));
		Assert.Equal(Result.Succeeded, new Disconnect().Run(app));
		Assert.False(end.IsConnected);
		// Nothing is connected any more: a pick there is passed over and the command ends with nothing done.
		Pick(uidoc, b, M(1.05, 0, 1));
		Assert.Equal(Result.Cancelled, new Disconnect().Run(app));
	}

	static Curve Axis(Element e) => ((LocationCurve)e.Location).Curve;

	[Fact]
	public void TrimJoinsTwoPipesWithAnElbowAndExtendMakesATee()
	{
		UIDocument uidoc = Create([]);
		Document doc = uidoc.Document;
		Pipe keep = NewPipe(doc, M(0, 0, 1), M(2, 0, 1));
		Pipe bend = NewPipe(doc, M(1.5, 0.5, 1), M(1.5, 2, 1));
		var settings = new global::TormeTia.Revit.Infrastructure.FitSettings();
		Assert.Null(TrimMep.TrimMepCommand.Trim(doc, new(keep, M(0.5, 0, 1)), new(bend, M(1.5, 1.5, 1)), settings, out _));
		Assert.True(Axis(keep).GetEndPoint(1).IsAlmostEqualTo(M(1.5, 0, 1), 1e-6));
		Assert.True(Axis(bend).GetEndPoint(0).IsAlmostEqualTo(M(1.5, 0, 1), 1e-6));
		FamilyInstance elbow = Assert.Single(All<FamilyInstance>(doc));
		Assert.Equal(PartType.Elbow, ((MechanicalFitting)elbow.MEPModel).PartType);

		Pipe main = NewPipe(doc, M(0, 3, 1), M(3, 3, 1));
		Pipe branch = NewPipe(doc, M(1.2, 4, 1), M(1.2, 5, 1));
		Assert.Null(TrimMep.TrimMepCommand.ExtendToMain(doc, new(main, M(1, 3, 1)), new(branch, M(1.2, 4.5, 1)), settings, out _));
		Assert.True(Axis(branch).GetEndPoint(0).IsAlmostEqualTo(M(1.2, 3, 1), 1e-6));
		// The main is broken at the tee into two pipes.
		Assert.Equal(2, All<Pipe>(doc).Count(p => Math.Abs(Axis(p).GetEndPoint(0).Y * Ft - 3) < 1e-6 && Math.Abs(Axis(p).GetEndPoint(1).Y * Ft - 3) < 1e-6));
		Assert.Contains(All<FamilyInstance>(doc), f => ((MechanicalFitting)f.MEPModel).PartType == PartType.Tee);
		// A branch parallel to the main is refused, and nothing changes.
		Pipe parallel = NewPipe(doc, M(0, 6, 1), M(2, 6, 1));
		Assert.Contains("parallel", TrimMep.TrimMepCommand.ExtendToMain(doc, new(main, M(2, 3, 1)), new(parallel, M(1, 6, 1)), settings, out _));
		Assert.True(Axis(parallel).GetEndPoint(0).IsAlmostEqualTo(M(0, 6, 1), 1e-6));
	}
}
