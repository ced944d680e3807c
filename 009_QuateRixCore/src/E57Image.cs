/*
 * Lists and extracts the pictures stored in an ASTM E57 file, and writes small E57 files that hold
 * JPEGs. List checks the 48-byte header, reads the XML section through the page framing, and
 * matches each images2D entry to its data3D scan by guid. For each picture it records the byte
 * position as a logical offset, which ReadImage later passes back to ReadLogical, so the E57Image
 * must come from List on the same file. WriteForTest lays out the logical stream first and then
 * splits it into 1024-byte pages, applying the same physical/logical mapping in reverse. LgsxSetup
 * is a plain holder for a setup point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using RevitBoard.Checks;

namespace QuateRix.Core
{
    /// <summary>The photos an .e57 cloud carries with it.</summary>
    public sealed class E57Image
    {
        /// <summary>
        /// ScanGuid refers to a data3D guid, and ScanName stays null when no scan matches. Kind is
        /// the first representation found, or null when there is none.
        /// </summary>
        public string Name, Guid, ScanGuid, ScanName, Kind;
        /// <summary>
        /// Both are 0 when the representation lacks a size or holds one that does not parse.
        /// </summary>
        public int Width, Height;
        /// <summary>Where the photo was taken from, in the cloud's own space.</summary>
        public double X, Y, Z;
        /// <summary>
        /// When false, X, Y and Z stay 0 and Rotation keeps its default.
        /// </summary>
        public bool HasPose;
        /// <summary>
        /// Nine numbers, taken from the first nine entries of the pose.
        /// </summary>
        public double[] Rotation = Rot.Identity;
        /// <summary>
        /// Already past the 16-byte blob section header, so ReadImage starts at the picture itself.
        /// </summary>
        internal long DataOffset;   // logical position of the picture bytes in the file
        /// <summary>
        /// 0 when the representation has no jpegImage or pngImage; ReadImage refuses such photos.
        /// </summary>
        public long Length;
        /// <summary>
        /// "jpg" or "png", or null when there is no blob.
        /// </summary>
        public string Format;
    }

    /// <summary>Reads and writes the pictures inside an E57 file.
    /// An E57 file's page is 1024 bytes long, of which only 1020 are
    /// data; this carries and strips that framing.</summary>
    public static class E57Images
    {
        /// <summary>
        /// du is the physical page size; dv is the number of data bytes before each page's 4-byte
        /// checksum.
        /// </summary>
        const int du = 1024, dv = 1020;

        public static List<E57Image> List(string path, out string note)
        {
            using (var f = File.OpenRead(path))
            {
                byte[] h = new byte[48];
                if (f.Read(h, 0, 48) != 48 || Encoding.ASCII.GetString(h, 0, 8) != "ASTM-E57")
                    throw new InvalidDataException("not an E57 file");
                // Header fields: the XML section's physical offset at byte 24, its logical length
                // at 32, and the page size at 40.
                long o = BitConverter.ToInt64(h, 24), l = BitConverter.ToInt64(h, 32), pg = BitConverter.ToInt64(h, 40);
                if (pg != du) throw new InvalidDataException("E57 page size " + pg + " not supported");
                // The XML offset is physical, so it is mapped to logical before reading.
                var xml = XDocument.Parse(Encoding.UTF8.GetString(ReadLogical(f, ToLogical(o), l))).Root;

                // Keyed by scan guid, so a repeated guid keeps the last scan. Scans without a guid
                // are skipped and left out of the scan count.
                var scans = new Dictionary<string, (string Name, double[] Pose)>();
                foreach (var d in Children(Child(xml, "data3D")))
                {
                    string g = Text(Child(d, "guid"));
                    if (g != null) scans[g] = (Text(Child(d, "name")), Pose(Child(d, "pose")));
                }
                var list = new List<E57Image>();
                int n = 0;
                foreach (var i in Children(Child(xml, "images2D")))
                {
                    // n counts every entry, so an unnamed third photo becomes "Image 3".
                    n++;
                    var img = new E57Image
                    {
                        Name = Text(Child(i, "name")) ?? "Image " + n,
                        Guid = Text(Child(i, "guid")),
                        ScanGuid = Text(Child(i, "associatedData3DGuid"))
                    };
                    if (img.ScanGuid != null && scans.TryGetValue(img.ScanGuid, out var s)) img.ScanName = s.Name;
                    var pose = Pose(Child(i, "pose"));
                    // An image without its own pose borrows its scan's pose.
                    if (pose == null && img.ScanGuid != null && scans.TryGetValue(img.ScanGuid, out var ss)) pose = ss.Pose;
                    if (pose != null)
                    {
                        img.HasPose = true;
                        // Pose layout is nine rotation numbers followed by the translation at
                        // indices 9 to 11.
                        img.X = pose[9]; img.Y = pose[10]; img.Z = pose[11];
                        img.Rotation = pose.Take(9).ToArray();
                    }
                    // Only the first representation present, checked in this order, is used; the
                    // break ends the search.
                    foreach (var (kind, tag) in new[] { ("spherical", "sphericalRepresentation"),
                                                         ("pinhole", "pinholeRepresentation"),
                                                         ("cylindrical", "cylindricalRepresentation"),
                                                         ("visual", "visualReferenceRepresentation") })
                    {
                        var r = Child(i, tag);
                        if (r == null) continue;
                        img.Kind = kind;
                        img.Width = (int)Number(Child(r, "imageWidth"));
                        img.Height = (int)Number(Child(r, "imageHeight"));
                        // JPEG wins when both are present.
                        var blob = Child(r, "jpegImage") ?? Child(r, "pngImage");
                        if (blob != null)
                        {
                            img.Format = blob.Name.LocalName == "pngImage" ? "png" : "jpg";
                            long off = long.Parse((string)blob.Attribute("fileOffset"), CultureInfo.InvariantCulture);
                            img.Length = long.Parse((string)blob.Attribute("length"), CultureInfo.InvariantCulture);
                            // fileOffset is physical and points at the blob's 16-byte section
                            // header. For example, fileOffset 2050 maps to logical 2042, so the
                            // picture starts at 2058.
                            img.DataOffset = ToLogical(off) + 16;
                        }
                        break;
                    }
                    list.Add(img);
                }
                // Spherical photos without picture bytes are left out of the 360 count but still
                // counted as photos.
                int pan = list.Count(i => i.Kind == "spherical" && i.Length > 0);
                // Produces, for example, "2 scan(s), 4 photo(s): 3 360 (spherical), 1 pinhole",
                // with one suffix per other kind.
                note = string.Format("{0} scan(s), {1} photo(s): {2} 360 (spherical)",
                        scans.Count, list.Count, pan)
                    + string.Concat(list.Where(i => i.Kind != "spherical").GroupBy(i => i.Kind)
                        .Select(g => string.Format(", {0} {1}", g.Count(), g.Key)));
                return list;
            }
        }

        /// <summary>Pulls one picture's bytes out.</summary>
        public static byte[] ReadImage(string path, E57Image image)
        {
            if (image.Length <= 0) throw new InvalidDataException("this photo holds no picture");
            using (var f = File.OpenRead(path)) return ReadLogical(f, image.DataOffset, image.Length);
        }

        /// <summary>
        /// Converts a physical position to a logical one: each whole page before it contributes
        /// 1020 data bytes. For example, 2050 is byte 2 of page 2, giving 2*1020+2 = 2042.
        /// </summary>
        static long ToLogical(long p) { return p / du * dv + p % du; }

        /// <summary>Reads logical bytes, skipping the per-page checksums.</summary>
        static byte[] ReadLogical(Stream f, long logical, long count)
        {
            if (logical < 0 || count < 0) throw new InvalidDataException("E57 section has a negative offset or length");
            // Data bytes the file holds: a final partial page counts for at most 1020. For
            // example, a length of 2100 gives 2*1020 + 52 = 2092.
            long avail = f.Length / du * dv + Math.Min(f.Length % du, (long)dv);
            // Comparing count with avail - logical avoids overflowing logical + count.
            if (logical > avail || count > avail - logical) throw new EndOfStreamException("E57 file ends early");
            var r = new byte[count];
            long done = 0;
            while (done < count)
            {
                // Each pass copies only up to the end of the current page's data area, so the
                // checksum bytes are never copied.
                long pos = logical + done, page = pos / dv;
                int inPage = (int)(pos % dv);
                int n = (int)Math.Min(dv - inPage, count - done);
                f.Seek(page * du + inPage, SeekOrigin.Begin);
                int got = 0;
                while (got < n)
                {
                    // Stream.Read may return fewer bytes than asked, so it loops until the chunk
                    // is full.
                    int x = f.Read(r, (int)(done + got), n - got);
                    if (x <= 0) throw new EndOfStreamException("E57 file ends early");
                    got += x;
                }
                done += n;
            }
            return r;
        }

        static XElement Child(XElement e, string name)
        {
            // Matches on local name only, so the E57 namespace is ignored. A null parent yields
            // null, which lets lookups chain.
            return e == null ? null : e.Elements().FirstOrDefault(c => c.Name.LocalName == name);
        }

        static IEnumerable<XElement> Children(XElement e) { return e == null ? Enumerable.Empty<XElement>() : e.Elements(); }

        /// <summary>
        /// Null for a missing element, otherwise the trimmed text.
        /// </summary>
        static string Text(XElement e) { return e == null ? null : ((string)e)?.Trim(); }

        static double Number(XElement e)
        {
            // A missing or unparsable value reads as 0; parsing uses the invariant culture.
            return e != null && double.TryParse(((string)e).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        /// <summary>A pose as nine rotation numbers and three translation ones.</summary>
        static double[] Pose(XElement p)
        {
            if (p == null) return null;
            var q = Child(p, "rotation"); var t = Child(p, "translation");
            // A missing rotation gives identity and a missing translation gives zeros. The
            // quaternion is passed in w, x, y, z order as the XML stores it.
            return (q == null ? Rot.Identity : Rot.FromQuaternion(Number(Child(q, "w")), Number(Child(q, "x")), Number(Child(q, "y")), Number(Child(q, "z"))))
                .Concat(new[] { Number(Child(t, "x")), Number(Child(t, "y")), Number(Child(t, "z")) }).ToArray();
        }

        /// <summary>Builds an E57 carrying the given jpegs, for tests and so other code
        /// can hand images to the format too.</summary>
        public static void WriteForTest(string path,
            IList<(byte[] Jpeg, int Width, int Height, string Name, double X, double Y, double Z, double[] Rot)> photos)
        {
            // Lay the bytes out logically first, then push them through the paging.
            var body = new MemoryStream();
            // Zero placeholder so that logical offsets below already count the header.
            body.Write(new byte[48], 0, 48);  // header, filled in at the end
            var offsets = new List<long>();
            foreach (var ph in photos)
            {
                long o = body.Position;
                // Logical to physical, the reverse of ToLogical: 2042 becomes 2*1024+2 = 2050.
                offsets.Add(o / dv * du + o % dv);
                var head = new byte[16];
                // Blob section header: bytes 8 to 15 hold the section length including these 16
                // bytes. fileOffset points here while length counts only the picture, which is why
                // List adds 16.
                BitConverter.GetBytes((long)(16 + ph.Jpeg.Length)).CopyTo(head, 8);
                body.Write(head, 0, 16);
                body.Write(ph.Jpeg, 0, ph.Jpeg.Length);
            }
            var root = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\">");
            root.Append("<data3D type=\"Vector\" allowHeterogeneousChildren=\"1\"/>");
            root.Append("<images2D type=\"Vector\" allowHeterogeneousChildren=\"1\">");
            for (int i = 0; i < photos.Count; i++)
            {
                var p = photos[i];
                // The doubled braces are literal, so the guids read {img-0}, {img-1}, and so on.
                root.AppendFormat("<vectorChild type=\"Structure\"><guid type=\"String\"><![CDATA[{{img-{0}}}]]></guid>" +
                                  "<name type=\"String\"><![CDATA[{1}]]></name>", i, p.Name);
                // Here Rot is a quaternion, read from its first four entries as w, x, y, z.
                root.Append("<pose type=\"Structure\"><rotation type=\"Structure\">" +
                            "<w type=\"Float\">" + Num(p.Rot[0]) + "</w>" +
                            "<x type=\"Float\">" + Num(p.Rot[1]) + "</x>" +
                            "<y type=\"Float\">" + Num(p.Rot[2]) + "</y>" +
                            "<z type=\"Float\">" + Num(p.Rot[3]) + "</z></rotation>");
                root.Append("<translation type=\"Structure\">" +
                            "<x type=\"Float\">" + Num(p.X) + "</x>" +
                            "<y type=\"Float\">" + Num(p.Y) + "</y>" +
                            "<z type=\"Float\">" + Num(p.Z) + "</z></translation></pose>");
                root.AppendFormat("<sphericalRepresentation type=\"Structure\">" +
                                  "<jpegImage type=\"Blob\" fileOffset=\"{0}\" length=\"{1}\"/>",
                    offsets[i], p.Jpeg.Length);
                root.AppendFormat("<imageWidth type=\"Integer\">{0}</imageWidth>" +
                                  "<imageHeight type=\"Integer\">{1}</imageHeight>" +
                                  "</sphericalRepresentation></vectorChild>", p.Width, p.Height);
            }
            root.Append("</images2D></e57Root>");
            var x = Encoding.UTF8.GetBytes(root.ToString());
            // Logical offset of the XML, converted to physical in the header.
            long xo = body.Position;
            body.Write(x, 0, x.Length);

            var raw = body.ToArray();
            // Rounds up to whole pages; for example, 2100 logical bytes need 3 pages, or 3072
            // bytes on disk.
            long pages = (raw.Length + dv - 1) / dv;
            var h = new byte[48];
            Encoding.ASCII.GetBytes("ASTM-E57").CopyTo(h, 0);
            // Major version 1 at bytes 8 to 11; bytes 12 to 15 stay zero.
            BitConverter.GetBytes(1).CopyTo(h, 8);
            // Physical file length: whole pages including their checksums.
            BitConverter.GetBytes(pages * du).CopyTo(h, 16);
            BitConverter.GetBytes(xo / dv * du + xo % dv).CopyTo(h, 24);
            BitConverter.GetBytes((long)x.Length).CopyTo(h, 32);
            BitConverter.GetBytes((long)du).CopyTo(h, 40);
            // The header replaces the 48 placeholder bytes without changing raw's length, so the
            // page count stays valid.
            Array.Copy(h, raw, 48);

            using (var f = File.Create(path))
            {
                for (long i = 0; i < pages; i++)
                {
                    var page = new byte[du];
                    // The last page may get fewer data bytes; the rest of its array stays zero.
                    int n = (int)Math.Min(dv, raw.Length - i * dv);
                    Array.Copy(raw, i * dv, page, 0, n);
                    f.Write(page, 0, du);    // the 4 trailing bytes are the checksum, left zero
                }
            }
        }

        /// <summary>
        /// Round-trip format with the invariant culture, so Number parses back the same double.
        /// </summary>
        internal static string Num(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    }

    /// <summary>A setup point of a .lgsx project.</summary>
    public sealed class LgsxSetup
    {
        public long Id;
        public string Name;
        public double X, Y, Z;
        /// <summary>Rotation, row-major 3x3.</summary>
        public double[] Rotation = Rot.Identity;
        public long[] Faces;
        public int FaceSize;
    }
}
