/*
 * Runs the Connect, Disconnect and valve-placement commands on pipes built by Site, with the
 * user's clicks taken from the selection pick queue. Connect and Disconnect are reached through
 * nested subclasses that call ExecuteCore. PlaceValve is a non-public static method of
 * FastValveCommand invoked by reflection, so its refusals arrive wrapped in
 * TargetInvocationException.
 */
using System.Reflection;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Commands;
using WindowGeometry;
using Xunit;
using static Program.Tests.TormeTia.Modify.Site;

namespace Program.Tests.TormeTia.Modify;

/// <summary>The commands' bodies, below the licence gate of RunCommand; the user's clicks come from the pick queue.</summary>
public class CommandTests
{
    sealed class Connect : ConnectMepCommand { public Result Run(UIApplication app) => ExecuteCore(app); }
    sealed class Disconnect : DisconnectMepCommand { public Result Run(UIApplication app) => ExecuteCore(app); }

    /// <summary>
    /// A pick on an element at a given global point.
    /// </summary>
    static Reference Click(Element element, XYZ at) => new Reference(element) { GlobalPoint = at };

    /// <summary>
    /// The connector of the run nearest the given point, which picks out one end of a two-ended
    /// run.
    /// </summary>
    static Connector End(MEPCurve run, XYZ near) =>
        run.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(near)).First();

    [Fact]
    public void TwoPipesAreConnectedEndToEndThenDisconnected()
    {
        using Site site = new Site();
        Pipe a = site.Pipe(At(0, 0, 1), At(2, 0, 1), 50);
        // The second pipe starts 0.5 m past the first one's end and sits 0.2 m aside in Y.
        Pipe b = site.Pipe(At(2.5, 0.2, 1), At(4.5, 0.2, 1), 50);
        UIApplication app = new UIApplication(site.App) { ActiveUIDocument = new UIDocument(site.Doc) };
        app.ActiveUIDocument.Selection.Picks.Enqueue(Click(a, At(1.9, 0, 1)));
        app.ActiveUIDocument.Selection.Picks.Enqueue(Click(b, At(2.6, 0.2, 1)));

        // After Connect, the second pipe's near end lies on the first pipe's end at (2, 0, 1) and
        // the two connectors are joined.
        Result connected = new Connect().Run(app);
        bool joined = End(a, At(2, 0, 1)).IsConnectedTo(End(b, At(2, 0, 1)));
        XYZ movedEnd = End(b, At(2, 0, 1)).Origin;
        // Disconnect takes a single click, near the joined end of the first pipe.
        app.ActiveUIDocument.Selection.Picks.Enqueue(Click(a, At(1.9, 0, 1)));
        Result disconnected = new Disconnect().Run(app);

        Assert.Equal(Result.Succeeded, connected);
        Assert.True(joined);
        Assert.True(movedEnd.IsAlmostEqualTo(At(2, 0, 1)));
        Assert.Equal(Result.Succeeded, disconnected);
        Assert.False(End(a, At(2, 0, 1)).IsConnected);
    }

    [Fact]
    public void ConnectRefusesOnePipeClickedTwiceAndDisconnectFindsNothingToBreak()
    {
        using Site site = new Site();
        Pipe a = site.Pipe(At(0, 0, 1), At(2, 0, 1), 50);
        UIApplication app = new UIApplication(site.App) { ActiveUIDocument = new UIDocument(site.Doc) };
        app.ActiveUIDocument.Selection.Picks.Enqueue(Click(a, At(1.9, 0, 1)));
        app.ActiveUIDocument.Selection.Picks.Enqueue(Click(a, At(0.1, 0, 1)));
        // Earlier dialogs are cleared before the message is looked for.
        TaskDialog.Shown.Clear();

        // Both clicks hit the same pipe, so Connect shows a message and returns Cancelled.
        Result connected = new Connect().Run(app);
        // An unconnected pipe is not pickable for Disconnect: the click is passed over.
        app.ActiveUIDocument.Selection.Picks.Enqueue(Click(a, At(1.9, 0, 1)));
        Result disconnected = new Disconnect().Run(app);

        Assert.Equal(Result.Cancelled, connected);
        Assert.Contains(TaskDialog.Shown, text => text.Contains("Click two different elements."));
        Assert.Equal(Result.Cancelled, disconnected);
    }

    /// <summary>
    /// Calls PlaceValve with a new 3-D view, a ball valve from the library, metric labels, no end
    /// connection or operator, and the clicked pipe and point.
    /// </summary>
    static string PlaceValve(Site site, Pipe pipe, XYZ click) =>
        (string)typeof(FastValveCommand).GetMethod("PlaceValve", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[]
        {
            site.Doc, new View3D(site.Doc), ValveLibrary.Get(ExportFormat.BallValve), LabelStyle.Metric, EndConnection.None, OperatorType.None, false, pipe, click
        })!;

    [Fact]
    public void AValveIsPlacedOnAPipeWhichIsCutAndConnectedToBothPorts()
    {
        using Site site = new Site();
        Pipe pipe = site.Pipe(At(0, 0, 1), At(2, 0, 1), 50);

        // The click is 0.1 m off the pipe's axis, yet the valve's port midpoint must lie on the
        // axis at (1, 0, 1).
        string placed = PlaceValve(site, pipe, At(1, 0.1, 1));

        FamilyInstance valve = new FilteredElementCollector(site.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
        List<Pipe> halves = new FilteredElementCollector(site.Doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
        List<Connector> ports = valve.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
        Assert.StartsWith("Ball Valve", placed);
        Assert.Equal(2, halves.Count);
        Assert.All(ports, port => Assert.True(port.IsConnected));
        Assert.True((ports[0].Origin + ports[1].Origin).Divide(2).IsAlmostEqualTo(At(1, 0, 1)));
        // The two halves plus the span between the valve's ports must add up to the pipe's
        // original 2 m, to 6 decimals.
        Assert.Equal(2 / Ft, halves.Sum(h => ((LocationCurve)h.Location).Curve.Length) + ports[0].Origin.DistanceTo(ports[1].Origin), 6);
    }

    [Theory]
    [InlineData(50, 0.05, "No room for the Ball Valve here")]
    [InlineData(400, 1, "The valve library goes from")]
    public void AValveIsRefusedTooNearAPipeEndOrOnAPipeOutsideTheLibrary(double diameterMm, double clickAlong, string reason)
    {
        using Site site = new Site();
        Pipe pipe = site.Pipe(At(0, 0, 1), At(2, 0, 1), diameterMm);

        TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => PlaceValve(site, pipe, At(clickAlong, 0, 1)));

        // Reflection wraps the thrown UtilityException, so its message is read from
        // InnerException.
        Assert.IsType<UtilityException>(refused.InnerException);
        Assert.StartsWith(reason, refused.InnerException!.Message);
        Assert.Empty(new FilteredElementCollector(site.Doc).OfClass(typeof(FamilyInstance)));
    }
}
