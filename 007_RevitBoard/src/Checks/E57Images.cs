/*
 * Lists the pictures held in an E57 scan file and reads their bytes on demand. List checks the
 * 48-byte header, reads the XML section it points to, indexes the scans under data3D by guid, then
 * builds one E57Image per images2D child from its pose, representation and blob place. Offsets in
 * the XML are physical and count the 4-byte checksum ending each 1024-byte page. Logical turns
 * them into checksum-free positions, and ReadLogical maps those back to pages when it reads.
 * WriteForTest builds a small file in the same layout so the reader can be exercised.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace RevitBoard.Checks;

/// <summary>
/// One picture stored in an E57 file, with the scan position it was taken from. Kind is "spherical" for a
/// 360 degree panorama.
/// </summary>
public sealed class E57Image
{
    public string? Name;
    public string? Guid;
    public string? ScanGuid;
    public string? ScanName;
    public string? Kind;
    public int Width;
    public int Height;
    public double X, Y, Z;
    /// <summary>Rotation from the scan's axes to the building's, row-major.</summary>
    public double[] Rotation = Rot.Identity;
    public bool HasPose;
    /// <summary>Where the picture bytes start in the file, in logical terms (checksums left out).</summary>
    internal long At;
    public long Length;
    public string? Format;
}

/// <summary>
/// Reads the pictures stored in an E57 scan file, each with the scan it was taken from.
/// </summary>
public static class E57Images
{
    const int PageSize = 1024;          // physical page, of which 4 bytes are a checksum
    const int PagePayload = 1020;       // the part of a page that is not checksum

    public static List<E57Image> List(string path, out string note)
    {
        using FileStream fs = File.OpenRead(path);
        byte[] head = new byte[48];
        if (fs.Read(head, 0, 48) != 48 || Encoding.ASCII.GetString(head, 0, 8) != "ASTM-E57")
            throw new InvalidDataException("not an E57 file");
        // The XML offset is physical while its length counts logical bytes, so only the offset is
        // converted before ReadLogical.
        long xmlOffset = BitConverter.ToInt64(head, 24);
        long xmlLength = BitConverter.ToInt64(head, 32);
        long pageSize = BitConverter.ToInt64(head, 40);
        // Only 1024-byte pages are handled, because Logical and ReadLogical assume that size.
        if (pageSize != PageSize)
            throw new InvalidDataException("E57 page size " + pageSize + " not supported");

        byte[] raw = ReadLogical(fs, Logical(xmlOffset), xmlLength);
        XElement? root = XDocument.Parse(Encoding.UTF8.GetString(raw)).Root;

        // Scans are keyed by guid so each picture can borrow its scan's name and, when it has no
        // pose of its own, its scan's pose. A later scan with the same guid replaces the earlier
        // one, and scans without a guid are left out.
        var scans = new Dictionary<string, (string? Name, double[]? Pose)>();
        foreach (XElement s in A(A(root, "data3D")))
        {
            string? guid = T(A(s, "guid"));
            if (guid == null)
                continue;
            scans[guid] = (T(A(s, "name")), Pose(A(s, "pose")));
        }

        var images = new List<E57Image>();
        int n = 0;
        foreach (XElement v in A(A(root, "images2D")))
        {
            // n counts every images2D child from 1, so an unnamed third child is called Image 3.
            n++;
            var img = new E57Image { Name = T(A(v, "name")) ?? "Image " + n, Guid = T(A(v, "guid")), ScanGuid = T(A(v, "associatedData3DGuid")) };
            if (img.ScanGuid != null && scans.TryGetValue(img.ScanGuid, out var scan))
                img.ScanName = scan.Name;
            double[]? pose = Pose(A(v, "pose"));
            if (pose == null && img.ScanGuid != null && scans.TryGetValue(img.ScanGuid, out var sp))
                pose = sp.Pose;                     // no pose of its own, so it stands where its scan stands
            if (pose != null)
            {
                img.HasPose = true;
                // Pose gives nine rotation entries followed by the translation, so entries 9 to 11
                // are the position.
                img.X = pose[9]; img.Y = pose[10]; img.Z = pose[11];
                img.Rotation = pose.Take(9).ToArray();
            }
            // Representations are tried in this order and the first one present sets the kind. The
            // loop stops there whether or not that one holds a picture, so a spherical entry with
            // no blob keeps Length 0 and later representations are not looked at.
            foreach ((string kind, string tag) in new[] { ("spherical", "sphericalRepresentation"), ("pinhole", "pinholeRepresentation"), ("cylindrical", "cylindricalRepresentation"), ("visual", "visualReferenceRepresentation") })
            {
                XElement? rep = A(v, tag);
                if (rep == null)
                    continue;
                img.Kind = kind;
                // Missing or unreadable sizes become 0 through Number.
                img.Width = (int)Number(A(rep, "imageWidth"));
                img.Height = (int)Number(A(rep, "imageHeight"));
                XElement? blob = A(rep, "jpegImage") ?? A(rep, "pngImage");
                if (blob == null)
                    break;                          // no picture held in this representation
                img.Format = blob.Name.LocalName == "pngImage" ? "png" : "jpg";
                // A blob lacking fileOffset or length makes long.Parse throw, which ends the whole
                // listing.
                long offset = long.Parse((string?)blob.Attribute("fileOffset")!, CultureInfo.InvariantCulture);
                img.Length = long.Parse((string?)blob.Attribute("length")!, CultureInfo.InvariantCulture);
                // Example: fileOffset 2050 is logical 2042, so the picture bytes start at logical
                // 2058.
                img.At = Logical(offset) + 16;      // every section begins with 16 bytes of header
                break;
            }
            images.Add(img);
        }
        // Only spherical pictures that have bytes count as 360 photos. The other kinds are counted
        // per kind, in the order they first appear.
        int panoramas = images.Count(i => i.Kind == "spherical" && i.Length > 0);
        note = $"{scans.Count} scan(s), {images.Count} photo(s): {panoramas} 360 (spherical)" +
               string.Concat(images.Where(i => i.Kind != "spherical").GroupBy(i => i.Kind!).Select(g => $", {g.Count()} {g.Key}"));
        return images;
    }

    /// <summary>The picture part of one photo, without decoding it.</summary>
    public static byte[] ReadImage(string path, E57Image image)
    {
        // A photo whose representation had no blob keeps Length 0 and is refused here.
        if (image.Length <= 0)
            throw new InvalidDataException("this photo holds no picture");
        using FileStream fs = File.OpenRead(path);
        return ReadLogical(fs, image.At, image.Length);
    }

    /// <summary>
    /// A physical position in the file as a logical one, with the page checksums left out.
    /// </summary>
    static long Logical(long physical) => physical / PageSize * PagePayload + physical % PageSize;

    static byte[] ReadLogical(Stream fs, long at, long length)
    {
        // The section must end within the file's logical size; writing this as a subtraction keeps
        // at + length from overflowing. A 2048-byte file holds 2040 logical bytes.
        if (at < 0 || length < 0 || length > Array.MaxLength || at > Logical(fs.Length) - length)
            throw new InvalidDataException("E57 section lies outside the file");
        byte[] output = new byte[length];
        long done = 0;
        while (done < length)
        {
            long logical = at + done;
            // The logical position is split into a page and an offset within that page's 1020
            // payload bytes, and each read stops at the end of the payload, so checksums are
            // skipped. Example: at 1018 with length 5 reads 2 bytes at physical 1018, then 3 at
            // physical 1024.
            long page = logical / 1020;
            int inside = (int)(logical % 1020);
            int take = (int)Math.Min(1020 - inside, length - done);
            fs.Seek(page * PageSize + inside, SeekOrigin.Begin);
            // Read may return fewer bytes than asked, so it loops until this piece is filled.
            for (int got = 0; got < take;)
            {
                int r = fs.Read(output, (int)(done + got), take - got);
                if (r <= 0)
                    throw new EndOfStreamException("E57 file ends early");
                got += r;
            }
            done += take;
        }
        return output;
    }

    /// <summary>
    /// Elements are matched by local name only, so the E57 namespace on every element needs no
    /// handling. The first match wins.
    /// </summary>
    static XElement? A(XElement? x, string name) =>
        x?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// This yields an empty sequence rather than null, so a foreach over a missing section runs
    /// zero times.
    /// </summary>
    static IEnumerable<XElement> A(XElement? x) => x?.Elements() ?? Enumerable.Empty<XElement>();

    static string? T(XElement? x) => x?.Value?.Trim();

    /// <summary>
    /// Missing, empty or unparsable values read as 0; parsing uses the invariant culture.
    /// </summary>
    static double Number(XElement? x) => double.TryParse(T(x), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;

    /// <summary>Rotation (row-major) and translation of a scan or a picture, in the building's own axes.</summary>
    static double[]? Pose(XElement? x)
    {
        if (x == null)
            return null;
        XElement? quaternion = A(x, "rotation");
        XElement? translation = A(x, "translation");
        // A missing rotation element gives identity, and a missing translation or coordinate gives
        // 0. The result has 12 entries: nine rotation values, then x, y and z.
        double[] rotation = quaternion == null
            ? Rot.Identity
            : Rot.FromQuaternion(Number(A(quaternion, "w")), Number(A(quaternion, "x")), Number(A(quaternion, "y")), Number(A(quaternion, "z")));
        return rotation.Concat(new[] { Number(A(translation, "x")), Number(A(translation, "y")), Number(A(translation, "z")) }).ToArray();
    }

    /// <summary>Test hook: writes a file holding the given spherical photos.</summary>
    public static void WriteForTest(string path, IList<(byte[] Jpeg, int Width, int Height, string Name, double X, double Y, double Z, double[] Quaternion)> photos)
    {
        // body holds logical bytes without checksums. Its first 48 bytes are reserved for the
        // header, which is written last, once the XML position is known.
        var body = new MemoryStream();
        body.Write(new byte[48], 0, 48);
        var offsets = new List<long>();
        foreach (var p in photos)
        {
            long physical = body.Position;
            // The XML must carry physical offsets, so the logical position is mapped back: logical
            // 2042 becomes 2*1024+2 = 2050.
            offsets.Add(physical / 1020 * 1024 + physical % 1020);
            var header = new byte[16];
            // The 16-byte section header gets the section's total length, header included, at byte
            // 8, matching the 16 bytes List skips.
            BitConverter.GetBytes((long)(16 + p.Jpeg.Length)).CopyTo(header, 8);
            body.Write(header, 0, 16);
            body.Write(p.Jpeg, 0, p.Jpeg.Length);
        }
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\">");
        sb.Append("<data3D type=\"Vector\" allowHeterogeneousChildren=\"1\"/><images2D type=\"Vector\" allowHeterogeneousChildren=\"1\">");
        for (int i = 0; i < photos.Count; i++)
        {
            var p = photos[i];
            // No data3D scans and no associatedData3DGuid are written, so ScanGuid reads back as
            // null.
            sb.Append($"<vectorChild type=\"Structure\"><guid type=\"String\"><![CDATA[{{img-{i}}}]]></guid><name type=\"String\"><![CDATA[{p.Name}]]></name>");
            sb.Append($"<pose type=\"Structure\"><rotation type=\"Structure\"><w type=\"Float\">{R(p.Quaternion[0])}</w><x type=\"Float\">{R(p.Quaternion[1])}</x><y type=\"Float\">{R(p.Quaternion[2])}</y><z type=\"Float\">{R(p.Quaternion[3])}</z></rotation>");
            sb.Append($"<translation type=\"Structure\"><x type=\"Float\">{R(p.X)}</x><y type=\"Float\">{R(p.Y)}</y><z type=\"Float\">{R(p.Z)}</z></translation></pose>");
            sb.Append($"<sphericalRepresentation type=\"Structure\"><jpegImage type=\"Blob\" fileOffset=\"{offsets[i]}\" length=\"{p.Jpeg.Length}\"/>");
            sb.Append($"<imageWidth type=\"Integer\">{p.Width}</imageWidth><imageHeight type=\"Integer\">{p.Height}</imageHeight></sphericalRepresentation></vectorChild>");
        }
        sb.Append("</images2D></e57Root>");
        byte[] xml = Encoding.UTF8.GetBytes(sb.ToString());
        long xmlAt = body.Position;
        body.Write(xml, 0, xml.Length);

        byte[] buffer = body.ToArray();
        // The page count rounds up: 2041 logical bytes need 3 pages.
        long pages = (buffer.Length + 1020 - 1) / 1020;
        var header2 = new byte[48];
        Encoding.ASCII.GetBytes("ASTM-E57").CopyTo(header2, 0);
        BitConverter.GetBytes(1).CopyTo(header2, 8);
        BitConverter.GetBytes(pages * 1024).CopyTo(header2, 16);
        // This field gets the physical XML offset; the next two take the XML length in logical
        // bytes and the page size, which List reads back.
        BitConverter.GetBytes(xmlAt / 1020 * 1024 + xmlAt % 1020).CopyTo(header2, 24);
        BitConverter.GetBytes((long)xml.Length).CopyTo(header2, 32);
        BitConverter.GetBytes(1024L).CopyTo(header2, 40);
        Array.Copy(header2, buffer, 48);
        using FileStream fs = File.Create(path);
        for (long page = 0; page < pages; page++)
        {
            // Each page takes up to 1020 payload bytes. Its last 4 bytes, and the tail of a short
            // final page, stay zero, and List never reads them.
            byte[] phys = new byte[1024];
            int chunk = (int)Math.Min(1020, buffer.Length - page * 1020);
            Array.Copy(buffer, page * 1020, phys, 0, chunk);
            fs.Write(phys, 0, 1024);
        }
    }

    /// <summary>
    /// The round-trip format makes values written into the XML parse back to the same double.
    /// </summary>
    internal static string R(double d) => d.ToString("R", CultureInfo.InvariantCulture);
}
