/*
 * Separates ground from raised objects in a point cloud. Points are binned into a square XY grid,
 * a robust floor height is estimated per cell, and that height grid is filtered in stages before
 * the surviving cells are turned back into area-weighted ground samples. Cluster drives the
 * pipeline: floor heights feed a low-outlier test, InpaintMasked fills rejected and empty cells,
 * and repeated SmoothGrid openings at growing radii mark raised cells, with MarkWideObjects
 * optionally marking whole raised regions. Points are then tested against a bilinear sample of an
 * inpainted ground grid and averaged per cell, and IsSpike and DetectSteps optionally drop
 * isolated cells and cells a height step runs through. Grid arrays are row-major with index row *
 * columns + column, and the per-cell point lists share one counting-sort layout given by cellStart
 * and cellCounts.
 */
using System;
using System.Collections.Generic;

namespace Geometry
{
    public static class DensityClusterer
    {
        /// <summary>
        /// Upper bound on columns * rows. The cell size grows until the grid fits, which caps every
        /// per-cell array at this many entries.
        /// </summary>
        private const int MaxGridCells = 4000000;

        /// <summary>
        /// Caps how many opening passes run, since one pass runs per radius from 1 up to
        /// MaxWindowSize / cellSize.
        /// </summary>
        private const int MaxSmoothingPasses = 80;

        public const double SearchFactor = 2.0;

        /// <summary>
        /// Runs the whole ground filter and returns a report of counts, object points, ground
        /// samples with area weights, and detected steps. It returns early, with only the counts
        /// reached so far, when there are no points, no occupied cells or no cell left as ground.
        /// </summary>
        public static FilterReport Cluster(IReadOnlyList<Vector3D> points, FilterOptions options)
        {
            FilterReport report = new FilterReport();
            report.TotalPoints = points.Count;

            // An empty input leaves every count at its default; the bounds below would otherwise
            // stay at their sentinel values.
            if (points.Count == 0)
            {
                return report;
            }

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (Vector3D point in points)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }

            // The starting cell is at least 1.5 times the search radius; for example,
            // CellSizeRatio 0.5 and SearchRadius 1 give 1.5.
            double cellSize = Math.Max(options.CellSizeRatio, 1.5 * options.SearchRadius);
            int columns, rows;

            // Grows the cell by 1.5 per round until the grid holds at most MaxGridCells, and the
            // long product keeps the test from overflowing int. A grid of 3000 by 3000 cells
            // becomes about 2000 by 2000 after one round.
            while (true)
            {
                // The +1 keeps points at the maximum bound inside the grid, and a zero extent
                // still gives one column or row.
                columns = (int)Math.Floor((maxX - minX) / cellSize) + 1;
                rows = (int)Math.Floor((maxY - minY) / cellSize) + 1;
                if ((long)columns * (long)rows <= MaxGridCells)
                {
                    break;
                }

                cellSize *= 1.5;
            }

            report.GridSize = cellSize;
            report.CellCount = columns * rows;

            int cellCount = columns * rows;
            // Counting sort, first pass: records each point's cell index and the number of points
            // per cell.
            int[] cellOfPoint = new int[points.Count];
            int[] cellCounts = new int[cellCount];

            for (int i = 0; i < points.Count; i++)
            {
                // Math.Min guards against rounding pushing an index one past the last column or
                // row.
                int column = Math.Min(columns - 1, (int)((points[i].X - minX) / cellSize));
                int row = Math.Min(rows - 1, (int)((points[i].Y - minY) / cellSize));
                cellOfPoint[i] = row * columns + column;
                cellCounts[cellOfPoint[i]]++;
            }

            // Prefix sums: cell c's entries occupy [cellStart[c], cellStart[c + 1]) in every
            // per-cell array below, and the extra slot holds the total point count.
            int[] cellStart = new int[cellCount + 1];

            for (int cell = 0; cell < cellCount; cell++)
            {
                cellStart[cell + 1] = cellStart[cell] + cellCounts[cell];
            }

            // Second pass scatters heights into their cell ranges, with fillCounts tracking how
            // much of each range is used.
            double[] sortedHeights = new double[points.Count];
            int[] fillCounts = new int[cellCount];

            for (int i = 0; i < points.Count; i++)
            {
                int cell = cellOfPoint[i];
                sortedHeights[cellStart[cell] + fillCounts[cell]++] = points[i].Z;
            }

            double[] densities = new double[cellCount];
            bool[] validMask = new bool[cellCount];

            // Floor per cell: sort the heights, then take the lowest one whose next two higher
            // values lie within OutlierDepth, so one or two stray low returns are skipped. With
            // 1.0, 5.0, 5.1, 5.2 and OutlierDepth 0.3, k = 0 spans 4.1 and fails, while k = 1
            // spans 0.2 and gives 5.0. Cells with fewer than three points, or with no such triple,
            // keep their minimum.
            for (int cell = 0; cell < cellCount; cell++)
            {
                int count = cellCounts[cell];

                if (count != 0)
                {
                    Array.Sort(sortedHeights, cellStart[cell], count);
                    double floor = sortedHeights[cellStart[cell]];

                    for (int k = 0; k + 2 < count; k++)
                    {
                        if (sortedHeights[cellStart[cell] + k + 2] - sortedHeights[cellStart[cell] + k] <= options.OutlierDepth)
                        {
                            floor = sortedHeights[cellStart[cell] + k];
                            break;
                        }
                    }

                    // densities holds the floor height of each occupied cell, and validMask marks
                    // which cells hold any points.
                    densities[cell] = floor;
                    validMask[cell] = true;
                }
            }

            report.CellsWithPoints = System.Linq.Enumerable.Count(validMask, flag => flag);

            if (report.CellsWithPoints == 0)
            {
                return report;
            }

            // candidates starts as the occupied cells and loses the cells judged low. The parallel
            // test reads only validMask and densities, so the rows can run in any order and give
            // the same result.
            bool[] candidates = (bool[])validMask.Clone();
            int lowOutlierCount = 0;
            // RemoveWideObjects switches on the mirrored-pair and plane-fit refinements of the low
            // test.
            bool useDiagonals = options.RemoveWideObjects;

            // Each worker owns a 48-slot buffer. Slots 0 to 23 hold up to 24 neighbour heights
            // from the 5x5 window, and slots 24 onward hold up to 12 averages of opposite
            // neighbour pairs.
            System.Threading.Tasks.Parallel.For(0, rows, () => new double[48], (gridRow, loopState, buffer) =>
            {
                for (int column = 0; column < columns; column++)
                {
                    int cell = gridRow * columns + column;
                    if (!validMask[cell]) continue;

                    // These sums feed a least-squares plane fit over the neighbour offsets and
                    // heights, which is used only when too few pairs exist.
                    int neighbourCount = 0, pairCount = 0;
                    double samples = 0.0, sumDx = 0.0, sumDy = 0.0, sumHeight = 0.0, sumDxDx = 0.0;
                    double sumDyDy = 0.0, sumDxDy = 0.0, sumDxHeight = 0.0, sumDyHeight = 0.0;

                    for (int dy = -2; dy <= 2; dy++)
                    {
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int neighbourColumn = column + dx, neighbourRow = gridRow + dy;
                            if (dx == 0 && dy == 0) continue;
                            if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= columns || neighbourRow >= rows) continue;

                            int neighbour = neighbourRow * columns + neighbourColumn;
                            if (!validMask[neighbour]) continue;

                            double height = densities[neighbour];
                            buffer[neighbourCount++] = height;
                            samples++;

                            sumDx += dx;
                            sumDy += dy;
                            sumHeight += height;
                            sumDxDx += dx * dx;
                            sumDyDy += dy * dy;
                            sumDxDy += dx * dy;
                            sumDxHeight += dx * height;
                            sumDyHeight += dy * height;

                            int mirroredColumn = column - dx, mirroredRow = gridRow - dy;
                            // Only offsets with dy > 0, or dy == 0 and dx > 0, start a pair, so
                            // each opposite pair is averaged once.
                            if (useDiagonals && (dy > 0 || (dy == 0 && dx > 0)))
                            {
                                if (mirroredColumn >= 0 && mirroredRow >= 0 && mirroredColumn < columns && mirroredRow < rows)
                                {
                                    int mirrored = mirroredRow * columns + mirroredColumn;
                                    if (validMask[mirrored])
                                    {
                                        buffer[24 + pairCount++] = (densities[neighbour] + densities[mirrored]) / 2.0;
                                    }
                                }
                            }
                        }
                    }

                    // Fewer than four occupied neighbours give no reliable reference, so the cell
                    // stays a candidate.
                    if (neighbourCount < 4) continue;

                    Array.Sort(buffer, 0, neighbourCount);
                    // A cell is low when it lies more than StepHeight below the median of its
                    // neighbours; with an even count this is the upper median.
                    bool isLow = densities[cell] < buffer[neighbourCount / 2] - options.StepHeight;

                    if (isLow && useDiagonals)
                    {
                        // With three or more pairs, the reference becomes the lower quartile of
                        // the pair averages, so a cell on a slope between higher and lower
                        // neighbours is compared with pair means. For example, 8 sorted pairs use
                        // slot 24 + 2.
                        if (pairCount >= 3)
                        {
                            Array.Sort(buffer, 24, pairCount);
                            isLow = densities[cell] < buffer[24 + pairCount / 4] - options.StepHeight;
                        }
                        else
                        {
                            // Fits z = a + b*dx + c*dy through the neighbours using centred normal
                            // equations, then compares the cell with a, the plane's height at
                            // offset (0, 0). A near-singular system, with determinant at most
                            // 1e-9, keeps the median verdict.
                            double meanDx = sumDx / samples;
                            double meanDy = sumDy / samples;
                            double meanHeight = sumHeight / samples;
                            double sxx = sumDxDx - samples * meanDx * meanDx;
                            double syy = sumDyDy - samples * meanDy * meanDy;
                            double sxy = sumDxDy - samples * meanDx * meanDy;
                            double sxz = sumDxHeight - samples * meanDx * meanHeight;
                            double syz = sumDyHeight - samples * meanDy * meanHeight;
                            double determinant = sxx * syy - sxy * sxy;

                            if (determinant > 1e-9)
                            {
                                double slopeX = (sxz * syy - syz * sxy) / determinant;
                                double slopeY = (syz * sxx - sxz * sxy) / determinant;
                                isLow = densities[cell] < meanHeight - slopeX * meanDx - slopeY * meanDy - options.StepHeight;
                            }
                        }
                    }

                    if (isLow)
                    {
                        candidates[cell] = false;
                        // Interlocked keeps the shared count correct across workers, while each
                        // candidates flag is written only by the worker handling its row.
                        System.Threading.Interlocked.Increment(ref lowOutlierCount);
                    }
                }
                return buffer;
            }, _ => { });

            report.LowOutlierCount = lowOutlierCount;

            // Inpainting fills empty and rejected cells from candidate neighbours, so the openings
            // below see a continuous surface.
            double[] surface = InpaintMasked(densities, candidates, columns, rows);
            bool[] marked = new bool[cellCount];

            // One pass per radius, at least one and at most MaxSmoothingPasses. For example,
            // MaxWindowSize 20 and cellSize 1.5 give ceil(13.3) = 14 passes.
            int passes = Math.Min(MaxSmoothingPasses, Math.Max(1, (int)Math.Ceiling(options.MaxWindowSize / cellSize)));

            for (int radius = 1; radius <= passes; radius++)
            {
                // A minimum filter followed by a maximum filter with the same square window is a
                // morphological opening, which removes raised features narrower than the window.
                // Each pass opens the previous result, so the surface can only drop as the radius
                // grows.
                double[] opened = SmoothGrid(SmoothGrid(surface, columns, rows, radius, false), columns, rows, radius, true);
                // The allowed drop grows with window size; SlopeTolerance 0.2, radius 3 and
                // cellSize 1 give 0.6.
                double tolerance = options.SlopeTolerance * radius * cellSize;
                // input holds the surface before this pass's opening, because surface is replaced
                // by the opened grid once the comparison is done.
                double[] input = surface;
                System.Threading.Tasks.Parallel.For(0, rows, new Action<int>(cellRow =>
                {
                    int cell = cellRow * columns;
                    for (int end = cell + columns; cell < end; cell++)
                    {
                        // Marks are never cleared, so a cell flagged at any radius stays marked.
                        // Each row writes only its own cells.
                        if (input[cell] - opened[cell] > tolerance) marked[cell] = true;
                    }
                }));
                surface = opened;
            }

            if (options.RemoveSpikes)
            {
                // RemoveSpikes enables the connected-region test, which only adds marks.
                MarkWideObjects(densities, candidates, marked, columns, rows, cellSize, options, report);
            }

            bool[] groundCandidates = new bool[cellCount];

            // Cells that passed the low test but were marked become object cells, reported at the
            // cell centre with their floor height.
            for (int cell = 0; cell < cellCount; cell++)
            {
                groundCandidates[cell] = candidates[cell] && !marked[cell];

                if (candidates[cell] && marked[cell])
                {
                    report.RemovedObjectCount++;
                    report.ObjectPoints.Add(new Vector3D(minX + (cell % columns + 0.5) * cellSize, minY + (cell / columns + 0.5) * cellSize, densities[cell]));
                }
            }

            // Stops before point classification when every cell was rejected or marked.
            if (!System.Linq.Enumerable.Any(groundCandidates, flag => flag))
            {
                return report;
            }

            // A second inpainting uses only the ground candidates and gives the reference surface
            // that individual points are tested against.
            double[] groundSurface = InpaintMasked(densities, groundCandidates, columns, rows);

            int subdivisions = 1;
            int[] subCellStart = null;
            int subCellTotal = 0;
            // Subdivision applies only when ground boxes and a positive Coverage are given.
            // subdivisions is cellSize / (1.5 * Coverage), floored and clamped to 1..4; cellSize 3
            // and Coverage 0.5 give 4, so a cell splits into 16 sub-cells.
            if (options.GroundCells != null && options.GroundCells.Count > 0 && options.Coverage > 0.0)
            {
                subdivisions = Math.Min(4, Math.Max(1, (int)Math.Floor(cellSize / (1.5 * options.Coverage))));
                if (subdivisions > 1)
                {
                    // Occupied cells whose centre lies in any box get a contiguous block of
                    // subdivisions-squared slots in the sub arrays, with -1 meaning not split. The
                    // first matching box ends the search.
                    subCellStart = new int[cellCount];
                    for (int cell = 0; cell < cellCount; cell++)
                    {
                        subCellStart[cell] = -1;
                        if (cellCounts[cell] == 0) continue;
                        double centerX = minX + (cell % columns + 0.5) * cellSize;
                        double centerY = minY + (cell / columns + 0.5) * cellSize;
                        foreach (BoundingBox box in options.GroundCells)
                        {
                            if (box.Contains(centerX, centerY))
                            {
                                subCellStart[cell] = subCellTotal;
                                subCellTotal += subdivisions * subdivisions;
                                break;
                            }
                        }
                    }
                }
            }

            double[] cellSumX = new double[cellCount];
            double[] cellSumY = new double[cellCount];
            double[] cellSumZ = new double[cellCount];
            int[] groundCounts = new int[cellCount];
            double[] subSumX = new double[subCellTotal];
            double[] subSumY = new double[subCellTotal];
            double[] subSumZ = new double[subCellTotal];
            int[] subCounts = new int[subCellTotal];
            bool[] isGround = new bool[points.Count];

            for (int i = 0; i < points.Count; i++)
            {
                Vector3D point = points[i];
                // The -0.5 shifts coordinates so that cell centres fall on integers, the
                // convention SampleBilinear uses.
                double gridX = (point.X - minX) / cellSize - 0.5;
                double gridY = (point.Y - minY) / cellSize - 0.5;
                double expected = SampleBilinear(groundSurface, columns, rows, gridX, gridY);
                int nearestColumn = Math.Min(columns - 1, Math.Max(0, (int)Math.Round(gridX)));
                int nearestRow = Math.Min(rows - 1, Math.Max(0, (int)Math.Round(gridY)));
                // gradient is the ground-surface slope per unit length at the nearest cell, and it
                // widens the tolerance on steep ground.
                double gradient = GradientMagnitude(groundSurface, columns, rows, nearestColumn, nearestRow, cellSize);

                // A point is ground when it lies within SpikeHeight + ObjectWidth * gradient of
                // the expected height; for example, 0.3 + 2 * 0.1 = 0.5. The negated comparison
                // also accepts a NaN difference.
                if (!(Math.Abs(point.Z - expected) > options.SpikeHeight + options.ObjectWidth * gradient))
                {
                    int cell = cellOfPoint[i];
                    cellSumX[cell] += point.X;
                    cellSumY[cell] += point.Y;
                    cellSumZ[cell] += point.Z;
                    groundCounts[cell]++;
                    report.GroundPoints++;
                    isGround[i] = true;

                    // The sub-cell comes from the point's offset inside its cell, scaled by
                    // subdivisions and clamped. A point at 0.8 of the cell width with 4
                    // subdivisions goes to sub-column 3.
                    if (subCellStart != null && subCellStart[cell] >= 0)
                    {
                        int subColumn = Math.Min(subdivisions - 1, Math.Max(0, (int)((point.X - minX - cell % columns * cellSize) / cellSize * subdivisions)));
                        int subRow = Math.Min(subdivisions - 1, Math.Max(0, (int)((point.Y - minY - cell / columns * cellSize) / cellSize * subdivisions)));
                        int subCell = subCellStart[cell] + subRow * subdivisions + subColumn;
                        subSumX[subCell] += point.X;
                        subSumY[subCell] += point.Y;
                        subSumZ[subCell] += point.Z;
                        subCounts[subCell]++;
                    }
                }
            }

            bool[] groundCells = new bool[cellCount];
            double[] cellHeights = new double[cellCount];

            for (int cell = 0; cell < cellCount; cell++)
            {
                // A cell counts as ground only if it has ground points, was a ground candidate and
                // has no marked 8-neighbour, which trims a one-cell margin around marked cells.
                // Its height is the mean z of its ground points, not the floor.
                if (groundCounts[cell] > 0 && groundCandidates[cell] && !AnyNeighbourSet(marked, cell, columns, rows))
                {
                    groundCells[cell] = true;
                    cellHeights[cell] = cellSumZ[cell] / groundCounts[cell];
                }
            }

            bool[] spikes = new bool[cellCount];
            if (options.RemoveLowOutliers)
            {
                // The tolerance is the larger of OutlierDepth and 2 * MinimumGroundRatio. Every
                // cell is tested against the full groundCells set, so flagging one spike does not
                // change the test for its neighbours.
                double spikeTolerance = Math.Max(options.OutlierDepth, 2.0 * options.MinimumGroundRatio);
                for (int cell = 0; cell < cellCount; cell++)
                {
                    if (groundCells[cell] && IsSpike(cellHeights, groundCells, cell, columns, rows, spikeTolerance))
                    {
                        spikes[cell] = true;
                        report.SpikeCount++;
                    }
                }
            }

            bool[] keptCells = new bool[cellCount];
            for (int cell = 0; cell < cellCount; cell++)
            {
                keptCells[cell] = groundCells[cell] && !spikes[cell];
            }

            bool[] stepCells = new bool[cellCount];
            if (options.SplitDenseCells)
            {
                double[] meanX = new double[cellCount];
                double[] meanY = new double[cellCount];

                for (int cell = 0; cell < cellCount; cell++)
                {
                    if (groundCounts[cell] > 0)
                    {
                        meanX[cell] = cellSumX[cell] / groundCounts[cell];
                        meanY[cell] = cellSumY[cell] / groundCounts[cell];
                    }
                }

                // Builds per-cell lists of point indices in the same cellStart layout; unlike
                // sortedHeights, these stay in input order.
                int[] pointOrder = new int[points.Count];
                int[] orderFill = new int[cellCount];

                for (int i = 0; i < points.Count; i++)
                {
                    pointOrder[cellStart[cellOfPoint[i]] + orderFill[cellOfPoint[i]]++] = i;
                }

                DetectSteps(points, isGround, pointOrder, cellStart, cellCounts, keptCells, cellHeights, meanX, meanY, columns, rows, cellSize, options, report, stepCells);
            }

            double cellArea = cellSize * cellSize;
            // Weights are areas: a whole cell weighs cellSize squared, and each sub-cell weighs
            // that divided by subdivisions squared.
            double subCellArea = cellArea / (subdivisions * subdivisions);
            for (int cell = 0; cell < cellCount; cell++)
            {
                // Split cells emit one mean sample per non-empty sub-cell, and other cells emit
                // the mean x and y of their ground points with the mean ground height.
                // GroundSamples and GroundHeights grow together, one weight per sample.
                if (keptCells[cell] && !stepCells[cell])
                {
                    if (subCellStart != null && subCellStart[cell] >= 0)
                    {
                        report.DenseCellCount++;
                        int subCell = subCellStart[cell];
                        for (int subEnd = subCell + subdivisions * subdivisions; subCell < subEnd; subCell++)
                        {
                            if (subCounts[subCell] == 0) continue;
                            report.GroundSamples.Add(new Vector3D(subSumX[subCell] / subCounts[subCell], subSumY[subCell] / subCounts[subCell], subSumZ[subCell] / subCounts[subCell]));
                            report.GroundHeights.Add(subCellArea);
                        }
                    }
                    else
                    {
                        report.GroundSamples.Add(new Vector3D(cellSumX[cell] / groundCounts[cell], cellSumY[cell] / groundCounts[cell], cellHeights[cell]));
                        report.GroundHeights.Add(cellArea);
                    }
                }
            }

            // Zero means no cell was split.
            report.DenseCellSplit = report.DenseCellCount > 0 ? subdivisions : 0;

            // Step endpoints are appended as extra samples with weight 0.
            foreach (Step step in report.Steps)
            {
                report.GroundSamples.Add(step.Start);
                report.GroundHeights.Add(0.0);
                report.GroundSamples.Add(step.End);
                report.GroundHeights.Add(0.0);
            }

            return report;
        }

        /// <summary>
        /// Groups valid cells into connected regions whose 4-neighbours differ by at most
        /// joinTolerance. It then repeatedly marks regions that stand at least 2 * Scale above most
        /// of the regions they touch. It only ever sets marked and adds to the report's region and
        /// cell counts.
        /// </summary>
        private static void MarkWideObjects(double[] heights, bool[] valid, bool[] marked, int columns, int rows, double cellSize, FilterOptions options, FilterReport report)
        {
            int cellCount = columns * rows;
            double joinTolerance = options.SpikeHeight + options.SlopeTolerance * cellSize + options.OutlierDepth;
            double minimumDrop = 2.0 * options.Scale;
            int[] parent = new int[cellCount];

            for (int cell = 0; cell < cellCount; cell++) parent[cell] = cell;

            // Union-find root lookup with path halving: each step points a node at its
            // grandparent, which shortens later lookups.
            Func<int, int> findRoot = node =>
            {
                for (; parent[node] != node; node = parent[node])
                {
                    parent[node] = parent[parent[node]];
                }
                return node;
            };

            // Joining each cell to its right and lower neighbours covers every 4-neighbour pair
            // once.
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    int cell = row * columns + column;
                    if (!valid[cell]) continue;
                    if (column + 1 < columns && valid[cell + 1] && Math.Abs(heights[cell + 1] - heights[cell]) <= joinTolerance)
                    {
                        parent[findRoot(cell + 1)] = findRoot(cell);
                    }
                    if (row + 1 < rows && valid[cell + columns] && Math.Abs(heights[cell + columns] - heights[cell]) <= joinTolerance)
                    {
                        parent[findRoot(cell + columns)] = findRoot(cell);
                    }
                }
            }

            int[] componentOf = new int[cellCount];
            Dictionary<int, int> componentOfRoot = new Dictionary<int, int>();
            List<int> componentSizes = new List<int>();
            int validCount = 0;

            // Numbers components densely in order of their first cell and counts their sizes;
            // invalid cells get -1.
            for (int cell = 0; cell < cellCount; cell++)
            {
                componentOf[cell] = -1;
                if (!valid[cell]) continue;
                validCount++;
                int root = findRoot(cell);
                int component;
                if (!componentOfRoot.TryGetValue(root, out component))
                {
                    component = componentSizes.Count;
                    componentOfRoot[root] = component;
                    componentSizes.Add(0);
                }
                componentOf[cell] = component;
                componentSizes[component]++;
            }

            // With one region or none, there is nothing to compare against.
            if (componentSizes.Count < 2) return;

            // The largest region, first on ties, is treated as the main ground and is never
            // removed.
            int largest = 0;
            for (int component = 1; component < componentSizes.Count; component++)
            {
                if (componentSizes[component] > componentSizes[largest]) largest = component;
            }

            bool[] removed = new bool[componentSizes.Count];
            // minimumSize is the cell count of a square 2 * Scale wide; Scale 1 and cellSize 0.5
            // give 16 cells.
            double minimumSize = 4.0 * options.Scale * options.Scale / (cellSize * cellSize);
            int[] offsetX = { 1, -1, 0, 0 };
            int[] offsetY = { 0, 0, 1, -1 };

            // There are at most three passes. Each recounts contacts while ignoring regions
            // already removed, so removals in one pass can change the counts of adjacent regions
            // in the next. A pass that removes nothing ends the loop.
            for (int pass = 0; pass < 3; pass++)
            {
                int[] neighbourCounts = new int[componentSizes.Count];
                int[] dropCounts = new int[componentSizes.Count];
                int[] borderCounts = new int[componentSizes.Count];

                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        int cell = row * columns + column;
                        int component = componentOf[cell];
                        if (component < 0 || removed[component]) continue;

                        for (int direction = 0; direction < 4; direction++)
                        {
                            int neighbourColumn = column + offsetX[direction];
                            int neighbourRow = row + offsetY[direction];
                            // Sides on the grid edge count as border, while sides facing an
                            // invalid cell or the same region count as nothing.
                            if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= columns || neighbourRow >= rows)
                            {
                                borderCounts[component]++;
                                continue;
                            }
                            int neighbour = neighbourRow * columns + neighbourColumn;
                            int other = componentOf[neighbour];
                            if (other < 0 || other == component || removed[other]) continue;
                            neighbourCounts[component]++;
                            // A drop is a contact where this cell is at least minimumDrop higher
                            // than the neighbour.
                            if (heights[cell] - heights[neighbour] >= minimumDrop) dropCounts[component]++;
                        }
                    }
                }

                bool changed = false;
                // All counts are complete before any removal in this pass, so component order does
                // not matter. A region is removed if it is not the largest, is big enough, covers
                // at most 30% of valid cells and has at least 8 contacts, 70% of them drops. At
                // most 30% of its sides may lie on the grid edge. For example, 10 contacts need 7
                // drops.
                for (int component = 0; component < componentSizes.Count; component++)
                {
                    if (component == largest || removed[component]) continue;
                    if (componentSizes[component] < minimumSize) continue;
                    if (componentSizes[component] > 0.3 * validCount) continue;
                    if (neighbourCounts[component] < 8) continue;
                    if (dropCounts[component] < 0.7 * neighbourCounts[component]) continue;
                    if (borderCounts[component] > 0.3 * (neighbourCounts[component] + borderCounts[component])) continue;

                    removed[component] = true;
                    changed = true;
                    report.WideObjectCount++;
                }

                if (!changed) break;
            }

            // Marks the cells of removed regions; WideObjectCells counts only cells the openings
            // had not already marked.
            for (int cell = 0; cell < cellCount; cell++)
            {
                if (componentOf[cell] >= 0 && removed[componentOf[cell]] && !marked[cell])
                {
                    marked[cell] = true;
                    report.WideObjectCells++;
                }
            }
        }

        /// <summary>
        /// Scans kept cells along rows (axis 0) and then columns (axis 1) for abrupt height offsets
        /// between matching slopes. It places each edge from raw points and records every accepted
        /// step as a low-to-high segment in report.Steps. Cells the step runs through are flagged
        /// in stepCells, but keptCells is not changed, so flagged cells still take part in later
        /// searches.
        /// </summary>
        private static void DetectSteps(IReadOnlyList<Vector3D> points, bool[] isGround, int[] pointOrder, int[] cellStart, int[] cellCounts, bool[] keptCells, double[] cellHeights, double[] meanX, double[] meanY, int columns, int rows, double cellSize, FilterOptions options, FilterReport report, bool[] stepCells)
        {
            // Thresholds scale with options.Scale. With Scale 1 and MinimumGroundRatio 0.01, the
            // minimum step is max(0.08, 0.03) = 0.08, and maximumGap is Scale / cellSize rounded,
            // at least 2.
            double minimumStep = Math.Max(0.08 * options.Scale, 3.0 * options.MinimumGroundRatio);
            double edgeOffset = 0.02 * options.Scale;
            double maximumSpread = 0.15 * options.Scale;
            int maximumGap = Math.Max(2, (int)Math.Round(1.0 * options.Scale / cellSize));
            // These lists are reused for every cell pair instead of being reallocated.
            List<double> samples = new List<double>();
            List<double> heights = new List<double>();
            List<double> midBand = new List<double>();
            List<int> sampleCells = new List<int>();
            List<double> sideHeights = new List<double>();

            for (int axis = 0; axis < 2; axis++)
            {
                int stride = (axis == 0) ? 1 : columns;

                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        int cell = row * columns + column;
                        int position = (axis == 0) ? column : row;
                        int lineLength = (axis == 0) ? columns : rows;

                        // A search starts only from a kept cell whose previous cell on the line is
                        // also kept, which gives the incoming slope per cell.
                        if (!keptCells[cell] || position == 0 || !keptCells[cell - stride])
                        {
                            continue;
                        }

                        int previous = cell - stride;
                        double slopeBefore = cellHeights[cell] - cellHeights[previous];
                        int farCell = -1, gap = 0, validSeen = 0;
                        double offset = 0.0, slopeAfter = 0.0;

                        // Looks ahead up to maximumGap cells, examines at most two kept cells, and
                        // needs the next cell on the line for the outgoing slope. jump removes the
                        // rise expected from the mean slope: 9.9 then 10, with a candidate one
                        // cell on at 10.6 followed by 10.7, gives 0.6 - 0.1 = 0.5. The slopes must
                        // agree within half the jump.
                        for (int distance = 1; distance <= maximumGap && position + distance + 1 < lineLength && validSeen < 2; distance++)
                        {
                            int candidate = cell + distance * stride;
                            if (!keptCells[candidate]) continue;
                            validSeen++;
                            if (!keptCells[candidate + stride]) continue;
                            double slope = cellHeights[candidate + stride] - cellHeights[candidate];
                            double jump = cellHeights[candidate] - cellHeights[cell] - distance * (slopeBefore + slope) / 2.0;
                            if (Math.Abs(jump) >= minimumStep && Math.Abs(slopeBefore - slope) <= 0.5 * Math.Abs(jump))
                            {
                                farCell = candidate;
                                gap = distance;
                                offset = jump;
                                slopeAfter = slope;
                                break;
                            }
                        }

                        if (farCell < 0) continue;

                        // Only points between the two heights, widened by SpikeHeight plus the
                        // steeper slope over the span, are used to find the edge.
                        double margin = options.SpikeHeight + Math.Max(Math.Abs(slopeBefore), Math.Abs(slopeAfter)) * (gap + 1);
                        double lowLimit = Math.Min(cellHeights[cell], cellHeights[farCell]) - margin;
                        double highLimit = Math.Max(cellHeights[cell], cellHeights[farCell]) + margin;
                        double lowerHeight = Math.Min(cellHeights[cell], cellHeights[farCell]);
                        double heightDifference = Math.Abs(cellHeights[farCell] - cellHeights[cell]);

                        samples.Clear();
                        heights.Clear();
                        sampleCells.Clear();
                        midBand.Clear();

                        // Gathers all points of the cells from cell to farCell, not only ground
                        // points. midBand takes those lying between 25% and 75% of the way up the
                        // step.
                        for (int k = 0; k <= gap; k++)
                        {
                            int sampleCell = cell + k * stride;
                            int count = cellCounts[sampleCell];
                            int start = cellStart[sampleCell];
                            for (int index = start, end = start + count; index < end; index++)
                            {
                                Vector3D point = points[pointOrder[index]];
                                if (point.Z < lowLimit || point.Z > highLimit) continue;
                                double coordinate = (axis == 0) ? point.X : point.Y;
                                samples.Add(coordinate);
                                heights.Add(point.Z);
                                sampleCells.Add(sampleCell);
                                if (point.Z > lowerHeight + 0.25 * heightDifference && point.Z < lowerHeight + 0.75 * heightDifference)
                                {
                                    midBand.Add(coordinate);
                                }
                            }
                        }

                        // At least six points are needed to place an edge.
                        if (samples.Count < 6) continue;

                        double startPosition = (axis == 0) ? meanX[cell] : meanY[cell];
                        double endPosition = (axis == 0) ? meanX[farCell] : meanY[farCell];
                        // sign orients the line so that positions increase from cell towards
                        // farCell.
                        double sign = (endPosition > startPosition) ? 1.0 : -1.0;

                        double edge = double.NaN;
                        int[] order = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Range(0, samples.Count), sampleIndex => sign * samples[sampleIndex]));
                        int splitIndex = -1;

                        // With at least three mid-height points, the edge is their median,
                        // accepted only if their interquartile spread is at most maximumSpread. A
                        // wider band rejects this pair without trying the split search.
                        if (midBand.Count >= 3)
                        {
                            midBand.Sort();
                            if (midBand[midBand.Count * 3 / 4] - midBand[midBand.Count / 4] <= maximumSpread)
                            {
                                edge = midBand[midBand.Count / 2];
                            }
                        }
                        else
                        {
                            // Otherwise the edge is the split of the ordered points that maximises
                            // the difference of mean heights on its two sides, with at least three
                            // points per side and no split between equal positions. The contrast
                            // must reach half the jump, and the two points beside the split must
                            // lie within maximumSpread; the edge is their midpoint.
                            double total = System.Linq.Enumerable.Sum(heights);
                            double leftSum = 0.0;
                            double bestContrast = 0.0;

                            for (int i = 0; i < order.Length - 1; i++)
                            {
                                leftSum += heights[order[i]];
                                int leftCount = i + 1;
                                int rightCount = order.Length - leftCount;

                                if (leftCount < 3 || rightCount < 3) continue;
                                if (Math.Abs(samples[order[i + 1]] - samples[order[i]]) < 1e-9) continue;

                                double contrast = Math.Abs((total - leftSum) / rightCount - leftSum / leftCount);
                                if (contrast > bestContrast)
                                {
                                    bestContrast = contrast;
                                    splitIndex = i;
                                }
                            }

                            if (splitIndex >= 0 && bestContrast >= 0.5 * Math.Abs(offset) &&
                                Math.Abs(samples[order[splitIndex + 1]] - samples[order[splitIndex]]) <= maximumSpread)
                            {
                                edge = (samples[order[splitIndex]] + samples[order[splitIndex + 1]]) / 2.0;
                            }
                        }

                        // The edge must lie strictly between the two cells' mean positions.
                        if (double.IsNaN(edge)) continue;
                        if ((edge - startPosition) * sign <= 0.0) continue;
                        if ((endPosition - edge) * sign <= 0.0) continue;

                        // Each side's height is the upper median of points within one cell size of
                        // the edge and within half the step of that cell's height. When fewer than
                        // three qualify, the cell height is extrapolated to the edge along its
                        // slope, with the per-cell slope converted to per unit length.
                        double nearHeight = SideMedian(samples, heights, edge, -sign, cellSize, cellHeights[cell], 0.5 * heightDifference, sideHeights);
                        double farHeight = SideMedian(samples, heights, edge, sign, cellSize, cellHeights[farCell], 0.5 * heightDifference, sideHeights);

                        if (double.IsNaN(nearHeight))
                        {
                            nearHeight = cellHeights[cell] + slopeBefore / cellSize * (edge - startPosition) * sign;
                        }
                        if (double.IsNaN(farHeight))
                        {
                            farHeight = cellHeights[farCell] - slopeAfter / cellSize * (endPosition - edge) * sign;
                        }

                        // A step that measures under half the minimum at the edge is dropped.
                        if (Math.Abs(farHeight - nearHeight) < 0.5 * minimumStep) continue;

                        // A cell is flagged when at least two of its ground points lie closer to
                        // the other side's height, meaning the step runs through it.
                        int[] stepPair = new int[] { cell, farCell };
                        foreach (int stepCell in stepPair)
                        {
                            int closerCount = 0;
                            double ownHeight = (stepCell == cell) ? nearHeight : farHeight;
                            double otherHeight = (stepCell == cell) ? farHeight : nearHeight;
                            int stop = cellStart[stepCell] + cellCounts[stepCell];
                            for (int index = cellStart[stepCell]; index < stop; index++)
                            {
                                int pointIndex = pointOrder[index];
                                if (isGround[pointIndex] && Math.Abs(points[pointIndex].Z - otherHeight) < Math.Abs(points[pointIndex].Z - ownHeight)) closerCount++;
                            }
                            if (closerCount >= 2) stepCells[stepCell] = true;
                        }

                        // The segment sits at the mean cross-axis position of the two cells and
                        // extends edgeOffset on each side of the edge.
                        double crossPosition = (axis == 0) ? (meanY[cell] + meanY[farCell]) / 2.0 : (meanX[cell] + meanX[farCell]) / 2.0;
                        double before = edge - sign * edgeOffset;
                        double after = edge + sign * edgeOffset;
                        Vector3D startPoint = (axis == 0) ? new Vector3D(before, crossPosition, nearHeight) : new Vector3D(crossPosition, before, nearHeight);
                        Vector3D endPoint = (axis == 0) ? new Vector3D(after, crossPosition, farHeight) : new Vector3D(crossPosition, after, farHeight);

                        // Both branches store the lower end as Start.
                        if (nearHeight <= farHeight)
                        {
                            report.Steps.Add(new Step { Start = startPoint, End = endPoint, Flagged = true });
                        }
                        else
                        {
                            report.Steps.Add(new Step { Start = endPoint, End = startPoint, Flagged = true });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the heights of samples strictly on one side of edge (direction +1 or -1), at
        /// most maxDistance away and within tolerance of reference. It returns their upper median,
        /// or NaN when fewer than three qualify. result is a caller-owned list reused as scratch.
        /// </summary>
        private static double SideMedian(List<double> positions, List<double> heights, double edge, double direction, double maxDistance, double reference, double tolerance, List<double> result)
        {
            result.Clear();
            for (int i = 0; i < positions.Count; i++)
            {
                double distance = (positions[i] - edge) * direction;
                if (distance <= 0.0 || distance > maxDistance) continue;
                if (Math.Abs(heights[i] - reference) > tolerance) continue;
                result.Add(heights[i]);
            }

            if (result.Count < 3) return double.NaN;
            result.Sort();
            return result[result.Count / 2];
        }

        /// <summary>
        /// Judges a valid cell isolated when its 3x3 neighbourhood has at least three valid cells,
        /// fewer than two of them within tolerance, and no opposite pair brackets it. For example,
        /// with tolerance 0.5, neighbours at 10 and 12 on either side and the cell at 11, neither
        /// neighbour is within 0.5 but their mean is, so the cell is no spike.
        /// </summary>
        private static bool IsSpike(double[] heights, bool[] valid, int cell, int columns, int rows, double tolerance)
        {
            int column = cell % columns;
            int row = cell / columns;
            int neighbours = 0, similar = 0;

            int firstRow = Math.Max(0, row - 1), lastRow = Math.Min(rows - 1, row + 1);
            int firstColumn = Math.Max(0, column - 1), lastColumn = Math.Min(columns - 1, column + 1);

            for (int r = firstRow; r <= lastRow; r++)
            {
                for (int c = firstColumn; c <= lastColumn; c++)
                {
                    int neighbour = r * columns + c;
                    if (neighbour == cell || !valid[neighbour]) continue;
                    neighbours++;
                    if (Math.Abs(heights[neighbour] - heights[cell]) <= tolerance) similar++;
                }
            }

            if (neighbours < 3 || similar >= 2) return false;

            // The four pairs are left/right, up/down and the two diagonals, read as (dx, dy) from
            // NeighbourOffsets and OppositeOffsets.
            for (int pair = 0; pair < 4; pair++)
            {
                int firstPairColumn = column + NeighbourOffsets[2 * pair];
                int firstPairRow = row + NeighbourOffsets[2 * pair + 1];
                int secondPairColumn = column + OppositeOffsets[2 * pair];
                int secondPairRow = row + OppositeOffsets[2 * pair + 1];

                if (firstPairColumn < 0 || firstPairRow < 0 || secondPairColumn < 0 || secondPairRow < 0 || firstPairColumn >= columns || secondPairColumn >= columns || firstPairRow >= rows || secondPairRow >= rows) continue;

                int first = firstPairRow * columns + firstPairColumn;
                int second = secondPairRow * columns + secondPairColumn;

                if (valid[first] && valid[second] && Math.Abs(heights[cell] - (heights[first] + heights[second]) / 2.0) <= tolerance) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a copy of values in which cells outside mask are filled ring by ring outward
        /// from masked cells, each taking the mean of its already filled 8-neighbours. Cells with
        /// no path to a masked cell keep their original value, so an empty mask returns a plain
        /// copy.
        /// </summary>
        internal static double[] InpaintMasked(double[] values, bool[] mask, int columns, int rows)
        {
            int cellCount = columns * rows;

            double[] result = (double[])values.Clone();
            bool[] filled = (bool[])mask.Clone();

            List<int> frontier = new List<int>(), next = new List<int>();
            bool[] queued = new bool[cellCount];
            // The first ring is every unfilled cell that touches a filled one.
            for (int cell = 0; cell < cellCount; cell++)
            {
                if (!filled[cell] && AnyNeighbourSet(filled, cell, columns, rows))
                {
                    frontier.Add(cell);
                    queued[cell] = true;
                }
            }

            double[] averages = new double[cellCount];
            while (frontier.Count > 0)
            {
                // Every average in a ring is computed before any is written, so cells in the same
                // ring do not feed each other and list order does not matter. count is at least
                // one because each ring cell touches a cell filled earlier.
                foreach (int cell in frontier)
                {
                    int column = cell % columns;
                    int row = cell / columns;
                    double sum = 0.0;
                    int count = 0;

                    for (int r = Math.Max(0, row - 1), lastRow = Math.Min(rows - 1, row + 1); r <= lastRow; r++)
                    {
                        for (int c = Math.Max(0, column - 1), lastColumn = Math.Min(columns - 1, column + 1); c <= lastColumn; c++)
                        {
                            int neighbour = r * columns + c;
                            if (neighbour != cell && filled[neighbour])
                            {
                                sum += result[neighbour];
                                count++;
                            }
                        }
                    }

                    averages[cell] = sum / count;
                }

                foreach (int cell in frontier)
                {
                    result[cell] = averages[cell];
                    filled[cell] = true;
                }

                // The next ring is the unfilled neighbours of this ring. queued lets each cell
                // join a ring at most once, so the loop ends.
                next.Clear();
                foreach (int cell in frontier)
                {
                    int column = cell % columns;
                    int row = cell / columns;

                    for (int r = Math.Max(0, row - 1), lastRow = Math.Min(rows - 1, row + 1); r <= lastRow; r++)
                    {
                        for (int c = Math.Max(0, column - 1), lastColumn = Math.Min(columns - 1, column + 1); c <= lastColumn; c++)
                        {
                            int neighbour = r * columns + c;
                            if (!filled[neighbour] && !queued[neighbour])
                            {
                                queued[neighbour] = true;
                                next.Add(neighbour);
                            }
                        }
                    }
                }

                // Swapping reuses the two lists rather than allocating one per ring.
                List<int> swap = frontier;
                frontier = next;
                next = swap;
            }

            return result;
        }

        /// <summary>
        /// True when any of the up to eight surrounding cells, clipped at the grid edge, has its
        /// flag set; the cell itself is ignored.
        /// </summary>
        private static bool AnyNeighbourSet(bool[] flags, int cell, int columns, int rows)
        {
            int column = cell % columns;
            int row = cell / columns;

            for (int r = Math.Max(0, row - 1), lastRow = Math.Min(rows - 1, row + 1); r <= lastRow; r++)
            {
                for (int c = Math.Max(0, column - 1), lastColumn = Math.Min(columns - 1, column + 1); c <= lastColumn; c++)
                {
                    int neighbour = r * columns + c;
                    if (neighbour != cell && flags[neighbour]) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies a square minimum filter (2 * radius + 1 wide), or a maximum when descending is
        /// true, by filtering every row and then every column of the row result. This works because
        /// the extreme over a square equals the extreme of its row extremes. Each worker owns a
        /// ScratchBuffer sized for the longer dimension, and the method returns a new array.
        /// </summary>
        public static double[] SmoothGrid(double[] values, int columns, int rows, int radius, bool descending)
        {
            double[] firstPass = new double[values.Length];

            System.Threading.Tasks.Parallel.For(0, rows,
                () => new ScratchBuffer(Math.Max(columns, rows), radius),
                (gridRow, loopState, buffer) =>
                {
                    Array.Copy(values, gridRow * columns, buffer.Values, 0, columns);
                    SmoothInPlace(buffer.Values, buffer.Result, columns, radius, descending, buffer);
                    Array.Copy(buffer.Result, 0, firstPass, gridRow * columns, columns);
                    return buffer;
                },
                _ => { });

            double[] secondPass = new double[values.Length];

            System.Threading.Tasks.Parallel.For(0, columns,
                () => new ScratchBuffer(Math.Max(columns, rows), radius),
                (gridColumn, loopState, buffer) =>
                {
                    for (int r = 0; r < rows; r++)
                    {
                        buffer.Values[r] = firstPass[r * columns + gridColumn];
                    }

                    SmoothInPlace(buffer.Values, buffer.Result, rows, radius, descending, buffer);

                    for (int r = 0; r < rows; r++)
                    {
                        secondPass[r * columns + gridColumn] = buffer.Result[r];
                    }

                    return buffer;
                },
                _ => { });

            return secondPass;
        }

        /// <summary>
        /// Overload that allocates its own scratch arrays for a single call.
        /// </summary>
        internal static void SmoothInPlace(double[] input, double[] output, int length, int radius, bool descending)
        {
            SmoothInPlace(input, output, length, radius, descending, new ScratchBuffer(length, radius));
        }

        /// <summary>
        /// Sliding-window minimum or maximum in time linear in length, whatever the radius (the van
        /// Herk/Gil-Werman scheme). The input is padded by radius at each end with an infinity that
        /// never wins, so end windows use only real values. output[i] is the extreme of input[i -
        /// radius .. i + radius].
        /// </summary>
        private static void SmoothInPlace(double[] input, double[] output, int length, int radius, bool descending, ScratchBuffer buffer)
        {
            int window = 2 * radius + 1, paddedLength = length + 2 * radius;
            double fill = descending ? double.NegativeInfinity : double.PositiveInfinity;

            double[] padded = buffer.Padded;

            for (int i = 0; i < paddedLength; i++)
            {
                padded[i] = (i >= radius && i < radius + length) ? input[i - radius] : fill;
            }

            double[] forward = buffer.Forward, backward = buffer.Backward;

            // forward[i] is the extreme from the start of i's block of window entries up to i, and
            // backward[i] is the extreme from i to the end of its block.
            for (int i = 0; i < paddedLength; i++)
            {
                forward[i] = (i % window == 0) ? padded[i] : Extreme(forward[i - 1], padded[i], descending);
            }

            for (int i = paddedLength - 1; i >= 0; i--)
            {
                backward[i] = ((i + 1) % window == 0 || i == paddedLength - 1) ? padded[i] : Extreme(backward[i + 1], padded[i], descending);
            }

            // padded[i .. i + window - 1] spans at most two blocks, so backward at its start and
            // forward at its end together give its extreme. With radius 1 (window 3), output[4]
            // joins backward[4] (padded 4..5) and forward[6] (padded 6), covering input 3..5.
            for (int i = 0; i < length; i++)
            {
                output[i] = Extreme(backward[i], forward[i + window - 1], descending);
            }
        }

        private static double Extreme(double first, double second, bool descending)
        {
            return descending ? Math.Max(first, second) : Math.Min(first, second);
        }

        /// <summary>
        /// Bilinear interpolation where integer coordinates are cell centres. Coordinates are
        /// clamped to the grid, so outside positions take edge values, and a grid one cell wide or
        /// tall falls back to the nearest cell.
        /// </summary>
        internal static double SampleBilinear(double[] grid, int columns, int rows, double x, double y)
        {
            x = Math.Max(0.0, Math.Min(columns - 1, x));
            y = Math.Max(0.0, Math.Min(rows - 1, y));

            if (columns == 1 || rows == 1)
            {
                return grid[(int)Math.Round(y) * columns + (int)Math.Round(x)];
            }

            // Clamping the base index to columns - 2 and rows - 2 keeps the right and lower
            // corners inside, so x = columns - 1 gives fx = 1. For example, x = 2.25 and y = 0.5
            // use column 2 with fx 0.25 and row 0 with fy 0.5.
            int column = Math.Min(columns - 2, (int)x), row = Math.Min(rows - 2, (int)y);
            double fx = x - column, fy = y - row;

            double topLeft = grid[row * columns + column], topRight = grid[row * columns + column + 1];
            double bottomLeft = grid[(row + 1) * columns + column], bottomRight = grid[(row + 1) * columns + column + 1];

            return (topLeft * (1.0 - fx) + topRight * fx) * (1.0 - fy) + (bottomLeft * (1.0 - fx) + bottomRight * fx) * fy;
        }

        /// <summary>
        /// Slope length at one cell from central differences, one-sided at the edges and divided by
        /// the spacing in world units; a dimension one cell long contributes zero. For example, at
        /// column 0 it uses columns 0 and 1 over one cellSize.
        /// </summary>
        private static double GradientMagnitude(double[] grid, int columns, int rows, int column, int row, double cellSize)
        {
            int firstColumn = Math.Max(0, column - 1), lastColumn = Math.Min(columns - 1, column + 1);
            int firstRow = Math.Max(0, row - 1), lastRow = Math.Min(rows - 1, row + 1);

            double slopeX = lastColumn > firstColumn ? (grid[row * columns + lastColumn] - grid[row * columns + firstColumn]) / ((lastColumn - firstColumn) * cellSize) : 0.0;
            double slopeY = lastRow > firstRow ? (grid[lastRow * columns + column] - grid[firstRow * columns + column]) / ((lastRow - firstRow) * cellSize) : 0.0;

            return Math.Sqrt(slopeX * slopeX + slopeY * slopeY);
        }

        /// <summary>
        /// Paired (dx, dy) offsets for IsSpike: entry k of OppositeOffsets mirrors entry k of
        /// NeighbourOffsets.
        /// </summary>
        private static readonly int[] NeighbourOffsets = new int[] { -1, 0, 0, -1, -1, -1, -1, 1 };
        private static readonly int[] OppositeOffsets = new int[] { 1, 0, 0, 1, 1, 1, 1, -1 };

        /// <summary>
        /// Per-worker scratch arrays for SmoothInPlace. Values and Result hold one line, and the
        /// padded arrays add radius slots at each end.
        /// </summary>
        internal sealed class ScratchBuffer
        {
            public double[] Values;
            public double[] Result;
            public double[] Padded;
            public double[] Forward;
            public double[] Backward;

            public ScratchBuffer(int length, int radius)
            {
                this.Values = new double[length];
                this.Result = new double[length];
                this.Padded = new double[length + 2 * radius];
                this.Forward = new double[length + 2 * radius];
                this.Backward = new double[length + 2 * radius];
            }
        }
    }
}
