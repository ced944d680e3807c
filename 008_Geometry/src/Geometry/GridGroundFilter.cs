using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry
{
  public static class GridGroundFilter
  {
    // Covers the area with coarse blocks and fits a least-squares plane to the samples around each block.
    // Blocks whose residuals stay rough are chosen, roughest first, as long as the points they hold fit in the budget;
    // chosen blocks are merged into runs along each row and recorded as boxes.
    public static BlockGrid ExtractGround(IReadOnlyList<Vector3D> pre, IReadOnlyList<Vector3D> smoothed, double searchAreaSize, double cellSize, double stepThreshold, double maxDistance, long pointBudget, int maxPlanes)
    {
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (Vector3D p in pre)
      {
        minX = Math.Min(minX, p.X);
        minY = Math.Min(minY, p.Y);
        maxX = Math.Max(maxX, p.X);
        maxY = Math.Max(maxY, p.Y);
      }
      // Block side is the larger of four match distances and twelve search widths; e.g.
      // maxDistance 2 and searchAreaSize 0.5 give max(8, 6) = 8.
      double grid = Math.Max(4d * maxDistance, 12d * searchAreaSize);
      // Floor plus one keeps a point lying exactly on maxX inside the last column; the outer Max
      // keeps at least one block.
      int gridX = Math.Max(1, (int)Math.Floor((maxX - minX) / grid) + 1);
      int gridY = Math.Max(1, (int)Math.Floor((maxY - minY) / grid) + 1);
      BlockGrid blockGrid = new BlockGrid(minX, minY, grid, gridX, gridY);
      // The grid and total are set before the early return, so empty or rejected input still
      // reports its block count.
      blockGrid.SetTotalBlocks(gridX * gridY);
      // cellSize must be positive and below searchAreaSize, which keeps costPerPoint above zero.
      if (pre.Count == 0 || smoothed == null || smoothed.Count == 0 || cellSize <= 0d || cellSize >= searchAreaSize)
      {
        return blockGrid;
      }
      // Counts the raw points per block; these counts set each block's cost against the point
      // budget.
      int[] pointCounts = new int[gridX * gridY];
      foreach (Vector3D point in pre)
      {
        pointCounts[blockGrid.CellIndexOf(point.X, point.Y)]++;
      }
      // group points by the grid cell they fall in
      // so fitting a plane only examines its own neighbourhood instead of the whole cloud
      var samplesByBlock = new List<Vector3D>[gridX * gridY];
      foreach (Vector3D point in smoothed)
      {
        int key = blockGrid.CellIndexOf(point.X, point.Y);
        if (key >= 0)
        {
          (samplesByBlock[key] ?? (samplesByBlock[key] = new List<Vector3D>())).Add(point);
        }
      }
      // Cost factor per point, e.g. searchAreaSize 1 and cellSize 0.25 give 16 - 1 = 15.
      double costPerPoint = searchAreaSize * searchAreaSize / (cellSize * cellSize) - 1d;
      double residualLimit = 0.5 * maxDistance;
      var candidates = new List<KeyValuePair<int, double>>();
      var xs = new List<double>();
      var ys = new List<double>();
      var zs = new List<double>();
      var residuals = new List<double>();
      for (int i = 0; i < (gridX * gridY); i++)
      {
        double cellMinX = minX + (i % gridX) * grid;
        double cellMinY = minY + (i / gridX) * grid;
        // Samples may reach a quarter block past each edge, so the fit sees the strip shared with
        // its neighbours.
        double overlap = 0.25 * grid;
        xs.Clear();
        ys.Clear();
        zs.Clear();

        // Only the 3x3 blocks around this one are read, clamped at the grid border; the overlap
        // never reaches further than one block.
        for (int gridIndexY = Math.Max(0, i / gridX - 1), gridNeighborY = Math.Min(gridY - 1, i / gridX + 1); gridIndexY <= gridNeighborY; gridIndexY++)
        {
          for (int gridIndexX = Math.Max(0, i % gridX - 1), gridNeighborX = Math.Min(gridX - 1, i % gridX + 1); gridIndexX <= gridNeighborX; gridIndexX++)
          {
            List<Vector3D> blockSamples = samplesByBlock[gridIndexY * gridX + gridIndexX];
            if (blockSamples == null)
            {
              continue;
            }

            foreach (Vector3D item in blockSamples)
            {
              double deltaX = item.X - cellMinX;
              double deltaY = item.Y - cellMinY;
              if (!(deltaX < -overlap) && !(deltaY < -overlap) && !(deltaX > grid + overlap) && !(deltaY > grid + overlap))
              {
                xs.Add(deltaX);
                ys.Add(deltaY);
                zs.Add(item.Z);
              }
            }
          }
        }

        // At least six samples are required before a plane is fitted, above the three FitPlane
        // itself needs.
        if (xs.Count >= 6)
        {
          bool[] used = Enumerable.Repeat(true, xs.Count).ToArray();
          if (FitPlane(xs, ys, zs, used, out double a, out double b, out double c))
          {
            residuals.Clear();
            for (int k = 0; k < xs.Count; k++)
            {
              residuals.Add(zs[k] - (a * xs[k] + b * ys[k] + c));
            }
            blockGrid.SetBlocksWithGround(blockGrid.BlocksWithGround() + 1);
            // height jumps are only compared between points that lie close together
            double neighbourRadius = 1.5 * (grid + 2d * overlap) / Math.Sqrt(xs.Count);
            double largestStep = 0d;
            double secondStep = 0d;
            // Pairwise scan is quadratic in the samples per block.
            for (int k = 0; k < xs.Count; k++)
            {
              for (int m = k + 1; m < xs.Count; m++)
              {
                double dx = xs[k] - xs[m];
                double dy = ys[k] - ys[m];
                if (!(dx * dx + dy * dy > neighbourRadius * neighbourRadius))
                {
                  double step = Math.Abs(residuals[k] - residuals[m]);
                  // The two largest residual jumps are kept so the roughness check below uses the
                  // second, and one stray pair cannot mark a block rough.
                  if (step > largestStep)
                  {
                    secondStep = largestStep;
                    largestStep = step;
                  }
                  else if (step > secondStep)
                  {
                    secondStep = step;
                  }
                }
              }
            }
            for (int k = 0; k < residuals.Count; k++)
            {
              residuals[k] = Math.Abs(residuals[k]);
            }
            residuals.Sort();
            // Roughness is the larger of the 90th percentile absolute residual and half the second
            // largest step; e.g. 10 residuals use sorted index 9.
            double roughness = Math.Max(residuals[(int)(residuals.Count * 0.9)], 0.5 * secondStep);
            // Blocks count as rough only above twice stepThreshold; NaN pivots count as rough.
            if (!(roughness <= 2d * stepThreshold))
            {
              blockGrid.SetRoughBlocks(blockGrid.RoughBlocks() + 1);
              // The stored score is capped at half maxDistance, so very rough blocks tie when
              // ranked.
              candidates.Add(new KeyValuePair<int, double>(i, Math.Min(roughness, residualLimit)));
            }
          }
        }
      }
      bool[] seed = blockGrid.FilledCells();
      var chosenScores = new Dictionary<int, double>();
      long extraPoints = 0L;
      // Roughest blocks are taken first; a block too large for the remaining budget is skipped,
      // yet smaller ones after it can still fit.
      foreach (KeyValuePair<int, double> entry in candidates.OrderByDescending(entry => entry.Value))
      {
        // Cost is truncated to a whole number of points.
        long cost = (long)(pointCounts[entry.Key] * costPerPoint);
        if (extraPoints + cost <= pointBudget)
        {
          extraPoints += cost;
          seed[entry.Key] = true;
          chosenScores[entry.Key] = entry.Value;
        }
      }
      var runs = new List<KeyValuePair<List<int>, double>>();
      for (int row = 0; row < gridY; row++)
      {
        List<int> run = null;
        // sweep one cell past the end of each row so an unbroken run still closes
        for (int column = 0; column <= gridX; column++)
        {
          int cellIndex = row * gridX + column;
          if (column < gridX && seed[cellIndex])
          {
            (run ?? (run = new List<int>())).Add(cellIndex);
          }
          else if (run != null)
          {
            // Each run's value is the mean capped score of its cells; seed cells from FilledCells
            // that were not chosen here would have no entry in chosenScores.
            runs.Add(new KeyValuePair<List<int>, double>(run, run.Average(cell => chosenScores[cell])));
            run = null;
          }
        }
      }
      // maxPlanes limits the number of runs, not of blocks.
      if (runs.Count > maxPlanes)
      {
        // over the cap keep the runs with the highest values
        foreach (KeyValuePair<List<int>, double> droppedRun in runs.OrderBy((KeyValuePair<List<int>, double> plane) => plane.Value).Take(runs.Count - maxPlanes).ToList())
        {
          foreach (int cellIndex in droppedRun.Key)
          {
            seed[cellIndex] = false;
            // Dropped runs hand their cost back so the extra point count matches only the kept
            // runs.
            extraPoints -= (long)(pointCounts[cellIndex] * costPerPoint);
          }
          runs.Remove(droppedRun);
        }
      }
      // Every run lies in a single row, so its box spans one block high, from its first to its
      // last column.
      foreach (KeyValuePair<List<int>, double> item in runs)
      {
        int firstCell = item.Key[0];
        int lastCell = item.Key[item.Key.Count - 1];
        int row = firstCell / gridX;

        blockGrid.Boxes().Add(new BoundingBox
        {
          minX = minX + (firstCell % gridX) * grid,
          maxX = minX + (lastCell % gridX + 1) * grid,
          minY = minY + row * grid,
          maxY = minY + (row + 1) * grid,
          padding = item.Value
        });
        blockGrid.SetChosenBlocks(blockGrid.ChosenBlocks() + item.Key.Count);
      }
      // Clamped at zero in case returned costs drove the total negative.
      blockGrid.SetExtraPoints(Math.Max(0L, extraPoints));
      return blockGrid;
    }

    // Fits z = a*x + b*y + c to the flagged points by ordinary least squares.
    // Returns false with fewer than three points or when the horizontal spread is degenerate.
    internal static bool FitPlane(List<double> x, List<double> y, List<double> z, bool[] used, out double a, out double b, out double offset)
    {
      // Outputs are zero whenever the fit fails.
      a = b = offset = 0.0;

      double n = 0.0;
      double sx = 0.0, sy = 0.0, sz = 0.0;
      double sxx = 0.0, syy = 0.0, sxy = 0.0, sxz = 0.0, syz = 0.0;
      for (int i = 0; i < x.Count; i++)
      {
        if (!used[i]) continue;
        double px = x[i], py = y[i], pz = z[i];
        n++; sx += px; sy += py; sz += pz;
        sxx += px * px; syy += py * py; sxy += px * py;
        sxz += px * pz; syz += py * pz;
      }
      // Points with used false are left out of every sum.
      if (n < 3.0) return false;

      double mx = sx / n, my = sy / n, mz = sz / n;
      // Sums are centred on the means, so the normal equations stay well conditioned for offsets
      // far from zero.
      double vx = sxx - n * mx * mx, vy = syy - n * my * my, vxy = sxy - n * mx * my;
      double covXz = sxz - n * mx * mz, covYz = syz - n * my * mz;
      double det = vx * vy - vxy * vxy;
      // Relative test rejects collinear or coincident samples whose normal matrix cannot be
      // inverted.
      if (Math.Abs(det) < 1e-12 * Math.Max(1.0, vx * vy)) return false;

      a = (covXz * vy - covYz * vxy) / det;
      b = (covYz * vx - covXz * vxy) / det;
      // The offset places the plane through the centroid of the used points.
      offset = mz - a * mx - b * my;
      return true;
    }
  }

}
