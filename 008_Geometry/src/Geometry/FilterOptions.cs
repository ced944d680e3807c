/*
 * Holds the settings for ground filtering. The constructor derives most length defaults from a
 * single scale factor, while the boolean flags and MaxSamples keep fixed defaults.
 */
using System.Collections.Generic;

namespace Geometry
{
  public sealed class FilterOptions
  {
    public FilterOptions(double scale)
    {
      Scale = scale;
      // Each of these length defaults is a multiple of scale; with scale 2, CellSizeRatio becomes
      // 0.5, MaxWindowSize 16 and SpikeHeight 0.2.
      CellSizeRatio = 0.25 * scale;
      MaxWindowSize = 8d * scale;
      // SlopeTolerance and MaxCellsPerBatch stay the same whatever scale is.
      SlopeTolerance = 0.15;
      SpikeHeight = 0.1 * scale;
      ObjectWidth = 0.5 * scale;
      OutlierDepth = 0.05 * scale;
      StepHeight = 0.5 * scale;
      MinimumGroundRatio = 0.02 * scale;
      MaxCellsPerBatch = 2000;
      WindowIncrement = 0.1 * scale;
    }

    public double Scale { get; }

    public double CellSizeRatio { get; set; }

    /// <summary>
    /// The constructor never sets this, so it stays 0 until assigned.
    /// </summary>
    public double SearchRadius { get; set; }

    public double MaxWindowSize { get; set; }

    public double SlopeTolerance { get; set; }

    public double SpikeHeight { get; set; }

    public double ObjectWidth { get; set; }

    public double OutlierDepth { get; set; }

    public double StepHeight { get; set; }

    public double MinimumGroundRatio { get; set; }

    public int MaxCellsPerBatch { get; set; }

    public double WindowIncrement { get; set; }

    public bool RemoveLowOutliers { get; set; } = true;

    /// <summary>
    /// Starts null because the constructor leaves it unset.
    /// </summary>
    public IReadOnlyList<BoundingBox> GroundCells { get; set; }

    public double Coverage { get; set; }

    public bool RemoveSpikes { get; set; } = true;

    public bool RemoveWideObjects { get; set; } = true;

    public int MaxSamples { get; set; } = 20000;

    public bool SplitDenseCells { get; set; } = true;
  }
}
