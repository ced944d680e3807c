/*
 * Builds a throwaway project for the Modify tests: an application, a document, a level at
 * elevation 0, one pipe type and one piping system type. An empty Generic Model template file is
 * written to a fresh temp folder, and FamilyTemplatePath points to that folder. Dispose deletes
 * the folder, so tests hold a Site in a using.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Program.Tests.TormeTia.Modify;

/// <summary>A stand-in project with a level at 0, a pipe type and system, and a Generic Model template on disk (metres in, feet inside).</summary>
internal sealed class Site : IDisposable
{
    public const double Ft = 0.3048;
    public readonly Application App = new Application();
    public readonly Document Doc;
    public readonly Level Level;
    /// <summary>
    /// The GUID suffix gives each Site its own folder, so concurrent tests never delete each
    /// other's template.
    /// </summary>
    readonly string templates = Path.Combine(Path.GetTempPath(), "tormetia-templates-" + Guid.NewGuid().ToString("N"));
    readonly ElementId pipeType, system;

    public Site()
    {
        Directory.CreateDirectory(templates);
        File.WriteAllText(Path.Combine(templates, "Metric Generic Model.rft"), "");
        App.FamilyTemplatePath = templates;
        Doc = new Document(App);
        Level = Level.Create(Doc, 0);
        pipeType = Doc.AddElement(new PipeType { Name = "Steel" }).Id;
        system = Doc.AddElement(new PipingSystemType { Name = "Water" }).Id;
    }

    public static XYZ At(double x, double y, double z) => new XYZ(x / Ft, y / Ft, z / Ft);

    public Pipe Pipe(XYZ from, XYZ to, double diameterMm)
    {
        using Transaction t = new Transaction(Doc, "pipe");
        t.Start();
        Pipe pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, system, pipeType, Level.Id, from, to);
        // 304.8 mm make a foot, so a 100 mm pipe is set to about 0.328 ft.
        pipe.Diameter = diameterMm / 304.8;
        t.Commit();
        return pipe;
    }

    public void Dispose() => Directory.Delete(templates, true);
}
