using System;
using System.Collections.Generic;
using System.IO;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The disk form of a deviation readout. Points are grouped into 30 m cells and
    /// stored as half-millimetre offsets from the cell's centre, with their colours
    /// and, where given, the deviation, the kind and the element behind each point.
    /// Version one files hold only raw positions and colours; the writer writes
    /// version three.
    /// </summary>
    public static class DeviationFile
    {
        /// <summary>
        /// The first four bytes of every version; Read rejects any file that does not start with
        /// this value.
        /// </summary>
        const int Magic = 0x56444346;
        /// <summary>Half a millimetre, in feet.</summary>
        const double Step = 0.0016404199475065617;
        /// <summary>Thirty metres, in feet.</summary>
        const double Cell = 98.42519685039369;
        /// <summary>
        /// Each cell index keeps its low 21 bits, so the three axes pack side by side into one
        /// 63-bit key. Negative indices keep their two's-complement low bits and still get distinct
        /// keys within that range.
        /// </summary>
        const long CellMask = 0x1FFFFF;
        /// <summary>
        /// Deviations are stored in tenths of a millimetre, so 12.34 mm is stored as 123 and reads
        /// back as 12.3.
        /// </summary>
        const float DeviationStepsPerMm = 10f;

        /// <summary>Set when every point carries its deviation.</summary>
        public const int HasDeviation = 1;
        /// <summary>Set when every point carries the kind of thing it is.</summary>
        public const int HasKind = 2;
        /// <summary>Set when every point carries the element behind it.</summary>
        public const int HasElement = 4;
        /// <summary>
        /// Reserved for NaN. Write clamps real deviations to ±32767, so no measured value can
        /// collide with this marker.
        /// </summary>
        const short NoDeviation = short.MinValue;
        /// <summary>The stored id of a point with no element behind it.</summary>
        const ushort NoElement = ushort.MaxValue;

        /// <summary>
        /// Writes the points. <paramref name="elements"/> is the element behind each
        /// point, <c>-1</c> where there was none; pass <c>null</c> for
        /// <paramref name="deviationMm"/>, <paramref name="kinds"/> or
        /// <paramref name="elements"/> to leave them out of the file.
        /// </summary>
        public static void Write(string path, double ox, double oy, double oz, IList<float> xyz, IList<int> colours,
                                 IList<float> deviationMm = null, IList<byte> kinds = null, IList<int> elements = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The point count comes from the colours. xyz must hold three floats per colour, and
            // deviationMm, kinds and elements one value each.
            int n = colours.Count;
            int flags = (deviationMm != null ? HasDeviation : 0) | (kinds != null ? HasKind : 0) | (elements != null ? HasElement : 0);
            var cells = new Dictionary<long, List<int>>();
            for (int k = 0; k < n; k++)
            {
                // Every point with the same floored cell indices lands in one list, so all points
                // in a list share one cell centre.
                long key = (((long)Math.Floor(xyz[k * 3] / Cell) & CellMask) << 42)
                         | (((long)Math.Floor(xyz[k * 3 + 1] / Cell) & CellMask) << 21)
                         | ((long)Math.Floor(xyz[k * 3 + 2] / Cell) & CellMask);
                List<int> list;
                if (!cells.TryGetValue(key, out list)) cells[key] = list = new List<int>();
                list.Add(k);
            }

            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Magic);
                w.Write((int)3);
                w.Write(ox); w.Write(oy); w.Write(oz);
                w.Write(n);
                w.Write(flags);
                w.Write(cells.Count);
                // Points are written grouped by cell, in dictionary order. Read therefore returns
                // them in that grouped order, not the order they were passed in.
                foreach (List<int> list in cells.Values)
                {
                    int first = list[0];
                    // The centre is taken from any member of the cell, since every member floors
                    // to the same indices. An offset from it is at most half a cell.
                    float ax = (float)((Math.Floor(xyz[first * 3] / Cell) + 0.5) * Cell);
                    float ay = (float)((Math.Floor(xyz[first * 3 + 1] / Cell) + 0.5) * Cell);
                    float az = (float)((Math.Floor(xyz[first * 3 + 2] / Cell) + 0.5) * Cell);
                    w.Write(ax); w.Write(ay); w.Write(az);
                    w.Write(list.Count);
                    foreach (int k in list)
                    {
                        // Half a cell is 15 m, which is 30000 half-millimetre steps, so an offset
                        // fits in a short with room to spare.
                        w.Write(Snap(xyz[k * 3] - ax));
                        w.Write(Snap(xyz[k * 3 + 1] - ay));
                        w.Write(Snap(xyz[k * 3 + 2] - az));
                    }
                    foreach (int k in list)
                    {
                        // Only the low 24 bits of the colour are kept as red, green and blue
                        // bytes. Anything above them is dropped.
                        int c = colours[k];
                        w.Write((byte)(c >> 16)); w.Write((byte)(c >> 8)); w.Write((byte)c);
                    }
                    if (deviationMm != null)
                        foreach (int k in list)
                        {
                            float d = deviationMm[k];
                            // With the ±32767 clamp, deviations beyond ±3276.7 mm are stored as
                            // the limit.
                            w.Write(float.IsNaN(d) ? NoDeviation
                                                   : (short)Math.Max(-32767, Math.Min(32767, Math.Round(d * DeviationStepsPerMm))));
                        }
                    if (kinds != null)
                        foreach (int k in list) w.Write(kinds[k]);
                    if (elements != null)
                        foreach (int k in list)
                            w.Write(elements[k] < 0 || elements[k] >= NoElement ? NoElement : (ushort)elements[k]);
                }
            }
        }

        /// <summary>
        /// Returns the offset in half-millimetre steps, for example 1 ft / Step ≈ 609.6, which
        /// rounds to 610.
        /// </summary>
        static short Snap(double v) { return (short)Math.Max(short.MinValue, Math.Min(32767, Math.Round(v / Step))); }

        /// <summary>Reads the positions and colours, at the snapped values; false when the file is not one of these.</summary>
        public static bool Read(string path, out double ox, out double oy, out double oz,
                                out float[] xyz, out int[] colours)
        {
            float[] ignoreDeviations;
            byte[] ignoreKinds;
            int[] ignoreElements;
            return Read(path, out ox, out oy, out oz, out xyz, out colours, out ignoreDeviations, out ignoreKinds, out ignoreElements);
        }

        /// <summary>Reads everything the file holds; what it doesn't hold stays <c>null</c>.</summary>
        public static bool Read(string path, out double ox, out double oy, out double oz,
                                out float[] xyz, out int[] colours,
                                out float[] deviationMm, out byte[] kinds, out int[] elements)
        {
            ox = oy = oz = 0;
            xyz = null;
            colours = null;
            deviationMm = null;
            kinds = null;
            elements = null;
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                // A file shorter than the header throws at the end of the stream rather than
                // returning false.
                if (r.ReadInt32() != Magic) return false;
                int version = r.ReadInt32();
                if (version < 1 || version > 3) return false;
                ox = r.ReadDouble(); oy = r.ReadDouble(); oz = r.ReadDouble();
                int n = r.ReadInt32();
                xyz = new float[n * 3];
                colours = new int[n];
                // Version one holds raw float positions and a whole int colour per point, with no
                // cells and no extras.
                if (version == 1)
                {
                    for (int k = 0; k < n; k++)
                    {
                        xyz[k * 3] = r.ReadSingle(); xyz[k * 3 + 1] = r.ReadSingle(); xyz[k * 3 + 2] = r.ReadSingle();
                        colours[k] = r.ReadInt32();
                    }
                    return true;
                }
                // Version two has the cell layout but no flags word, so it never carries
                // deviations, kinds or elements.
                int flags = version >= 3 ? r.ReadInt32() : 0;
                if ((flags & HasDeviation) != 0) deviationMm = new float[n];
                if ((flags & HasKind) != 0) kinds = new byte[n];
                if ((flags & HasElement) != 0) elements = new int[n];
                int cellCount = r.ReadInt32();
                // at counts points already filled. The cells are laid out back to back, so their
                // counts add up to n.
                int at = 0;
                for (int c = 0; c < cellCount; c++)
                {
                    float ax = r.ReadSingle(), ay = r.ReadSingle(), az = r.ReadSingle();
                    int m = r.ReadInt32();
                    for (int i = 0; i < m; i++)
                    {
                        // The stored offset is a whole number of half-millimetre steps, so a
                        // position comes back within a quarter millimetre of what was written.
                        xyz[(at + i) * 3] = (float)(ax + r.ReadInt16() * Step);
                        xyz[(at + i) * 3 + 1] = (float)(ay + r.ReadInt16() * Step);
                        xyz[(at + i) * 3 + 2] = (float)(az + r.ReadInt16() * Step);
                    }
                    for (int i = 0; i < m; i++)
                    {
                        int red = r.ReadByte(), green = r.ReadByte(), blue = r.ReadByte();
                        colours[at + i] = (red << 16) | (green << 8) | blue;
                    }
                    if (deviationMm != null)
                        for (int i = 0; i < m; i++)
                        {
                            short d = r.ReadInt16();
                            deviationMm[at + i] = d == NoDeviation ? float.NaN : d / DeviationStepsPerMm;
                        }
                    if (kinds != null)
                        for (int i = 0; i < m; i++) kinds[at + i] = r.ReadByte();
                    if (elements != null)
                        for (int i = 0; i < m; i++)
                        {
                            ushort e = r.ReadUInt16();
                            elements[at + i] = e == NoElement ? -1 : e;
                        }
                    at += m;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The panel's memory of one readout: its number, its figures, the elements
    /// behind it, its bounds and a picture of the spot.
    /// </summary>
    public sealed class DeviationSnapshot
    {
        public int Number;
        public RegionKind Kind;
        public int Points;
        public double MaxMm, MeanMm;
        /// <summary>The spot's bounds, in feet.</summary>
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public List<string> ElementIds = new List<string>();
        public string Picture;
        public DateTime TakenUtc;

        /// <summary>The region rebuilt from what the snapshot kept, element text included.</summary>
        public DeviationRegion Region { get { return new DeviationRegion
        {
            Kind = Kind, Points = Points, MaxMm = MaxMm, MeanMm = MeanMm,
            MinX = MinX, MinY = MinY, MinZ = MinZ, MaxX = MaxX, MaxY = MaxY, MaxZ = MaxZ,
            ElementIds = ElementIds ?? new List<string>(),
            ElementsText = ElementsText
        }; } }

        /// <summary>The name of the map the readout was taken from.</summary>
        public string MapName;
        /// <summary>The readout's written list of elements as it stood when taken.</summary>
        public string ElementsText;

        /// <summary>The sheet's tab when taken; when missing it is inferred from the kind.</summary>
        public DeviationMode? Mode;
        /// <summary>
        /// Snapshots without a stored tab fall back to the Missing tab for missing regions and the
        /// Bands tab for every other kind.
        /// </summary>
        public DeviationMode Tab { get { return Mode ?? (Kind == RegionKind.Missing ? DeviationMode.Missing : DeviationMode.Bands); } }
    }

    /// <summary>The snapshots the panel keeps between sessions.</summary>
    public sealed class DeviationSnapshotList
    {
        public List<DeviationSnapshot> Items = new List<DeviationSnapshot>();
    }
}
