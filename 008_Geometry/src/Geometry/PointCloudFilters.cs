/*
 * Four independent point-cloud filters: voxel-grid averaging, statistical outlier removal,
 * per-point plane normals and density-based cluster labels. The last three take a caller-built
 * SpatialIndex, and the normal and cluster passes use the indices it returns to look up `points`
 * and `labels`, so it must be built over this same array. Neighbor queries run in Parallel.For.
 * Each thread gets its own NeighborWorkspace, so scratch buffers are never shared, and each
 * iteration writes only its own slot of the output array.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BoxFitting;
namespace Geometry {
    internal static class PointCloudFilters {
        /// <summary>
        /// Caps the neighbors EstimatePlaneNormals gathers per point and sizes its workspace
        /// buffers to match.
        /// </summary>
        const int NormalNeighborCount = 30;
        /// <summary>
        /// Per-thread scratch for FindNearest results, sized to the largest neighbor count
        /// requested. Covariance is overwritten for every point instead of allocating a new 3x3
        /// matrix each iteration.
        /// </summary>
        sealed class NeighborWorkspace { public readonly double[] Distances; public readonly int[] Indices; public readonly double[,] Covariance = new double[3, 3]; public NeighborWorkspace(int capacity) { Distances = new double[capacity]; Indices = new int[capacity]; } }
        /// <summary>
        /// Replaces the points in each cube of side voxelSize with their centroid. The output has
        /// one point per occupied cell, in order of each cell's first point. Empty input is
        /// returned unchanged.
        /// </summary>
        public static Vector3D[] VoxelDownsample(Vector3D[] points, double voxelSize) {
            if (points.Length == 0) { return points; }
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            foreach (Vector3D p in points) {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
            }
            // The origin sits half a voxel below the minimum, so the extreme point lands mid-cell,
            // not on a boundary. Example: minX 2.0 and voxel 0.01 give origin 1.995, and x 2.0
            // maps to floor(0.5) = 0.
            Vector3D origin = new Vector3D(minX - voxelSize * 0.5, minY - voxelSize * 0.5, minZ - voxelSize * 0.5);
            var cellIndex = new Dictionary<long, int>(points.Length);
            var sumX = new List<double>();
            var sumY = new List<double>();
            var sumZ = new List<double>();
            var counts = new List<int>();
            foreach (Vector3D p in points) {
                long ix = (long)Math.Floor((p.X - origin.X) / voxelSize);
                long iy = (long)Math.Floor((p.Y - origin.Y) / voxelSize);
                long iz = (long)Math.Floor((p.Z - origin.Z) / voxelSize);
                // Because the origin is below every point, all three indices are nonnegative. Each
                // index gets 21 bits, so keys are distinct only while each index stays below 2^21
                // cells per axis. Example: (1,2,3) gives 2^42 + 2*2^21 + 3.
                long key = (ix << 42) | (iy << 21) | iz;
                int cell;
                if (!cellIndex.TryGetValue(key, out cell)) {
                    // A new cell gets the next dense index, and the four parallel lists grow
                    // together so that index addresses its sums and count.
                    cell = counts.Count; cellIndex[key] = cell; sumX.Add(0.0); sumY.Add(0.0); sumZ.Add(0.0); counts.Add(0);
                }
                sumX[cell] += p.X; sumY[cell] += p.Y; sumZ[cell] += p.Z; counts[cell]++;
            }
            var result = new Vector3D[counts.Count];
            for (int n = 0; n < result.Length; n++) {
                // No count is zero here, because a cell is created only when a point falls into
                // it.
                result[n] = new Vector3D(sumX[n] / counts[n], sumY[n] / counts[n], sumZ[n] / counts[n]);
            }
            return result;
        }
        /// <summary>
        /// Keeps points whose mean Euclidean distance to up to neighborCount nearest neighbors
        /// (unbounded radius) is above 0 and below mean + sigma * sample deviation. Empty input or
        /// neighborCount &lt;= 0 returns the input unchanged.
        /// </summary>
        public static Vector3D[] FilterByMeanDistance(Vector3D[] points, int neighborCount, double sigma, SpatialIndex index) {
            if (points.Length == 0 || neighborCount <= 0) { return points; }
            var meanDistances = new double[points.Length];
            Parallel.For<NeighborWorkspace>(0, points.Length,
                () => new NeighborWorkspace(neighborCount),
                (idx, state, ws) => { int found = index.FindNearest(points[idx], neighborCount, double.PositiveInfinity, ws.Distances, ws.Indices);
                    // Square roots are taken here, so FindNearest's distances are treated as
                    // squared.
                    double sum = 0; for (int n = 0; n < found; n++) { sum += Math.Sqrt(ws.Distances[n]); }
                    // A value of -1 marks a point with no neighbors. Such a point is left out of
                    // the statistics and of the output.
                    meanDistances[idx] = found > 0 ? sum / found : -1.0; return ws; },
                ws => { });
            int count = 0; double total = 0;
            // Points with a mean of exactly 0 enter `count` but add nothing to `total`. They also
            // add nothing to the squared deviations below.
            foreach (double d in meanDistances) { if (d >= 0) { count++; } if (d > 0) { total += d; } }
            // If no point found any neighbor, the result is an empty array rather than the input.
            if (count == 0) { return new Vector3D[0]; }
            double mean = total / count; double squares = 0; foreach (double d in meanDistances) { if (d > 0) { squares += (d - mean) * (d - mean); } }
            // Sample deviation over count - 1, taken as 0 for a single point. Example: means
            // 1,1,1,4 give mean 1.75, squares 6.75, deviation 1.5, and with sigma 1 a limit of
            // 3.25, so the point at 4 is dropped.
            double deviation = count > 1 ? Math.Sqrt(squares / (count - 1)) : 0.0;
            double limit = mean + sigma * deviation;
            var kept = new List<Vector3D>(points.Length);
            // Both comparisons are strict, so zero-mean points and points exactly at the limit are
            // dropped too.
            for (int n = 0; n < points.Length; n++) { if (meanDistances[n] > 0 && meanDistances[n] < limit) { kept.Add(points[n]); } }
            return kept.ToArray();
        }
        /// <summary>
        /// The normal is the eigenvector of the smallest eigenvalue of the neighbors' scatter
        /// matrix, which is the best-fit plane's normal. It uses up to 30 neighbors within
        /// `radius`. Points with fewer than 3 neighbors get UnitZ, and no step makes the normal
        /// signs consistent.
        /// </summary>
        public static Vector3D[] EstimatePlaneNormals(Vector3D[] points, double radius, SpatialIndex index) {
            var normals = new Vector3D[points.Length];
            Parallel.For<NeighborWorkspace>(0, points.Length, () => new NeighborWorkspace(NormalNeighborCount), (idx, state, ws) => { int found = index.FindNearest(points[idx], NormalNeighborCount, radius, ws.Distances, ws.Indices);
                if (found < 3) { normals[idx] = Vector3D.UnitZ; return ws; }
                double cx = 0, cy = 0, cz = 0; for (int n = 0; n < found; n++) { Vector3D p = points[ws.Indices[n]]; cx += p.X; cy += p.Y; cz += p.Z; }
                // The scatter matrix is not divided by `found`. Uniform scaling leaves the
                // eigenvectors unchanged.
                cx /= found; cy /= found; cz /= found; double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
                for (int n = 0; n < found; n++) { Vector3D p = points[ws.Indices[n]]; double dx = p.X - cx, dy = p.Y - cy, dz = p.Z - cz; xx += dx * dx; xy += dx * dy; xz += dx * dz; yy += dy * dy; yz += dy * dz; zz += dz * dz; }
                double[,] cov = ws.Covariance;
                cov[0, 0] = xx; cov[0, 1] = xy; cov[0, 2] = xz; cov[1, 0] = xy; cov[1, 1] = yy; cov[1, 2] = yz; cov[2, 0] = xz; cov[2, 1] = yz; cov[2, 2] = zz;
                // Column `smallest` of `eigenvectors` is read as the eigenvector of the lowest
                // eigenvalue.
                global::Measurements.MatrixSolver.Diagonalize(cov, out double[] eigenvalues, out double[,] eigenvectors); int smallest = 0; for (int e = 1; e < 3; e++) { if (eigenvalues[e] < eigenvalues[smallest]) { smallest = e; } }
                normals[idx] = (new Vector3D(eigenvectors[0, smallest], eigenvectors[1, smallest], eigenvectors[2, smallest])).Normalized(); return ws; }, ws => { });
            return normals;
        }
        /// <summary>
        /// Labels follow a density-based clustering: -2 is unvisited, -1 is noise, and 0 upward are
        /// cluster ids in order of their first core seed. A point is core when its radius query
        /// returns at least minPoints indices. Only core points spread their cluster to neighbors.
        /// </summary>
        public static int[] LabelClusters(Vector3D[] points, double radius, int minPoints, SpatialIndex index) {
            int count = points.Length; var labels = new int[count]; for (int n = 0; n < count; n++) labels[n] = -2;
            var neighbors = new List<int>[count];
            // All neighbor lists are built in parallel before labeling. Each iteration writes only
            // `neighbors[k]`.
            Parallel.For(0, count, k => { neighbors[k] = new List<int>(); index.QueryRadius(points[k], radius, neighbors[k]); });
            int cluster = -1; var pending = new Stack<int>();
            for (int seed = 0; seed < count; seed++) {
                if (labels[seed] != -2) { continue; }
                if (neighbors[seed].Count < minPoints) { labels[seed] = -1; continue; }
                cluster++; labels[seed] = cluster; foreach (int neighbor in neighbors[seed]) { if (neighbor != seed) { pending.Push(neighbor); } }
                while (pending.Count > 0) {
                    int current = pending.Pop();
                    // Noise reached from a core point becomes a border member of this cluster. It
                    // is not expanded, because the check below then skips it.
                    if (labels[current] == -1) { labels[current] = cluster; }
                    if (labels[current] != -2) { continue; }
                    // Duplicate pushes are harmless, since an already-labeled index is skipped
                    // when popped.
                    labels[current] = cluster; if (neighbors[current].Count >= minPoints) { foreach (int next in neighbors[current]) pending.Push(next); }
                }
            }
            return labels; }
    }
}
