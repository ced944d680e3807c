/*
 * Calls ConvertMepCommand's non-public static ConvertMepElements by reflection. The call passes
 * lists that it fills with converted and not-converted messages and with new element ids, plus a
 * count at index 7 that is read back after the call. The first test covers a missing target type,
 * a conversion of two pipes, and a second pass over the new conduits. The second test checks that
 * the default conduit type and the nearest size are chosen.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Commands;
using TormeTia.Core.Fitting;
using Xunit;
using static Program.Tests.TormeTia.Modify.Site;

namespace Program.Tests.TormeTia.Modify;

public class ConvertTests
{
    [Fact]
    public void PipesAreConvertedToConduitsOnTheirLineAndSizeThoseAlreadySoAreSkippedAndAMissingTypeIsReported()
    {
        using Site site = new Site();
        Pipe pipe = site.Pipe(At(0, 0, 1), At(2, 0, 1), 32);
        Pipe other = site.Pipe(At(0, 1, 1), At(2, 1, 1), 32);
        List<string> converted = new(), notConverted = new();
        List<ElementId> newIds = new();
        MethodInfo convert = typeof(ConvertMepCommand).GetMethod("ConvertMepElements", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The site has no duct type yet, so converting to a round duct must be reported in
        // notConverted.
        object[] noType = { new UIDocument(site.Doc), new List<Element> { pipe }, MepKind.RoundDuct, null!, converted, notConverted, newIds, 0 };
        convert.Invoke(null, noType);
        // With a conduit type added, both pipes convert and their new ids go into newIds.
        site.Doc.AddElement(new ConduitType { Name = "EMT" });
        object[] toConduit = { new UIDocument(site.Doc), new List<Element> { pipe, other }, MepKind.Conduit, null!, converted, notConverted, newIds, 0 };
        convert.Invoke(null, toConduit);
        // The new conduits are fed back in with fresh lists. The count at index 7 must come back
        // as 2, one for each element already of the target kind.
        object[] again = { new UIDocument(site.Doc), newIds.Select(site.Doc.GetElement).ToList(), MepKind.Conduit, null!, new List<string>(), new List<string>(), new List<ElementId>(), 0 };
        convert.Invoke(null, again);

        Assert.Contains("The project has no round Duct Type", notConverted.Single());
        Assert.Equal(2, converted.Count);
        Conduit conduit = (Conduit)site.Doc.GetElement(newIds[0]);
        Assert.True(((LocationCurve)conduit.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(At(2, 0, 1)));
        Assert.Equal(32, conduit.Diameter * 304.8, 6);
        // The converted pipe is deleted from the document.
        Assert.Null(site.Doc.GetElement(pipe.Id));
        Assert.Equal(2, (int)again[7]);
    }

    [Fact]
    public void APipeBecomesAConduitOfTheDefaultTypeAndItsNearestSize()
    {
        using Site site = new Site();
        Pipe pipe = site.Pipe(At(0, 0, 1), At(2, 0, 1), 32);
        site.Doc.AddElement(new ConduitType { Name = "EMT" });
        ConduitType pvc = site.Doc.AddElement(new ConduitType { Name = "PVC" });
        // PVC is made the default conduit type, so it wins over EMT.
        site.Doc.SetDefaultElementTypeId(ElementTypeGroup.ConduitType, pvc.Id);
        // Sizes of 27 and 35 mm are added. The 32 mm pipe is 5 mm from 27 and 3 mm from 35, so 35
        // is expected.
        foreach (double mm in new[] { 27.0, 35.0 })
            ConduitSizeSettings.GetConduitSizeSettings(site.Doc).AddSize("Standard", new ConduitSize(mm / 304.8, mm / 304.8, mm / 304.8, 0, true, true));
        List<ElementId> newIds = new();
        typeof(ConvertMepCommand).GetMethod("ConvertMepElements", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { new UIDocument(site.Doc), new List<Element> { pipe }, MepKind.Conduit, null!, new List<string>(), new List<string>(), newIds, 0 });

        Conduit conduit = (Conduit)site.Doc.GetElement(newIds.Single());
        Assert.Equal(pvc.Id, conduit.GetTypeId());
        Assert.Equal(35, conduit.Diameter * 304.8, 6);
    }
}
