/*
 * Turns mullion profile codes into Revit profile family types and a mullion type that uses them.
 * ResolveProfileTypes parses the codes and drops duplicates. For each code it reuses a matching
 * family in the project or calls BuildProfileFamily, which draws the outline in a temporary family
 * document, saves it to a temp folder, loads it into the project and closes the family document.
 * GetOrCreateMullionType then points a mullion type's profile parameter at one of those type ids.
 * A once-per-process probe logs the contents of the templates, and small helpers wrap type ids and
 * guarded parameter writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using App.Commands;
using Framing;
using WindowGeometry;

namespace DoorGeometry;

/// <summary>Family building from profiles and mullion/curtain utilities.</summary>
internal static class CurtainProfiles
{
    /// <summary>Name and value of the family parameter that stamps the built profile families.</summary>
    public const string ProfileParameterName = "TormeTia";

    /// <summary>
    /// Set by the first ProbeCurtainTemplates call so that later calls return at once; being
    /// static, it lasts for the process rather than per document.
    /// </summary>
    private static bool ProbeDone;

    /// <summary>Resolves the profile family type for each of the run's profiles: a same-named profile family already in the project,
    /// otherwise one built from Revit's "Profile-Mullion" template.</summary>
    public static Dictionary<string, ElementId> ResolveProfileTypes(Document document, IEnumerable<string> guids)
    {
        Dictionary<string, ElementId> result = new();
        // Entries that Parse turns into null are dropped, and grouping by ToCode keeps the first
        // of equal codes, so two strings that parse to the same code give one family and one
        // dictionary entry.
        foreach (Section profile in guids.Select(Section.Parse).Where(profile => profile != null).GroupBy(profile => profile.ToCode()).Select(group => group.First()))
        {
            // Validate returns null for a usable profile and a reason otherwise; the first invalid
            // profile aborts the whole call, so profiles after it are not resolved.
            string problem = profile.Validate();
            if (problem != null) throw new UtilityException($"Mullion {profile.Describe()}: {problem}.");

            // A same-named family of the profile category already in the project is reused,
            // so repeated runs build it only once.
            Family family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(existing => existing.Name == profile.Describe() && existing.FamilyCategory != null && RevitHelpers.GetIdValue(existing.FamilyCategory) == -2003000L)
                ?? BuildProfileFamily(document, profile);
            // Takes the family's first type id; a reused family is matched by name and category id
            // only, so its type is taken as it stands.
            ElementId typeId = family.GetFamilySymbolIds().FirstOrDefault() ?? throw new UtilityException($"The profile family '{profile.Describe()}' has no type.");
            // Keyed by code, the same key the duplicates were grouped by.
            result[profile.ToCode()] = typeId;
        }
        return result;
    }

    /// <summary>Builds the profile family from Revit's own "Profile-Mullion" template, with the profile's outline
    /// as detail curves in its plan view (a circle of the profile's width when it has no outline).</summary>
    private static Family BuildProfileFamily(Document document, Section profile)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Autodesk.Revit.ApplicationServices.Application application = document.Application;
        // The pattern accepts both the "Metric "-prefixed and the plain template file name.
        string template = TransferHelpers.FindFamilyTemplate(application, "^(Metric )?Profile-Mullion\\.rft$") ?? throw new UtilityException("Revit's 'Profile-Mullion' family template was not found (Family Templates folder): install Revit's content, then Create again.");
        string directory = Path.Combine(Path.GetTempPath(), "TormeTia", "curtain-profiles");
        Directory.CreateDirectory(directory);
        // Characters not allowed in file names become underscores, so a name like "A/B" is saved
        // as "A_B.rfa"; distinct names can map to the same file, which is then overwritten.
        string name = new([.. profile.Describe().Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)]);
        string rfa = Path.Combine(directory, name + ".rfa");

        Document family = application.NewFamilyDocument(template);
        try
        {
            using (Transaction transaction = new(family, "Profile"))
            {
                transaction.Start();
                // The template's plan view holds the profile's curves.
                Autodesk.Revit.DB.View view = new FilteredElementCollector(family).OfClass(typeof(ViewPlan)).Cast<Autodesk.Revit.DB.View>().FirstOrDefault(candidate => !candidate.IsTemplate) ?? throw new System.InvalidOperationException("the profile template has no plan view");
                // Millimetre-to-internal factor; outline coordinates and Width are in millimetres
                // and are multiplied by it.
                double scale = UnitConversion.ToInternalMillimeters(1.000);
                List<(double X, double Y)> polyline = profile.GetOutline();
                if (polyline == null)
                {
                    // Two half arcs, 0 to π and π to 2π, make the full circle, so its diameter
                    // equals Width.
                    double radius = profile.Width / 2 * scale;
                    family.FamilyCreate.NewDetailCurve(view, Arc.Create(XYZ.Zero, radius, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
                    family.FamilyCreate.NewDetailCurve(view, Arc.Create(XYZ.Zero, radius, Math.PI, Math.PI * 2, XYZ.BasisX, XYZ.BasisY));
                }
                else
                {
                    // A polyline: straight segments in order, closing back to the start.
                    for (int index = 0; index < polyline.Count; index++)
                        family.FamilyCreate.NewDetailCurve(view, Line.CreateBound(new XYZ(polyline[index].X * scale, polyline[index].Y * scale, 0.0), new XYZ(polyline[(index + 1) % polyline.Count].X * scale, polyline[(index + 1) % polyline.Count].Y * scale, 0.0)));
                }
                FamilyManager manager = family.FamilyManager;
                // The family needs a current type to hold the marker value, so one named after the
                // profile is made when the template has none.
                if (manager.CurrentType == null)
                    manager.NewType(profile.Describe());
                // Stamps the family with the profile's code.
                FamilyParameter marker = manager.get_Parameter("TormeTia") ?? manager.AddParameter("TormeTia", GroupTypeId.IdentityData, SpecTypeId.String.Text, false);
                manager.Set(marker, "TormeTia mullion profile " + profile.ToCode());
                transaction.Commit();
            }

            // Written to the temp folder, replacing any earlier file of the same name, before it
            // is loaded into the project.
            family.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
            Family result = family.LoadFamily(document, new TransferHelpers.FamilyLoadOptions());
            // The loaded family takes the profile's name when it came in under another one.
            if (result.Name != profile.Describe())
                using (Transaction named = new(document, "TormeTia: profile name"))
                {
                    // This starts a transaction on the project document, so ResolveProfileTypes
                    // must be called while none is open there.
                    named.Start();
                    // A failed rename is only logged and the family keeps its loaded name; a later
                    // run then finds no family by the profile's name and builds it again.
                    try { result.Name = profile.Describe(); } catch (System.Exception e) { Log.Info($"Fast Curtain: profile family kept as '{result.Name}' ({e.Message})"); }
                    named.Commit();
                }
            Log.Info(string.Format(CultureInfo.InvariantCulture, "Fast Curtain: profile family '{0}' built from {1} and loaded in {2:0} ms", result.Name, Path.GetFileName(template), stopwatch.Elapsed.TotalMilliseconds));
            return result;
        }
        finally
        {
            // Runs on success and failure alike, so the family document never stays open; false
            // discards its unsaved changes, while the saved file and the loaded family remain.
            family.Close(false);
        }
    }

    /// <summary>The run's mullion type: a same-named type whose profile can be set is reused, otherwise one is duplicated
    /// from the project's mullion types. Its profile is set to the given profile family type.</summary>
    public static MullionType GetOrCreateMullionType(Document document, Section profile, ElementId profileTypeId)
    {
        // One snapshot of the mullion types serves both to find a type to reuse and to choose a
        // free name.
        System.Collections.Generic.List<MullionType> existing = new FilteredElementCollector(document).OfClass(typeof(MullionType)).Cast<MullionType>().ToList();
        // A type whose profile parameter can be set to a profile family type.
        bool Matches(MullionType mullion)
        {
            Parameter parameter = mullion.get_Parameter(BuiltInParameter.MULLION_PROFILE);
            // The profile parameter must be writable and store an ElementId, because the later
            // line that sets MULLION_PROFILE relies on both.
            return parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.ElementId;
        }
        // Reuse needs both the exact name and a settable profile.
        MullionType type = existing.FirstOrDefault(mullion => mullion.Name == profile.Describe() && Matches(mullion));
        if (type == null)
        {
            // Copied from a rectangular mullion type with a settable profile, else from any type with one.
            MullionType basis = existing.FirstOrDefault(mullion => Matches(mullion) && mullion.get_Parameter(BuiltInParameter.RECT_MULLION_THICK) != null) ?? existing.FirstOrDefault(Matches) ?? throw new UtilityException("The project has no Rectangular Mullion type to copy: load one (e.g. from a Revit template), then Create again.");
            string label = profile.Describe();
            int number = 2;
            while (existing.Any(mullion => mullion.Name == label)) label = $"{profile.Describe()} ({number++})";
            type = (MullionType)basis.Duplicate(label);
            Log.Info($"Fast Curtain: mullion type '{label}' made from '{basis.Name}'");
        }
        // Set on reused and new types alike, so a reused type is pointed at the given profile on
        // every run.
        type.get_Parameter(BuiltInParameter.MULLION_PROFILE).Set(profileTypeId);
        Parameter stamp = type.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
        if (stamp != null && !stamp.IsReadOnly) stamp.Set("TormeTia");
        return type;
    }

    /// <summary>One-shot probe: logs the parameters, reference planes, views and elements of Revit's curtain-related family templates.</summary>
    public static void ProbeCurtainTemplates(Autodesk.Revit.ApplicationServices.Application application)
    {
        if (ProbeDone)
            return;
        // The flag is set before any template is opened, so a probe that fails is never retried.
        ProbeDone = true;
        foreach (string pattern in new[] { "^(Metric )?Profile-Mullion\\.rft$", "^(Metric )?Door - Curtain Wall\\.rft$", "^(Metric )?Window - Curtain Wall\\.rft$", "^(Metric )?Curtain Wall Panel\\.rft$" })
        {
            string path = TransferHelpers.FindFamilyTemplate(application, pattern);
            if (path == null)
            {
                Log.Info("Curtain template probe: none for " + pattern);
                continue;
            }

            Document d = null;
            try
            {
                // Opening a template creates an unsaved family document, which the finally block
                // closes without saving.
                d = application.NewFamilyDocument(path);
                List<string> lines =
                [
                    $"Curtain template probe: {Path.GetFileName(path)}, category '{d.OwnerFamily?.FamilyCategory?.Name}'",
                ];
                FamilyManager manager = d.FamilyManager;
                foreach (FamilyParameter parameter in manager.Parameters.Cast<FamilyParameter>().OrderBy(p => p.Definition.Name))
                {
                    string current = "";
                    // A value is read only when a current type exists and holds one; every double
                    // is converted as a length to millimetres and formatted like "12.5".
                    if (manager.CurrentType != null && manager.CurrentType.HasValue(parameter))
                        current = parameter.StorageType switch
                        {
                            StorageType.Double => UnitConversion.FromInternalMillimeters(manager.CurrentType.AsDouble(parameter).GetValueOrDefault()).ToString("0.#", CultureInfo.InvariantCulture),
                            StorageType.Integer => manager.CurrentType.AsInteger(parameter)?.ToString(),
                            StorageType.String => manager.CurrentType.AsString(parameter),
                            _ => "",
                        };
                    lines.Add($"  param '{parameter.Definition.Name}' {(parameter.IsInstance ? "instance" : "type")} {parameter.StorageType}{(parameter.IsReporting ? " reporting" : "")}{(string.IsNullOrEmpty(parameter.Formula) ? "" : $" formula '{parameter.Formula}'")} = {current}");
                }
                foreach (ReferencePlane plane in new FilteredElementCollector(d).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
                {
                    // The bubble end is logged as the point the plane passes through.
                    XYZ normal = plane.Normal, origin = plane.BubbleEnd;
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "  plane '{0}' normal ({1:0.##}, {2:0.##}, {3:0.##}) through ({4:0}, {5:0}, {6:0}) mm, defines origin {7}",
                        plane.Name, normal.X, normal.Y, normal.Z, UnitConversion.FromInternalMillimeters(origin.X), UnitConversion.FromInternalMillimeters(origin.Y), UnitConversion.FromInternalMillimeters(origin.Z),
                        plane.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.AsInteger() == 1 ? "yes" : "no"));
                }
                // The view direction is negated so that the log gives the direction the view
                // looks.
                foreach (Autodesk.Revit.DB.View view in new FilteredElementCollector(d).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(candidate => !candidate.IsTemplate))
                    lines.Add($"  view '{view.Name}' {view.ViewType}{(view.ViewDirection != null ? string.Format(CultureInfo.InvariantCulture, " looking ({0:0.##}, {1:0.##}, {2:0.##})", -view.ViewDirection.X, -view.ViewDirection.Y, -view.ViewDirection.Z) : "")}");
                // Only forms, family instances, dimensions and curve elements are listed.
                foreach (Element element in new FilteredElementCollector(d).WhereElementIsNotElementType().Where(candidate => candidate is GenericForm || candidate is FamilyInstance || candidate is Dimension || candidate is CurveElement))
                    lines.Add($"  element {element.GetType().Name} '{element.Name}' {element.Category?.Name}");
                Log.Info(string.Join("\n", lines));
            }
            catch (System.Exception exception)
            {
                // A failure in one template is logged, and the loop goes on to the next pattern.
                Log.Info("Curtain template probe: " + Path.GetFileName(path) + ": " + exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                d?.Close(false);
            }
        }
    }
}

/// <summary>A name paired with a type id; shown by its name.</summary>
public sealed class NamedTypeId
{
    public NamedTypeId(string name, ElementId typeId)
    {
        Name = name;
        TypeId = typeId;
    }

    public string Name { get; }

    public ElementId TypeId { get; }

    public override string ToString() => Name;
}

/// <summary>Parameter setters that write only when the element has the parameter and it is writable.</summary>
public static class ElementParameterExtensions
{
    /// <summary>Double parameter setter.</summary>
    public static void SetParameter(this Element instance, BuiltInParameter item, double value)
    {
        // A missing or read-only parameter is skipped, and the caller gets no sign of whether the
        // write happened.
        if (instance.get_Parameter(item) is Parameter parameter && !parameter.IsReadOnly)
            parameter.Set(value);
    }

    /// <summary>ElementId parameter setter.</summary>
    public static void SetParameter(this Element instance, BuiltInParameter item, ElementId value)
    {
        if (instance.get_Parameter(item) is Parameter parameter && !parameter.IsReadOnly)
            parameter.Set(value);
    }

    /// <summary>String parameter setter.</summary>
    public static void SetParameter(this Element instance, BuiltInParameter item, string value)
    {
        if (instance.get_Parameter(item) is Parameter parameter && !parameter.IsReadOnly)
            parameter.Set(value);
    }
}
