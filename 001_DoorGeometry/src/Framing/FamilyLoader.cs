using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Accounts;
using DoorGeometry;
using App.Commands;
using WindowGeometry;

namespace Framing;

/// <summary>
/// The box families shipped with the add-in: listing them, copying them with their category set,
/// finding or loading them in a project, and the check for changes still on the central file.
/// </summary>
public static class FamilyLoader
{
    /// <summary>The folder of family files beside the add-in.</summary>
    public static string GetFamiliesFolder() =>
        Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "families");

    /// <summary>
    /// The family files in the folder, ordered by name; files ending in a four-digit number and door
    /// templates are left out.
    /// </summary>
    public static IList<CategoryDescriptor> LoadAllFamilies()
    {
        // A missing folder gives an empty list, not an error.
        if (!Directory.Exists(GetFamiliesFolder()))
            return new List<CategoryDescriptor>();
        return Directory.GetFiles(GetFamiliesFolder(), "*.rfa")
            .Where(file => !Regex.IsMatch(Path.GetFileName(file), @"\.\d{4}\.rfa$", RegexOptions.IgnoreCase))
            .Where(file => !Path.GetFileName(file).StartsWith("Template_Door", StringComparison.OrdinalIgnoreCase))
            .Select(file => new CategoryDescriptor(Path.GetFileNameWithoutExtension(file), file))
            .OrderBy(descriptor => descriptor.GetName())
            .ToList();
    }

    /// <summary>True when the text holds one of the round-shape keywords.</summary>
    public static bool MatchesShapeKeyword(string text)
    {
        string[] keywords = { "cylind", "round", "tron", "tru " };
        // The space added to the text lets "tru " also match a word ending the text: "... tru"
        // becomes "... tru ".
        return keywords.Any(keyword => (text + " ").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// The family already in the project under the descriptor's name, else the one loaded from its
    /// file; throws when it cannot be loaded or is not placed on a level.
    /// </summary>
    public static Family GetOrLoadFamily(Document document, CategoryDescriptor descriptor)
    {
        // A family already in the project is always used, even when its category differs from the
        // one asked; the mismatch is only logged.
        Family family = FindFamilyByName(document, descriptor.GetName());
        if (family is not null)
        {
            string categoryName = family.FamilyCategory?.Name ?? "?";
            Log.Info($"Box family '{descriptor.GetName()}': already in the project (category {categoryName}), used as it is" +
                (descriptor.GetCategory().HasValue && categoryName != descriptor.GetFilter() ? " (category " + descriptor.GetFilter() + " was asked)" : ""));
        }
        else
        {
            // The suffix is the TEMP copy path set by PrepareFamilyCopy; without a copy the
            // shipped file at the label is loaded.
            string familyPath = descriptor.GetSuffix() ?? descriptor.GetLabel();
            if (!File.Exists(familyPath))
            {
                throw new UtilityException("The family file is missing: " + familyPath + ". Reinstall the add-in. Nothing was created.");
            }
            if (!document.LoadFamily(familyPath, out family) || family is null)
            {
                throw new UtilityException($"The family '{descriptor.GetName()}' could not be loaded (it may be saved in a newer Revit). Nothing was created.");
            }
            Log.Info($"Box family '{family.Name}': loaded from {familyPath}, category {family.FamilyCategory?.Name}");
        }

        // Checked for found and loaded families alike, since ColumnPlacer creates the instance on
        // a base level.
        if (family.FamilyPlacementType != FamilyPlacementType.OneLevelBased)
        {
            throw new UtilityException($"The family '{descriptor.GetName()}' is not placed on a level (it is {family.FamilyPlacementType}). Nothing was created.");
        }

        return family;
    }

    /// <summary>
    /// The family with exactly that name; else the one named that followed by a number (as Revit
    /// renames it), the lowest number first; null when there is none.
    /// </summary>
    public static Family FindFamilyByName(Document document, string familyName)
    {
        List<Family> families = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().ToList();
        // The exact match is case-sensitive.
        Family exact = families.FirstOrDefault(family => family.Name == familyName);
        if (exact is not null)
        {
            return exact;
        }

        // "Box" matches "Box2" and "Box 12" but not "Box-2". The number is sorted as an integer,
        // so "Box 2" comes before "Box 10".
        Regex numberedName = new("^" + Regex.Escape(familyName) + @" ?(\d+)$");
        Family renamed = families
            .Select(family => new FamilyMatchPair<Family, Match>(family, numberedName.Match(family.Name)))
            .Where(pair => pair.Match().Success)
            .OrderBy(pair => int.Parse(pair.Match().Groups[1].Value))
            .Select(pair => pair.Family())
            .FirstOrDefault();
        if (renamed is not null)
        {
            Log.Info($"Box family '{familyName}': not in the project by that name; '{renamed.Name}' (renamed by Revit at a synchronization) used instead");
        }

        return renamed;
    }

    /// <summary>
    /// True when the run can go on; false when it has to be stopped, and a
    /// <see cref="UtilityException"/> thrown when Reload Latest did not work.
    /// </summary>
    public static bool EnsureUpToDateWithCentral(Document document, string title)
    {
        // A null document, a project that is not workshared, or a family document has no central
        // file to compare with.
        if (document is null || !document.IsWorkshared || document.IsFamilyDocument)
        {
            return true;
        }

        bool upToDate;
        try
        {
            upToDate = document.HasAllChangesFromCentral();
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
        {
            // When the central file cannot be asked, the run goes on rather than stopping.
            Log.Info($"{title}: could not ask the central file for changes ({ex.Message}); going on");
            return true;
        }

        Log.Info($"{title}: workshared project, " + (upToDate ? "has every change from the central file" : "the central file has changes not loaded here"));
        if (upToDate)
        {
            return true;
        }

        TaskDialog dialog = new TaskDialog(title)
        {
            MainInstruction = "Others have synchronized changes you do not have yet",
            MainContent = "Box families and types made by others since your last Reload Latest are " +
                "not in your copy: making a box now could load the family again or make the same " +
                "type twice (duplicates after synchronizing). Reload Latest first to use theirs.",
            CommonButtons = TaskDialogCommonButtons.Cancel,
        };
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Reload Latest now (recommended)");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Go on without it");
        TaskDialogResult result = dialog.Show();
        Log.Info($"{title}: Reload Latest asked: {result}");
        if (result == TaskDialogResult.CommandLink2)
        {
            return true;
        }
        // Cancel, or closing the dialog, stops the run.
        if (result != TaskDialogResult.CommandLink1)
        {
            return false;
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            document.ReloadLatest(new ReloadLatestOptions());
            Log.Info($"{title}: Reload Latest done in {stopwatch.ElapsedMilliseconds:0} ms");
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
        {
            Log.Info($"{title}: Reload Latest failed: {ex.Message}");
            throw new UtilityException($"Reload Latest did not work ({ex.Message}). Use Collaborate > Reload Latest, then run the tool again.");
        }

        return true;
    }

    /// <summary>
    /// The categories a family can be given: read from the generic model template when it is found,
    /// else the known ones.
    /// </summary>
    public static List<CategoryOption> GetFamilyTypes(Document document, CategoryDescriptor descriptor)
    {
        string templatePath = TransferHelpers.FindGenericModelTemplate(document.Application);
        return templatePath is null ? TransferHelpers.GetKnownCategories(document) : TransferHelpers.GetFamilyCategories(document.Application, document, templatePath);
    }

    /// <summary>
    /// Copies the family file into the TEMP folder (one per Revit version, family and category) with
    /// the asked category set, and points the descriptor at the copy. Nothing is copied when the
    /// family is already in the project; a copy newer than the file is used again.
    /// </summary>
    public static void PrepareFamilyCopy(Document document, CategoryDescriptor descriptor)
    {
        // Cleared first so a copy path from an earlier call is not loaded when this call returns
        // early.
        descriptor.SetSuffix(null);
        // With the family already in the project no copy is needed, as GetOrLoadFamily uses that
        // one.
        if (descriptor.IsDefault() || FindFamilyByName(document, descriptor.GetName()) is not null)
        {
            return;
        }
        if (!File.Exists(descriptor.GetLabel()))
        {
            throw new UtilityException("The family file is missing: " + descriptor.GetLabel() + ". Reinstall the add-in. Nothing was created.");
        }

        // One folder per Revit version, since a family saved by a newer version cannot be opened
        // by an older one. The category in the path keeps the copies for each category apart;
        // without a category "own category" is used.
        string copyFolder = Path.Combine(Path.GetTempPath(), "TormeTia", "families", document.Application.VersionNumber,
            descriptor.GetDefaultName(), descriptor.GetCategory()?.ToString() ?? "own category");
        string copyPath = Path.Combine(copyFolder, descriptor.GetName() + ".rfa");
        // A copy is reused only when it is not older than the shipped file, so a newer installed
        // file makes it be rebuilt.
        if (File.Exists(copyPath) && File.GetLastWriteTimeUtc(copyPath) >= File.GetLastWriteTimeUtc(descriptor.GetLabel()))
        {
            descriptor.SetSuffix(copyPath);
            Log.Info($"Box family '{descriptor.GetName()}': copy made before used ({copyPath})");
            return;
        }

        Directory.CreateDirectory(copyFolder);
        Stopwatch stopwatch = Stopwatch.StartNew();
        Document familyDocument = null;
        try
        {
            familyDocument = document.Application.OpenDocumentFile(descriptor.GetLabel());
            // Without a built-in category the family is saved unchanged, keeping its own category.
            if (descriptor.GetCategory() is BuiltInCategory builtInCategory)
            {
                Category category = Category.GetCategory(familyDocument, builtInCategory)
                    ?? throw new UtilityException($"Revit has no category '{descriptor.GetFilter()}' for the family. Nothing was created.");
                // A change to the family document needs its own transaction there.
                using (Transaction transaction = new Transaction(familyDocument, "Category"))
                {
                    transaction.Start();
                    familyDocument.OwnerFamily.FamilyCategory = category;
                    transaction.Commit();
                }
            }
            // Overwrite is needed because a stale copy older than the shipped file may sit at this
            // path.
            familyDocument.SaveAs(copyPath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Log.Info($"Box family '{descriptor.GetName()}': the copy could not be made: {ex.GetType().Name}: {ex.Message}");
            // Only Revit's errors are turned into a message here; the missing-category exception
            // above passes through as it is.
            throw new UtilityException($"The family '{descriptor.GetName()}' could not be made from '{descriptor.GetDefaultName()}'" +
                (descriptor.GetCategory() is null ? "" : $" in {descriptor.GetFilter()}") + $": {ex.Message} Nothing was created.");
        }
        finally
        {
            // The family document is always closed without saving; a successful SaveAs has already
            // written the copy.
            familyDocument?.Close(false);
        }

        descriptor.SetSuffix(copyPath);
        Log.Info($"Box family '{descriptor.GetName()}': made from '{descriptor.GetDefaultName()}'" +
            (descriptor.GetCategory() is null ? "" : $", category {descriptor.GetFilter()}") + $" in {stopwatch.ElapsedMilliseconds:0} ms ({copyPath})");
    }

    /// <summary>True when the name can be used as a file name.</summary>
    public static bool IsValidFileName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.Trim() == name &&
        name.IndexOfAny(@"\/:*?""<>|{}[];`~".ToCharArray()) < 0 &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

}
