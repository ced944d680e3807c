using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RevitBoard.Storage;

/// <summary>
/// The project model a library of boards belongs to: its key, its name and the folder that holds its boards.
/// </summary>
public sealed class ModelContext
{
    /// <summary>The model's key, or null when the model has no save path yet.</summary>
    public string? Key { get; set; }

    /// <summary>The model's name.</summary>
    public string? Name { get; set; }

    /// <summary>The folder that holds this project model's boards.</summary>
    public string? BoardsFolder { get; set; }

    /// <summary>Whether the model is a cloud project.</summary>
    public bool IsCloud { get; set; }

    /// <summary>Why a board cannot be saved for the model, when it cannot.</summary>
    public string? NoFolderReason { get; set; }

    /// <summary>Whether the model has no key, that is no save path yet.</summary>
    public bool IsUnsaved => Key == null;

    /// <summary>Whether two contexts have the same key, name, folder and cloud flag; two nulls are the same.</summary>
    public static bool Same(ModelContext? a, ModelContext? b)
    {
        // Two nulls are the same; one null is never the same as a context.
        if (a == null)
            return b == null;
        return b != null
            && a.Key == b.Key && a.Name == b.Name
            && a.BoardsFolder == b.BoardsFolder && a.IsCloud == b.IsCloud;
    }
}

/// <summary>The library of boards for one project model: its .rboard files, their names, and their deleted copies.</summary>
public static class BoardLibrary
{
    public const string DeletedFolder = ".deleted";

    /// <summary>Every board file in the folder, sorted by name; empty when the folder is missing or unreadable.</summary>
    public static List<string> List(string? folder)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new List<string>();
            // Only the folder itself is searched, so boards in .deleted are never listed.
            return Directory.GetFiles(folder, "*" + BoardFile.Extension)
                .OrderBy(a => Path.GetFileNameWithoutExtension(a), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>A board name is also a file name: anything a user may type, stripped of the characters Windows forbids.</summary>
    public static string SafeName(string? name)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        // Forbidden characters become '-', and leading or trailing dots and spaces are trimmed;
        // "a/b." gives "a-b".
        var clean = new string((name ?? "").Trim().Select(a => bad.Contains(a) ? '-' : a).ToArray()).Trim('.', ' ');
        // A name that is empty after cleaning becomes "Board".
        return clean.Length == 0 ? "Board" : clean;
    }

    /// <summary>A path for a board named <paramref name="name"/> that does not already exist in the folder.</summary>
    public static string FreePath(string folder, string name)
    {
        name = SafeName(name);
        var path = Path.Combine(folder, name + BoardFile.Extension);
        var n = 2;
        while (File.Exists(path))
            path = Path.Combine(folder, $"{name} ({n++}){BoardFile.Extension}");
        return path;
    }

    /// <summary>Move a board into the model's .deleted folder, out of the list but not off the disk.</summary>
    public static void MoveToDeleted(string path)
    {
        var dir = Path.Combine(Path.GetDirectoryName(path)!, DeletedFolder);
        var di = Directory.CreateDirectory(dir);
        // Hidden so the folder stays out of the user's way in Explorer.
        di.Attributes |= FileAttributes.Hidden;
        // A timestamp to the second keeps several deletions of one name apart; two within the same
        // second would clash and File.Move would throw.
        var dest = Path.Combine(di.FullName, Path.GetFileNameWithoutExtension(path) + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + BoardFile.Extension);
        File.Move(path, dest);
    }

    /// <summary>Whether the file really lives in <paramref name="folder"/> (not nested, not outside it).</summary>
    public static bool IsInFolder(string? path, string? folder)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
            return false;
        try
        {
            // Compares the file's own directory with the folder, so a file in a subfolder is not
            // in it; case is ignored as on Windows.
            return string.Equals(
                Path.GetFullPath(Path.GetDirectoryName(path)!).TrimEnd('\\'),
                Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
