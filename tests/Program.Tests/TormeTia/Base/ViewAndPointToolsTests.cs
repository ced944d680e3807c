/*
 * These tests run TormeTia's view and point tools against in-memory documents. Small Element
 * subclasses supply computed bounding boxes or a line location, so level switching and section
 * boxes have geometry to work on. Three command subclasses expose the protected ExecuteCore so
 * command bodies run directly. A theory runs all three against an unsuitable plan view. The
 * remaining tests cover hiding imports, describing a picked cloud point, formatting a distance,
 * and filtering cloud points by a screen rectangle. The class shares the "TormeTia units"
 * collection because it sets the global LengthUnits mode.
 */
using App.Commands;
using App.Imports;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using Framing;
using TormeTia.Revit.Services;
using WindowGeometry;
using Xunit;

namespace Program.Tests.TormeTia.Base;

using View = Autodesk.Revit.DB.View;

[Collection("TormeTia units")]
public class ViewAndPointToolsTests
{
    /// <summary>A box whose height follows its level and offset, as Revit places a level-based family.</summary>
    private sealed class LevelBox : Element
    {
        public LevelBox(Document doc, Level level, double offset) : base(doc)
        {
            Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
            AddParameter("Level", StorageType.ElementId, builtIn: BuiltInParameter.FAMILY_LEVEL_PARAM).Set(level.Id);
            AddParameter("Elevation from Level", StorageType.Double, builtIn: BuiltInParameter.INSTANCE_ELEVATION_PARAM).Set(offset);
        }

        /// <summary>
        /// The bottom is the level's elevation plus the offset parameter, and the height is a fixed
        /// 2. At the ground level (0) with offset 12, the bottom is 12.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            double bottom = ((Level)Document.GetElement(get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId())).Elevation
                + get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble();
            return new BoundingBoxXYZ { Min = new XYZ(0, 0, bottom), Max = new XYZ(1, 1, bottom + 2) };
        }
    }

    [Fact]
    public void SwitchingAnElementsLevelKeepsItWhereItIs()
    {
        Document doc = new Document();
        Level ground = Level.Create(doc, 0), first = Level.Create(doc, 10);
        LevelBox box = new LevelBox(doc, ground, 12);
        // For this level-based box the accessor's Label is null; the wall test below expects a
        // non-null one.
        ElementLevelAccessor accessor = ElementLevelAccessor.Create(doc, box);
        Assert.Null(accessor.Label);

        using (Transaction t = new Transaction(doc, "switch"))
        {
            t.Start();
            // SwitchElement returns null here, and the test treats that as success.
            Assert.Null(SwitchLevelCommand.SwitchElement(doc, accessor, first));
            t.Commit();
        }

        Assert.Equal(first.Id, accessor.GetLevelId());
        Assert.Equal(12, box.get_BoundingBox(null).Min.Z, 9);
        // The bottom stays at 12 after the move to the level at 10, so the offset becomes 12 - 10
        // = 2.
        Assert.Equal(2, box.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble(), 9);
    }

    [Fact]
    public void WallsAreLeftToRevitsOwnLevelChange()
    {
        Document doc = new Document();
        Element wall = new Element(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) };
        // A wall gets a non-null Label, which the test takes to mean the wall is left to Revit.
        Assert.NotNull(ElementLevelAccessor.Create(doc, wall).Label);
    }

    private sealed class Run : Element
    {
        public Run(Document doc, XYZ start, XYZ end) : base(doc) { Location = new LocationCurve(Line.CreateBound(start, end)); }

        /// <summary>
        /// The fixed box runs 0 to 10 along X around z = 3, matching the run's line.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) => new BoundingBoxXYZ { Min = new XYZ(0, -0.1, 2.9), Max = new XYZ(10, 0.1, 3.1) };
    }

    [Fact]
    public void TheSectionBoxIsASliceThroughTheElementsAxis()
    {
        Document doc = new Document();
        Run pipe = new Run(doc, new XYZ(0, 0, 3), new XYZ(10, 0, 3));
        // A SliceThickness of 304.8 mm is one foot, which gives the Z range of -1 to 1 checked
        // below.
        SectionSettings settings = new() { PlaneIndex = 0, SliceThickness = 304.8 };

        // Plane index 0 on an X-running pipe yields a normal along Y, a vertical plane along the
        // pipe.
        XYZ normal = SectionCommand.CutNormal(SectionCommand.ElementAxis(pipe), settings.PlaneIndex);
        // The picked point (4, 0, 3) lies on the pipe; the last argument is 0.
        BoundingBoxXYZ box = SectionCommand.BuildSectionBox(pipe, new XYZ(4, 0, 3), normal, settings, 0);

        // The long section of a horizontal pipe is the vertical plane along it, one foot each side,
        // as long as the pipe.
        Assert.Equal(1, Math.Abs(normal.Y), 9);
        Assert.Equal(-1, box.Min.Z, 9);
        Assert.Equal(1, box.Max.Z, 9);
        // The box's local X ends map back to the pipe's ends (0,0,3) and (10,0,3), so the box is
        // exactly as long as the pipe.
        Assert.Equal(0, box.Transform.OfPoint(new XYZ(box.Min.X, 0, 0)).DistanceTo(new XYZ(0, 0, 3)), 9);
        Assert.Equal(0, box.Transform.OfPoint(new XYZ(box.Max.X, 0, 0)).DistanceTo(new XYZ(10, 0, 3)), 9);
        // The cross section is square to the pipe; a riser's is a level cut.
        Assert.Equal(1, Math.Abs(SectionCommand.CutNormal(XYZ.BasisX, 1).X), 9);
        Assert.Equal(1, SectionCommand.CutNormal(XYZ.BasisZ, 1).Z, 9);
    }

    /// <summary>
    /// Each subclass exposes the protected ExecuteCore, so the test calls the command body without
    /// the Execute entry point.
    /// </summary>
    private sealed class Pdf : PdfHideShowCommand { public Result Run(UIApplication app) => ExecuteCore(app); }
    private sealed class Cad : CadHideShowCommand { public Result Run(UIApplication app) => ExecuteCore(app); }
    private sealed class DimPoint : DimPointFormatter { public Result Run(UIApplication app) => ExecuteCore(app); }

    /// <summary>
    /// Each entry runs one tool, so the theory repeats the same refusal check for all three.
    /// </summary>
    public static TheoryData<Func<UIApplication, Result>> ViewTools => new()
    {
        app => new Cad().Run(app),
        app => new Pdf().Run(app),
        app => new DimPoint().Run(app),
    };

    [Theory]
    [MemberData(nameof(ViewTools))]
    public void ToolsRefuseAViewTheyCannotWorkIn(Func<UIApplication, Result> run)
    {
        Application application = new Application();
        Document doc = new Document(application);
        // A plain ViewPlan is the active view, and each tool must throw UtilityException there.
        doc.ActiveView = doc.AddElement(new ViewPlan());
        UIApplication app = new UIApplication(application) { ActiveUIDocument = new UIDocument(doc) };

        Assert.Throws<UtilityException>(() => run(app));
    }

    [Fact]
    public void HideShowCadHidesThenShowsTheImports()
    {
        Application application = new Application();
        Document doc = new Document(application);
        View view = doc.AddElement(new ViewPlan());
        doc.ActiveView = view;
        ImportInstance cad = doc.AddElement(new ImportInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel) });
        UIApplication app = new UIApplication(application) { ActiveUIDocument = new UIDocument(doc) };

        // Two runs toggle: the first hides the import in the view, the second shows it again.
        new Cad().Run(app);
        Assert.True(cad.IsHidden(view));
        new Cad().Run(app);
        Assert.False(cad.IsHidden(view));
    }

    [Fact]
    public void APointIsDescribedInEachFrameWithTheLevelBelow()
    {
        Document doc = new Document();
        Level.Create(doc, 0);
        Level.Create(doc, 10);
        // With a project offset of (100, 200, 50) and angle 0, the point (3, 4, 12) gives survey
        // coordinates (103, 204, 62).
        doc.ActiveProjectLocation.Position = new ProjectPosition(100, 200, 50, 0);
        PointCloudInstance cloud = PointCloudInstance.Create(doc, "scan", new[] { new CloudPoint(3, 4, 12.01f, 0x0000FF) });

        // The levels sit at 0 and 10, so the level below z = 12 is 10 and the height above it is
        // 2. The name and colour come from the cloud point at z = 12.01.
        PointRecord record = PointInfoTools.DescribePoint(doc, new List<PointCloudInstance> { cloud }, new XYZ(3, 4, 12), 1);

        Assert.Equal(0, new XYZ(103, 204, 62).DistanceTo(record.SurveyCoordinates), 6);
        Assert.Equal(2, record.HeightAboveLevel!.Value, 9);
        Assert.Equal("scan", record.CloudName);
        Assert.Equal(0x0000FF, record.ColorRgb);
    }

    [Theory]
    [InlineData(UnitSystem.Metric, "304.8 mm")]
    [InlineData(UnitSystem.Imperial, "1' - 0\"")]
    public void AMeasuredDistanceIsShownInTheProjectsUnits(UnitSystem system, string shown)
    {
        Document doc = new Document();
        doc.SetUnits(new Units(system));
        // Auto mode lets the document's unit system choose the text: one internal foot shows as
        // "304.8 mm" or as one foot zero inches.
        LengthUnits.UnitMode(LengthUnits.AutoMode);
        Assert.Equal(shown, DimPointFormatter.FormatLength(doc, 1));
    }

    [Fact]
    public void AFilterKeepsOnlyTheCloudsPointsInTheRectangle()
    {
        Document doc = new Document();
        View3D view = new View3D(doc);
        // The view looks straight down from z = 100 with Y as up, so the rectangles select in
        // plan.
        view.SetOrientation(new ViewOrientation3D(new XYZ(0, 0, 100), XYZ.BasisY, -XYZ.BasisZ));
        PointCloudInstance cloud = PointCloudInstance.Create(doc, "scan", new[] { new CloudPoint(1, 1, 0, 0), new CloudPoint(50, 50, 0, 0) });

        // The rectangle from (0,0) to (2,2) holds the point (1,1); the one from (20,20) to (22,22)
        // holds neither point.
        PointFilter inside = new PointFilter(view, new XYZ(0, 0, 0), new XYZ(2, 2, 0));
        PointFilter empty = new PointFilter(view, new XYZ(20, 20, 0), new XYZ(22, 22, 0));

        // ApplyFilter returns -1 when no point falls inside and 1 for the single point inside. The
        // mode sets the cloud's FilterAction to Isolate or Highlight.
        Assert.Equal(-1, empty.ApplyFilter(doc, cloud, PointFilterMode.Isolate));
        Assert.Equal(1, inside.ApplyFilter(doc, cloud, PointFilterMode.Isolate));
        Assert.Equal(SelectionFilterAction.Isolate, cloud.FilterAction);
        inside.ApplyFilter(doc, cloud, PointFilterMode.Highlight);
        Assert.Equal(SelectionFilterAction.Highlight, cloud.FilterAction);
    }
}
