using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace RevitBoard.Checks;

/// <summary>
/// Reads a ReCap project for the places where the scans were taken. Only the station
/// positions are kept; the pictures are drawn from the point cloud when a station is opened.
/// </summary>
public static class RcpFile
{
    public sealed class Scan
    {
        public string Name = default!;
        public double X, Y, Z;
    }

    /// <summary>The scan positions, with the project transform applied.</summary>
    public static List<Scan> Read(string rcp, out string note)
    {
        // Both the archive and the entry stream are disposed when Read returns, including when it
        // throws.
        using var zip = ZipFile.OpenRead(rcp);

        // The project XML is the only entry that is read.
        using var stream = (zip.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("no project XML inside (is it a ReCap project?)"))
            .Open();

        var doc = XDocument.Load(stream);
        var transform = GlobalTransform(doc);

        var scans = new List<Scan>();
        // A run without a Translation element is not a station and is skipped rather than placed
        // at the origin.
        foreach (var node in doc.Descendants("VoxelTreeRunTime"))
        {
            var run = node.Element("Translation");
            if (run is null)
            {
                continue;
            }

            var x = Num(run, "x");
            var y = Num(run, "y");
            var z = Num(run, "z");

            scans.Add(new Scan
            {
                Name = node.Element("NodeName")?.Attribute("Value")?.Value
                    ?? Path.GetFileNameWithoutExtension(
                        node.Element("Path")?.Attribute("Value")?.Value ?? "scan"),
                X = transform[0] * x + transform[1] * y + transform[2] * z + transform[3],
                Y = transform[4] * x + transform[5] * y + transform[6] * z + transform[7],
                Z = transform[8] * x + transform[9] * y + transform[10] * z + transform[11]
            });
        }

        note = $"{scans.Count} scan station(s); the 360 pictures are drawn from the point " +
               "cloud in Revit when a station is opened";

        // Sorting happens after the count is taken, so the note holds the number of stations read.
        return scans.OrderBy(s => s.Name, NaturalStationOrder.Instance).ToList();
    }

    /// <summary>12 numbers, row-major. The translation is read from m14/m24/m34, or from
    /// m41/m42/m43 where those are zero.</summary>
    private static double[] GlobalTransform(XDocument doc)
    {
        var g = doc.Descendants("GlobalTransformation").FirstOrDefault();
        if (g is null)
        {
            // Without a GlobalTransformation the positions are returned as stored, using the
            // identity with zero translation.
            return new[] { 1d, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        }

        double Get(string name) => Num(g, name);
        // A translation of exactly zero in m14 falls back to m41, so a true zero there reads the
        // other slot.
        double T(string a, string b) => Math.Abs(Get(a)) > 0 ? Get(a) : Get(b);

        return new[]
        {
            Get("m11"), Get("m12"), Get("m13"), T("m14", "m41"),
            Get("m21"), Get("m22"), Get("m23"), T("m24", "m42"),
            Get("m31"), Get("m32"), Get("m33"), T("m34", "m43")
        };
    }

    /// <summary>
    /// A missing or unparsable attribute counts as 0; invariant culture keeps "1.5" readable under
    /// any locale.
    /// </summary>
    private static double Num(XElement node, string attr) =>
        double.TryParse((string?)node.Attribute(attr),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var v) ? v : 0;

    /// <summary>
    /// Station order, naturally: digits compare as numbers, so "A1-POINT-5" follows
    /// "A1-POINT-4" and comes before "A1-POINT-11" rather than after it.
    /// </summary>
    private sealed class NaturalStationOrder : IComparer<string>
    {
        public static readonly NaturalStationOrder Instance = new();

        public int Compare(string? a, string? b)
        {
            (a, b) = (a ?? "", b ?? "");
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    var from = i;
                    var from2 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;

                    // At most the first 28 digits are compared, which a decimal always holds.
                    var byValue = decimal.Parse(a[from..i][..Math.Min(28, i - from)])
                        .CompareTo(decimal.Parse(b[from2..j][..Math.Min(28, j - from2)]));
                    if (byValue != 0) return byValue;
                    // After equal numbers both indices already stand past the digit runs, so no
                    // further step is needed here.
                    continue;
                }

                var byChar = char.ToUpperInvariant(a[i])
                    .CompareTo(char.ToUpperInvariant(b[j]));
                if (byChar != 0) return byChar;
                i++; j++;
            }

            // Equal prefixes fall back to length, so "A1" sorts before "A1-2", and "01" after "1"
            // only when one is longer overall.
            return a.Length.CompareTo(b.Length);
        }
    }
}
