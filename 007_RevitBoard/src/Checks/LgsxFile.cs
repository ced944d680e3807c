/*
 * Reads a laser-scan project file by scanning its raw bytes for JPEG start markers, camera-setup
 * labels followed by a cube tag, and embedded SQLite headers. The embedded database that has a
 * setup table supplies each setup's position and rotation. The square JPEGs found between one
 * label and the next become that setup's six cube faces. Panorama360 later reopens the same file,
 * decodes the faces and resamples them through Cube into an equirectangular JPEG, so setups hold
 * file offsets rather than pixels. The file also holds a spatial-hash filter for isolated points
 * and two data types for placed panorama stations and frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitBoard.Checks
{
    /// <summary>A scan setup's position and orientation in the project coordinate system.</summary>
    public sealed class LgsxSetup
    {
        /// <summary>
        /// Matched against the number parsed after each setup label in the byte scan, which is how
        /// photos get attached to a setup.
        /// </summary>
        public long Id;
        public string Name;
        // position in the active coordinate system
        public double X, Y, Z;
        // rotation: the project setup composed with the image axis mapping (row-major)
        public double[] Rotation = Rot.Identity;
        // the six cube faces of the setup's 360 degree photograph, +X -X +Y -Y +Z -Z
        public long[] Faces;
        /// <summary>
        /// Edge length in pixels shared by all six faces; stays 0 while Faces is null.
        /// </summary>
        public int FaceSize;
    }

    /// <summary>Reads Leica .lgsx projects: setups and their 360 photos.</summary>
    public static class LgsxFile
    {
        /// <summary>
        /// Bytes scanned per pass. The read buffer is 64 bytes longer so a pattern starting near
        /// the end of a pass can still be matched whole. Matches may only start inside the first
        /// bpt bytes, so no offset is recorded twice.
        /// </summary>
        private const int bpt = 0x2000000;

        /// <summary>Size of a square JPEG (at least 256 px) from its frame header, or 0.</summary>
        private static int Width(FileStream s, long jpgStart)
        {
            // Only the first 2048 bytes are examined; a frame header lying further in gives 0.
            var head = new byte[2048];
            s.Seek(jpgStart, SeekOrigin.Begin);
            int got = s.Read(head, 0, head.Length);
            // Starts after the FF D8 start-of-image marker.
            int p = 2;
            // Stops at the first segment boundary that is not an FF byte, or within ten bytes of
            // the buffer end.
            while (p + 9 < got && head[p] == 0xFF)
            {
                byte marker = head[p + 1];
                // Standalone markers (SOI, TEM, RST0-7) carry no length field, so only the two
                // marker bytes are skipped.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
                // The big-endian length counts its own two bytes but not the marker, hence the
                // step of 2 + length below.
                int length = (head[p + 2] << 8) | head[p + 3];
                // Start-of-frame markers; C4, C8 and CC share the range but are not frame headers.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    // Frame header layout is length(2), precision(1), height(2), width(2); for
                    // example FF C0 00 11 08 08 00 08 00 gives a height and width of 2048.
                    int height = (head[p + 5] << 8) | head[p + 6];
                    int width = (head[p + 7] << 8) | head[p + 8];
                    // Thumbnails and non-square images return 0, which drops them as face
                    // candidates.
                    return width == height && width >= 256 ? width : 0;
                }
                p += 2 + length;
            }
            return 0;
        }

        /// <summary>Reads one JPEG up to its end marker, at most about 200 MB.</summary>
        private static byte[] Panorama(FileStream s, long jpgStart)
        {
            s.Seek(jpgStart, SeekOrigin.Begin);
            var image = new System.IO.MemoryStream();
            var chunk = new byte[1 << 20];
            // previous carries the last byte across chunks, so a marker split between two reads is
            // still seen; nested counts embedded images still open.
            int previous = -1, nested = 0;
            do
            {
                int got = s.Read(chunk, 0, chunk.Length);
                // At end of file the bytes gathered so far are returned, without an end marker.
                if (got <= 0) break;
                for (int i = 0; i < got; i++)
                {
                    // An FF D8 after the start marker opens an embedded image (such as a thumbnail),
                    // whose own FF D9 is skipped.
                    if (previous == 0xFF && chunk[i] == 0xD8 && image.Length + i > 1) nested++;
                    // The post-decrement lowers nested on every FF D9, so each embedded image's
                    // end uses up one count; only an FF D9 seen while nested is zero closes the
                    // outer image.
                    if (previous == 0xFF && chunk[i] == 0xD9 && image.Length + i > 2 && nested-- == 0)
                    {
                        // Writes this chunk up to and including the D9 byte.
                        image.Write(chunk, 0, i + 1);
                        return image.ToArray();
                    }
                    previous = chunk[i];
                }
                image.Write(chunk, 0, got);
            }
            while (image.Length <= 200L * 1024 * 1024);
            // Reached when the limit is passed, checked after each 1 MiB chunk, or at end of file.
            return image.ToArray();
        }

        /// <summary>
        /// Throws InvalidDataException when the signature is wrong or no embedded database has a
        /// setup table; note receives a one-line summary.
        /// </summary>
        public static List<LgsxSetup> Read(string path, out string note)
        {
            // Offset of each setup label that has the cube tag within 400 bytes after its digits,
            // paired with the parsed setup number.
            var appMarkers = new List<(long Offset, long Setup)>();
            // Every FF D8 FF sequence, embedded thumbnails included; Width filters these later.
            var exif = new List<long>();
            var sqlite = new List<long>();
            byte[] mark = System.Text.Encoding.ASCII.GetBytes("CUBE"), name = System.Text.Encoding.ASCII.GetBytes("SETUP-camera-"), magic = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");
            using (var stream = File.OpenRead(path))
            {
                long length = stream.Length;
                var identity = new byte[16];
                // The first 16 bytes must equal the signature text.
                if (Read(stream, identity, 16) < 16 || System.Text.Encoding.ASCII.GetString(identity, 0, 16) != "wild::geosystems")
                    throw new InvalidDataException("not a Leica LGS / LGSx file");
                var buffer = new byte[bpt + 64];
                for (long start = 0; start < length; start += bpt)
                {
                    stream.Seek(start, SeekOrigin.Begin);
                    // wanted includes the overlap but is clipped at end of file.
                    int got = 0, wanted = (int)Math.Min(buffer.Length, length - start);
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the file ends.
                    while (got < wanted) { int more = stream.Read(buffer, got, wanted - got); if (more <= 0) break; got += more; }
                    int usable = Math.Min(got, bpt);
                    for (int j = 0; j < usable; j++)
                    {
                        byte b = buffer[j];
                        if (b == 0xFF && j + 3 < got && buffer[j + 1] == 0xD8 && buffer[j + 2] == 0xFF) exif.Add(start + j);
                        else if (b == 0x53 && Match(buffer, j, got, name))
                        {
                            // Digits after the label are parsed as a decimal id; "SETUP-camera-12"
                            // gives 12, and a label with no digits gives 0.
                            int p = j + name.Length; long id = 0;
                            for (; p < got && buffer[p] >= 48 && buffer[p] <= 57; p++) id = id * 10 + (buffer[p] - 48);
                            bool isApp = false;
                            for (int q = p; q < Math.Min(got, p + 400) && !isApp; q++) isApp = Match(buffer, q, got, mark);
                            if (isApp) appMarkers.Add((start + j, id));
                        }
                        else if (b == 0x53 && Match(buffer, j, got, magic)) sqlite.Add(start + j);
                    }
                }
                SqliteTables database = null;
                // The first database containing Hds_OdbSetup wins. HeaderedTable cuts its bytes
                // out using the page size and page count from its header.
                foreach (long at in sqlite) { var candidate = new SqliteTables(HeaderedTable(stream, at)); if (candidate.Has("Hds_OdbSetup")) { database = candidate; break; } }
                if (database == null) throw new InvalidDataException("no setups found in this file");

                string coordinate;
                // Rotation and translation of the active coordinate system; setups are expressed
                // relative to it.
                var registration = Addition(database, out coordinate);
                var result = new List<LgsxSetup>();
                foreach (var setup in database.Rows("Hds_OdbSetup"))
                {
                    // Rows missing these columns read as 0 and are kept.
                    if (Number(setup, "mIsDeleted") != 0 || Number(setup, "mIsPhantom") != 0) continue;
                    var setupOrientation = new[] { Number(setup, "mRotation0"), Number(setup, "mRotation1"), Number(setup, "mRotation2"), Number(setup, "mRotation3") };
                    // Stored as q = (x,y,z,w): the setup orientation expressed in the project axes.
                    double[] project = Rot.FromQuaternion(setupOrientation[3], setupOrientation[0], setupOrientation[1], setupOrientation[2]);
                    // Absolute setup position before the registration is removed.
                    double sx = Number(setup, "mPosition0"), sy = Number(setup, "mPosition1"), sz = Number(setup, "mPosition2");
                    // Position relative to the active coordinate system.
                    double[] p = Rot.ApplyInverse(registration.R, sx - registration.T[0], sy - registration.T[1], sz - registration.T[2]);
                    // The transposed registration rotation; the 360 image is then swung 90 degrees about vertical.
                    double[] image = new[] { registration.R[0], registration.R[3], registration.R[6],
                                             registration.R[1], registration.R[4], registration.R[7],
                                             registration.R[2], registration.R[5], registration.R[8] };
                    // Name is null when mName is missing or not a string.
                    result.Add(new LgsxSetup { Id = (long)Number(setup, "mId"), Name = setup.TryGetValue("mName", out object label) ? label as string : null,
                        X = p[0], Y = p[1], Z = p[2], Rotation = Rot.Multiply(Rot.Multiply(image, project), Rot.AboutZ(90)) });
                }
                // One marker per setup id, in file order.
                appMarkers = appMarkers.GroupBy(m => m.Setup).Select(g => g.First()).OrderBy(m => m.Offset).ToList();
                // Each marker's range runs to the next marker's offset or to the end of the file,
                // so a setup's faces are the JPEGs after its label and before the next one.
                for (int i = 0; i < appMarkers.Count; i++)
                {
                    // Markers whose id matches no kept setup are skipped, but they still bound the
                    // previous setup's range.
                    LgsxSetup setup = result.FirstOrDefault(r => r.Id == appMarkers[i].Setup);
                    if (setup == null) continue;
                    long end = i + 1 < appMarkers.Count ? appMarkers[i + 1].Offset : length;
                    // Square JPEGs between this marker and the next; six of the largest size are the cube faces.
                    var sizes = exif.Where(e => e > appMarkers[i].Offset && e < end).Select(e => (Start: e, Size: Width(stream, e)))
                                   .Where(e => e.Size > 0).ToList();
                    // With no square JPEG in range, Faces stays null.
                    if (sizes.Count == 0) continue;
                    int faceSize = sizes.Max(e => e.Size);
                    // Takes the first six of the largest size in file order; for example sizes 256
                    // and six of 2048 give faceSize 2048.
                    long[] faces = sizes.Where(e => e.Size == faceSize).Take(6).Select(e => e.Start).ToArray();
                    // Fewer than six leaves the setup without photos.
                    if (faces.Length == 6) { setup.Faces = faces; setup.FaceSize = faceSize; }
                }
                int covered = result.Count(r => r.Faces != null);
                // The reported face size is that of the first setup with photos, or 0.
                note = $"{result.Count} setup(s), {covered} with 360 photos ({result.FirstOrDefault(r => r.Faces != null)?.FaceSize ?? 0} px faces), coordinates \"{coordinate}\"";
                // Sorting comes after faces are matched by Id, so the order has no effect on the
                // matching.
                return result.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>Turns one setup's six cube faces into a 2:1 equirectangular panorama.</summary>
        public static byte[] Panorama360(string path, LgsxSetup s, int quality = 90)
        {
            // Setups from Read without six faces cannot be rendered.
            if (s.Faces == null) throw new InvalidDataException("this setup has no photos");
            var faces = new int[6][];
            // CopyPixels below uses a stride of n*4, so each decoded face must be n by n, as Width
            // reported.
            int n = s.FaceSize;
            using (var stream = File.OpenRead(path))
            for (int f = 0; f < 6; f++)
            {
                long at = s.Faces[f];
                // Panorama pulls the complete JPEG bytes starting at the stored offset.
                using (var bytes = new MemoryStream(Panorama(stream, at)))
                {
                    var decoder = BitmapDecoder.Create(bytes, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    // Bgra32 fits each pixel into one int, the form Cube returns.
                    var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
                    faces[f] = new int[n * n];
                    converted.CopyPixels(faces[f], n * 4, 0);
                }
            }
            // A 2:1 output; n = 2048 gives 8192 by 4096.
            int width = 4 * n, height = 2 * n;
            var pixels = new int[width * height];
            // Each row is computed independently and writes only its own slice of pixels.
            Parallel.For(0, height, row =>
            {
                // Latitude runs from +90 degrees at the top to -90 at the bottom, sampled at pixel
                // centres.
                double lat = Math.PI / 2 - (row + 0.5) / height * Math.PI;
                double cy = Math.Cos(lat), sy = Math.Sin(lat);
                for (int col = 0; col < width; col++)
                {
                    // Longitude runs from +180 degrees at the left edge to -180 at the right, so
                    // the middle column faces +X.
                    double lon = Math.PI - (col + 0.5) / width * 2 * Math.PI;
                    pixels[row * width + col] = Cube(faces, n, cy * Math.Cos(lon), cy * Math.Sin(lon), sy);
                }
            });
            var data = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(data));
            using (var image = new MemoryStream()) { encoder.Save(image); return image.ToArray(); }
        }

        /// <summary>Dominant-axis cube mapping.</summary>
        public static int Cube(int[][] faces, int n, double x, double y, double z)
        {
            // The largest absolute component picks the face; ties go to X before Y, and Y before
            // Z.
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            int face; double u, v;
            if (ax >= ay && ax >= az)
            {
                // Dividing by the dominant component puts u and v in [-1, 1].
                if (x > 0) { face = 0; u = -y / ax; v = -z / ax; }
                else { face = 1; u = y / ax; v = -z / ax; }
            }
            else if (ay >= az)
            {
                if (y > 0) { face = 2; u = x / ay; v = -z / ay; }
                else { face = 3; u = -x / ay; v = -z / ay; }
            }
            else
            {
                // On the Z faces v comes from x and u from y.
                if (z > 0) { face = 4; v = x / az; u = -y / az; }
                else { face = 5; v = -x / az; u = -y / az; }
            }
            // Maps [-1, 1] to a column, clamped so u = 1 still lands on n - 1; with n = 2048, u =
            // 0 gives column 1024.
            int c = Math.Max(0, Math.Min(n - 1, (int)((u + 1) / 2 * n)));
            int r = Math.Max(0, Math.Min(n - 1, (int)((v + 1) / 2 * n)));
            // Row-major pixel index into the chosen face.
            return faces[face][r * n + c];
        }

        /// <summary>
        /// Returns an identity rotation and zero translation, with label "registration", when the
        /// file has no coordinate systems.
        /// </summary>
        private static (double[] R, double[] T) Addition(SqliteTables database, out string label)
        {
            label = "registration";
            List<Dictionary<string, object>> systems = database.Rows("Hds_OdbCoordSystem");
            if (systems.Count == 0) return (Rot.Identity, new double[3]);
            // The active id comes from the first workspace row, or 0 when there is none.
            long active = (long)database.Rows("Hds_OdbWorkspace").Select(w => Number(w, "mActiveCoordSystem")).FirstOrDefault();
            // Falls back to the first system when no id matches.
            var row = systems.FirstOrDefault(s => (long)Number(s, "mId") == active) ?? systems[0];
            label = row.TryGetValue("mName", out object name) && name is string text ? text : "coordinate system";
            // Stored as x, y, z, w like the setups, so w is passed first.
            return (Rot.FromQuaternion(Number(row, "mRotation3"), Number(row, "mRotation0"), Number(row, "mRotation1"), Number(row, "mRotation2")),
                    new[] { Number(row, "mPosition0"), Number(row, "mPosition1"), Number(row, "mPosition2") });
        }

        /// <summary>
        /// Missing, null or non-numeric values all read as 0; integers are widened to double.
        /// </summary>
        private static double Number(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v) || v == null) return 0;
            if (v is double) return (double)v;
            if (v is long) return (long)v;
            return 0;
        }

        private static bool Match(byte[] b, int at, int got, byte[] wanted)
        {
            // A pattern that would run past the filled part of the buffer never matches.
            if (at + wanted.Length > got) return false;
            for (int i = 0; i < wanted.Length; i++) if (b[at + i] != wanted[i]) return false;
            return true;
        }

        private static int Read(Stream stream, byte[] buffer, int wanted)
        {
            int got = 0;
            // Returns fewer than wanted only when the stream ends.
            while (got < wanted) { int now = stream.Read(buffer, got, wanted - got); if (now <= 0) break; got += now; }
            return got;
        }

        private static byte[] HeaderedTable(FileStream stream, long at)
        {
            var header = new byte[100];
            stream.Seek(at, SeekOrigin.Begin);
            if (Read(stream, header, 100) < 100) throw new InvalidDataException("the LGSx file ends inside its database header");
            // The SQLite header stores the page size big-endian at offset 16, with the value 1
            // standing for 65536.
            int pageSize = (header[16] << 8) | header[17]; if (pageSize == 1) pageSize = 65536;
            // Page count, big-endian at offset 28.
            long pageCount = ((long)header[28] << 24) | ((long)header[29] << 16) | ((long)header[30] << 8) | header[31];
            // A count of 0 is treated as one page, and the size is clipped to the rest of the
            // file; 4096-byte pages times 10 gives 40960 bytes.
            long size = Math.Min(pageSize * Math.Max(1, pageCount), stream.Length - at);
            var bytes = new byte[size];
            stream.Seek(at, SeekOrigin.Begin);
            int got = 0;
            while (got < size) { int more = stream.Read(bytes, got, (int)(size - got)); if (more <= 0) break; got += more; }
            return bytes;
        }
    }

    /// <summary>
    /// Flags points that have (almost) no close neighbours — spray, rain and reflected noise.
    /// The neighbourhood distance scales with the survey read spacing, so a
    /// sparse scan and a dense one are judged alike rather than by a fixed metre figure.
    /// </summary>
    public static class PointNoise
    {
        /// <summary>
        /// Index 0 to 4 matches levels 1 to 5 in Settings.
        /// </summary>
        public static readonly string[] Names = { "Very light", "Light", "Medium", "Strong", "Very strong" };

        /// <summary>Radius (mm) and required neighbour count for a 1-5 level.</summary>
        public static (double Radius, int MinNeighbours) Settings(int level, double readSpacingMm)
        {
            // Neighbours required at levels 1 to 5.
            int[] req = { 2, 3, 6, 12, 20 };
            // At least 30 mm, otherwise 8x the read spacing (itself taken as at least 2 mm).
            double radius = Math.Max(30, 8 * Math.Max(2, readSpacingMm));
            // The level is clamped to 1-5; spacing 5 mm at level 3 gives radius max(30, 40) = 40
            // mm and 6 neighbours, while spacing 1 mm gives 30 mm.
            return (radius, req[Math.Max(1, Math.Min(5, level)) - 1]);
        }

        /// <summary>Spatial hash: O(n) average rather than scanning every point for every point.</summary>
        public static bool[] Isolated(System.Collections.Generic.IList<double> xyz, double radius, int minNeighbours)
        {
            // xyz holds flat x, y, z triples; a trailing partial triple is ignored.
            int n = xyz.Count / 3;
            var cells = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
            for (int i = 0; i < n; i++)
            {
                // Cells are one radius wide, so every neighbour within the radius lies in the 27
                // cells around a point's own cell.
                long k = Key((long)Math.Floor(xyz[i * 3] / radius), (long)Math.Floor(xyz[i * 3 + 1] / radius), (long)Math.Floor(xyz[i * 3 + 2] / radius));
                System.Collections.Generic.List<int> list;
                if (!cells.TryGetValue(k, out list)) cells[k] = list = new System.Collections.Generic.List<int>();
                list.Add(i);
            }
            var isolated = new bool[n];
            // Squared distances are compared, which avoids a square root per pair.
            double r2 = radius * radius;
            // Independent points against a read-only hash: parallel gives a near-linear speedup.
            System.Threading.Tasks.Parallel.For(0, n, i =>
            {
                double x = xyz[i * 3], y = xyz[i * 3 + 1], z = xyz[i * 3 + 2];
                long cx = (long)Math.Floor(x / radius), cy = (long)Math.Floor(y / radius), cz = (long)Math.Floor(z / radius);
                int found = 0;
                // All three loops stop as soon as enough neighbours are found.
                for (long a = -1; a <= 1 && found < minNeighbours; a++)
                    for (long b = -1; b <= 1 && found < minNeighbours; b++)
                        for (long c = -1; c <= 1 && found < minNeighbours; c++)
                        {
                            System.Collections.Generic.List<int> list;
                            if (!cells.TryGetValue(Key(cx + a, cy + b, cz + c), out list)) continue;
                            foreach (int j in list)
                            {
                                // A point is not its own neighbour, but other points at the same
                                // position do count.
                                if (j == i) continue;
                                double dx = xyz[j * 3] - x, dy = xyz[j * 3 + 1] - y, dz = xyz[j * 3 + 2] - z;
                                if (dx * dx + dy * dy + dz * dz <= r2 && ++found >= minNeighbours) break;
                            }
                        }
                isolated[i] = found < minNeighbours;
            });
            return isolated;
        }

        /// <summary>
        /// Packs the low 21 bits of each cell index, so negative indices work through the
        /// two's-complement mask. Cells 2^21 apart share a key, which only adds candidates that the
        /// distance test then rejects.
        /// </summary>
        internal static long Key(long a, long b, long c) { return ((a & 0x1FFFFF) << 42) | ((b & 0x1FFFFF) << 21) | (c & 0x1FFFFF); }
    }

    /// <summary>A 360 panorama taken at a known point, placed or still to place.</summary>
    public sealed class PanoStation
    {
        /// <summary>
        /// Twelve hex characters taken from a new GUID.
        /// </summary>
        private string id = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>Station name</summary>
        private string name;
        /// <summary>Where the image came from.</summary>
        private string source;
        /// <summary>The station's image.</summary>
        private string image;
        /// <summary>The chosen origin, X Y Z in the working coordinate system.</summary>
        private double x, y, z;
        /// <summary>The station's own orientation.</summary>
        private double[] rotation = Rot.Identity;
        /// <summary>Turn about vertical, in degrees, applied on top of the rotation.</summary>
        private double headingDeg;
        /// <summary>Whether the station has been placed.</summary>
        private bool placed;
        private string author;
        /// <summary>
        /// Defaults to the moment of construction.
        /// </summary>
        private DateTime addedUtc = DateTime.UtcNow;

        /// <summary>
        /// Written as an XML attribute rather than an element when serialized.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute] public string Id { get => id; set => id = value; }
        public string Name { get => name; set => name = value; }
        public string Source { get => source; set => source = value; }
        public string Image { get => image; set => image = value; }
        public double X { get => x; set => x = value; }
        public double Y { get => y; set => y = value; }
        public double Z { get => z; set => z = value; }
        /// <summary>
        /// May be null; Frame substitutes the identity.
        /// </summary>
        public double[] Rotation { get => rotation; set => rotation = value; }
        public double HeadingDeg { get => headingDeg; set => headingDeg = value; }
        public bool Placed { get => placed; set => placed = value; }
        public string Author { get => author; set => author = value; }
        public DateTime AddedUtc { get => addedUtc; set => addedUtc = value; }
        /// <summary>The store it was read from, and its picture's full path.</summary>
        [System.Xml.Serialization.XmlIgnore] public string Store { get; set; }
        /// <summary>
        /// Not serialized; set after loading.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public string ImagePath { get; set; }

        /// <summary>Station rotation in the working axes: the stored rotation,
        /// swung about vertical by the heading.</summary>
        public double[] Frame() => Rot.Multiply(Rot.AboutZ(HeadingDeg), Rotation ?? Rot.Identity);
    }

    /// <summary>
    /// A placement/camera frame: a rotation and origin in the working coordinate system,
    /// against which spheres and virtual stations can be expressed.
    /// </summary>
    public sealed class PanoFrame
    {
        public string Id;
        public string Name;
        /// <summary>Row-major rotation whose columns are the frame's unit axes.</summary>
        public double[] Rotation = Rot.Identity;
        /// <summary>The frame's origin in the working coordinate system.</summary>
        public double Ox, Oy, Oz;

        /// <summary>
        /// Lets lists and combo boxes show the frame by name.
        /// </summary>
        public override string ToString() { return Name; }

        /// <summary>Builds a frame from three axes and an origin; the scale is the length of the X axis.</summary>
        public static PanoFrame FromPlacement(string id, string name, double[] bx, double[] by, double[] bz, double ox, double oy, double oz, out double scale)
        {
            // scale is the X axis length as given, even when near zero.
            scale = Length(bx);
            // Divides by 1 when the X axis is shorter than 1e-12, which avoids dividing by zero.
            double divide = scale < 1e-12 ? 1 : scale;
            double ys = Math.Max(1e-12, Length(by));
            double zs = Math.Max(1e-12, Length(bz));
            // Each axis is normalized and placed as a column, but the axes are not made
            // orthogonal.
            return new PanoFrame { Id = id, Name = name,
                Rotation = new[] { bx[0] / divide, by[0] / ys, bz[0] / zs,
                                   bx[1] / divide, by[1] / ys, bz[1] / zs,
                                   bx[2] / divide, by[2] / ys, bz[2] / zs },
                Ox = ox, Oy = oy, Oz = oz };
        }

        /// <summary>
        /// Euclidean length of the first three components.
        /// </summary>
        internal static double Length(double[] v) { return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]); }
    }
}
