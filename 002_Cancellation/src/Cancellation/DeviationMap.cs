using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using RevitBoard.Checks;
using RevitBoard.Ui;

namespace Cancellation
{
    /// <summary>
    /// Hands deviation maps to Revit's own point cloud engine, so Revit colours and draws
    /// the points itself.
    ///
    /// A map is read once when it is asked for: points are binned into cells about a metre
    /// across, shuffled within the cell (an unshuffled grid aliases into stripes), and large
    /// maps are thinned per view by the density Revit asks for.
    /// </summary>
    internal sealed class DeviationCloudEngine : IPointCloudEngine
    {
        public IPointCloudAccess CreatePointCloudAccess(string identifier)
        {
            // A map that fails to open is logged and yields null instead of throwing into Revit's
            // engine.
            try { return DeviationPointCloud.Open(identifier); }
            catch (System.Exception e)
            {
                Log.Write("deviation map: not read " + identifier + ": " + e.Message);
                return null;
            }
        }

        public void Free() { }
    }

    internal sealed class DeviationPointCloud : IPointCloudAccess
    {
        private static readonly ConcurrentDictionary<string, DeviationPointCloud> cache =
            new ConcurrentDictionary<string, DeviationPointCloud>(System.StringComparer.OrdinalIgnoreCase);

        private readonly string name;
        private readonly Outline extent;

        /// <summary>
        /// Point count up to which every point is sent at any zoom; larger maps are thinned
        /// by the view's density.
        /// </summary>
        internal const int FullDetailLimit = 3000000;

        /// <summary>
        /// Points per cell for each unit of the view's density.
        /// </summary>
        private const double PointsPerDensity = 8.0;

        private int pointCount;
        private readonly System.DateTime lastWriteUtc;

        /// <summary>
        /// Density to thin the blocks by for the view's density, or 0 to send every point.
        /// Revit hands over density 0 (all points) up close.
        /// </summary>
        internal double ComputeDensity(double viewDensity)
        {
            // Maps at or under the limit always return 0, so every point is sent whatever Revit
            // asks for.
            if (pointCount > FullDetailLimit && viewDensity > 0)
            {
                return viewDensity * PointsPerDensity;
            }

            return 0;
        }

        internal static DeviationPointCloud Open(string identifier)
        {
            string path = CloudChecks.ResolveFile(identifier);
            if (path == null)
            {
                // Nothing on this computer is that map: saying which file, not that no map
                // "can" be shown.
                throw new FileNotFoundException("not on this computer (no board folder holds it)", Path.GetFileName(identifier));
            }

            // Logged only when the map was found at a path other than the one asked for.
            if (path != identifier)
            {
                Log.Write("point cloud: " + Path.GetFileName(identifier) + " found at " + path);
            }

            System.DateTime utc = File.GetLastWriteTimeUtc(path);
            // The cache key is the resolved path, compared without case. A cached map is reused
            // only while its file's write time is unchanged; otherwise the map is read again and
            // replaces it.
            return cache.AddOrUpdate(path, (string file) => new DeviationPointCloud(file),
                (string file, DeviationPointCloud cached) => cached.lastWriteUtc == utc ? cached : new DeviationPointCloud(file));
        }

        private DeviationPointCloud(string path)
        {
            blocks = new List<PointBlock>();
            lastWriteUtc = File.GetLastWriteTimeUtc(path);
            name = Path.GetFileNameWithoutExtension(path);
            float[] xyz;
            int[] rgb;
            if (!DeviationFile.Read(path, out var _, out var _, out var _, out xyz, out rgb))
            {
                throw new InvalidDataException("not a LorreNia deviation map");
            }

            // Bin points in space, in cells about a metre across.
            var cells = new Dictionary<long, List<int>>();
            // Scales the file's coordinates, taken as feet, into metre-sized cells.
            const float feetPerMetre = 3.28f;
            for (int i = 0; i < rgb.Length; ++i)
            {
                // Each axis is floored to whole metres and keeps only its low 20 bits, packed as
                // x, y and z in that order. For example, x = 10 ft gives 10 / 3.28 = 3.05, which
                // floors to cell 3. A negative index such as -1 wraps to 0xFFFFF, so cells 2^20
                // metres apart on an axis share a key.
                long key = (((long)System.Math.Floor((double)(xyz[i * 3] / feetPerMetre))) & 0xFFFFF) << 40
                    | (((long)System.Math.Floor((double)(xyz[i * 3 + 1] / feetPerMetre))) & 0xFFFFF) << 20
                    | ((long)System.Math.Floor((double)(xyz[i * 3 + 2] / feetPerMetre))) & 0xFFFFF;
                if (!cells.TryGetValue(key, out var list))
                {
                    cells[key] = list = new List<int>();
                }
                list.Add(i);
            }

            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            double maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
            foreach (var cell in cells.Values)
            {
                // Shuffle so the points go out in no particular order: an unshuffled grid
                // overlaps itself into stripes.
                var rnd = new Random(cell.Count ^ cell[0]);
                // This is a Fisher–Yates shuffle: slot k swaps with a slot in 0..k, so every order
                // is equally likely.
                for (int k = cell.Count - 1; k > 0; --k)
                {
                    int m = rnd.Next(k + 1);
                    int tmp = cell[k];
                    cell[k] = cell[m];
                    cell[m] = tmp;
                }

                var pts = new CloudPoint[cell.Count];
                float lx = float.MaxValue, ly = float.MaxValue, lz = float.MaxValue;
                float ux = float.MinValue, uy = float.MinValue, uz = float.MinValue;
                for (int k = 0; k < cell.Count; ++k)
                {
                    int idx = cell[k];
                    float x = xyz[idx * 3];
                    float y = xyz[idx * 3 + 1];
                    float z = xyz[idx * 3 + 2];
                    int c = rgb[idx];
                    // Swaps the low and high bytes, exchanging red and blue. Bits 24 and above are
                    // dropped, so the alpha byte of the ARGB encoding is always 0.
                    pts[k] = new CloudPoint(x, y, z, ((c & 0xFF) << 16) | (c & 0xFF00) | ((c >> 16) & 0xFF));
                    lx = (float)System.Math.Min(lx, x);
                    ly = (float)System.Math.Min(ly, y);
                    lz = (float)System.Math.Min(lz, z);
                    ux = (float)System.Math.Max(ux, x);
                    uy = (float)System.Math.Max(uy, y);
                    uz = (float)System.Math.Max(uz, z);
                }

                // The block's footprint is the product of its two longest sides.
                double[] sides = new[] { System.Math.Max(0.1, ux - lx), System.Math.Max(0.1, uy - ly), System.Math.Max(0.1, uz - lz) }
                    .OrderByDescending((double s) => s).ToArray();
                blocks.Add(new PointBlock
                {
                    minCorner = new XYZ(lx, ly, lz),
                    maxCorner = new XYZ(ux, uy, uz),
                    points = pts,
                    footprintArea = sides[0] * sides[1],
                });
                minx = System.Math.Min(minx, lx);
                miny = System.Math.Min(miny, ly);
                minz = System.Math.Min(minz, lz);
                maxx = System.Math.Max(maxx, ux);
                maxy = System.Math.Max(maxy, uy);
                maxz = System.Math.Max(maxz, uz);
            }

            // For an empty map the min and max values stay at their sentinels, so the extent falls
            // back to a zero box.
            extent = rgb.Length == 0 ? new Outline(XYZ.Zero, XYZ.Zero) : new Outline(new XYZ(minx, miny, minz), new XYZ(maxx, maxy, maxz));
            pointCount = rgb.Length;
            Log.Write(string.Format("deviation map: {0}: {1} points in {2} blocks{3}",
                name, rgb.Length, blocks.Count, pointCount <= FullDetailLimit ? ", all shown at any zoom" : ", thinned when zoomed out"));
        }

        internal readonly List<PointBlock> blocks;

        internal sealed class PointBlock
        {
            public XYZ minCorner;
            public XYZ maxCorner;
            public CloudPoint[] points;
            public double footprintArea;

            /// <summary>
            /// How many of this block's points to send for this density: all of them for
            /// density 0, otherwise at least one and scaled by the block's footprint.
            /// </summary>
            public int CountForDensity(double density)
            {
                if (density <= 0 || points.Length == 0)
                {
                    return points.Length;
                }

                // The result is clamped to 1..points.Length. For example, a 3 × 3 ft footprint at
                // view density 0.5 gives density 0.5 × 8 = 4 and sends ceil(2 × 9 × 4) = 72
                // points.
                return (int)System.Math.Max(1, System.Math.Min(points.Length, System.Math.Ceiling(2.0 * footprintArea * density)));
            }
        }

        public string GetName() { return name; }
        public PointCloudColorEncoding GetColorEncoding() { return PointCloudColorEncoding.ARGB; }
        public Outline GetExtent() { return extent; }
        public XYZ GetOffset() { return XYZ.Zero; }
        public double GetUnitsToFeetConversionFactor() { return 1; }
        public void Free() { }

        public IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, ElementId viewId)
        {
            return new DeviationPointIterator(this, rFilter);
        }

        public IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, double density, ElementId viewId)
        {
            // The thinning scales with the view's density; small maps send every point.
            return new DeviationPointIterator(this, rFilter, density);
        }

        /// <summary>Reads in the order the iterator does, for callers without one.</summary>
        public int ReadPoints(PointCloudFilter rFilter, ElementId viewId, IntPtr buffer, int nBufferSize)
        {
            // This path passes no density, so it always sends every point of each block inside the
            // filter.
            var it = new DeviationPointIterator(this, rFilter);
            return it.ReadPoints(buffer, nBufferSize);
        }
    }

    internal sealed class DeviationPointIterator : IPointSetIterator
    {
        private readonly DeviationPointCloud cloud;
        private readonly PointCloudFilter filter;
        private readonly double density;
        /// <summary>
        /// Position is kept between calls, so Revit can drain one iterator across several buffers.
        /// blockIndex starts at -1 so the first call opens block 0.
        /// </summary>
        private int pointIndex;
        private int cellTest;
        private int pointLimit;
        private int blockIndex = -1;

        public DeviationPointIterator(DeviationPointCloud cloud, PointCloudFilter filter, double density = 0.0)
        {
            this.cloud = cloud;
            this.filter = filter;
            this.density = cloud.ComputeDensity(density);
        }

        public unsafe int ReadPoints(System.IntPtr buffer, int bufferSize)
        {
            var write = (CloudPoint*)buffer.ToPointer();
            int sent = 0;
            var blocks = cloud.blocks;
            // Once past the last block every later call reads nothing: 0 tells Revit the points are done.
            while (sent < bufferSize && blockIndex < blocks.Count)
            {
                // Moving to the next block also happens when the last block was skipped, because
                // skipping sets pointIndex to pointLimit.
                if (blockIndex < 0 || pointIndex >= pointLimit)
                {
                    ++blockIndex;
                    pointIndex = 0;
                    if (blockIndex >= blocks.Count) break;
                    var block = blocks[blockIndex];
                    // A block wholly outside the filter is skipped, one wholly inside sends
                    // its points untested, and one on the edge tests each point.
                    pointLimit = block.CountForDensity(density);
                    // When there is no filter, every block counts as wholly inside. TestCell's
                    // sign decides the case: below 0 skips the block, 0 tests each point, and
                    // above 0 sends the points untested.
                    cellTest = filter == null ? 1 : filter.TestCell(block.minCorner, block.maxCorner);
                    if (cellTest < 0) { pointIndex = pointLimit; continue; }
                    if (cellTest == 0) { filter.PrepareForCell(block.minCorner, block.maxCorner, pointLimit); }
                }
                var pts = blocks[blockIndex].points;
                while (pointIndex < pointLimit && sent < bufferSize)
                {
                    var p = pts[pointIndex++];
                    // Only the first pointLimit points of the shuffled block are read, so thinning
                    // sends a random subset rather than a corner of the cell.
                    if (cellTest != 0 || filter.TestPoint(p)) { write[sent++] = p; }
                }
            }
            return sent;
        }
        public void Free() { }
    }
}
