/*
 * Tests the Trim and Extend to Main commands on pipes laid out in metres. Trim takes two picked
 * segments, each a pipe plus a click; the click marks the side to keep. It cuts both pipes to
 * their corner and joins them with an elbow. ExtendToMain stretches a branch to the main's axis
 * and inserts a tee, which breaks the main. Each call returns null on success or a refusal
 * message, and gives further detail through its out note. Later tests cover pipes at different
 * heights, differing diameters, parallel pipes, and types whose routing preferences offer no
 * fitting.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using TormeTia.Revit.Infrastructure;
using TrimMep;
using Xunit;
using static Program.Tests.TormeTia.Modify.Site;

namespace Program.Tests.TormeTia.Modify;

public class TrimTests
{
    /// <summary>
    /// Every pipe here is straight, so its location curve can be cast to a Line.
    /// </summary>
    static Line Axis(MEPCurve run) => (Line)((LocationCurve)run.Location).Curve;

    [Fact]
    public void TwoPipesAreTrimmedToTheirCornerWithAnElbowAndABranchIsExtendedToAMainWithATee()
    {
        using Site site = new Site();
        // a runs along x at y 0 and b along y at x 2, so they cross at (2, 0). The main runs along
        // x at y 5. The branch runs along y at x 1 and stops short of the main at y 4.
        Pipe a = site.Pipe(At(0, 0, 1), At(3, 0, 1), 50);
        Pipe b = site.Pipe(At(2, -1, 1), At(2, 2, 1), 50);
        Pipe main = site.Pipe(At(0, 5, 1), At(4, 5, 1), 50);
        Pipe branch = site.Pipe(At(1, 2.5, 1), At(1, 4, 1), 50);
        FitSettings settings = new FitSettings();

        // The click on a at x 0.5 keeps a's start, so a's end is cut back to x 2. The click on b
        // at y 1.5 keeps b's far end, so b's start is moved from y -1 up to 0.
        string? trimmed = TrimMepCommand.Trim(site.Doc, new TrimMepCommand.PickedSegment(a, At(0.5, 0, 1)), new TrimMepCommand.PickedSegment(b, At(2, 1.5, 1)), settings, out string? trimNote);
        string? extended = TrimMepCommand.ExtendToMain(site.Doc, new TrimMepCommand.PickedSegment(main, At(1, 5, 1)), new TrimMepCommand.PickedSegment(branch, At(1, 3, 1)), settings, out string? extendNote);

        Assert.Null(trimmed);
        Assert.True(Axis(a).GetEndPoint(1).IsAlmostEqualTo(At(2, 0, 1)));
        Assert.True(Axis(b).GetEndPoint(0).IsAlmostEqualTo(At(2, 0, 1)));
        Assert.Null(extended);
        Assert.True(Axis(branch).GetEndPoint(1).IsAlmostEqualTo(At(1, 5, 1)));
        // Two family instances exist: the elbow from Trim and the tee from ExtendToMain.
        List<FamilyInstance> fittings = new FilteredElementCollector(site.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(2, fittings.Count);
        // The main was broken at the tee: five pipes.
        Assert.Equal(5, new FilteredElementCollector(site.Doc).OfClass(typeof(Pipe)).Count());
        // Both notes are filled even though both calls succeeded.
        Assert.NotNull(trimNote);
        Assert.NotNull(extendNote);
    }

    [Fact]
    public void APipeAboveTurnsAboutItsKeptEndToTheCornerAndABranchAboveAboutItsFarEnd()
    {
        using Site site = new Site();
        Pipe a = site.Pipe(At(0, 0, 1), At(3, 0, 1), 50);
        // b lies 0.2 m above a, and the branch 0.3 m above the main, so neither pair actually
        // meets.
        Pipe b = site.Pipe(At(2, -1, 1.2), At(2, 2, 1.2), 50);
        Pipe main = site.Pipe(At(0, 5, 1), At(4, 5, 1), 50);
        Pipe branch = site.Pipe(At(1, 2.5, 1.3), At(1, 4, 1.3), 50);

        Assert.Null(TrimMepCommand.Trim(site.Doc, new TrimMepCommand.PickedSegment(a, At(0.5, 0, 1)), new TrimMepCommand.PickedSegment(b, At(2, 1.5, 1.2)), new FitSettings(), out _));
        Assert.Null(TrimMepCommand.ExtendToMain(site.Doc, new TrimMepCommand.PickedSegment(main, At(1, 5, 1)), new TrimMepCommand.PickedSegment(branch, At(1, 3, 1.3)), new FitSettings(), out _));

        // b's cut start drops to the corner at a's height while its kept end stays at 1.2 m, so b
        // pivots about its kept end. The branch keeps its start at 1.3 m and its far end lands on
        // the main's axis at 1 m.
        Assert.True(Axis(b).GetEndPoint(0).IsAlmostEqualTo(At(2, 0, 1)) && Axis(b).GetEndPoint(1).IsAlmostEqualTo(At(2, 2, 1.2)));
        Assert.True(Axis(branch).GetEndPoint(0).IsAlmostEqualTo(At(1, 2.5, 1.3)) && Axis(branch).GetEndPoint(1).IsAlmostEqualTo(At(1, 5, 1)));
    }

    [Fact]
    public void ASmallerSecondPipeGetsAnElbowOfTheFirstSizeAndATransitionBackToItsOwn()
    {
        using Site site = new Site();
        Pipe a = site.Pipe(At(0, 0, 1), At(3, 0, 1), 50);
        // b is 32 mm against a's 50 mm.
        Pipe b = site.Pipe(At(2, -1, 1), At(2, 2, 1), 32);

        Assert.Null(TrimMepCommand.Trim(site.Doc, new TrimMepCommand.PickedSegment(a, At(0.5, 0, 1)), new TrimMepCommand.PickedSegment(b, At(2, 1.5, 1)), new FitSettings(), out _));

        // Fittings come back in collector order: the elbow at a's size first, then the transition
        // down to b. b itself stays 32 mm.
        List<PartType> parts = new FilteredElementCollector(site.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Select(f => ((MechanicalFitting)f.MEPModel).PartType).ToList();
        Assert.Equal(new[] { PartType.Elbow, PartType.Transition }, parts);
        Assert.Equal(32, b.Diameter * 304.8, 6);
    }

    [Fact]
    public void ParallelPipesAreRefusedAndLeftAsTheyWere()
    {
        using Site site = new Site();
        Pipe a = site.Pipe(At(0, 0, 1), At(3, 0, 1), 50);
        Pipe b = site.Pipe(At(0, 1, 1), At(3, 1, 1), 50);

        // Both commands refuse the same pair of pipes along x, each with its own message.
        string? trimmed = TrimMepCommand.Trim(site.Doc, new TrimMepCommand.PickedSegment(a, At(1, 0, 1)), new TrimMepCommand.PickedSegment(b, At(1, 1, 1)), new FitSettings(), out _);
        string? extended = TrimMepCommand.ExtendToMain(site.Doc, new TrimMepCommand.PickedSegment(a, At(1, 0, 1)), new TrimMepCommand.PickedSegment(b, At(1, 1, 1)), new FitSettings(), out _);

        Assert.StartsWith("The two segments are parallel", trimmed);
        Assert.StartsWith("The branch is parallel to the main", extended);
        // b's end is still at x 3, so the refused calls changed nothing.
        Assert.True(Axis(b).GetEndPoint(1).IsAlmostEqualTo(At(3, 1, 1)));
    }

    /// <summary>Gives the pipes' type a routing preference of no part (Revit's "None") in the group.</summary>
    static void NoFitting(Pipe pipe, RoutingPreferenceRuleGroupType group)
        => ((PipeType)pipe.Document.GetElement(pipe.GetTypeId())).RoutingPreferenceManager.AddRule(group, new RoutingPreferenceRule(ElementId.InvalidElementId, "None"));

    [Fact]
    public void WithoutAnElbowBothPipesAreStillTrimmedToTheCorner()
    {
        using Site site = new Site();
        Pipe a = site.Pipe(At(0, 0, 1), At(3, 0, 1), 50);
        Pipe b = site.Pipe(At(2, -1, 1), At(2, 2, 1), 50);
        // The rule goes on the pipe type that every Site pipe shares, so b cannot supply an elbow
        // either.
        NoFitting(a, RoutingPreferenceRuleGroupType.Elbows);

        Assert.Null(TrimMepCommand.Trim(site.Doc, new TrimMepCommand.PickedSegment(a, At(0.5, 0, 1)), new TrimMepCommand.PickedSegment(b, At(2, 1.5, 1)), new FitSettings(), out string? note));

        // Even without a fitting, both pipes still end at the corner (2, 0).
        Assert.True(Axis(a).GetEndPoint(1).IsAlmostEqualTo(At(2, 0, 1)) && Axis(b).GetEndPoint(0).IsAlmostEqualTo(At(2, 0, 1)));
        Assert.Empty(new FilteredElementCollector(site.Doc).OfClass(typeof(FamilyInstance)));
        Assert.Contains("no elbow", note);
    }

    [Fact]
    public void WithoutATeeTheBranchStillReachesTheMainsAxisAndTheMainIsNotSplit()
    {
        using Site site = new Site();
        Pipe main = site.Pipe(At(0, 5, 1), At(4, 5, 1), 50);
        Pipe branch = site.Pipe(At(1, 2.5, 1), At(1, 4, 1), 50);
        // With the Junctions group set to none, no tee can be placed on the main.
        NoFitting(main, RoutingPreferenceRuleGroupType.Junctions);

        Assert.Null(TrimMepCommand.ExtendToMain(site.Doc, new TrimMepCommand.PickedSegment(main, At(1, 5, 1)), new TrimMepCommand.PickedSegment(branch, At(1, 3, 1)), new FitSettings(), out string? note));

        // The branch still reaches the main's axis at y 5.
        Assert.True(Axis(branch).GetEndPoint(1).IsAlmostEqualTo(At(1, 5, 1)));
        Assert.Empty(new FilteredElementCollector(site.Doc).OfClass(typeof(FamilyInstance)));
        // Not split: the part beyond the break is taken back (the stand-in's rollback does not bring back the main's length).
        Assert.Equal(2, new FilteredElementCollector(site.Doc).OfClass(typeof(Pipe)).Count());
        Assert.Contains("no tee", note);
    }
}
