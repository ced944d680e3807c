using System;
using System.Collections.Generic;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The measuring half of DeviationMath: the model's triangles in a grid of cells at least as
    /// large as the range, and for each point the nearest triangle within the range, signed by the
    /// triangle's normal (negative inside the element). Lengths in feet.
    /// </summary>
    public sealed partial class DeviationMath
    {
        private readonly List<double> vertices;
        private readonly List<int> owners;
        private readonly List<double> normals;
        private readonly double range;
        private readonly double cell;
        private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

        public DeviationMath(List<double> vertices, List<int> owners, double range, List<double> normals)
        {
            this.vertices = vertices;
            this.owners = owners;
            this.normals = normals;
            this.range = range;
            // A cell of at least a foot keeps large faces from filling too many cells; every
            // triangle within the range of a point is then in the point's own cell.
            cell = Math.Max(range, 1.0);
            for (int t = 0; t < owners.Count; t++)
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                for (int v = 0; v < 3; v++)
                {
                    int i = t * 9 + v * 3;
                    minX = Math.Min(minX, vertices[i]); maxX = Math.Max(maxX, vertices[i]);
                    minY = Math.Min(minY, vertices[i + 1]); maxY = Math.Max(maxY, vertices[i + 1]);
                    minZ = Math.Min(minZ, vertices[i + 2]); maxZ = Math.Max(maxZ, vertices[i + 2]);
                }
                for (long x = Index(minX - range); x <= Index(maxX + range); x++)
                    for (long y = Index(minY - range); y <= Index(maxY + range); y++)
                        for (long z = Index(minZ - range); z <= Index(maxZ + range); z++)
                        {
                            long key = Key(x, y, z);
                            if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
                            list.Add(t);
                        }
            }
        }

        private long Index(double value) => (long)Math.Floor(value / cell);

        private static long Key(long x, long y, long z) => (x & 0x1FFFFF) | ((y & 0x1FFFFF) << 21) | ((z & 0x1FFFFF) << 42);

        /// <summary>
        /// For each point (x,y,z triples) the signed distance to the nearest triangle within the range
        /// and the owner of that triangle; NaN and -1 where none is that near.
        /// </summary>
        public void Measure(List<double> points, float[] deviations, int[] nearest)
        {
            for (int p = 0; p < deviations.Length; p++)
            {
                double px = points[p * 3], py = points[p * 3 + 1], pz = points[p * 3 + 2];
                deviations[p] = float.NaN;
                nearest[p] = -1;
                if (!grid.TryGetValue(Key(Index(px), Index(py), Index(pz)), out var triangles)) continue;
                double best = range;
                foreach (int t in triangles)
                {
                    Closest(t, px, py, pz, out double qx, out double qy, out double qz);
                    double dx = px - qx, dy = py - qy, dz = pz - qz;
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance > best) continue;
                    best = distance;
                    // Outside is the side the face's normal points to.
                    double side = normals == null ? 1 : dx * normals[t * 3] + dy * normals[t * 3 + 1] + dz * normals[t * 3 + 2];
                    deviations[p] = (float)(side < 0 ? -distance : distance);
                    nearest[p] = owners[t];
                }
            }
        }

        /// <summary>The point of triangle t nearest to p (Ericson, Real-Time Collision Detection 5.1.5).</summary>
        private void Closest(int t, double px, double py, double pz, out double qx, out double qy, out double qz)
        {
            int i = t * 9;
            double ax = vertices[i], ay = vertices[i + 1], az = vertices[i + 2];
            double abx = vertices[i + 3] - ax, aby = vertices[i + 4] - ay, abz = vertices[i + 5] - az;
            double acx = vertices[i + 6] - ax, acy = vertices[i + 7] - ay, acz = vertices[i + 8] - az;
            double apx = px - ax, apy = py - ay, apz = pz - az;
            double d1 = abx * apx + aby * apy + abz * apz, d2 = acx * apx + acy * apy + acz * apz;
            double v, w;
            if (d1 <= 0 && d2 <= 0) { v = 0; w = 0; }
            else
            {
                double bpx = apx - abx, bpy = apy - aby, bpz = apz - abz;
                double d3 = abx * bpx + aby * bpy + abz * bpz, d4 = acx * bpx + acy * bpy + acz * bpz;
                double cpx = apx - acx, cpy = apy - acy, cpz = apz - acz;
                double d5 = abx * cpx + aby * cpy + abz * cpz, d6 = acx * cpx + acy * cpy + acz * cpz;
                double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
                if (d3 >= 0 && d4 <= d3) { v = 1; w = 0; }
                else if (d6 >= 0 && d5 <= d6) { v = 0; w = 1; }
                else if (vc <= 0 && d1 >= 0 && d3 <= 0) { v = d1 / (d1 - d3); w = 0; }
                else if (vb <= 0 && d2 >= 0 && d6 <= 0) { v = 0; w = d2 / (d2 - d6); }
                else if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); v = 1 - w; }
                else { double sum = va + vb + vc; v = vb / sum; w = vc / sum; }
            }
            qx = ax + abx * v + acx * w; qy = ay + aby * v + acy * w; qz = az + abz * v + acz * w;
        }
    }
}
