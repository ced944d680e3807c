/*
 * Tests the valve family factory and the rules that choose a valve's end connection and operator.
 * The first test builds a flanged gate valve family with a handwheel. It checks the family's name,
 * one type per size the library marks available for those options, and a DN 100 type with a DN
 * value, a length and two connectors facing opposite ways. A second request with the same options
 * must return the same family without making it again. The theories check that ResolveConnection
 * and ResolveOperator turn an asked value and a size into the value actually used.
 */
using Autodesk.Revit.DB;
using WindowGeometry;
using Xunit;

namespace Program.Tests.TormeTia.Modify;

public class ValveTests
{
    [Fact]
    public void AValveFamilyIsBuiltWithATypePerSizeAndTwoOpposedConnectorsThenReused()
    {
        using Site site = new Site();
        ExportRequest gate = ValveLibrary.Get(ExportFormat.GateValve);

        Family family = ValveFamilyFactory.GetOrCreateFamily(site.Doc, gate, LabelStyle.Metric, EndConnection.Flanged, OperatorType.Handwheel, out bool made);
        // NearestSize(100) gives the library's DN 100 entry, which is used both to find the type
        // and to look up the expected length.
        LabelFormatter dn100 = ValveLibrary.NearestSize(100);
        FamilySymbol type = ValveFamilyFactory.FindFamilySymbol(site.Doc, family, dn100, LabelStyle.Metric);
        Family again = ValveFamilyFactory.GetOrCreateFamily(site.Doc, gate, LabelStyle.Metric, EndConnection.Flanged, OperatorType.Handwheel, out bool madeAgain);

        Assert.True(made);
        Assert.Equal("TormeTia Valve - Gate - Flanged - Handwheel - Metric", family.Name);
        // The family's type count must equal the number of library sizes available for a metric,
        // flanged gate valve.
        Assert.Equal(ValveLibrary.Sizes.Count(size => ValveLibrary.IsAvailable(gate, LabelStyle.Metric, EndConnection.Flanged, size)), family.GetFamilySymbolIds().Count);
        Assert.Equal(100, type.LookupParameter("DN").AsInteger());
        // Valve Length is held in feet; multiplying by 304.8 gives millimetres to compare with the
        // library's length.
        Assert.Equal(ValveLibrary.GetLength(gate, LabelStyle.Metric, EndConnection.Flanged, dn100), type.LookupParameter("Valve Length").AsDouble() * 304.8, 6);
        Assert.Equal(2, type.ConnectorDefinitions.Count);
        Assert.True(type.ConnectorDefinitions[0].Direction.IsAlmostEqualTo(-type.ConnectorDefinitions[1].Direction));
        Assert.False(madeAgain);
        Assert.Equal(family.Id, again.Id);
    }

    [Theory]
    [InlineData("GateValve", "None", 32, "Threaded")]
    [InlineData("GateValve", "None", 100, "Flanged")]
    [InlineData("GateValve", "Threaded", 100, "Flanged")]
    [InlineData("ButterflyValve", "None", 100, "Wafer")]
    public void AutoEndsAreThreadedUpToDn50FlangedAboveWaferForButterfliesAndAnEndNotMadeFallsBack(string kind, string asked, int dn, string expected)
    {
        // With None asked, a gate valve gets Threaded at DN 32 and Flanged at DN 100, while a
        // butterfly valve gets Wafer. A gate valve asked for Threaded at DN 100 comes back
        // Flanged.
        Assert.Equal(Enum.Parse<EndConnection>(expected), ValveLibrary.ResolveConnection(ValveLibrary.Get(Enum.Parse<ExportFormat>(kind)), LabelStyle.Metric, Enum.Parse<EndConnection>(asked), ValveLibrary.NearestSize(dn).Style));
    }

    [Theory]
    [InlineData("None", 50, "Lever")]
    [InlineData("None", 150, "Gear")]
    [InlineData("Gear", 50, "Lever")]
    [InlineData("Handwheel", 150, "Gear")]
    public void ABallValveTakesALeverUpToDn100AndAGearAbove(string asked, int dn, string expected)
    {
        // The asked operator does not win in these rows: Gear asked at DN 50 still gives Lever,
        // and Handwheel asked at DN 150 gives Gear.
        Assert.Equal(Enum.Parse<OperatorType>(expected), ValveLibrary.ResolveOperator(ValveLibrary.Get(ExportFormat.BallValve), Enum.Parse<OperatorType>(asked), ValveLibrary.NearestSize(dn).Style));
    }
}
