using System.IO;
using System.Xml.Serialization;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks;

/// <summary>
/// Point cloud files kept per person in a model's shared Boards folder. Only saved models have one, and
/// one's own files carry one's own id in their name, so another person's files are never touched.
/// </summary>
public static class CloudFiles
{
    /// <summary>
    /// The shelf folder of a model, or null when it is not a saved model or no shelf is set.
    /// </summary>
    public static string? BoardsFolder(ModelContext c)
    {
        // Unsaved models have no shelf, so no per-person files are read or written for them.
        if (c == null || c.IsUnsaved)
            return null;
        // A folder set on the context wins over the one kept in the settings; the settings entry
        // is only looked up, never created here.
        if (!string.IsNullOrEmpty(c.BoardsFolder))
            return c.BoardsFolder;
        return BoardSettings.Load().Model(c.Key, create: false)?.Folder;
    }

    /// <summary>
    /// Path of one's own file of a kind in a folder, or null when the model has no shelf folder.
    /// </summary>
    public static string? Mine(ModelContext c, string folder, string name)
    {
        string? root = BoardsFolder(c);
        if (root == null)
            return null;
        // The person's id is passed through SafeName so it can sit in a file name; this id is what
        // keeps one person's file apart from another's in the shared folder.
        return Path.Combine(root, folder, name + "-" + BoardLibrary.SafeName(ViewpointStore.MyId) + ".xml");
    }

    /// <summary>
    /// Returns null for a null path, a missing file or any read or parse failure; failures are only
    /// logged, never thrown.
    /// </summary>
    public static T? Load<T>(string? path) where T : class
    {
        try
        {
            if (path != null && File.Exists(path))
            {
                using FileStream fs = File.OpenRead(path);
                return (T?)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
        }
        catch (Exception ex)
        {
            Log.Write("point cloud: " + Path.GetFileName(path) + " not read: " + ex.Message);
        }
        return null;
    }

    public static void Save<T>(string? path, T? value) where T : class
    {
        try
        {
            if (path == null)
                return;
            // A null value means the file should not exist, so saving null deletes any file
            // already there.
            if (value == null)
            {
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }
            // The kind's subfolder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using FileStream fs = File.Create(path);
            new XmlSerializer(typeof(T)).Serialize(fs, value);
        }
        catch (Exception ex)
        {
            Log.Write("point cloud: " + Path.GetFileName(path) + " not saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes one's own older files of a kind in the folder of the given file, keeping the one just
    /// written. Only files carrying that person's tag are deleted.
    /// </summary>
    public static int DeleteMine(string? any, string kind, string? userTag, string? keep)
    {
        int n = 0;
        try
        {
            string? folder = Path.GetDirectoryName(any);
            // Only letters, digits and underscores of the tag are kept, so the pattern below
            // cannot pick up wildcards or path parts; an empty result deletes nothing.
            string id = new((userTag ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            if (folder == null || !Directory.Exists(folder) || id.Length == 0)
                return 0;
            // Only files named kind-id-*.fcdev in the folder of the given file are matched, which
            // limits deletion to this person's files of this kind.
            foreach (string f in Directory.GetFiles(folder, kind + "-" + id + "-*.fcdev"))
            {
                // Paths are compared in full and case-insensitively, so the file just written is
                // kept however its path was spelled.
                if (keep != null && string.Equals(Path.GetFullPath(f), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                    continue;
                // One file that cannot be deleted is logged and skipped; the rest are still tried,
                // and only real deletions are counted.
                try { File.Delete(f); n++; }
                catch (Exception ex) { Log.Write("point cloud: not deleted " + f + ": " + ex.Message); }
            }
            if (n > 0)
                Log.Write($"point cloud: {n} older {kind} file(s) of mine deleted in {folder}");
        }
        catch (Exception ex)
        {
            Log.Write("point cloud: old files not cleaned: " + ex.Message);
        }
        return n;
    }
}
