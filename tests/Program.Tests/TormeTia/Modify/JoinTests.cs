/*
 * Checks that batch joining between two categories joins only the pairs whose solids share volume.
 * Three boxes are placed, then JoinElements runs over the whole document four times in a fixed
 * order: Join, SwitchOrder, Join again, Unjoin. Each call returns a summary of counts. All calls
 * act on the same document's join state, so each step's counts depend on the step before it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Framing;
using Xunit;
using static Program.Tests.TormeTia.Modify.Site;

namespace Program.Tests.TormeTia.Modify;

public class JoinTests
{
    /// <summary>A box family of the category, from (x0, 0, 0) to (x1, 0.3, 0.5) m, placed once.</summary>
    static FamilyInstance Box(Site site, BuiltInCategory category, double x0, double x1)
    {
        // Each call makes its own family, named from the category and x0, so the two windows get
        // different families and types. The outline is given in metres through At, and the 0.5 m
        // depth is divided by Ft to give feet. The instance goes at the origin because the outline
        // already holds the x range.
        Document doc = site.Doc;
        Family family = doc.AddElement(new Family { Name = category + " " + x0 });
        FamilySymbol type = doc.AddElement(new FamilySymbol { Family = family, Name = "Box", Category = Category.GetCategory(doc, category) });
        CurveLoop outline = CurveLoop.Create(new List<Curve>
        {
            Line.CreateBound(At(x0, 0, 0), At(x1, 0, 0)), Line.CreateBound(At(x1, 0, 0), At(x1, 0.3, 0)),
            Line.CreateBound(At(x1, 0.3, 0), At(x0, 0.3, 0)), Line.CreateBound(At(x0, 0.3, 0), At(x0, 0, 0))
        });
        type.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new[] { outline }, XYZ.BasisZ, 0.5 / Ft));
        type.Activate();
        return doc.Create.NewFamilyInstance(XYZ.Zero, type, site.Level, StructuralType.Beam);
    }

    [Fact]
    public void BatchJoinJoinsOnlyOverlappingPairsReportsRepeatsAndUnjoins()
    {
        using Site site = new Site();
        FamilyInstance beam = Box(site, BuiltInCategory.OST_StructuralFraming, 0, 2);
        // This box runs from 1.5 to 2.5 m and the beam from 0 to 2 m, so they share the 1.5 to 2 m
        // stretch. That makes this the one pair the first Join counts.
        FamilyInstance window = Box(site, BuiltInCategory.OST_Windows, 1.5, 2.5);
        // Only touches the beam's end face: no shared volume, so no join.
        Box(site, BuiltInCategory.OST_Windows, -1, 0);

        JoinHelper.JoinSummary joined = JoinHelper.JoinElements(site.Doc, null, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Windows, JoinHelper.JoinAction.Join);
        // The cut order is read here, before SwitchOrder reverses it.
        bool beamCuts = JoinGeometryUtils.IsCuttingElementInJoin(site.Doc, beam, window);
        // After the switch the window cuts the beam, so the next Join meets a pair that is already
        // joined but in the reversed order.
        JoinHelper.JoinElements(site.Doc, null, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Windows, JoinHelper.JoinAction.SwitchOrder);
        JoinHelper.JoinSummary again = JoinHelper.JoinElements(site.Doc, null, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Windows, JoinHelper.JoinAction.Join);
        JoinHelper.JoinSummary unjoined = JoinHelper.JoinElements(site.Doc, null, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Windows, JoinHelper.JoinAction.Unjoin);

        Assert.Equal((1, 0, 0), (joined.DoneCount, joined.AlreadyJoinedCount, joined.OrderSwitchedCount));
        Assert.True(beamCuts);
        // Joined again after the order was switched: counted as already joined, and turned back so the beam cuts.
        Assert.Equal((0, 1, 1), (again.DoneCount, again.AlreadyJoinedCount, again.OrderSwitchedCount));
        Assert.Equal(1, unjoined.DoneCount);
        // After Unjoin the beam has no joins left, and none was ever made with the box that only
        // touches its end.
        Assert.Empty(JoinGeometryUtils.GetJoinedElements(site.Doc, beam));
    }
}
