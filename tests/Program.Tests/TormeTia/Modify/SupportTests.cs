/*
 * Tests the support tools end to end. The first test chains them in order. BuildRun turns a picked
 * pipe into a run with an origin and an across direction. The assembly's rod lengths place a probe
 * point, and FindSurfaceHeight finds the structure above that probe from the model or a scan. The
 * gap from the probe up to that height becomes the rod parameter of the placed hanger. The other
 * tests cover a modelled slab, a vertical pipe and an empty ceiling.
 */
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using DoorGeometry;
using WindowGeometry;
using Xunit;
using static Program.Tests.TormeTia.Modify.Site;

namespace Program.Tests.TormeTia.Modify;

public class SupportTests
{
    [Fact]
    public void AClevisHangerIsBuiltForAPipeRunHungFromTheScannedSlabAndPlaced()
    {
        using Site site = new Site();
        Document doc = site.Doc;
        // A 100 mm pipe at 2.5 m from x 0 to 4 m. The scanned points below cover x 1 to 3 m and y
        // -0.5 to 0.5 m, so they lie over its middle.
        var pipe = site.Pipe(At(0, 0, 2.5), At(4, 0, 2.5), 100);
        // The slab's underside, scanned at 3.2 m.
        List<CloudPoint> slab = new();
        for (double x = 1; x <= 3; x += 0.05)
            for (double y = -0.5; y <= 0.5; y += 0.05)
                slab.Add(new CloudPoint((float)(x / Ft), (float)(y / Ft), (float)(3.2 / Ft), 0));
        List<PointCloudInstance> clouds = new() { PointCloudInstance.Create(doc, "scan", slab) };
        View3D view = new View3D(doc);

        // The pick at (2, 0.3, 2.4) lies off the pipe. The first assert shows the run's origin is
        // the point on the axis at x 2, not the pick itself.
        SizedMepCurve run = SupportBuilder.BuildRun(doc, pipe, At(2, 0.3, 2.4));
        SupportBuilder.SupportAssembly assembly = SupportBuilder.BuildSupportAssembly(HangerCatalog.FindByKey("round-clevis"), new List<SizedMepCurve> { run }, false, true, new SupportDimensions());
        double[] rod = assembly.RodLengths.Single();
        // The probe starts at the run origin, rises by rod[1] and moves by rod[0] along the run's
        // Across direction.
        XYZ probe = new XYZ(run.Origin.X, run.Origin.Y, run.Origin.Z + rod[1]) + run.Across * rod[0];
        // No modelled element is above, so the height must come from the cloud, and the out string
        // names that source.
        double? ceiling = SupportBuilder.FindSurfaceHeight(doc, view, probe, true, clouds, UnitConversion.ToInternalMillimeters(60), out string source);
        FamilySymbol symbol = RevitFamilyBuilder.GetOrCreateFamilySymbol(doc, assembly, out bool created);
        FamilyInstance support;
        using (Transaction t = new Transaction(doc, "support"))
        {
            t.Start();
            // The rod parameter under the assembly's first label gets the distance from the probe
            // up to the found ceiling.
            support = RevitFamilyBuilder.PlaceInstance(doc, symbol, run, new Dictionary<string, double> { [assembly.GetRodLengthLabels()[0]] = ceiling.Value - probe.Z }, "test");
            t.Commit();
        }

        Assert.True(run.Origin.IsAlmostEqualTo(At(2, 0, 2.5)));
        Assert.Equal(3.2, ceiling.Value * Ft, 3);
        Assert.Equal("point cloud (nothing in the model)", source);
        Assert.True(created);
        Assert.Equal(assembly.Description, symbol.Family.Name);
        // The instance point has z 0. The pipe's 2.5 m height shows in the elevation parameter
        // instead.
        Assert.True(((LocationPoint)support.Location).Point.IsAlmostEqualTo(new XYZ(run.Origin.X, run.Origin.Y, 0)));
        Assert.Equal(2.5, support.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble() * Ft, 6);
    }

    [Fact]
    public void TheSurfaceSearchOverARunFindsTheUndersideOfAModelledSlab()
    {
        using Site site = new Site();
        // A 0.2 m single-layer slab whose top is set 3.2 m above the level. Its underside is
        // therefore at 3.0 m, and the search must report that height rather than the top.
        FloorType slab = new FloorType(site.Doc, "Slab 200", CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.2 / Ft, ElementId.InvalidElementId));
        XYZ[] c = { At(0, -1, 0), At(4, -1, 0), At(4, 1, 0), At(0, 1, 0) };
        using (Transaction t = new Transaction(site.Doc, "slab"))
        {
            t.Start();
            Floor.Create(site.Doc, new List<CurveLoop> { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList()) }, slab.Id, site.Level.Id)
                .get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(3.2 / Ft);
            t.Commit();
        }

        // The cloud list is empty, so only model geometry above the probe at (2, 0, 2.5) can
        // answer.
        double? ceiling = SupportBuilder.FindSurfaceHeight(site.Doc, new View3D(site.Doc), At(2, 0, 2.5), true, new List<PointCloudInstance>(), 0.2, out string source);

        Assert.Equal(3.0, ceiling!.Value * Ft, 3);
        Assert.Equal("model", source);
    }

    [Fact]
    public void AVerticalRunIsRefusedAndNothingOverARunFindsNoStructure()
    {
        using Site site = new Site();
        var riser = site.Pipe(At(0, 0, 0), At(0, 0, 3), 50);
        var pipe = site.Pipe(At(0, 0, 2.5), At(4, 0, 2.5), 50);

        // The riser runs straight up from 0 to 3 m, so BuildRun throws. The horizontal pipe with
        // the same null pick is accepted below.
        UtilityException refused = Assert.Throws<UtilityException>(() => SupportBuilder.BuildRun(site.Doc, riser, null));
        // With no slab and no clouds the search returns null and reports "nothing found" as its
        // source.
        double? ceiling = SupportBuilder.FindSurfaceHeight(site.Doc, new View3D(site.Doc), At(2, 0, 2.5), true, new List<PointCloudInstance>(), 0.2, out string source);

        Assert.Contains("vertical", refused.Message);
        Assert.NotNull(SupportBuilder.BuildRun(site.Doc, pipe, null));
        Assert.Null(ceiling);
        Assert.Equal("nothing found", source);
    }
}
