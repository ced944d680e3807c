using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Bridge;
using QuateRix.Protocol;

namespace Program.Tests.Ai;

/// <summary>A stand-in Revit session with one project open, and calls through the link's dispatcher.</summary>
sealed class Model : IDisposable
{
    public readonly UIApplication Ui;
    public readonly Document Doc;

    public Model()
    {
        // A Generic Model template of its own, for make_object's families.
        var app = new Application { FamilyTemplatePath = Path.Combine(Path.GetTempPath(), "qrx-rft-" + Guid.NewGuid().ToString("N")[..8]) };
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(app.FamilyTemplatePath).FullName, "Metric Generic Model.rft"), "");
        // A title of its own keeps this model's project files (Documents\TormeTia\AI\<title>) apart.
        Doc = new Document(app) { Title = "qrx-test-" + Guid.NewGuid().ToString("N")[..8] };
        Ui = new UIApplication(app) { ActiveUIDocument = new UIDocument(Doc) };
    }

    public string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TormeTia", "AI", Doc.Title);

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.Delete(Ui.Application.FamilyTemplatePath, true);
    }

    public PipeResponse Call(string tool, params (string Key, object Value)[] args) =>
        ToolDispatcher.Handle(Ui, new PipeRequest { Tool = tool, Args = args.ToDictionary(a => a.Key, a => Convert.ToString(a.Value, System.Globalization.CultureInfo.InvariantCulture)) });

    public JsonElement Json(string tool, params (string Key, object Value)[] args) => JsonDocument.Parse(Call(tool, args).Text).RootElement;

    public static double Ft(double mm) => mm / 304.8;

    /// <summary>A model element: a box (mm) of the category, as a direct shape.</summary>
    public DirectShape Box(BuiltInCategory category, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var ring = new CurveLoop();
        var c = new[] { new XYZ(Ft(x0), Ft(y0), Ft(z0)), new XYZ(Ft(x1), Ft(y0), Ft(z0)), new XYZ(Ft(x1), Ft(y1), Ft(z0)), new XYZ(Ft(x0), Ft(y1), Ft(z0)) };
        for (int i = 0; i < 4; i++) ring.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        var shape = DirectShape.CreateElement(Doc, new ElementId(category));
        shape.SetShape(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new[] { ring }, XYZ.BasisZ, Ft(z1 - z0)) });
        return shape;
    }

    /// <summary>A point cloud of the points (mm) in the model, at the identity placement unless given.</summary>
    public PointCloudInstance Cloud(IEnumerable<(double X, double Y, double Z)> mm, Transform placement = null) =>
        PointCloudInstance.Create(Doc, "scan", mm.Select(p => new CloudPoint((float)Ft(p.X), (float)Ft(p.Y), (float)Ft(p.Z), 0x336699)), placement);

    /// <summary>Points on the faces of a box (mm), a grid of the step on each face.</summary>
    public static IEnumerable<(double, double, double)> BoxSurface(double x0, double y0, double z0, double x1, double y1, double z1, double step)
    {
        for (double a = x0; a <= x1; a += step)
            for (double b = y0; b <= y1; b += step) { yield return (a, b, z0); yield return (a, b, z1); }
        for (double a = x0; a <= x1; a += step)
            for (double b = z0; b <= z1; b += step) { yield return (a, y0, b); yield return (a, y1, b); }
        for (double a = y0; a <= y1; a += step)
            for (double b = z0; b <= z1; b += step) { yield return (x0, a, b); yield return (x1, a, b); }
    }
}
