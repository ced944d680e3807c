/*
 * Converts a board model to and from XML with one shared serializer, and packs it with its images
 * into a zip. Save writes board.xml plus one images/ entry for each distinct image id the store
 * can supply, and Load reads board.xml back and puts every non-empty image entry into the store.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using RevitBoard.Model;

namespace RevitBoard.Storage;

/// <summary>
/// The .rboard package: one zip with the board model as XML and every image as bytes.
/// </summary>
public static class BoardFile
{
    public const string Extension = ".rboard";
    public const string Filter = "Board (*.rboard)|*.rboard";

    /// <summary>
    /// One serializer, built once for BoardDocument, is shared by every method here, for both bare
    /// XML strings and the board.xml zip entry.
    /// </summary>
    private static readonly XmlSerializer Model = new(typeof(BoardDocument));

    public static string ToXml(BoardDocument doc)
    {
        var sb = new StringBuilder();
        // No indentation and no declaration give a single-line string; the writer must be disposed
        // before the builder is read so that all its output is flushed.
        using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true }))
            Model.Serialize(writer, doc);
        return sb.ToString();
    }

    public static BoardDocument FromXml(string xml)
    {
        using var reader = new StringReader(xml);
        return (BoardDocument)Model.Deserialize(reader)!;
    }

    /// <summary>
    /// An item list travels as a document holding only those items, so the same serializer reads it
    /// back through FromXml.
    /// </summary>
    public static string ItemsToXml(IEnumerable<BoardItem> items) =>
        ToXml(new BoardDocument { Items = items.ToList() });

    public static List<BoardItem> ItemsFromXml(string xml) =>
        FromXml(xml).Items;

    public static void Save(string path, BoardDocument doc, ImageStore store)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The whole package is written to path.tmp first, and only a finished zip is copied over
        // the target.
        var tmp = path + ".tmp";
        // Disposing the archive at the end of this block writes the zip's central directory; the
        // copy below needs that finished file.
        using (var zip = new ZipArchive(File.Create(tmp), ZipArchiveMode.Create))
        {
            using (var entry = zip.CreateEntry("board.xml", CompressionLevel.Optimal).Open())
            {
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using var writer = XmlWriter.Create(entry, settings);
                Model.Serialize(writer, doc);
            }
            // Ids are deduplicated, so two ImageItems sharing one id give a single entry; null ids
            // are skipped.
            foreach (var id in doc.Items.OfType<ImageItem>().Select(a => a.ImageId).Where(a => a != null).Distinct()!)
            {
                var bytes = store.GetBytes(id!);
                // An id the store has no bytes for gets no entry, and the board still saves.
                if (bytes == null)
                    continue;
                using var entry = zip.CreateEntry("images/" + id, CompressionLevel.NoCompression).Open();
                entry.Write(bytes, 0, bytes.Length);
            }
        }
        File.Copy(tmp, path, overwrite: true);
        File.Delete(tmp);
    }

    public static BoardDocument Load(string path, ImageStore store)
    {
        using var stream = File.OpenRead(path);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // A missing board.xml throws before any image is read, so a zip that is not a board leaves
        // the store unchanged.
        var entry = zip.GetEntry("board.xml") ?? throw new InvalidDataException("board.xml is missing: this is not a board file.");
        BoardDocument doc;
        using (var s = entry.Open())
            doc = (BoardDocument)Model.Deserialize(s)!;

        // Only non-empty entries under images/ are taken; img.Name drops the folder, so images/abc
        // is put under the key abc.
        foreach (var img in zip.Entries.Where(a => a.FullName.StartsWith("images/") && a.Length > 0))
        {
            using var s = img.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            store.Put(img.Name, ms.ToArray());
        }
        return doc;
    }
}
