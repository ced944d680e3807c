/*
 * Collects the counts and point lists from a ground-filtering run and formats them into a one-line
 * summary. The counters can only be set inside the assembly, while the lists are exposed directly
 * for callers to fill.
 */
using System.Collections.Generic;

namespace Geometry
{
  public sealed class FilterReport
  {
    /// <summary>
    /// The properties return these same list instances, so anything added through them is counted
    /// in BuildSummary.
    /// </summary>
    private readonly List<Vector3D> _groundSamples = new List<Vector3D>();

    private readonly List<double> _groundHeights = new List<double>();

    private readonly List<Step> _steps = new List<Step>();

    private readonly List<Vector3D> _objectPoints = new List<Vector3D>();

    public List<Vector3D> GroundSamples => _groundSamples;

    public List<double> GroundHeights => _groundHeights;

    public int SpikeCount { get; internal set; }

    public int DenseCellCount { get; internal set; }

    public int DenseCellSplit { get; internal set; }

    public int WideObjectCount { get; internal set; }

    public int WideObjectCells { get; internal set; }

    public List<Step> Steps => _steps;

    public List<Vector3D> ObjectPoints => _objectPoints;

    public int TotalPoints { get; internal set; }

    public int GroundPoints { get; internal set; }

    public int CellCount { get; internal set; }

    public int CellsWithPoints { get; internal set; }

    public int RemovedObjectCount { get; internal set; }

    public int LowOutlierCount { get; internal set; }

    public double GridSize { get; internal set; }

    public string BuildSummary(double scale)
    {
      // The percentage falls back to 0 when TotalPoints is 0, and GridSize is divided by scale;
      // 250 of 1000 points prints 25%, and GridSize 1 at scale 2 prints 0.50. The dense-cell
      // clause appears only when DenseCellCount is positive.
      return string.Format("{0} points, {1} ground ({2:0}%); grid {3:0.00} m: {4} cells, {5} with points, {6} objects removed, {7} low outliers, {8} spikes; {9} ground samples{10}", TotalPoints, GroundPoints, (TotalPoints > 0) ? (100d * GroundPoints / TotalPoints) : 0.0, GridSize / scale, CellCount, CellsWithPoints, RemovedObjectCount, LowOutlierCount, SpikeCount, _groundSamples.Count, (DenseCellCount > 0) ? $" ({DenseCellCount} dense cells split {DenseCellSplit} x {DenseCellSplit})" : "") + $"; wide objects {WideObjectCount} ({WideObjectCells} cells); steps {_steps.Count}";
    }
  }
}
